// Offline STFT phase vocoder for D3DOfflineStft (cs_5_0). The host prepends FFT_N, LOG_N and
// GROUP_SIZE, then compiles the four entry points and dispatches them in order:
//   ForwardFft   one group per analysis frame (GROUP_SIZE threads): window, FFT, bins to Spectra
//   PhaseVocoder 64 threads a group, one per (stream, bin): walks the frames, re-phases them at HopS
//   InverseFft   one group per frame: inverse FFT of the re-phased bins, windowed, to Grains
//   OverlapAdd   256 threads a group, one per output sample: sums the grains over it, normalised
// Group counts above 32768 are split over X and Y; the Params DispatchX* fields flatten them.

#define BINS (FFT_N / 2 + 1)
#define PI 3.14159265358979f

cbuffer Params : register(b0)
{
    uint StreamCount;
    uint FramesPerStream;
    uint StreamStride;
    float HopA;
    uint HopS;
    uint OutStride;
    uint OutLength;
    uint TotalFrames;
    uint DispatchXFrames;
    uint DispatchXPhase;
    uint DispatchXOla;
    uint Pad0;
};

StructuredBuffer<float> Source : register(t0);    // StreamCount x StreamStride samples
StructuredBuffer<float> Window : register(t1);    // FFT_N
RWStructuredBuffer<float2> Spectra : register(u0); // TotalFrames x BINS
RWStructuredBuffer<float> Grains : register(u1);   // TotalFrames x FFT_N
RWStructuredBuffer<float> Output : register(u2);   // StreamCount x OutStride

groupshared float2 Work[FFT_N];

uint BitReverse(uint i)
{
    return reversebits(i) >> (32 - LOG_N);
}

// In-place radix-2 FFT over Work (direction -1 forward, +1 inverse); the bins must already sit in
// bit-reversed order.
void Fft(uint thread, float direction)
{
    for (uint size = 2; size <= FFT_N; size <<= 1)
    {
        uint halfSize = size >> 1;
        for (uint b = thread; b < FFT_N / 2; b += GROUP_SIZE)
        {
            uint block = b / halfSize, k = b % halfSize;
            uint top = block * size + k, bottom = top + halfSize;
            float angle = direction * 2.0f * PI * k / size;
            float2 w = float2(cos(angle), sin(angle));
            float2 odd = Work[bottom];
            float2 t = float2(odd.x * w.x - odd.y * w.y, odd.x * w.y + odd.y * w.x);
            float2 even = Work[top];
            Work[top] = even + t;
            Work[bottom] = even - t;
        }
        GroupMemoryBarrierWithGroupSync();
    }
}

uint FrameOf(uint3 groupId)
{
    return groupId.y * DispatchXFrames + groupId.x;
}

// The source sample at a fractional position within a stream, read linearly; silence past its end.
float SourceAt(uint stream, float position)
{
    uint i = (uint)position;
    float t = position - i;
    float a = i < StreamStride ? Source[stream * StreamStride + i] : 0.0f;
    float b = i + 1 < StreamStride ? Source[stream * StreamStride + i + 1] : 0.0f;
    return a + (b - a) * t;
}

[numthreads(GROUP_SIZE, 1, 1)]
void ForwardFft(uint3 groupId : SV_GroupID, uint thread : SV_GroupIndex)
{
    uint frame = FrameOf(groupId);
    if (frame >= TotalFrames) return;
    uint stream = frame / FramesPerStream, f = frame % FramesPerStream;
    for (uint i = thread; i < FFT_N; i += GROUP_SIZE)
        Work[BitReverse(i)] = float2(SourceAt(stream, f * HopA + i) * Window[i], 0.0f);
    GroupMemoryBarrierWithGroupSync();
    Fft(thread, -1.0f);
    for (uint k = thread; k < BINS; k += GROUP_SIZE)
        Spectra[frame * BINS + k] = Work[k];
}

[numthreads(64, 1, 1)]
void PhaseVocoder(uint3 groupId : SV_GroupID, uint thread : SV_GroupIndex)
{
    uint item = (groupId.y * DispatchXPhase + groupId.x) * 64 + thread;
    if (item >= StreamCount * BINS) return;
    uint stream = item / BINS, k = item % BINS;
    float omega = 2.0f * PI * k / FFT_N;
    float previous = 0.0f, phase = 0.0f;
    for (uint f = 0; f < FramesPerStream; f++)
    {
        uint at = (stream * FramesPerStream + f) * BINS + k;
        float2 bin = Spectra[at];
        float magnitude = length(bin);
        float measured = atan2(bin.y, bin.x);
        if (f == 0)
        {
            phase = measured;
        }
        else
        {
            // The deviation from the bin's own advance over one analysis hop, wrapped to +-pi,
            // gives the bin's true frequency, which advances the output phase over HopS.
            float deviation = measured - previous - omega * HopA;
            deviation -= 2.0f * PI * round(deviation / (2.0f * PI));
            phase += (omega + deviation / HopA) * HopS;
        }
        previous = measured;
        Spectra[at] = magnitude * float2(cos(phase), sin(phase));
    }
}

[numthreads(GROUP_SIZE, 1, 1)]
void InverseFft(uint3 groupId : SV_GroupID, uint thread : SV_GroupIndex)
{
    uint frame = FrameOf(groupId);
    if (frame >= TotalFrames) return;
    for (uint i = thread; i < FFT_N; i += GROUP_SIZE)
    {
        // The upper halfSize of a real signal's spectrum mirrors the lower halfSize, conjugated.
        float2 bin = i < BINS ? Spectra[frame * BINS + i] : Spectra[frame * BINS + FFT_N - i] * float2(1.0f, -1.0f);
        Work[BitReverse(i)] = bin;
    }
    GroupMemoryBarrierWithGroupSync();
    Fft(thread, 1.0f);
    for (uint j = thread; j < FFT_N; j += GROUP_SIZE)
        Grains[frame * FFT_N + j] = Work[j].x / FFT_N * Window[j];
}

[numthreads(256, 1, 1)]
void OverlapAdd(uint3 groupId : SV_GroupID, uint thread : SV_GroupIndex)
{
    uint item = (groupId.y * DispatchXOla + groupId.x) * 256 + thread;
    if (item >= StreamCount * OutLength) return;
    uint stream = item / OutLength, t = item % OutLength;
    // Frames whose grain covers t: f * HopS <= t < f * HopS + FFT_N.
    uint last = min(t / HopS, FramesPerStream - 1);
    uint first = t >= FFT_N ? (t - FFT_N) / HopS + 1 : 0;
    float sum = 0.0f, weight = 0.0f;
    for (uint f = first; f <= last; f++)
    {
        uint offset = t - f * HopS;
        if (offset >= FFT_N) continue;
        sum += Grains[(stream * FramesPerStream + f) * FFT_N + offset];
        weight += Window[offset] * Window[offset];
    }
    Output[stream * OutStride + t] = weight > 1e-6f ? sum / weight : 0.0f;
}
