using System.Text.Json;

namespace Selbevex.Audio;

/// <summary>
/// Worker half of the query back-channel (SCRIPT_HOST.md "Worker queries"). Owns the serialised
/// query set on the request side and, on the reply side, maintains an O(1) key-to-value index.
///
/// A query set is re-sent only when it CHANGES: <see cref="Next"/> builds a new set only when the
/// requested keys differ from the last call's, and otherwise answers with empty JSON - i.e.
/// "keep using whatever you sent before". The request carries a running <see cref="SentVersion"/>;
/// replies echo it back, and <see cref="Apply"/> ignores a status computed against a set the worker
/// no longer holds. The answering thread reads the same value back through
/// <see cref="WorkerStatusPacket.QueryVersion"/>, letting it skip re-parsing a set it already holds.
///
/// Thread ownership: the worker owns the request half, the answering thread owns the reply half.
/// </summary>
public sealed class WorkerQueryTable
{
    /// <summary>Samples kept per tap query.</summary>
    private const int TapLength = 2048;

    // ---- request side (worker thread) -----------------------------------------------
    private readonly HashSet<string> _lastSent = new();
    /// <summary>Sent query sets by version, which the answering thread turns into its key index.</summary>
    private readonly Dictionary<int, string[]> _sent = new();
    private int _nextVersion;

    // ---- reply side (answering thread only) -----------------------------------------
    /// <summary>The query version whose parsed set <see cref="_index"/> describes, or -1.</summary>
    private int _answeredVersion = -1;
    private Dictionary<string, int> _index = new();   // query key -> [key * 3 .. +3)
    private float[] _values = Array.Empty<float>();   // [present, a, b] per key
    private Dictionary<string, int> _tapIndex = new(); // tap query key -> [tap * TapLength .. +TapLength)
    private float[] _taps = Array.Empty<float>();

    /// <summary>The version the last request built carries. It is not set back by
    /// <see cref="Reset"/>, so versions stay unique across worker resets.</summary>
    public int SentVersion => _nextVersion;

    /// <summary>Forgets every sent set and every received value, so the next <see cref="Next"/>
    /// call sends its set again.</summary>
    public void Reset()
    {
        _lastSent.Clear();
        lock (_sent) _sent.Clear();
        _answeredVersion = -1;
        // Fresh containers are assigned instead of cleared so the reply side holds no arrays sized
        // for a previous set.
        _index = new Dictionary<string, int>();
        _values = Array.Empty<float>();
        _tapIndex = new Dictionary<string, int>();
        _taps = Array.Empty<float>();
    }

    /// <summary>Returns the JSON payload for the current request: the serialised set when the
    /// wanted keys changed, otherwise "" (the script keeps its last set).</summary>
    public string Next(IReadOnlyCollection<string> wanted)
    {
        // Identical key set as last call -> keep using the script's current one.
        if (_sent.Count > 0 && _lastSent.SetEquals(wanted)) return "";

        _lastSent.Clear();
        _lastSent.UnionWith(wanted);

        var deque = new string[wanted.Count];
        int i = 0;
        foreach (var k in wanted) deque[i++] = k;

        // The version is raised before storing, so the first set sent carries 1 and -1 never
        // matches a sent set.
        _nextVersion++;
        lock (_sent)
        {
            _sent[_nextVersion] = deque;

            // Cap the map at 16 sets by dropping the oldest, so a long-lived worker can't accumulate
            // orphan versions.
            if (_sent.Count > 16)
            {
                int minKeep = int.MaxValue;
                // With versions 1 through 17 held, the lowest, 1, is removed, leaving 16.
                foreach (var v in _sent.Keys) if (v < minKeep) minKeep = v;
                _sent.Remove(minKeep);
            }
        }

        return JsonSerializer.Serialize(deque);
    }

    /// <summary>Answering-thread only. Installs the reply's values into the index, re-parsing keys
    /// first when the packet answers a request we have not parsed yet. A status computed against a
    /// set the worker no longer holds is ignored.</summary>
    public void Apply(WorkerStatusPacket packet)
    {
        int version = packet.QueryVersion;

        // Re-parsing happens only when the version changes, so repeated replies for the same set
        // reuse the index and arrays.
        if (version != _answeredVersion)
        {
            string[] deque;
            lock (_sent)
            {
                if (!_sent.TryGetValue(version, out deque))
                    return; // stale reply for a set the worker no longer sends
            }
            var index = new Dictionary<string, int>(deque.Length);
            var tapIndex = new Dictionary<string, int>();
            for (int i = 0; i < deque.Length; i++)
            {
                index[deque[i]] = i;
                var query = WorkerQuerySet.Parse(deque[i]);
                // Only tap queries with a non-empty id get a window; tap slots are numbered in set
                // order, so the third tap owns floats 2*2048 through 3*2048-1.
                if (query.Kind == WorkerQueryKind.Tap && query.Id.Length > 0)
                    tapIndex[deque[i]] = tapIndex.Count;
            }
            _index = index;
            _tapIndex = tapIndex;
            // Each key takes three floats: a presence flag, then a and b. Two keys need six
            // floats.
            _values = new float[deque.Length * 3];
            _taps = new float[tapIndex.Count * TapLength];
            _answeredVersion = version;

            // Versions only ever add, so everything below this one is an orphan: drop it.
            var stale = new List<int>();
            // Versions below the one just answered can no longer arrive as a matching reply, so
            // their sets are removed; the answered set and any newer ones stay.
            lock (_sent)
            {
                foreach (var v in _sent.Keys) if (v < version) stale.Add(v);
                foreach (var v in stale) _sent.Remove(v);
            }
        }

        var flat = packet.Values;
        // A reply whose flat value count does not match three floats per key of the answered set
        // is dropped whole, so the previous values stay in place rather than being misread.
        if (flat.Length != _values.Length) return;
        flat.CopyTo(_values);

        var taps = packet.Taps;
        // Taps are copied independently of values; a size mismatch here keeps the old tap windows
        // while the values above still update.
        if (taps.Length == _taps.Length) taps.CopyTo(_taps);
    }

    /// <summary>Copies the latest tap samples for <paramref name="key"/> into the end of
    /// <paramref name="dest"/>, zeroing any part of it longer than the kept window. Returns false
    /// when the key has no value or is not a tap query.</summary>
    public bool TryGetTap(string key, Span<float> dest)
    {
        if (!TryGet(key, out _, out _) || !_tapIndex.TryGetValue(key, out int tap)) return false;
        int count = Math.Min(dest.Length, TapLength);
        // With a 3000-float destination, count is 2048 and the first 952 floats are zeroed.
        int pad = dest.Length - count;
        dest.Slice(0, pad).Clear();
        // The newest samples sit at the end of each window, so a 512-float destination receives
        // the last 512 of the 2048 kept.
        _taps.AsSpan(tap * TapLength + (TapLength - count), count).CopyTo(dest.Slice(pad));
        return true;
    }

    /// <summary>Reads the latest value for <paramref name="key"/>. <paramref name="a"/> and
    /// <paramref name="b"/> come back zeroed when the key is unknown to the worker (answer = nil).</summary>
    public bool TryGet(string key, out float a, out float b)
    {
        a = b = 0f;
        if (!_index.TryGetValue(key, out int slot)) return false;
        int o = slot * 3;
        // A zero presence flag means the worker had no answer for this key.
        if (_values[o] == 0f) return false;
        a = _values[o + 1]; b = _values[o + 2];
        return true;
    }
}
