/*
 * Checks that PCM buffers read back the exact input samples whether they are stored raw or
 * compressed. Two reads share a buffer's decoded body through the static `MaterializedPcm` cache,
 * while `DecodeAll` gives a fresh copy. The cache drops the least recently used body once its byte
 * budget is exceeded. The cache and the compression settings are static, so each test resets them
 * first and clears or restores them at the end.
 */
using Selbevex.Audio;

namespace Selbevex.Tests.Audio;

public class PcmStorageTests
{
    [Fact]
    public void Pcm_buffers_raw_or_compressed_read_back_the_same_samples()
    {
        // Static state from other tests would otherwise change the counts and byte totals asserted
        // below.
        AudioMemoryCompression.ResetForTests();
        MaterializedPcm.Clear();
        var left = Signals.Pcm(10_000, 5);
        var right = Signals.Pcm(10_000, 6);
        var raw = PcmBuffer.FromArrays(left, right);
        // Cloned arrays, so the originals stay intact for comparison and cannot share storage with
        // the buffer.
        var packed = PcmBuffer.Create((short[])left.Clone(), (short[])right.Clone(), PcmStore.Bank);
        Assert.False(raw.IsCompressed);
        Assert.True(packed.IsCompressed);
        Assert.Equal(10_000, packed.Frames);
        Assert.True(packed.Bytes < packed.RawBytes);

        // A range across a block seam, through the codec.
        var l = new short[300];
        var r = new short[300];
        packed.CopyTo(4000, 300, l, r);
        Assert.Equal(left.AsSpan(4000, 300).ToArray(), l);
        Assert.Equal(right.AsSpan(4000, 300).ToArray(), r);
        // Frames 9,900..10,100 run past the 10,000-frame end, so the copy throws rather than
        // copying part of the range.
        Assert.Throws<ArgumentOutOfRangeException>(() => packed.CopyTo(9900, 200, new short[200], new short[200]));

        // The whole body: shared through the decode cache, or fresh and writable.
        var shared = packed.ToArrays();
        Assert.Equal(left, shared.Left);
        // A second `ToArrays` returns the same cached array, and the cache holds exactly one body
        // of the buffer's raw size.
        Assert.Same(shared.Left, packed.ToArrays().Left);
        Assert.Equal(1, MaterializedPcm.Count);
        Assert.Equal(packed.RawBytes, MaterializedPcm.Bytes);
        var fresh = packed.DecodeAll();
        Assert.Equal(right, fresh.Right);
        Assert.NotSame(shared.Right, fresh.Right);
        Assert.NotSame(left, raw.DecodeAll().Left);

        // Frame-at-a-time reads of a compressed buffer match the raw planes.
        var region = new LoopedRegionSource(packed, new PcmReader(), right: true, start: 4090, end: 4110);
        var read = new float[40];
        region.Read(0, read);
        // 40 reads cover the region twice, so read i maps to frame 4,090 + i % 20, scaled by
        // 1/32,768.
        for (int i = 0; i < 40; i++) Assert.Equal(right[4090 + i % 20] / 32768f, read[i]);
        MaterializedPcm.Clear();
    }

    [Fact]
    public void Decode_cache_evicts_the_least_recently_used_over_budget()
    {
        AudioMemoryCompression.ResetForTests();
        MaterializedPcm.Clear();
        long budget = MaterializedPcm.BudgetBytes;
        try
        {
            var a = PcmBuffer.Create(Signals.Pcm(5000, 7), Signals.Pcm(5000, 8), PcmStore.Bank);
            var b = PcmBuffer.Create(Signals.Pcm(5000, 9), Signals.Pcm(5000, 10), PcmStore.Bank);
            // The budget holds all of a but only half of b, so the two decoded bodies cannot be
            // cached together.
            MaterializedPcm.BudgetBytes = a.RawBytes + b.RawBytes / 2;
            var first = a.ToArrays();
            // Separates the two decodes in time so their order of last use is clear-cut.
            Thread.Sleep(20);
            b.ToArrays();
            // Both do not fit, so the older decode goes; the newest always stays.
            Assert.Equal(1, MaterializedPcm.Count);
            Assert.NotSame(first.Left, a.ToArrays().Left);
        }
        finally
        {
            // The budget is static, so it is restored even if an assert fails.
            MaterializedPcm.BudgetBytes = budget;
            MaterializedPcm.Clear();
        }
    }
}
