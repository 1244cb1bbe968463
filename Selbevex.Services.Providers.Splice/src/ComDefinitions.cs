/*
 * Declares the native layouts, constants, flags and COM interfaces that the managed side uses to
 * drive an audio processing component and receive its edit callbacks. Every interface method is
 * marked PreserveSig, so failures come back as raw int or uint results rather than exceptions, and
 * callers must check those values themselves.
 */
using System;
using System.Runtime.InteropServices;

namespace Selbevex.Services.Providers.Splice;

[StructLayout(LayoutKind.Sequential)]
internal struct AudioBusBuffers
{
    public int NumChannels;
    /// <summary>
    /// The explicit 4-byte pad after NumChannels keeps SilenceFlags at offset 8 and ChannelBuffers
    /// at offset 16, so the layout stays the same regardless of packing settings.
    /// </summary>
    private int _pad;
    public ulong SilenceFlags;
    public nint ChannelBuffers;
}

/// <summary>
/// These are int constants rather than an enum so they can be passed straight into the int dir
/// parameters of GetBusArrangement, GetBusCount, GetBusInfo and ActivateBus.
/// </summary>
internal static class BusDirection
{
    public const int Input = 0;
    public const int Output = 1;
}

/// <summary>
/// Single-bit flags meant to be combined, for example Playing | TempoValid gives 2 + 1024 = 1026.
/// The gaps between the bits are values that are not named here.
/// </summary>
[Flags]
internal enum ContextState : uint
{
    Playing = 1u << 1,
    ProjectTimeMusicValid = 1u << 9,
    TempoValid = 1u << 10,
    BarPositionValid = 1u << 11,
    TimeSigValid = 1u << 13,
}

/// <summary>
/// Methods of an IUnknown-based ComImport interface map to vtable slots in declaration order, so
/// reordering, inserting or removing members here misroutes every later call.
/// </summary>
[ComImport]
[Guid("42043F99-B7DA-453C-A569-E79D9AAEC33D")]
[InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
internal interface IAudioProcessor
{
    [PreserveSig]
    int SetBusArrangements(nint inputs, int numIns, nint outputs, int numOuts);
    [PreserveSig]
    int GetBusArrangement(int dir, int index, out ulong arr);
    [PreserveSig]
    int CanProcessSampleSize(int symbolicSampleSize);
    [PreserveSig]
    uint GetLatencySamples();
    [PreserveSig]
    int SetupProcessing(ref ProcessSetup setup);
    /// <summary>
    /// The state is passed as a single byte, 0 or non-zero, instead of a managed bool.
    /// </summary>
    [PreserveSig]
    int SetProcessing(byte state);
    [PreserveSig]
    int Process(ref ProcessData data);
    [PreserveSig]
    uint GetTailSamples();
}

[ComImport]
[Guid("E831FF31-F2D5-4301-928E-BBEE25697802")]
[InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
internal interface IComponent
{
    [PreserveSig]
    int Initialize(nint context);
    [PreserveSig]
    int Terminate();
    [PreserveSig]
    int GetControllerClassId(nint classId);
    [PreserveSig]
    int SetIoMode(int mode);
    [PreserveSig]
    int GetBusCount(int mediaType, int dir);
    [PreserveSig]
    int GetBusInfo(int mediaType, int dir, int index, nint bus);
    [PreserveSig]
    int GetRoutingInfo(nint inInfo, nint outInfo);
    [PreserveSig]
    int ActivateBus(int mediaType, int dir, int index, byte state);
    [PreserveSig]
    int SetActive(byte state);
    [PreserveSig]
    int SetState(nint stream);
    [PreserveSig]
    int GetState(nint stream);
}

[ComImport]
[Guid("1E5F0AEB-CC7F-4533-A254-401138AD5EE4")]
[InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
internal interface IAttributeList
{
    /// <summary>
    /// LPStr marshals each id as a null-terminated ANSI string for the duration of the call.
    /// </summary>
    [PreserveSig]
    int SetInt([MarshalAs(UnmanagedType.LPStr)] string id, long value);
    [PreserveSig]
    int GetInt([MarshalAs(UnmanagedType.LPStr)] string id, out long value);
    [PreserveSig]
    int SetFloat([MarshalAs(UnmanagedType.LPStr)] string id, double value);
    [PreserveSig]
    int GetFloat([MarshalAs(UnmanagedType.LPStr)] string id, out double value);
    [PreserveSig]
    int SetString([MarshalAs(UnmanagedType.LPStr)] string id, nint value);
    [PreserveSig]
    int GetString([MarshalAs(UnmanagedType.LPStr)] string id, nint value, uint sizeInBytes);
    [PreserveSig]
    int SetBinary([MarshalAs(UnmanagedType.LPStr)] string id, nint data, uint sizeInBytes);
    [PreserveSig]
    int GetBinary([MarshalAs(UnmanagedType.LPStr)] string id, out nint data, out uint sizeInBytes);
}

[ComImport]
[Guid("93A0BEA3-0BD0-45DB-8E89-0B0CC1E46AC6")]
[InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
internal interface IComponentHandler
{
    [PreserveSig]
    int BeginEdit(uint id);
    [PreserveSig]
    int PerformEdit(uint id, double valueNormalized);
    [PreserveSig]
    int EndEdit(uint id);
    [PreserveSig]
    int RestartComponent(int flags);
}
