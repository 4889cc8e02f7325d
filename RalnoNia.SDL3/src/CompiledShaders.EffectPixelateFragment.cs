namespace RalnoNia.SDL3;

public static partial class CompiledShaders
{
	private static byte[] Msl_EffectPixelateFragment()
	{
		// Metal Shading Language source for the 'EffectPixelate' fragment shader.
		return System.Text.Encoding.UTF8.GetBytes(System.Text.Encoding.UTF8.GetString(System.Convert.FromBase64String($@"
#include <metal_stdlib>
using namespace metal;

struct Uniforms {{
    uint pixelSize;
    float screenWidth;
    float screenHeight;
    float _padding;
}};

struct FragIn {{
    float4 pos [[position]];
    float2 uv;
}};

fragment float4 main0(FragIn in [[stage_in]],
                      texture2d<float> contentTex [[texture(0)]],
                      texture2d<float> screenshotTex [[texture(1)]],
                      sampler s [[sampler(0)]],
                      constant Uniforms& ubo [[buffer(0)]]) {{
    uint pixelSize = ubo.pixelSize;
    if (pixelSize < 1u) pixelSize = 1u;
    float2 fc = float2(in.pos.x, in.pos.y);
    float2 block = floor(fc / float(pixelSize)) * float(pixelSize) + float(pixelSize) * 0.5f;
    float2 blockUv = float2(block.x / ubo.screenWidth, block.y / ubo.screenHeight);
    float4 bgSample = screenshotTex.sample(s, blockUv);
    float4 content  = contentTex.sample(s, in.uv);
    float a = content.a;
    return float4(content.rgb * a + bgSample.rgb * (1.0f - a), 1.0f);
}}
")));
	}
}
