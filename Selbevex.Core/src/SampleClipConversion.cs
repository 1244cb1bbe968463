namespace Selbevex.Core;

/// <summary>
/// Retires the <b>Sample</b> module (<c>gen.wavebank</c>): every pattern clip
/// that played it becomes one or more <see cref="LoopClip"/>s that play its
/// wave directly, each carrying a <see cref="SampleClipSource"/>.
///
/// <para>The module's Speed, Reverse, Offset and One shot become the clip's
/// region and direction; its Fit decides the length the wave is measured at;
/// its Root and the pitch shifter in front of it become the clip's pitch.</para>
/// </summary>
public static class SampleClipConversion
{
    private const int OutputRate = 44100;
    private const string WaveBankTypeId = "gen.wavebank";
    private const string PitchShiftTypeId = "fx.pitchshift";
    private const float FitOff = 0f;
    private const float FitToNote = 2f;
    private const float KeepKeyOn = 1f;
    private const float KeepKeySong = 2f;

    /// <summary>
    /// Converts every channel that plays the Sample as the first device of
    /// its chain. A converted channel holds no Sample module any more, so a
    /// second pass finds nothing to do.
    ///
    /// <para>Records what was lost and what moved in
    /// <see cref="Song.ConversionNotes"/>.</para>
    /// </summary>
    public static List<ConversionNote> Convert(Song song, DateTime? at = null)
    {
        ArgumentNullException.ThrowIfNull(song);
        var now = at ?? DateTime.UtcNow;
        var notes = new List<ConversionNote>();
        var converted = new HashSet<Guid>();

        // Sample definitions minted per pattern and note, so clips rendered
        // from the same note of the same pattern can share one.
        var links = new Dictionary<(Guid Pattern, int Note), List<(Guid Id, SampleClipSource Shared)>>();

        foreach (var channel in song.Channels)
        {
            if (channel.IsMaster)
                continue;
            var report = new ChannelReport(
                string.IsNullOrEmpty(channel.CustomName) ? channel.Name : channel.CustomName,
                now);

            // Notes are collected only from channels that actually converted.
            if (ConvertChannel(song, channel, report, converted, links))
                notes.AddRange(report.Notes);
        }

        // A converted pattern that no clip in the song still plays is removed.
        if (converted.Count > 0)
        {
            // Gathered after every channel has converted, so a pattern still played by a channel
            // that kept its Sample survives the removal.
            var stillPlayed = new HashSet<Guid>(song.Channels
                .SelectMany(c => c.Clips).Where(c => c.PatternId != null)
                .Select(c => c.PatternId!.Value));
            song.Patterns.RemoveAll(p => converted.Contains(p.Id) && !stillPlayed.Contains(p.Id));
        }

        SampleClipLinks.Normalize(song);

        if (notes.Count > 0)
        {
            song.ConversionNotes ??= [];
            song.ConversionNotes.AddRange(notes);
            song.ConversionJustHappened = true;
        }
        return notes;
    }

    /// <returns>True when the Sample was found and retired in this channel.</returns>
    private static bool ConvertChannel(Song song, Channel channel, ChannelReport report,
        HashSet<Guid> convertedPatterns,
        Dictionary<(Guid Pattern, int Note), List<(Guid Id, SampleClipSource Shared)>> links)
    {
        // Only an inline generator at the head of the chain qualifies.
        if (channel.Chain.Count == 0 || channel.Chain[0] is not { Kind: ChainDeviceKind.Generator, Ref: null } generator)
            return false;
        var wavebanks = generator.Components.Where(c => c.ModuleTypeId == WaveBankTypeId).ToList();
        if (wavebanks.Count != 1)
            return false;
        var player = wavebanks[0];
        if (!IsWiredFromNotes(generator, player.Id, "sample", "pitch"))
            return false;
        if (WireInto(generator, player.Id, "file") is not null)
            return false;

        // A channel with no pattern clips is left as it is, and its report is discarded.
        var phraseClips = channel.Clips.Where(c => c.PatternId != null).ToList();
        if (phraseClips.Count == 0)
            return false;

        var shifter = generator.Components.FirstOrDefault(c => c.ModuleTypeId == PitchShiftTypeId);
        var device = new DeviceReading(song, channel, generator, player, shifter, report);

        var produced = new List<LoopClip>();
        foreach (var clip in phraseClips)
        {
            var pattern = song.Patterns.Find(p => p.Id == clip.PatternId);
            if (pattern is null)
                continue;
            foreach (var (rendered, index) in ConvertClip(song, device, clip, pattern))
            {
                // The index is the pattern's note position, 0 for a clip kept whole.
                Link(links, pattern.Id, index, rendered);
                produced.Add(rendered);
            }
            convertedPatterns.Add(pattern.Id);
        }
        // Every pattern clip leaves the channel; the sample clips take its place.
        foreach (var clip in phraseClips)
            channel.Clips.Remove(clip);
        channel.Clips.AddRange(produced);

        // A filed pattern that was converted, or that no clip on this channel
        // plays any more, is taken out of its folder.
        foreach (var patternId in channel.PatternFolders.SelectMany(f => f.PatternIds).ToList())
        {
            if (song.Patterns.Find(p => p.Id == patternId) is null)
                continue;
            if (convertedPatterns.Contains(patternId)
                || !channel.Clips.Any(c => c.PatternId == patternId))
            {
                // Adding an unplayed filed pattern to the converted set lets the song-wide cleanup
                // in Convert delete it once no channel plays it.
                convertedPatterns.Add(patternId);
                PatternBank.Unfile(channel, patternId);
            }
        }

        device.MoveExtrasAndRemoveGenerator();
        report.Summary(phraseClips.Count, produced.Count, device.Moved);
        return true;
    }

    /// <summary>Point a rendered clip at a sample definition of its pattern's
    /// note, minting a new one the first time that sample is heard there.</summary>
    private static void Link(
        Dictionary<(Guid Pattern, int Note), List<(Guid Id, SampleClipSource Shared)>> links,
        Guid patternId, int note, LoopClip clip)
    {
        if (clip.Sample is null)
            return;
        // A list per pattern note, because lanes can give the same note different sources in
        // different repeats; the first definition with matching shared fields is reused.
        if (!links.TryGetValue((patternId, note), out var lines))
            links[(patternId, note)] = lines = [];
        foreach (var (id, shared) in lines)
        {
            if (!SampleClipLinks.SameShared(shared, clip.Sample))
                continue;
            clip.SampleDefinitionId = id;
            return;
        }
        clip.SampleDefinitionId = Guid.NewGuid();
        lines.Add((clip.SampleDefinitionId.Value, SampleClipLinks.SharedOf(clip.Sample)));
    }

    /// <summary>
    /// One sample clip per note span the pattern clip sounds, across every
    /// repeat of the pattern inside the clip's window. A pattern of one note
    /// that fills it whole becomes a single clip in the pattern clip's place.
    /// </summary>
    private static IEnumerable<(LoopClip Clip, int NoteIndex)> ConvertClip(Song song, DeviceReading device,
        LoopClip clip, Pattern pattern)
    {
        int beatsPerBar = SongTiming.BeatsPerBar(song);
        // A bar is 192 ticks. Example: 4 beats per bar gives 48 ticks per beat.
        double ticksPerBeat = 192d / beatsPerBar;
        // At least one tick, so the repeat division below never divides by zero.
        double patternTicks = Math.Max(1, pattern.LengthBars * 192d);
        double ratio = ClipPlacementMath.TempoRatio(clip);
        int clipStart = ClipPlacementMath.EffectiveStartTick(clip);
        int clipLength = ClipPlacementMath.EffectiveLengthTicks(clip);
        double windowStart = clip.ContentOffsetTicks;
        // Clip ticks scaled by the tempo ratio into pattern ticks. Example: 192 clip ticks at
        // ratio 2 span 384 pattern ticks.
        double windowEnd = windowStart + clipLength * ratio;

        // A single note that starts at zero and lasts the whole pattern, whose
        // sample region is exactly one pattern long, keeps the clip as it was.
        if (pattern.Notes.Count == 1 && pattern.Notes[0] is { } whole
            && Math.Abs(whole.StartBeats) < 1e-9 && Math.Abs(whole.LengthBeats * ticksPerBeat - patternTicks) < 0.5)
        {
            double beat = clipStart / 192d * beatsPerBar;
            double endBeat = (clipStart + clipLength) / 192d * beatsPerBar;
            var whole0 = device.Read(whole, beat, 0, patternTicks, ratio, endBeat);
            // Kept whole only when the region is exactly one pattern long and not one-shot; a
            // content offset carries over only when the slice follows the notes.
            if (whole0 is not null && Math.Abs(whole0.Source.RegionTicks - patternTicks) < 1e-6 && !whole0.OneShotCap
                && (clip.ContentOffsetTicks == 0 || device.OffsetFromNotes))
            {
                var placed = Placed(clipStart, clipStart + clipLength);
                placed.ContentOffsetTicks = clip.ContentOffsetTicks;
                placed.TempoRatio = clip.TempoRatio;
                placed.Sample = whole0.Source;
                yield return (placed, 0);
                yield break;
            }
        }

        var placements = new List<(Note Note, double S, double E, double Elapsed)>();
        int firstRepeat = (int)Math.Floor(windowStart / patternTicks);
        // The ceiling can add a repeat that meets nothing; the intersection test drops its notes.
        int lastRepeat = (int)Math.Ceiling(windowEnd / patternTicks);
        for (int repeat = firstRepeat; repeat <= lastRepeat; repeat++)
        {
            double repeatStart = repeat * patternTicks;
            foreach (var note in pattern.Notes)
            {
                if (note.LengthBeats <= 0)
                    continue;
                double noteStart = repeatStart + note.StartBeats * ticksPerBeat;
                // A note that overruns the pattern is cut at the pattern end instead of spilling
                // into the next repeat.
                double noteEnd = Math.Min(repeatStart + (note.StartBeats + note.LengthBeats) * ticksPerBeat, repeatStart + patternTicks);
                var intersectionStart = Math.Max(noteStart, windowStart);
                var intersectionEnd = Math.Min(noteEnd, windowEnd);
                if (intersectionEnd <= intersectionStart)
                    continue;
                // Elapsed is how much of the note lies before the window, carried into the slice
                // offset.
                placements.Add((note, intersectionStart, intersectionEnd, intersectionStart - noteStart));
            }
        }
        // Sorted by onset so the single-voice cut below only has to compare neighbours.
        placements.Sort((a, b) => a.S.CompareTo(b.S));

        // With a single voice, a note that begins inside the previous one
        // cuts the previous one off at its onset.
        if (device.MaxVoices <= 1)
        {
            for (int i = 0; i + 1 < placements.Count; i++)
                if (placements[i + 1].S < placements[i].E && placements[i + 1].S > placements[i].S)
                    placements[i] = (placements[i].Note, placements[i].S, placements[i + 1].S, placements[i].Elapsed);
        }

        foreach (var (note, s, e, elapsed) in placements)
        {
            // Back from pattern ticks to song ticks by undoing the tempo ratio.
            double clipS = clipStart + (s - windowStart) / ratio;
            double clipE = clipStart + (e - windowStart) / ratio;
            double noteBeat = clipS / 192d * beatsPerBar;
            double noteTicks = note.LengthBeats * ticksPerBeat;
            double endBeat = clipE / 192d * beatsPerBar;
            var ev = device.Read(note, noteBeat, elapsed, noteTicks, ratio, endBeat);
            if (ev is null)
                continue;
            // A one-shot sample plays its region once: the clip ends at the
            // region's end instead of looping past it.
            if (ev.OneShotCap)
                clipE = Math.Min(clipE, clipS + ev.Source.RegionTicks / ratio);
            int noteStart = (int)Math.Round(clipS);
            // This is the end tick, held at least one tick past the start.
            int length = Math.Max(noteStart + 1, (int)Math.Round(clipE));
            var placed = Placed(noteStart, length);
            // Every converted clip keeps the pattern clip's tempo ratio.
            placed.TempoRatio = clip.TempoRatio;
            placed.Sample = ev.Source;
            yield return (placed, pattern.Notes.IndexOf(note));
        }
    }

    private static LoopClip Placed(int startTick, int endTick)
    {
        var (bar, bars) = TimeSelectionMath.WholeBarFootprint(startTick, endTick);
        // A clip on whole bars is described by Bar and LengthBars alone, with -1 in both tick
        // fields.
        bool onGrid = startTick % 192 == 0
            && (endTick - startTick) % 192 == 0;
        return new LoopClip
        {
            Bar = bar,
            LengthBars = bars,
            StartTick = onGrid ? -1 : startTick,
            LengthTicks = onGrid ? -1 : endTick - startTick,
        };
    }

    private static Wire? WireInto(ChainDevice device, Guid moduleId, string port)
        => device.Wires.FirstOrDefault(w => w.ToModuleId == moduleId && w.ToPortId == port);

    private static bool IsWiredFromNotes(ChainDevice device, Guid moduleId, string port, string notesPort)
        => device.Wires.Any(w => w.FromModuleId is null && w.FromPortId == notesPort
            && w.ToModuleId == moduleId && w.ToPortId == port);

    /// <summary>A lane's value at a beat, interpolated between points and
    /// held at the ends.</summary>
    private static double? LaneValueAt(AutomationLane lane, double beat)
    {
        var points = lane.Points;
        if (points.Count == 0)
            return null;
        // Before the first point the lane holds its first value; past the last it holds the last.
        if (beat <= points[0].Beats)
            return points[0].Value;
        for (int i = 1; i < points.Count; i++)
        {
            if (beat < points[i].Beats)
            {
                var prev = points[i - 1];
                var next = points[i];
                // Two points on the same beat would divide by zero without the floor.
                var span = Math.Max(1e-12, next.Beats - prev.Beats);
                return prev.Value + (next.Value - prev.Value) * ((beat - prev.Beats) / span);
            }
        }
        return points[^1].Value;
    }

    /// <summary>One note's sound, as the clip would play it.</summary>
    /// <param name="Source">What the clip plays.</param>
    /// <param name="OneShotCap">True when the player was one-shot, so the
    /// placement must not reach past the sample's region.</param>
    private sealed record NoteSample(SampleClipSource Source, bool OneShotCap);

    /// <summary>Length in frames of a bank entry, at its trimmed length where
    /// the bank recorded one.</summary>
    internal static long? SampleFrames(WaveBankEntry entry)
    {
        // Raw PCM is read as 4 bytes per frame, so at least 4 bytes are needed for one frame. A
        // WavPack header needs 16 bytes for the fields read below.
        long? total = (entry.Pcm is { Length: > 3 } pcm ? (long?)(pcm.Length / 4) : null)
            ?? (entry.PcmWv is { Length: >= 16 } wv ? WavPackTotalSamples(wv) : null);
        if (total == null)
            return entry.SourceLengthFrames > 0 ? entry.SourceLengthFrames : null;
        // A trimmed length caps the decoded total but never extends it.
        return entry.SourceLengthFrames > 0 ? Math.Min(total.Value, entry.SourceLengthFrames) : total.Value;
    }

    /// <summary>The total sample count stamped into a WavPack header, or null
    /// for a malformed or unstamped block.</summary>
    private static long? WavPackTotalSamples(byte[] wv)
    {
        if (wv[0] != (byte)'w' || wv[1] != (byte)'v' || wv[2] != (byte)'p' || wv[3] != (byte)'k')
            return null;
        uint low = BitConverter.ToUInt32(wv, 12);
        // The low word sits at bytes 12 to 15 and the high byte at 11; all ones in the low word
        // marks an unknown total.
        return low == 0xFFFFFFFFu ? null : ((long)wv[11] << 32) | low;
    }

    /// <summary>Everything the sample player's knobs and wires say, resolved
    /// once per channel, and the automation the channel holds for it, read
    /// per note by <see cref="Read"/>.</summary>
    private sealed class DeviceReading
    {
        private readonly Song _song;
        private readonly Channel _channel;
        private readonly ChainDevice _generator;
        private readonly ModuleInstance _player;
        private readonly ModuleInstance? _shifter;
        private readonly ChannelReport _report;
        private readonly bool _offsetFromNotes;
        private readonly bool _keyFromNotes;
        private readonly bool _velocityHeard;
        private readonly bool _compensatesSpeed;
        private readonly ModuleInstance? _factor;
        private readonly bool _lengthFromNotes;
        private readonly bool? _correction;
        private readonly double _shiftCents;
        private readonly int _barFrames;
        private readonly Dictionary<string, AutomationLane> _playerLanes = new();
        private readonly HashSet<string> _reportedLanes = new();
        private double _spanEnd;

        public int MaxVoices { get; }

        public List<string> Moved { get; } = [];

        /// <summary>True when the player's offset is fed by the notes, so
        /// each note carries its own slice.</summary>
        public bool OffsetFromNotes => _offsetFromNotes;

        public DeviceReading(Song song, Channel channel, ChainDevice generator,
            ModuleInstance player, ModuleInstance? shifter, ChannelReport report)
        {
            _song = song;
            _channel = channel;
            _generator = generator;
            _player = player;
            _shifter = shifter;
            _report = report;
            _barFrames = SongTiming.BarFrames(song, OutputRate);

            MaxVoices = generator.MaxVoices;

            _offsetFromNotes = IsWiredFromNotes(generator, player.Id, "offset", "noteOffset");
            _keyFromNotes = IsWiredFromNotes(generator, player.Id, "key", "pitch");
            _velocityHeard = generator.Wires.Any(w => w.FromModuleId is null && w.FromPortId == "velocity");
            _lengthFromNotes = IsWiredFromNotes(generator, player.Id, "length", "noteLength");

            // With two lanes on one control the later one wins.
            foreach (var lane in channel.AutomationLanes.Where(l => l.ModuleInstanceId == player.Id))
                _playerLanes[lane.ParamId] = lane;

            // A module other than the pitch shifter that modulates the player
            // is dropped: the clip keeps the knob value.
            foreach (var wire in generator.Wires.Where(
                         w => w.ToModuleId == player.Id && w.FromModuleId is not null))
            {
                var from = generator.Components.Find(c => c.Id == wire.FromModuleId);
                // Wires from the shifter are not reported: its effect becomes the clip's pitch.
                if (from is not null && from.Id != shifter?.Id)
                    report.Lost(Describe(from) + " → the sample player's " + wire.ToPortId
                        + " (modulation during the note; the clip keeps the knob value)");
            }

            if (shifter is not null)
            {
                float keepKey = Param(shifter, "keepKey", FitOff);
                bool on = Param(shifter, "on", FitOff) > 0.5f;
                var rateWire = WireInto(generator, shifter.Id, "rate");
                bool rateFromPlayer = rateWire is not null && rateWire.FromModuleId == player.Id;
                // The shifter compensates only when its rate comes straight from the player's rate
                // output.
                _compensatesSpeed = rateFromPlayer && rateWire!.FromPortId == "rate";
                // A multiplier between the player and the shifter's rate holds
                // the shift factor on its free input.
                string? factorPort = null;
                if (rateWire?.FromModuleId is { } fid
                    && generator.Components.Find(c => c.Id == fid) is { ModuleTypeId: "math.mul" } mul)
                {
                    var feedsA = WireInto(generator, mul.Id, "a");
                    var feedsB = WireInto(generator, mul.Id, "b");
                    // The multiplier counts only with exactly one input from the player and the
                    // other free.
                    if (feedsA?.FromModuleId == player.Id && feedsB is null)
                        factorPort = "b";
                    else if (feedsB?.FromModuleId == player.Id && feedsA is null)
                        factorPort = "a";
                    if (factorPort is not null)
                    {
                        _factor = mul;
                        rateFromPlayer = true;
                        var detWire = factorPort == "b" ? feedsA : feedsB;
                        _compensatesSpeed = detWire!.FromPortId == "rate";
                    }
                }
                // keepKey at 1.5 or above leaves correction null; from 0.5 up turns it on; below
                // that it is on only when the shifter is on and its rate comes from the player.
                _correction = keepKey >= 1.5f ? null : (keepKey >= 0.5f || (on && rateFromPlayer));
                if (on && rateWire is null)
                {
                    float rate = Math.Clamp(Param(shifter, "rate", 1f), 0.25f, 4f);
                    // A faster shifter rate lowers the pitch. Example: rate 2 gives -1200 cents.
                    // The clamp keeps the shift within ±2400 cents.
                    _shiftCents = -1200d * Math.Log2(rate);
                }
                if (on && _factor is not null)
                {
                    float factor = Math.Clamp(Param(_factor, factorPort!, 1f), 0.25f, 4f);
                    _shiftCents = -1200d * Math.Log2(factor);
                    MoveLanesToPitch(_factor.Id, factorPort!, "the shift factor's automation");
                }
                if (on && rateWire is null)
                    MoveLanesToPitch(shifter.Id, "rate", "the pitch shifter's rate automation");
            }
            else
                _correction = false;
        }

        /// <summary>What the clip plays for one note. <paramref name="onsetBeat"/>
        /// is the note's onset in song beats, where the player's lanes are
        /// read. <paramref name="elapsedTicks"/> is the note's own time before
        /// this span, carrying the progression onto the slice when the offset
        /// follows the note; <paramref name="noteTicks"/> is the note's length.</summary>
        public NoteSample? Read(Note note, double onsetBeat, double elapsedTicks, double noteTicks,
            double clipRatio, double endBeat = double.NaN)
        {
            // Must be set before any Value call: Value's movement check reads the span end stored
            // here. With no end beat the span is empty and no movement is reported.
            _spanEnd = double.IsNaN(endBeat) ? onsetBeat : endBeat;
            var bank = _song.WaveBank.Entries;
            if (bank.Count == 0)
                return null;
            double rawSample = Value("sample", note.Pitch, onsetBeat);
            // The sample index is floored and clamped, so an out-of-range value picks the first or
            // last entry.
            int index = Math.Clamp((int)Math.Floor(rawSample), 0, bank.Count - 1);
            var entry = bank[index];
            var sampleFrames = SampleFrames(entry);

            // Speed is floored above zero so the region division and the log below stay finite.
            double speed = Math.Max(0.0001, Value("speed", Param(_player, "speed", 1f), onsetBeat));
            float fit = (float)Value("fit", Param(_player, "fit", 1f), onsetBeat);
            bool reverse = Value("reverse", Param(_player, "reverse", FitOff), onsetBeat) >= 0.5;
            bool oneShot = Param(_player, "oneShot", FitOff) >= 0.5f;

            double offsetBase = _offsetFromNotes ? note.SliceOffset : Value("offset", Param(_player, "offset", FitOff), onsetBeat);
            offsetBase = Math.Clamp(offsetBase, 0, 1);
            // When the offset follows the notes, a span that starts partway into its note starts
            // further into the slice. Example: base 0.2, 48 of 192 ticks elapsed gives progress
            // 0.25 and offset 0.2 + 0.25 × 0.8 = 0.4.
            double progress = _offsetFromNotes && noteTicks > 0
                ? Math.Clamp(elapsedTicks / noteTicks, 0, 1) : 0;
            double offset = Math.Clamp(offsetBase + progress * (1 - offsetBase), 0, 1);
            // A reversed player is heard from its offset back to the start.
            double sliceStart = reverse ? 0 : offset;
            double sliceEnd = reverse ? offset : 1;
            if (sliceEnd - sliceStart <= 1e-9)
                return null; // the slice is empty, the engine is silent

            double bars;
            if (fit >= 1.5f && _lengthFromNotes)
            {
                // The sample is stretched over the rest of the note.
                bars = noteTicks * (1 - progress) / 192d;
            }
            else if (fit >= 0.5f)
            {
                double declaredBars = WaveBankMath.DeclaredOrLegacyBars(entry);
                if (declaredBars > 0)
                    bars = Math.Clamp(declaredBars, 0.25, 16);
                else if (sampleFrames is { } frames)
                {
                    int sampleRate = entry.SampleRate > 0 ? entry.SampleRate : OutputRate;
                    bars = WaveBankMath.FitBars(frames * (OutputRate / (double)sampleRate) / _barFrames);
                }
                else
                {
                    _report.Lost($"\"{entry.Name}\" has no length the song can read, so it was fitted to four bars");
                    bars = 4;
                }
            }
            else
            {
                if (sampleFrames is not { } frames)
                {
                    _report.Lost($"\"{entry.Name}\" plays at its own speed but its length is unknown, so it was fitted to four bars");
                    bars = 4;
                }
                else
                {
                    int sampleRate = entry.SampleRate > 0 ? entry.SampleRate : OutputRate;
                    // Seconds of audio turned into bars, then scaled by the clip's tempo ratio.
                    // Example: 88200 frames at 44100 Hz with 88200 frames per bar is 1 bar, or 2
                    // bars at ratio 2.
                    bars = frames / (double)sampleRate * OutputRate / _barFrames * clipRatio;
                }
            }

            // Region in content ticks. Example: half the wave, 2 bars, speed 2 gives 0.5 × 384 / 2
            // = 96 ticks.
            double region = (sliceEnd - sliceStart) * bars * 192d / speed;
            var source = new SampleClipSource
            {
                EntryId = entry.Id,
                RegionTicks = Math.Max(1, region),
                Reverse = reverse,
                PitchCorrection = _correction,
            };
            // A sub-slice of the wave.
            if (sliceStart > 0 || sliceEnd < 1)
            {
                // Only bounds that differ from the wave's own start or end are written; null
                // stands for the edge.
                source.RegionStartFraction = sliceStart > 0 ? sliceStart : null;
                source.RegionEndFraction = sliceEnd < 1 ? sliceEnd : null;
            }

            double cents = _shiftCents;
            // Unless pitch correction is off or the shifter already makes up
            // for the speed, the speed is heard as pitch.
            if (_correction != false && !_compensatesSpeed && Math.Abs(speed - 1) > 1e-6)
                cents += 1200 * Math.Log2(speed);
            float root = Param(_player, "root", 0f);
            if (_keyFromNotes && root > 0 && note.Pitch > 0)
                cents += (note.Pitch - root) * 100;
            source.PitchCents = (float)Math.Round(cents, 3);
            // Velocity becomes the clip's gain.
            if (_velocityHeard && note.Velocity > 0 && note.Velocity < 0.9999f)
                source.GainDb = (float)Math.Round(20 * Math.Log10(note.Velocity), 3);
            if (note.Bend is { Count: > 0 })
                _report.Lost("a pitch bend on a note (bend is not carried by a sample clip)");
            return new NoteSample(source, oneShot);
        }

        /// <summary>A lane's value at a beat (held at the ends), else the
        /// constant.</summary>
        private double Value(string port, double otherwise, double beat)
        {
            double value;
            if (_playerLanes.TryGetValue(port, out var lane) && LaneValueAt(lane, beat) is { } v)
                value = v;
            else
                return otherwise;
            // Each clip carries the value at its own start; movement during
            // the span is reported once per control.
            if (LaneMovesWithin(lane, beat, _spanEnd, value) && _reportedLanes.Add(port))
                _report.Lost($"automation of the sample player's {port} during a note (each clip keeps the value at its start)");
            return value;
        }

        private static bool LaneMovesWithin(AutomationLane lane, double from, double to, double atStart)
        {
            if (to <= from)
                return false;
            foreach (var point in lane.Points)
                if (point.Beats > from + 1e-9 && point.Beats < to - 1e-9 && Math.Abs(point.Value - atStart) > 1e-6)
                    return true;
            // Also catches a ramp that has no point inside the span.
            return LaneValueAt(lane, to - 1e-6) is { } end && Math.Abs(end - atStart) > 1e-6;
        }

        private static float Param(ModuleInstance module, string port, float fallback)
            => module.Params.TryGetValue(port, out var v) ? v : fallback;

        private static string Describe(ModuleInstance module)
            => string.IsNullOrWhiteSpace(module.Name) ? module.ModuleTypeId : module.Name;

        /// <summary>
        /// Moves the lanes that automated a pitch factor onto the channel's
        /// Sample pitch lane, turning each factor into cents.
        /// </summary>
        private void MoveLanesToPitch(Guid moduleId, string port, string what)
        {
            foreach (var lane in _channel.AutomationLanes
                         .Where(l => l.ModuleInstanceId == moduleId && l.ParamId == port).ToList())
            {
                lane.ModuleInstanceId = null;
                lane.ParamId = "sample.pitch";
                lane.Transform = LaneTransform.None;
                foreach (var point in lane.Points)
                    point.Value = (float)Math.Round(
                        -1200d * Math.Log2(Math.Clamp(point.Value, 0.25f, 4f)), 3);
                _report.Moved($"{what}, now the channel's Sample pitch lane");
            }
        }

        /// <summary>
        /// Moves the generator's other modules into an Effect device that takes
        /// the generator's place in the chain, listing each in the note, and
        /// removes the generator. Modules that only fed the player, the pitch
        /// shifter or the shift factor go with them.
        /// </summary>
        public void MoveExtrasAndRemoveGenerator()
        {
            var core = new HashSet<Guid> { _player.Id };
            if (_shifter is not null) core.Add(_shifter.Id);
            if (_factor is not null) core.Add(_factor.Id);
            var extras = _generator.Components.Where(c => !core.Contains(c.Id)).ToList();
            // A module that only fed the retired modules goes with them.
            extras.RemoveAll(m =>
            {
                // The Any keeps a module with no outgoing wires; without it All would pass on an
                // empty set and drop it.
                bool vanishes = _generator.Wires.Where(w => w.FromModuleId == m.Id)
                    .All(w => w.ToModuleId.HasValue && core.Contains(w.ToModuleId.Value))
                    && _generator.Wires.Any(w => w.FromModuleId == m.Id);
                if (vanishes)
                    _report.Lost($"{Describe(m)} (it only modulated the sample player)");
                return vanishes;
            });
            ChainDevice? moved = null;
            if (extras.Count > 0)
            {
                var extraIds = new HashSet<Guid>(extras.Select(m => m.Id));
                moved = new ChainDevice
                {
                    Name = (string.IsNullOrWhiteSpace(_generator.Name) ? "Instrument" : _generator.Name) + " (from instrument)",
                    Kind = ChainDeviceKind.Effect,
                    Category = _generator.Category,
                    Components = extras,
                };
                foreach (var wire in _generator.Wires)
                {
                    bool inside = wire.ToModuleId is { } toId && extraIds.Contains(toId);
                    bool fromExtra = wire.FromModuleId is { } fromId && extraIds.Contains(fromId);
                    bool fromCore = wire.FromModuleId is { } cf && core.Contains(cf);
                    bool terminal = wire.ToModuleId is null;
                    if (fromExtra && (inside || terminal))
                        moved.Wires.Add(wire);
                    else if (inside && fromCore && wire.FromPortId is "outL" or "outR")
                        // The player's output becomes the effect's input.
                        moved.Wires.Add(new Wire { FromModuleId = null, ToModuleId = wire.ToModuleId,
                            FromPortId = wire.FromPortId == "outL" ? "inL" : "inR", ToPortId = wire.ToPortId });
                    else if (inside && fromCore)
                    {
                        // Any other feed from the retired modules is set to 1.
                        var taker = extras.First(m => m.Id == wire.ToModuleId);
                        taker.Params[wire.ToPortId] = 1f;
                        _report.Lost($"the sample player's {wire.FromPortId} → {Describe(taker)} {wire.ToPortId} (set to 1)");
                    }
                    else if (inside)
                    {
                        if (wire.FromModuleId is null)
                        {
                            var taker = extras.First(m => m.Id == wire.ToModuleId);
                            if (wire.FromPortId == "gate")
                            {
                                taker.Params[wire.ToPortId] = 1f;
                                _report.Lost($"notes.gate → {Describe(taker)} {wire.ToPortId} (now held open)");
                            }
                            else
                                _report.Lost($"notes.{wire.FromPortId} → {Describe(taker)} {wire.ToPortId} (keeps its knob value)");
                        }
                    }
                }
                // With no wire reaching the device's outputs, a pass-through keeps the channel's
                // signal flowing.
                if (!moved.Wires.Any(w => w.ToModuleId is null))
                {
                    moved.Wires.Add(new Wire { FromModuleId = null, FromPortId = "inL", ToPortId = "outL" });
                    moved.Wires.Add(new Wire { FromModuleId = null, FromPortId = "inR", ToPortId = "outR" });
                }
                foreach (var m in extras) Moved.Add(Describe(m));
            }

            // Lanes aimed at the retired modules have nothing left to move.
            _channel.AutomationLanes.RemoveAll(l => l.ModuleInstanceId is { } id && core.Contains(id));

            // Checked before the chain changes, because the default flow wires are derived from
            // the chain as it stands.
            bool defaultWiring = WiresEqual(_channel.Wires, ChainMath.DefaultFlowWires(_channel.Chain));
            _channel.Chain.RemoveAt(0);
            if (moved is not null)
                _channel.Chain.Insert(0, moved);

            if (defaultWiring)
                _channel.Wires = ChainMath.DefaultFlowWires(_channel.Chain);
            else
            {
                int before = _channel.Wires.Count;
                _channel.Wires.RemoveAll(w => w.FromModuleId == _generator.Id || w.ToModuleId == _generator.Id);
                if (_channel.Wires.Count != before)
                    _report.Lost("custom routing to or from the instrument device");
                if (moved is not null)
                    foreach (var w in ChainMath.DefaultFlowWires(_channel.Chain).Where(
                        w => w.FromModuleId == moved.Id || w.ToModuleId == moved.Id))
                        _channel.Wires.Add(w);
            }
        }

        private static bool WiresEqual(List<Wire> a, List<Wire> b)
        {
            if (a.Count != b.Count) return false;
            var set = new HashSet<string>(a.Select(Key));
            return b.All(w => set.Contains(Key(w)));
        }

        private static string Key(Wire w)
            => w.FromModuleId + ":" + w.FromPortId + ">" + w.ToModuleId + ":" + w.ToPortId;
    }

    private sealed class ChannelReport
    {
        private readonly string _channel;
        private readonly DateTime _at;
        private readonly HashSet<string> _said = new();

        public List<ConversionNote> Notes { get; } = new();

        public ChannelReport(string channel, DateTime at)
        {
            _channel = channel;
            _at = at;
        }

        public void Lost(string what)
        {
            // Lost and Moved share one set, so the same text is recorded once per channel.
            if (!_said.Add(what))
                return;
            Notes.Add(new ConversionNote { At = _at, Channel = _channel, Text = "Dropped: " + what, Lost = true });
        }

        public void Moved(string what)
        {
            if (!_said.Add(what))
                return;
            Notes.Add(new ConversionNote { At = _at, Channel = _channel, Text = "Kept: " + what });
        }

        public void Summary(int patternClips, int sampleClips, List<string> movedModules)
        {
            var text = patternClips + (patternClips == 1 ? " clip" : " clips")
                + " → " + sampleClips + (sampleClips == 1 ? " sample clip" : " sample clips");
            if (movedModules.Count > 0)
                text += ". Moved to effects: " + string.Join(", ", movedModules);
            // The summary goes first, ahead of the details already recorded.
            Notes.Insert(0, new ConversionNote { At = _at, Channel = _channel, Text = text });
        }
    }
}
