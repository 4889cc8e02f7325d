namespace RalnoNia.SDL3;

public static partial class CompiledShaders
{
    private static byte[] Msl_Vertex() => System.Text.Encoding.UTF8.GetBytes(System.Text.Encoding.UTF8.GetString(System.Convert.FromBase64String("")));
}
