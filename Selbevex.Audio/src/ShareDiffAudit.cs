namespace Selbevex.Audio;

/// <summary>
/// Thread-local recording switch for the value-level audit of zero-copy shares (DIAGNOSTIC ONLY;
/// changes no reuse decision). Compares a shared block with its fresh copy bit by bit; differing
/// pairs that are both zero are counted as signed-zero pairs, all others as other differences.
/// </summary>
public static class ShareDiffAudit
{
    [System.ThreadStatic] public static bool On;
    /// <summary>
    /// Differing always equals SignedZeroPairs plus OtherDifferences; Samples counts every compared
    /// sample, equal or not.
    /// </summary>
    [System.ThreadStatic] public static long Shares, Samples, Differing, SignedZeroPairs, OtherDifferences;
    /// <summary>First differing pair that is not a signed-zero pair.</summary>
    [System.ThreadStatic] public static string? FirstOther;

    public static void Reset()
    {
        // Only the counters on the calling thread are reset.
        Shares = Samples = Differing = SignedZeroPairs = OtherDifferences = 0L;
        FirstOther = null;
    }

    /// <summary>Compares a zero-copy shared block with its fresh copy, over `count` samples, by value.</summary>
    public static void Compare(System.ReadOnlySpan<float> shared, System.ReadOnlySpan<float> copied, int count)
    {
        Shares++;
        // Both spans must hold at least count samples, or indexing throws.
        Samples += count;
        for (int i = 0; i < count; ++i)
        {
            float a = shared[i], b = copied[i];
            if (System.BitConverter.SingleToInt32Bits(a) == System.BitConverter.SingleToInt32Bits(b)) continue;
            Differing++;
            // NaN never equals zero, so a NaN pair always lands in OtherDifferences.
            if (a == 0f && b == 0f) SignedZeroPairs++;   // -0f vs +0f: same VALUE, different bit pattern
            else
            {
                OtherDifferences++;
                // Only the first such pair is kept until Reset; later ones are only counted.
                FirstOther ??= $"sample {i}: shared {a:R} (0x{System.BitConverter.SingleToInt32Bits(a):X8}) " +
                               $"vs copied {b:R} (0x{System.BitConverter.SingleToInt32Bits(b):X8})";
            }
        }
    }
}
