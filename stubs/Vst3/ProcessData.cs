// Stand-in for a hosted VST3 plug-in, not part of the product: the VST3 SDK's ProcessData struct
// (the block IAudioProcessor::process takes), declared so the plug-in's COM definitions compile.
// Loading a real VST3 plug-in needs COM and Windows, so none is hosted here.
using System.Runtime.InteropServices;

namespace Selbevex.Services.Providers.Splice;

/// <summary>One block of processing: the buses, parameter changes, events and transport.</summary>
[StructLayout(LayoutKind.Sequential)]
internal struct ProcessData
{
    public int ProcessMode;
    public int SymbolicSampleSize;
    public int NumSamples;
    public int NumInputs;
    public int NumOutputs;
    /// <summary>Pointer to NumInputs <see cref="AudioBusBuffers"/>.</summary>
    public nint Inputs;
    /// <summary>Pointer to NumOutputs <see cref="AudioBusBuffers"/>.</summary>
    public nint Outputs;
    public nint InputParameterChanges;
    public nint OutputParameterChanges;
    public nint InputEvents;
    public nint OutputEvents;
    /// <summary>Pointer to the transport (tempo, position, <see cref="ContextState"/> flags).</summary>
    public nint ProcessContext;
}
