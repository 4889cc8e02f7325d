/*
 * Builds and caches GPU pipelines for user pixel-effect programs by splicing each program's body
 * into a stock fragment shader read from disk. GetPipeline gets or creates a variant for the
 * program, keyed by the handle's Data1, and caches one pipeline per color format and sample count
 * on that variant. EnsureVariant stores the variant before it compiles anything, so a missing
 * source, missing stock file or failed compile leaves a cached variant with a null shader. Later
 * calls for that program then return null without retrying. The stock shader text is read once and
 * kept in a static field.
 */
using System.Text;
using System;
using System.Collections.Generic;
using RalnoNia.PlatformLayer;
using SDL3;

namespace RalnoNia.SDL3;

public static class PgSdlSurfaceEffects
{
    /// <summary>
    /// Compiled fragment shader for one effect program, the total sampler count it was built with,
    /// and the pipelines built from it.
    /// </summary>
    private sealed class SurfaceVariant
    {
        public unsafe PgSdlShader* FragmentShader;

        public int SamplerCount;

        public readonly Dictionary<(SDL.GPUTextureFormat, SDL.GPUSampleCount), PgSdlGraphicsPipeline> Pipelines = new();
    }

    private static readonly Dictionary<ulong, SurfaceVariant> Variants = [];

    private static string? stockFragmentSource;

    public static unsafe PgSdlGraphicsPipeline? GetPipeline(ResourceHandle program, SDL.GPUColorTargetDescription colorDesc, SDL.GPUSampleCount sampleCount, out int samplerCount)
    {
        var variant = EnsureVariant(program);
        // The out value is set before the null checks, so callers get a sampler count even when no
        // pipeline comes back.
        samplerCount = variant?.SamplerCount ?? 0;
        if (variant == null || variant.FragmentShader == null)
        {
            return null;
        }

        // The key holds only the target format and sample count, so the first colorDesc seen for a
        // pair is the one baked into the cached pipeline.
        if (variant.Pipelines.TryGetValue((colorDesc.Format, sampleCount), out var pipeline))
        {
            return pipeline;
        }

        pipeline = new PgSdlGraphicsPipeline(SDL3Platform.MainVertexShader, variant.FragmentShader, colorDesc, sampleCount);
        variant.Pipelines[(colorDesc.Format, sampleCount)] = pipeline;
        return pipeline;
    }

    private static unsafe SurfaceVariant EnsureVariant(ResourceHandle program)
    {
        if (Variants.TryGetValue(program.Data1, out var existing))
        {
            return existing;
        }

        var variant = new SurfaceVariant();
        // Registered before compiling so that any failure below is remembered and not retried on
        // every call.
        Variants[program.Data1] = variant;
        try
        {
            var source = PgSdlPixelPrograms.GetSource(program);
            if (source == null)
            {
                return variant;
            }
            var stock = LoadStockFragmentSource();
            if (stock == null)
            {
                return variant;
            }

            // ParseUniforms returns the declared uniforms and hands back the remaining shader body
            // through the out parameter.
            var uniforms = PgSdlPixelPrograms.ParseUniforms(source, out var body);
            int textureCount = 0;
            foreach (var u in uniforms)
            {
                if (u.Type == PgProgramUniformType.Sampler)
                {
                    textureCount += 1;
                }
            }

            // Matches the stock shader's first fragment buffer binding of 14, which
            // AssembleVariantSource moves up by the effect's sampler count.
            int stockSamplers = 14;
            var variantSource = AssembleVariantSource(stock, body, uniforms, stockSamplers, textureCount);
            var bytes = PgSdlPixelPrograms.CompileForActiveDriver("SurfaceVariant", variantSource);
            // The sampler count passed here is stock plus effect samplers, e.g. 14 + 2 = 16 for an
            // effect with two textures.
            variant.FragmentShader = PgSdlDevice.Instance.CreateShaderFromBytes(bytes, SDL.GPUShaderStage.Fragment, "main", 2, (uint)(stockSamplers + textureCount), 2);
            variant.SamplerCount = stockSamplers + textureCount;
        }
        catch (Exception e)
        {
            // Compile or splice errors are logged and leave the variant without a shader, so
            // GetPipeline returns null for this program from then on.
            Debugging.Issues.LogError($"Failed to create the surface variant for an effect program: {e.Message}");
            variant.FragmentShader = null;
        }

        return variant;
    }

    private static string? LoadStockFragmentSource()
    {
        if (stockFragmentSource != null)
        {
            return stockFragmentSource;
        }
        // A missing file returns null without caching anything, so later programs check the disk
        // again.
        var path = Path.Combine(AppContext.BaseDirectory, "shader-tools", "StockFragment.glsl");
        if (!File.Exists(path))
        {
            return null;
        }
        stockFragmentSource = File.ReadAllText(path);
        return stockFragmentSource;
    }

    // Splices the effect's body uniforms and PgPixel mirror into the stock surface fragment
    // shader: the body's samplers after the stock ones, the body uniforms after the built-in
    // surface parameters, and the pass-through SurfaceEffect seam replaced by a forwarder.
    private static string AssembleVariantSource(string stock, string bodySource, List<PgSdlPixelPrograms.ParsedUniform> uniforms, int stockSamplers, int extraSamplers)
    {
        // Normalizing line endings lets the newline-anchored replacements and the seam search
        // below match on files saved with CRLF.
        stock = stock.Replace("\r\n", "\n");
        // Example with three effect samplers: binding 14 becomes 17 and binding 15 becomes 18; the
        // trailing newline in the last two patterns keeps them from matching the already rewritten
        // values.
        stock = stock
            .Replace("#define PG_FRAGMENT_BUFFER_BINDING_0 14", $"#define PG_FRAGMENT_BUFFER_BINDING_0 {stockSamplers + extraSamplers}")
            .Replace("#define PG_FRAGMENT_BUFFER_BINDING_1 15", $"#define PG_FRAGMENT_BUFFER_BINDING_1 {stockSamplers + extraSamplers + 1}")
            // The other pair of stock structured buffer bindings moves up by one.
            .Replace("#define PG_FRAGMENT_BUFFER_BINDING_0 1\n", "#define PG_FRAGMENT_BUFFER_BINDING_0 2\n")
            .Replace("#define PG_FRAGMENT_BUFFER_BINDING_1 2\n", "#define PG_FRAGMENT_BUFFER_BINDING_1 3\n");

        var extra = new StringBuilder();
        extra.AppendLine();
        for (int i = 0; i < uniforms.Count; i++)
        {
            var uniform = uniforms[i];
            if (uniform.Type == PgProgramUniformType.Sampler)
            {
                // Effect samplers go in set 2 after the stock ones, e.g. SamplerSlot 0 gets
                // binding 14.
                extra.AppendLine($"layout(set = 2, binding = {stockSamplers + uniform.SamplerSlot}) uniform sampler2D {uniform.Name};");
            }
        }
        // The built-in surface parameters take the first bytes of the uniform block.
        extra.AppendLine("layout(set = 3, binding = 1, std140) uniform PgSurfaceUniforms");
        extra.AppendLine("{");
        extra.AppendLine("    vec4 PgSurfaceRegion;");
        foreach (var uniform in uniforms)
        {
            if (uniform.Type == PgProgramUniformType.Sampler)
            {
                continue;
            }
            // Any uniform type not listed is declared as vec4.
            var glslType = uniform.Type switch
            {
                PgProgramUniformType.Float => "float",
                PgProgramUniformType.Vec2 => "vec2",
                PgProgramUniformType.Vec3 => "vec3",
                PgProgramUniformType.Vec4 => "vec4",
                PgProgramUniformType.Int => "int",
                _ => "vec4"
            };
            extra.AppendLine($"    {glslType} {uniform.Name};");
        }
        extra.AppendLine("};");
        extra.AppendLine();
        // Names for the kind values the stock shader passes in, so effect bodies can test
        // PgPixel.kind.
        extra.AppendLine("#define PG_GEOMETRY 0");
        extra.AppendLine("#define PG_SHAPE 1");
        extra.AppendLine("#define PG_TEXT 2");
        extra.AppendLine();
        extra.AppendLine("struct PgPixel");
        extra.AppendLine("{");
        extra.AppendLine("    vec2 uv;");
        extra.AppendLine("    vec2 screenPos;");
        extra.AppendLine("    float sd;");
        extra.AppendLine("    vec4 color;");
        extra.AppendLine("    int kind;");
        extra.AppendLine("};");
        extra.AppendLine();
        // The body must define effect(PgPixel), because the forwarder below calls it; otherwise
        // the compile fails and the variant has no shader.
        extra.AppendLine(bodySource);

        var forwarder =
            "vec4 SurfaceEffect(vec4 color, vec2 uv, vec2 screenPosition, float sd, int kind)\n" +
            "{\n" +
            "    PgPixel p;\n" +
            "    p.uv = uv;\n" +
            "    p.screenPos = screenPosition;\n" +
            "    p.sd = sd;\n" +
            "    p.color = color;\n" +
            "    p.kind = kind;\n" +
            "    return effect(p);\n" +
            "}";

        // The seam must match this exact text, four-space indent included, after newline
        // normalization; the exception below is caught by EnsureVariant.
        var seam = "vec4 SurfaceEffect(vec4 color, vec2 uv, vec2 screenPosition, float sd, int kind)\n{\n    return color;\n}";
        int seamIndex = stock.IndexOf(seam, StringComparison.Ordinal);
        if (seamIndex < 0)
        {
            throw new Exception("The stock fragment shader has no SurfaceEffect seam to splice into.");
        }

        // The declarations, body and forwarder take the seam's place, so they can use everything
        // the stock shader declares above that point.
        return stock.Substring(0, seamIndex)
            + extra
            + forwarder
            + stock.Substring(seamIndex + seam.Length);
    }
}
