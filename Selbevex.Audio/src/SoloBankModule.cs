/*
 * Describes the fx.solobank ports as identical stereo strips, each with two audio inputs, mute and
 * solo flags and two audio outputs. The descriptor concatenates the strips' ports in strip order.
 */
using Selbevex.Core;

namespace Selbevex.Audio;

/// <summary>
/// <c>fx.solobank</c>: mute and solo for up to <see cref="Strips"/> stereo strips. A muted strip is
/// silent; while any strip is soloed only soloed strips pass.
/// </summary>
public static class SoloBankModule
{
    public const string TypeId = "fx.solobank";
    public const int Strips = 8;

    /// <summary>
    /// Strip numbers come from Enumerable.Range and start at 0, so strip 3's ports are in3L, in3R,
    /// mute3, solo3, out3L and out3R.
    /// </summary>
    public static string InLeftPort(int strip) => $"in{strip}L";
    public static string InRightPort(int strip) => $"in{strip}R";
    public static string OutLeftPort(int strip) => $"out{strip}L";
    public static string OutRightPort(int strip) => $"out{strip}R";
    public static string MutePort(int strip) => $"mute{strip}";
    public static string SoloPort(int strip) => $"solo{strip}";

    private static readonly string[] OffOn = ["Off", "On"];

    /// <summary>
    /// Eight strips of six ports each give 48 ports.
    /// </summary>
    public static readonly ModuleDescriptor Descriptor = new()
    {
        TypeId = TypeId,
        Ports = Enumerable.Range(0, Strips).SelectMany(Strip).ToArray(),
    };

    private static IEnumerable<PortDescriptor> Strip(int strip)
    {
        PortDescriptor Audio(string id, PortDirection direction) =>
            new() { Id = id, Name = id, Direction = direction, Rate = PortRate.Audio, Min = -1f, Max = 1f };
        // Flags are control inputs with an Off/On choice and a maximum of 1.
        PortDescriptor Flag(string id) => new()
        {
            Id = id, Name = id, Direction = PortDirection.Input, Rate = PortRate.Control, Max = 1f, Kind = PortKind.Choice, Choices = OffOn,
        };
        yield return Audio(InLeftPort(strip), PortDirection.Input);
        yield return Audio(InRightPort(strip), PortDirection.Input);
        yield return Flag(MutePort(strip));
        yield return Flag(SoloPort(strip));
        yield return Audio(OutLeftPort(strip), PortDirection.Output);
        yield return Audio(OutRightPort(strip), PortDirection.Output);
    }
}
