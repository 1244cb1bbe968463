/*
 * Creates a Direct3D 11 device and compiles four compute kernels (forward FFT, phase vocoder,
 * inverse FFT, overlap-add) from an embedded HLSL resource, injecting the FFT size, its log2 and
 * the group size as defines. Callers upload a window with SetWindow, call Configure with the batch
 * shape and hops, then call Run. Configure allocates new shape buffers only when the stream count,
 * frames per stream, source stride or output stride changes; otherwise it only rewrites the
 * constant buffer. Run uploads the source through a staging buffer, dispatches the four passes in
 * order over shared UAVs, and reads the output back through a second staging buffer.
 */
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Runtime.InteropServices;
using System.Numerics;
using Vortice.D3DCompiler;
using Vortice.Direct3D;
using Vortice.Direct3D11;
using Vortice.DXGI;
using Vortice.Mathematics;
using MapFlags = Vortice.Direct3D11.MapFlags;

namespace Selbevex.Audio.Gpu;

/// <summary>
/// Persistent offline STFT/FFT/OLA context. Reconfiguring rebuilds only the
/// shape-dependent buffers, never the device or pipeline state.
/// </summary>
internal sealed class D3DOfflineStft : IDisposable
{
    private readonly ID3D11Device _device;
    private readonly ID3D11DeviceContext _ctx;
    private readonly ID3D11ComputeShader _forward, _phase, _inverse, _ola;
    private readonly ID3D11Buffer _cb, _window;
    private readonly ID3D11ShaderResourceView _windowSrv;
    /// <summary>
    /// _bins is n / 2 + 1 complex bins, so n = 2048 gives 1025.
    /// </summary>
    private readonly int _n, _bins, _groupSize;
    private ShapeBuffers? _buffers;
    /// <summary>
    /// Values last written to the constant buffer, compared by Configure to skip a redundant
    /// update.
    /// </summary>
    private float _hopA; private int _hopS, _outLength;
    // Compiled bytecode is cached per entry point and source; each context
    // still creates its own shader objects from it.
    private static readonly ConcurrentDictionary<string, byte[]> ShaderCache = new();

    public string AdapterName { get; }
    public FeatureLevel FeatureLevel { get; }
    public long DedicatedVideoMemory { get; }
    public bool IsSoftware { get; }

    public D3DOfflineStft(int n, int groupSize, IDXGIAdapter1? adapter = null, bool warp = false)
    {
        _n = n; _bins = n / 2 + 1; _groupSize = groupSize;
        try
        {
            // WARP ignores the adapter. An explicit adapter must be paired with
            // DriverType.Unknown, and no adapter with Hardware.
            var driver = warp ? DriverType.Warp : adapter != null ? DriverType.Unknown : DriverType.Hardware;
            // Feature level 11_1 is tried first, then 11_0.
            Vortice.Direct3D11.D3D11.D3D11CreateDevice(warp ? null : adapter, driver, DeviceCreationFlags.None,
                new[] { FeatureLevel.Level_11_1, FeatureLevel.Level_11_0 },
                out _device, out var featureLevel, out _ctx).CheckError();
            FeatureLevel = featureLevel;
            using (var dxgi = _device.QueryInterface<IDXGIDevice>())
            using (var adapterSelected = dxgi.GetAdapter())
            {
                var desc = adapterSelected.Description; AdapterName = desc.Description;
                DedicatedVideoMemory = (long)desc.DedicatedVideoMemory;
                // Treated as software either when WARP was requested or when the adapter reports a
                // "Basic Render" description.
                IsSoftware = warp || AdapterName.Contains("Basic Render", StringComparison.OrdinalIgnoreCase);
            }

            var hlslDefines = $"#define FFT_N {n}\n#define LOG_N {BitOperations.Log2((uint)n)}\n" +
                              $"#define GROUP_SIZE {groupSize}\n#line 1\n";
            string src = hlslDefines + ReadKernel();
            _forward = Compile(src, "ForwardFft"); _phase = Compile(src, "PhaseVocoder");
            _inverse = Compile(src, "InverseFft"); _ola = Compile(src, "OverlapAdd");
            _cb = _device.CreateBuffer(new BufferDescription
            {
                ByteWidth = (uint)Marshal.SizeOf<Params>(), BindFlags = BindFlags.ConstantBuffer, Usage = ResourceUsage.Default
            });
            // The window is read-only to the shaders: n floats of 4 bytes each, with no UAV.
            _window = Structured(n, 4, srvOnly: true);
            _windowSrv = _device.CreateShaderResourceView(_window, new ShaderResourceViewDescription
            {
                ViewDimension = ShaderResourceViewDimension.Buffer, Format = Format.Unknown,
                Buffer = new() { FirstElement = 0, NumElements = (uint)n }
            });
        }
        catch { Dispose(); throw; }
    }
    public void Configure(int streams, int framesPerStream, int streamStride, float hopA, int hopS, int outStride, int outLength)
    {
        // The buffers must match the new shape exactly; a smaller shape also triggers a rebuild.
        bool rebuild = _buffers == null || !_buffers.Fits(streams, framesPerStream, streamStride, outStride);
        // Shape and constants are both unchanged, so nothing needs to be written.
        if (!rebuild && _hopA.Equals(hopA) && _hopS == hopS && _outLength == outLength) return;
        int totalFrames = streams * framesPerStream;
        // FFT passes use one group per frame, the phase pass uses 64 items per group and
        // overlap-add uses 256. For example, 2 streams × 1025 bins = 2050 items, which gives 33
        // phase groups.
        var dispatchFrames = Split(totalFrames); var dispatchPhase = Split(Groups(streams * _bins, 64));
        var dispatchOla = Split(Groups(streams * outLength, 256));
        // The X width of each split dispatch grid is stored in the constants alongside the shape.
        var p = new Params
        {
            StreamCount = (uint)streams, FramesPerStream = (uint)framesPerStream, StreamStride = (uint)streamStride,
            HopA = hopA, HopS = (uint)hopS, OutStride = (uint)outStride, OutLength = (uint)outLength,
            TotalFrames = (uint)totalFrames, DispatchXFrames = (uint)dispatchFrames.X,
            DispatchXPhase = (uint)dispatchPhase.X, DispatchXOla = (uint)dispatchOla.X
        };
        if (rebuild)
        {
            // Unbinds the old views from the pipeline before their buffers are released.
            if (this._buffers != null) _ctx.ClearState();
            this._buffers?.Dispose(); this._buffers = null;
            this._buffers = new ShapeBuffers(this, streams, framesPerStream, streamStride, outStride);
        }
        // If the upload fails, the buffers are dropped so Run throws until Configure succeeds, and
        // the cached hops stay stale so the next call retries.
        try { _ctx.UpdateSubresource(new[] { p }, _cb); }
        catch { this._buffers?.Dispose(); this._buffers = null; throw; }
        _hopA = hopA; _hopS = hopS; _outLength = outLength;
    }
    private static string ReadKernel()
    {
        using var stream = typeof(D3DOfflineStft).Assembly
            .GetManifestResourceStream("Selbevex.Audio.Gpu.D3D11.OfflineStft.hlsl")!;
        using var reader = new StreamReader(stream);
        return reader.ReadToEnd();
    }
    private ID3D11ComputeShader Compile(string src, string entry)
    {
        // Keying on entry plus full source means a different n or group size compiles separately.
        // GetOrAdd may run the factory more than once under contention, but only one result is
        // kept.
        byte[] dxbc = ShaderCache.GetOrAdd(entry + src, _ =>
        {
            Compiler.Compile(src, (ShaderMacro[]?)null, (Include?)null, entry, "OfflineStft.hlsl", "cs_5_0",
                ShaderFlags.OptimizationLevel3, out Blob code, out Blob errors);
            using (code) using (errors)
            {
                // The code blob is null when compilation fails.
                if (code == null) throw new InvalidOperationException($"{entry}: {errors?.AsString()}");
                return code.AsSpan().ToArray();
            }
        });
        return _device.CreateComputeShader(dxbc, null);
    }
    /// <summary>
    /// Structured buffers are elements × stride bytes; srvOnly leaves out the unordered-access
    /// binding.
    /// </summary>
    private ID3D11Buffer Structured(int elements, int stride, bool srvOnly) =>
        _device.CreateBuffer(new BufferDescription
        {
            ByteWidth = (uint)(elements * stride),
            BindFlags = srvOnly ? BindFlags.ShaderResource : BindFlags.ShaderResource | BindFlags.UnorderedAccess,
            Usage = ResourceUsage.Default, MiscFlags = ResourceOptionFlags.BufferStructured, StructureByteStride = (uint)stride
        });
    private ID3D11Buffer Staging(int bytes, bool write) =>
        _device.CreateBuffer(new BufferDescription
        {
            ByteWidth = (uint)bytes, BindFlags = BindFlags.None, Usage = ResourceUsage.Staging,
            CPUAccessFlags = write ? CpuAccessFlags.Write : CpuAccessFlags.Read
        });
    private ID3D11UnorderedAccessView Uav(ID3D11Buffer b, int elements) =>
        _device.CreateUnorderedAccessView(b, new UnorderedAccessViewDescription
        {
            ViewDimension = UnorderedAccessViewDimension.Buffer, Format = Format.Unknown,
            Buffer = new() { FirstElement = 0, NumElements = (uint)elements }
        });
    /// <summary>Uploads the analysis window.</summary>
    public void SetWindow(float[] window)
    {
        // CopyResource needs source and destination of identical size, so the window must have
        // exactly n floats.
        using var upload = Staging(window.Length * 4, write: true);
        var mapped = _ctx.Map(upload, 0, MapMode.Write, MapFlags.None);
        Marshal.Copy(window, 0, mapped.DataPointer, window.Length);
        _ctx.Unmap(upload, 0);
        _ctx.CopyResource(_window, upload);
    }
    /// <summary>
    /// Ceiling division: Groups(2050, 64) = 33.
    /// </summary>
    private static int Groups(int items, int groupSize) => (items + groupSize - 1) / groupSize;
    /// <summary>
    /// A single dispatch dimension is capped at 65535 groups, so large counts become rows of 32768.
    /// For example, 100000 groups gives y = 4, a 32768 × 4 grid of 131072 groups, which launches
    /// more groups than requested.
    /// </summary>
    private static (int X, int Y) Split(int groups)
    {
        if (groups <= 32768) return (groups, 1);
        // More than 65535 rows cannot be dispatched.
        int y = (int)((groups + 32768L - 1) / 32768); if (y > 65535) throw new ArgumentOutOfRangeException(nameof(groups));
        return (32768, y);
    }
    /// <summary>Copies the complete finite source into already configured resources and runs the shaders.</summary>
    public void Run(float[] source, float[] destination)
    {
        var b = _buffers ?? throw new InvalidOperationException("Configure has not been called.");
        var mapped = _ctx.Map(b.SourceUpload, 0, MapMode.Write, MapFlags.None);
        // source.Length floats are written, so the source must fit within Streams × StreamStride
        // floats.
        Marshal.Copy(source, 0, mapped.DataPointer, source.Length); _ctx.Unmap(b.SourceUpload, 0);
        _ctx.CopyResource(b.Source, b.SourceUpload);
        int totalFrames = b.Streams * b.FramesPerStream;
        _ctx.CSSetConstantBuffer(0, _cb);
        // Slots t0 and t1 hold the source and window; u0 to u2 hold spectra, grains and output.
        _ctx.CSSetShaderResources(0, new[] { b.SourceSrv, _windowSrv });
        _ctx.CSSetUnorderedAccessViews(0, new[] { b.SpectraUav, b.GrainsUav, b.OutputUav });
        // These are computed from the configured shape exactly as Configure computed the values it
        // stored.
        var dispatchFrames = Split(totalFrames);
        var dispatchPhase = Split(Groups(b.Streams * _bins, 64));
        var dispatchOla = Split(Groups(b.Streams * _outLength, 256));
        // All passes run on one immediate context in submission order, so each pass sees the
        // previous pass's writes.
        _ctx.CSSetShader(_forward); _ctx.Dispatch((uint)dispatchFrames.X, (uint)dispatchFrames.Y, 1);
        _ctx.CSSetShader(_phase); _ctx.Dispatch((uint)dispatchPhase.X, (uint)dispatchPhase.Y, 1);
        _ctx.CSSetShader(_inverse); _ctx.Dispatch((uint)dispatchFrames.X, (uint)dispatchFrames.Y, 1);
        _ctx.CSSetShader(_ola); _ctx.Dispatch((uint)dispatchOla.X, (uint)dispatchOla.Y, 1);
        _ctx.CopyResource(b.OutputRead, b.Output);
        // Mapping the read-back buffer for reading blocks until the GPU has finished the copy.
        var read = _ctx.Map(b.OutputRead, 0, MapMode.Read, MapFlags.None);
        // A null destination skips the read-back copy.
        if (destination != null) Marshal.Copy(read.DataPointer, destination, 0, Math.Min(destination.Length, b.Streams * b.OutStride));
        _ctx.Unmap(b.OutputRead, 0);
    }
    public void Dispose()
    {
        // Shape buffers go first, then the shaders and shared resources, and the device last.
        _buffers?.Dispose(); _buffers = null;
        _forward?.Dispose(); _phase?.Dispose(); _inverse?.Dispose(); _ola?.Dispose();
        _cb?.Dispose(); _window?.Dispose(); _windowSrv?.Dispose(); _ctx?.Dispose(); _device?.Dispose();
    }
    /// <summary>
    /// Owns every resource whose size depends on the batch shape, so a rebuild replaces them all
    /// together.
    /// </summary>
    private sealed class ShapeBuffers : IDisposable
    {
        public readonly int Streams, FramesPerStream, StreamStride, OutStride;
        public readonly ID3D11Buffer Source, Spectra, Grains, Output, SourceUpload, OutputRead;
        public readonly ID3D11ShaderResourceView SourceSrv;
        public readonly ID3D11UnorderedAccessView SpectraUav, GrainsUav, OutputUav;
        public ShapeBuffers(D3DOfflineStft host, int streams, int framesPerStream, int streamStride, int outStride)
        {
            Streams = streams; FramesPerStream = framesPerStream; StreamStride = streamStride; OutStride = outStride;
            try
            {
                int total = streams * framesPerStream;
                Source = host.Structured(streams * streamStride, 4, true);
                SourceUpload = host.Staging(streams * streamStride * 4, true);
                // Spectra use 8-byte elements, bins per frame; grains hold n floats per frame.
                Spectra = host.Structured(total * host._bins, 8, false);
                Grains = host.Structured(total * host._n, 4, false);
                Output = host.Structured(streams * outStride, 4, false);
                OutputRead = host.Staging(streams * outStride * 4, false);
                SourceSrv = host._device.CreateShaderResourceView(Source, new ShaderResourceViewDescription
                {
                    ViewDimension = ShaderResourceViewDimension.Buffer, Format = Format.Unknown,
                    Buffer = new() { FirstElement = 0, NumElements = (uint)(streams * streamStride) }
                });
                SpectraUav = host.Uav(Spectra, total * host._bins); GrainsUav = host.Uav(Grains, total * host._n);
                OutputUav = host.Uav(Output, streams * outStride);
            }
            catch { Dispose(); throw; }
        }
        public bool Fits(int streams, int framesPerStream, int streamStride, int outStride) =>
            Streams == streams && FramesPerStream == framesPerStream && StreamStride == streamStride && OutStride == outStride;
        public void Dispose()
        {
            Source?.Dispose(); Spectra?.Dispose(); Grains?.Dispose(); Output?.Dispose(); SourceUpload?.Dispose(); OutputRead?.Dispose();
            SourceSrv?.Dispose(); SpectraUav?.Dispose(); GrainsUav?.Dispose(); OutputUav?.Dispose();
        }
    }
    /// <summary>
    /// Eleven fields plus Pad0 make 48 bytes; constant buffer sizes must be multiples of 16.
    /// </summary>
    private struct Params { public uint StreamCount, FramesPerStream, StreamStride; public float HopA; public uint HopS, OutStride, OutLength, TotalFrames, DispatchXFrames, DispatchXPhase, DispatchXOla, Pad0; }
}
