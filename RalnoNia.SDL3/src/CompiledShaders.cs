using System.Text;

namespace RalnoNia.SDL3;

public static partial class CompiledShaders
{
    // MSL fragment shader used on Metal
    
    private static byte[] Msl_Fragment()
    {
        var mslCode = @"
#pragma clang diagnostic ignored ""-Wmissing-prototypes""

#include <metal_stdlib>
#include <simd/simd.h>

using namespace metal;

struct main0_out
{
    float4 out_var_SV_Target0 [[color(0)]];
};

struct main0_in
{
    float2 in_var_TEXCOORD0 [[user(locn0)]];
    float4 in_var_TEXCOORD1 [[user(locn1)]];
};

fragment main0_out main0(main0_in in [[stage_in]], texture2d<float> g_Texture [[texture(0)]], sampler g_Sampler [[sampler(0)]])
{
    main0_out out = {};
    out.out_var_SV_Target0 = g_Texture.sample(g_Sampler, in.in_var_TEXCOORD0) * in.in_var_TEXCOORD1;
    return out;
}
";

        return Encoding.UTF8.GetBytes(mslCode);
    }
}
