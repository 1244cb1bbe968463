using System;

namespace Selbevex.Audio;

/// <summary>Thread-local recording switch for input-buffer overwrite auditing.</summary>
/// <remarks>
/// A development diagnostic: when <see cref="On"/> the renderer snapshots a reader's input with
/// <see cref="Watch"/> before a render and checks it with <see cref="Settle"/> afterwards. Kinds whose
/// input was changed by the render are collected in <see cref="Writers"/>. It only observes.
/// </remarks>
public static class InputBufferAudit
{
    // Thread-local, so a paint on its own thread records separately from a preview render on its own.
    // Zero-allocation when off.
    [ThreadStatic] public static bool On;
    /// <summary>
    /// Kinds whose watched input changed during a render.
    /// </summary>
    [ThreadStatic] static System.Collections.Generic.HashSet<string>? _writers;
    /// <summary>
    /// Every kind watched at least once, so Writers can be read against what was checked.
    /// </summary>
    [ThreadStatic] static System.Collections.Generic.HashSet<string>? _covered;
    /// <summary>
    /// Holds references to live buffers until Settle, so those buffers stay reachable between Watch
    /// and Settle.
    /// </summary>
    [ThreadStatic] static System.Collections.Generic.List<(string Kind, float[] Buffer, float[] Copy, int Count)>? _pending;
    public static System.Collections.Generic.HashSet<string> Writers => _writers ??= new();
    public static System.Collections.Generic.HashSet<string> Covered => _covered ??= new();
    static System.Collections.Generic.List<(string, float[], float[], int)> Pending => _pending ??= new();
    [ThreadStatic] public static int Watched;

    /// <summary>
    /// Drops pending snapshots without comparing them.
    /// </summary>
    public static void Reset() { Writers.Clear(); Covered.Clear(); Pending.Clear(); Watched = 0; }

    /// <summary>
    /// Snapshots the first <paramref name="count"/> samples of a reader's input before the render;
    /// <see cref="Settle"/> compares them with the live buffer afterwards.
    /// </summary>
    public static void Watch(string kind, float[] buffer, int count)
    {
        // Array.Copy throws if count exceeds the buffer length.
        var copy = new float[count];
        System.Array.Copy(buffer, copy, count);
        Pending.Add((kind, buffer, copy, count));
        Covered.Add(kind);
        Watched++;
    }

    /// <summary>Call once the render has returned, before the next Watch.</summary>
    public static void Settle()
    {
        // Compares bit patterns, so a change between -0 and +0 or in a NaN payload counts as an
        // overwrite.
        foreach (var (kind, live, copy, n) in Pending)
        {
            for (int i = 0; i < n; ++i)
                if (BitConverter.SingleToInt32Bits(copy[i]) != BitConverter.SingleToInt32Bits(live[i]))
                {
                    // Kind name = which READER whose input buffer this render overwrote.
                    Writers.Add(kind);
                    // One differing sample is enough to record the kind.
                    break;
                }
        }
        // Cleared so the next Watch starts a fresh set.
        Pending.Clear();
    }
}
