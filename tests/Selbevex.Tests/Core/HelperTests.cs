/*
 * Checks several small helpers in one test. It covers window-size text that is parsed and fitted
 * to a screen, and a compaction scheduler driven by frame snapshots. It also covers a reveal
 * timer, the static keyboard-jamming switch, explorer search, an edit re-render debouncer, a
 * field-framed hash and a listing's labels. Each block builds its own object, except keyboard
 * jamming. That one is static, so its repaint handler is removed in a finally block to keep it
 * from leaking into other tests.
 */
using Selbevex.Core;

namespace Selbevex.Tests.Core;

public class HelperTests
{
    /// <summary>
    /// Builds a frame with quiet defaults: not loading, rendering or playing, last input 10 s ago,
    /// no bounces and zero bytes. Each call then overrides only the condition that the next
    /// assertion depends on.
    /// </summary>
    private static SettleCompaction.Frame F(double seconds, bool loading = false, bool rendering = false, bool audio = false, double sinceInput = 10, int bounces = 0, long bytes = 0)
        => new(TimeSpan.FromSeconds(seconds), loading, rendering, audio, TimeSpan.FromSeconds(sinceInput), bounces, bytes);

    [Fact]
    public void Screen_helpers_answer_as_their_rules_say()
    {
        // Preferences window size: remembered, refused and fitted.
        Assert.Equal("820x681", PreferencesWindowSize.Format(820.4f, 680.6f));
        // Parsing tolerates surrounding spaces and an upper-case X.
        Assert.True(PreferencesWindowSize.TryParse(" 900X700 ", out var w, out var h) && (w, h) == (900f, 700f));
        // Text with three parts is refused, and so is text with a non-number side.
        Assert.False(PreferencesWindowSize.TryParse("820x680x1", out _, out _));
        Assert.False(PreferencesWindowSize.TryParse("NaNx5", out _, out _));
        Assert.Equal((900f, 700f), PreferencesWindowSize.Fit("900x700", 1920, 1080));
        Assert.Equal((700f, 600f), PreferencesWindowSize.Fit("600x500", 700, 600));
        // A size that fits the screen is kept. For 600x500 on a 700x600 screen the expected answer
        // is the whole screen. A width of 2000 on a 1920 screen falls back to 820x680.
        Assert.Equal((820f, 680f), PreferencesWindowSize.Fit("2000x700", 1920, 1080));

        // Compaction after a song load settles: not while busy, playing, typing, or too soon after the last.
        var settle = new SettleCompaction();
        Assert.Null(settle.Tick(F(0)));
        Assert.Equal("startup", settle.Tick(F(1.5)));
        Assert.Null(settle.Tick(F(2, loading: true)));
        // The load ended at 3 s, which arms the "song opened" reason, but it does not fire yet.
        Assert.Null(settle.Tick(F(3)));
        Assert.Equal("song opened", settle.Armed);
        Assert.Null(settle.Tick(F(4.5, audio: true)));
        Assert.Null(settle.Tick(F(4.6, sinceInput: 1)));
        Assert.Null(settle.Tick(F(4.7)));
        // At 32 s no frame condition blocks, so the armed reason fires.
        Assert.Equal("song opened", settle.Tick(F(32)));
        settle.Collected(0);
        Assert.Null(settle.Tick(F(33, rendering: true)));
        Assert.Null(settle.Tick(F(34)));
        // The end of rendering leaves nothing armed.
        Assert.Null(settle.Tick(F(70, bytes: 1024)));
        Assert.Null(settle.Armed);
        // The bounce count rising from 0 to 1 fires at once. Count is 3: startup, song opened and
        // this one.
        Assert.Equal(("bounce renderer released", 3), (settle.Tick(F(71, bounces: 1, bytes: 1024)), settle.Count));

        var reveal = new RevealDelay(0.5);
        Assert.False(reveal.Elapsed(100, 1000));
        Assert.True(reveal.Running);
        // With a 0.5 s delay, the first call at 100 starts the timer. The call at 600 comes 500
        // later, so it reports elapsed. With 0 as the second argument, the same time does not
        // count.
        Assert.True(reveal.Elapsed(600, 1000));
        Assert.False(reveal.Elapsed(600, 0));
        reveal.Reset();
        // After Reset the timer restarts from 700.
        Assert.False(reveal.Elapsed(700, 1000));

        // Keyboard jamming is global: it starts on and repaints only on a real change.
        var repaints = 0;
        void Repaint() => repaints++;
        KeyboardJamming.Changed += Repaint;
        try
        {
            KeyboardJamming.On = true;
            Assert.False(KeyboardJamming.Toggle());
            Assert.False(KeyboardJamming.ShortcutGivesWay);
            Assert.True(KeyboardJamming.Toggle());
            // Setting On to true is no change because the switch starts on, so only the two
            // toggles repaint.
            Assert.Equal(2, repaints);
            Assert.Equal("A plays a note while keyboard jamming is on (Ctrl+J to turn it off)", KeyboardJamming.BlockedHint("A"));
        }
        finally { KeyboardJamming.Changed -= Repaint; }

        // A blank query matches even a null field, but a real query never matches null.
        Assert.True(ExplorerSearch.Matches("  ", null));
        Assert.False(ExplorerSearch.Matches("x", null));
        // The query is trimmed and compared without case. Each hit is returned with its index and
        // its matching text, taken from the strings the selector gives, which may include null.
        Assert.Equal([(1, "Bass"), (2, "sub bass")], ExplorerSearch.Filter(["Lead", "Bass", "sub bass"], " BASS ", s => [s, null]));

        // Re-render debounce: the quiet period, gestures, their stale ceiling, and one render per key.
        var debounce = new EditRenderDebounce<int, string>();
        var due = new List<string>();
        Assert.False(debounce.IsHolding(0));
        debounce.MarkEdit(1000);
        debounce.Defer(1, "a");
        // Deferring twice under key 1 keeps only the later value, "b".
        debounce.Defer(1, "b");
        debounce.Defer(2, "c");
        Assert.Equal(0, debounce.TryTakeDue(1399, due));
        // The edit was marked at 1000. Nothing is due at 1399, but both keys are due at 1400.
        Assert.Equal(2, debounce.TryTakeDue(1400, due));
        Assert.Equal(["b", "c"], due);
        var drag = new object();
        debounce.BeginGesture(drag, 2000);
        debounce.BeginGesture(drag, 2100);
        debounce.Defer(1, "d");
        Assert.True(debounce.IsHolding(5000));
        // By 12100, 10 s after the second begin, the gesture no longer holds renders.
        Assert.False(debounce.IsHolding(12100));
        debounce.EndGesture(new object());
        // Ending with an object that never began a gesture leaves the real one active.
        Assert.True(debounce.GestureActive);
        debounce.EndGesture(drag);
        Assert.Equal(1, debounce.TryTakeDue(2200, due));

        // FNV-1a: the standard vectors, and field framing.
        var empty = DeterministicHash.Create();
        Assert.Equal(unchecked((long)0xcbf29ce484222325UL), empty.ToHash());
        var a = DeterministicHash.Create();
        a.AddBytes("a"u8);
        Assert.Equal(unchecked((long)0xaf63dc4c8601ec8cUL), a.ToHash());
        var (nul, blank) = (DeterministicHash.Create(), DeterministicHash.Create());
        nul.Add((string)null);
        blank.Add("");
        // A null string and an empty string hash differently.
        Assert.NotEqual(nul.ToHash(), blank.ToHash());
        var (ab, a_b, longText) = (DeterministicHash.Create(), DeterministicHash.Create(), DeterministicHash.Create());
        ab.Add("ab"); ab.Add("");
        a_b.Add("a"); a_b.Add("b");
        longText.Add(new string('é', 300));
        // Field framing keeps "ab" plus "" apart from "a" plus "b".
        Assert.NotEqual(ab.ToHash(), a_b.ToHash());
        Assert.NotEqual(0, longText.ToHash());

        var listing = new InstalledListing { Name = "Pad", AuthorName = " ", Bytes = 1536 };
        // 1536 bytes over 1024 gives 1.5 KB, and a blank author shows as "unknown".
        Assert.Equal(("1.5 KB", "unknown"), (listing.SizeLabel, listing.ByLine));
    }
}
