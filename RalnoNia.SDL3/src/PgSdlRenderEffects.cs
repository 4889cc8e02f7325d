/*
 * Builds each effect program in four steps. It turns the program's arg layout into GLSL uniform
 * declarations and parses them with PgSdlPixelPrograms.ParseUniforms to get sampler slots and
 * std140 offsets. It picks the precompiled shader bytes for the active GPU driver and creates a
 * fragment shader from them. It then copies the parsed uniforms into globally allocated info and
 * passes everything to PgRenderEffects.RegisterCompiledProgram. The copy effect's program also
 * goes into PgRenderEffects.Internal.CopyProgram.
 */
using RalnoNia.Internal;
using RalnoNia.Memory;
using RalnoNia.PlatformLayer;
using SDL3;

namespace RalnoNia.SDL3;

/// <summary>
/// Registers the built-in effect programs (copy, blur, colour adjust, invert, pixelate, chromatic
/// aberration, sharpen, glow and shadow combine) from the compiled effect shaders of the active
/// driver, each with the args struct it reads; the copy program becomes PgRenderEffects' copy.
/// </summary>
public static class PgSdlRenderEffects
{
    /// <summary>
    /// Stays default until RegisterBuiltIns runs, then holds the shader handle Register returned
    /// for each effect.
    /// </summary>
    public static PgBuiltInProgramSet Programs;

    public static void RegisterBuiltIns()
    {
        // Register hands every program to PgRenderEffects.RegisterCompiledProgram, so the effects
        // system is initialized first when nothing has done so yet.
        if (!PgRenderEffects.Internal.Initialized)
            PgRenderEffects.Init();

        // The order of entries in each layout array is the order of the generated declarations, so
        // it decides the sampler slots and block offsets the shader must match.
        const PgProgramArgType Texture = PgProgramArgType.Texture, Vector4 = PgProgramArgType.Vector4, Vector2 = PgProgramArgType.Vector2;
        Programs = new PgBuiltInProgramSet
        {
            Copy = Register<PgCopyProgramArgs>("EffectCopyFragment", [new("Input", Texture), new("UvRemap", Vector4)], out PgRenderEffects.Internal.CopyProgram),
            Blur = Register<PgBlurProgramArgs>("EffectBlurFragment", [new("Input", Texture), new("Params0", Vector4), new("TexelSize", Vector2)], out _),
            ColorAdjust = Register<PgColorAdjustProgramArgs>("EffectColorAdjustFragment", [new("Input", Texture), new("Params0", Vector4), new("Params1", Vector4)], out _),
            Invert = Register<PgSingleParamProgramArgs>("EffectInvertFragment", [new("Input", Texture), new("Params0", Vector4)], out _),
            Pixelate = Register<PgSingleParamProgramArgs>("EffectPixelateFragment", [new("Input", Texture), new("Params0", Vector4)], out _),
            ChromaticAberration = Register<PgTexelParamProgramArgs>("EffectChromaticAberrationFragment", [new("Input", Texture), new("Params0", Vector4), new("TexelSize", Vector2)], out _),
            Sharpen = Register<PgTexelParamProgramArgs>("EffectSharpenFragment", [new("Input", Texture), new("Params0", Vector4), new("TexelSize", Vector2)], out _),
            GlowCombine = Register<PgCombineProgramArgs>("EffectGlowCombineFragment", [new("Content", Texture), new("Blurred", Texture), new("Params0", Vector4), new("Params1", Vector4), new("TexelSize", Vector2)], out _),
            ShadowCombine = Register<PgCombineProgramArgs>("EffectShadowCombineFragment", [new("Content", Texture), new("Blurred", Texture), new("Params0", Vector4), new("Params1", Vector4), new("TexelSize", Vector2)], out _),
        };
    }

    /// <summary>
    /// Creates the fragment shader of one effect and registers it. Its uniforms are the args in
    /// order: samplers take slots from 0, values follow the block header as std140 places them.
    /// </summary>
    private static unsafe ResourceHandle Register<TArgs>(string shaderName, PgProgramArg[] layout, out PgPixelProgram program)
        where TArgs : unmanaged
    {
        // Writing the layout back out as GLSL lets the parser used for program sources compute the
        // block layout. Example: Input, Params0, TexelSize gives Input sampler slot 0, Params0 at
        // the header size rounded up to 16, and TexelSize 16 bytes after that, already a multiple
        // of 8.
        var declarations = string.Concat(layout.Select(arg => $"uniform {GlslType(arg.Type)} {arg.UniformName};\n"));
        // Only the parsed offsets and slots are used, so the stripped body is discarded; GlslType
        // only yields type names the parser accepts.
        var parsed = PgSdlPixelPrograms.ParseUniforms(declarations, out _);
        int samplerCount = parsed.Count(u => u.Type == PgProgramUniformType.Sampler);

        // Direct3D 12 gets DXIL and Metal gets Metal code; every other driver, Vulkan included,
        // gets SPIR-V.
        var bytes = SDL3Platform.GpuDriver switch
        {
            Sdl3GpuDriver.Direct3D12 => CompiledShaders.GetDxil(shaderName),
            Sdl3GpuDriver.Metal => CompiledShaders.GetMetal(shaderName),
            _ => CompiledShaders.GetSpirV(shaderName),
        };
        var shader = PgSdlDevice.Instance.CreateShaderFromBytes(bytes, SDL.GPUShaderStage.Fragment, "main", 0, (uint)samplerCount, 1);
        // The handle carries the native shader pointer in Data1.
        var handle = new ResourceHandle { Data1 = (ulong)shader };

        // The info array and each name buffer come from the global allocation context and are not
        // freed in this method.
        var uniforms = AllocationContext.GlobalContext.AllocView<PgProgramUniformInfo>(parsed.Count);
        for (int i = 0; i < parsed.Count; i++)
        {
            // Name starts as an empty char view of the exact name length; the text is copied into
            // it once the struct is stored.
            uniforms[i] = new PgProgramUniformInfo
            {
                Name = AllocationContext.GlobalContext.AllocView<char>(parsed[i].Name.Length),
                Type = parsed[i].Type,
                ByteOffset = parsed[i].ByteOffset,
                ByteSize = parsed[i].ByteSize,
                SamplerSlot = parsed[i].SamplerSlot,
            };
            parsed[i].Name.AsSpan().CopyTo(uniforms[i].Name.AsSpan());
        }

        program = PgRenderEffects.RegisterCompiledProgram<TArgs>(handle, uniforms, layout);
        return handle;
    }

    /// <summary>
    /// Maps arg types to the GLSL names ParseUniforms recognises; any type not listed, Vector4
    /// included, becomes vec4.
    /// </summary>
    private static string GlslType(PgProgramArgType type) => type switch
    {
        PgProgramArgType.Texture => "sampler2D",
        PgProgramArgType.Float => "float",
        PgProgramArgType.Int => "int",
        PgProgramArgType.Vector2 => "vec2",
        PgProgramArgType.Vector3 => "vec3",
        _ => "vec4",
    };
}
