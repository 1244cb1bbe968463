// Stand-in for a hosted VST3 plug-in, not part of the product: the VST3 SDK's ProcessSetup struct
// (the layout the SDK's IAudioProcessor::setupProcessing takes), declared so the plug-in's COM
// definitions compile. Loading a real VST3 plug-in needs COM and Windows, so none is hosted here.
using System.Runtime.InteropServices;

namespace Selbevex.Services.Providers.Splice;

/// <summary>What the host tells a plug-in before processing starts.</summary>
[StructLayout(LayoutKind.Sequential)]
internal struct ProcessSetup
{
    /// <summary>0 realtime, 1 prefetch, 2 offline.</summary>
    public int ProcessMode;
    /// <summary>0 for 32-bit float samples, 1 for 64-bit.</summary>
    public int SymbolicSampleSize;
    public int MaxSamplesPerBlock;
    public double SampleRate;
}
