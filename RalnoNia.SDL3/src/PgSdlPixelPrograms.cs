using System.Diagnostics;
using System.Text.RegularExpressions;
using RalnoNia.PlatformLayer;

namespace RalnoNia.SDL3;

/// <summary>
/// Pixel programs written in GLSL: their sources by program handle, the uniforms a source
/// declares, and compiling a source for the active GPU driver.
/// </summary>
public static class PgSdlPixelPrograms
{
    public struct ParsedUniform
    {
        public string Name;
        public PgProgramUniformType Type;
        /// <summary>Offset in the uniform block, after the built-in surface parameters (std140).</summary>
        public int ByteOffset;
        public int ByteSize;
        /// <summary>Slot among the program's own samplers; -1 for a value uniform.</summary>
        public int SamplerSlot;
    }

    public static readonly Dictionary<ulong, string> Sources = new();

    public static string? GetSource(ResourceHandle program) => Sources.GetValueOrDefault(program.Data1);

    private static readonly Regex UniformDeclaration = new(@"^\s*uniform\s+(\w+)\s+(\w+)\s*;\s*$", RegexOptions.Multiline);

    /// <summary>
    /// The top-level "uniform TYPE NAME;" declarations of a source, in order, with their block
    /// offsets and sampler slots; <paramref name="body"/> is the source without them.
    /// </summary>
    public static List<ParsedUniform> ParseUniforms(string source, out string body)
    {
        var uniforms = new List<ParsedUniform>();
        int offset = PgRenderEffects.UniformBlockHeaderByteSize;
        int samplerSlot = 0;
        body = UniformDeclaration.Replace(source, match =>
        {
            var (type, size, align) = match.Groups[1].Value switch
            {
                "sampler2D" => (PgProgramUniformType.Sampler, 0, 1),
                "float" => (PgProgramUniformType.Float, 4, 4),
                "int" => (PgProgramUniformType.Int, 4, 4),
                "vec2" => (PgProgramUniformType.Vec2, 8, 8),
                "vec3" => (PgProgramUniformType.Vec3, 12, 16),
                "vec4" => (PgProgramUniformType.Vec4, 16, 16),
                var other => throw new FormatException($"Uniform '{match.Groups[2].Value}' has the unsupported type '{other}'."),
            };
            var uniform = new ParsedUniform { Name = match.Groups[2].Value, Type = type, SamplerSlot = -1 };
            if (type == PgProgramUniformType.Sampler)
                uniform.SamplerSlot = samplerSlot++;
            else
            {
                offset = (offset + align - 1) / align * align;
                uniform.ByteOffset = offset;
                uniform.ByteSize = size;
                offset += size;
            }
            uniforms.Add(uniform);
            return "";
        });
        return uniforms;
    }

    /// <summary>
    /// Compiles a fragment source to SPIR-V with glslangValidator (from shader-tools beside the
    /// program, or the PATH). Only the Vulkan driver takes sources compiled here.
    /// </summary>
    public static byte[] CompileForActiveDriver(string name, string source)
    {
        if (SDL3Platform.GpuDriver != Sdl3GpuDriver.Vulkan)
            throw new NotSupportedException($"Pixel program '{name}' can't be compiled for {SDL3Platform.GpuDriver}.");

        var tool = Path.Combine(AppContext.BaseDirectory, "shader-tools", "glslangValidator");
        var output = Path.Combine(Path.GetTempPath(), $"{name}-{Guid.NewGuid():N}.spv");
        var start = new ProcessStartInfo(File.Exists(tool) ? tool : "glslangValidator", ["-V", "--stdin", "-S", "frag", "-o", output])
        {
            RedirectStandardInput = true,
            RedirectStandardOutput = true,
        };
        try
        {
            using var process = Process.Start(start)!;
            process.StandardInput.Write(source);
            process.StandardInput.Close();
            var log = process.StandardOutput.ReadToEnd();
            process.WaitForExit();
            if (process.ExitCode != 0)
                throw new Exception($"Pixel program '{name}' failed to compile: {log}");
            return File.ReadAllBytes(output);
        }
        finally
        {
            File.Delete(output);
        }
    }
}
