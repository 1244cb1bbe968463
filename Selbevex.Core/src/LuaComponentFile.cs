namespace Selbevex.Core;

/// <summary>A script component's source kept as a file: its format and bytes.</summary>
public sealed class LuaComponentFile
{
    public string Format { get; set; } = "";
    public byte[] Data { get; set; } = Array.Empty<byte>();
}
