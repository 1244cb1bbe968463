/*
 * Runs the usage telemetry pieces end to end. A performance window is summarised into one event, a
 * capped queue batches events of one session into a JSON request body, pending events are saved
 * and restored across a restart, and disabling the queue is checked. The second test covers the
 * property sanitiser, the request size cap, the module id labels and the bug-report helpers that
 * build the portal query and the draft and check bodies and read the replies. Both tests use a
 * fixed clock, so ages and timestamps repeat.
 */
using System.Text;
using System.Text.Json;
using Selbevex.Core;

namespace Selbevex.Tests.Core;

public class UsageTests
{
    private static readonly DateTime Now = new(2024, 6, 15, 12, 0, 0, DateTimeKind.Utc);
    /// <summary>
    /// Builds an event ageDays before Now with app version "2.1" and sanitised props.
    /// </summary>
    private static UsageEvent Event(string name, string session = "s1", int ageDays = 0, params (string, object)[] props)
        => new(Now.AddDays(-ageDays), name, session, "2.1", UsageProps.Sanitise(props));

    [Fact]
    public void Usage_events_queue_batch_into_a_request_body_and_survive_a_restart()
    {
        var queue = new UsageEventQueue(capacity: 4);
        var perf = new UsagePerfWindow();
        // 120 frames at 60 fps make 2 s, the single 5 s frame is a stall, and 30 frames at 30 fps
        // make 1 s.
        for (int i = 0; i < 120; i++) perf.AddFrame(1 / 60.0);
        perf.AddFrame(5);
        for (int i = 0; i < 30; i++) perf.AddFrame(1 / 30.0);
        perf.AddAudio(0.004, 0.010);
        perf.AddAudio(0.012, 0.010);
        perf.AddXruns(2);
        var row = perf.Take();
        // The stall is left out of both frames and time, so 150 frames over 3 s give fpsAvg 50;
        // loads are 0.004/0.010 = 0.4 and 0.012/0.010 = 1.2, which gives average 0.8 and max 1.2.
        Assert.Equal([("fpsAvg", (object)50.0), ("fpsMin", 30.0), ("measuredSec", 3.0), ("audioLoadAvg", 0.8), ("audioLoadMax", 1.2), ("audioSec", 0.0), ("xruns", 2L)], row);
        // Take empties the window, so a second call has nothing to report.
        Assert.Null(perf.Take());

        Assert.True(queue.Enqueue(new UsageEvent(Now, "perf", "s1", "2.1", UsageProps.Sanitise(row))));
        queue.Enqueue(Event("open", props: [("song", "Rich"), ("tracks", 3), ("beta", true)]));
        queue.Enqueue(Event("close", session: "s2"));
        // The batch holds only the first session's events, so the s2 close stays queued.
        var batch = queue.NextBatch(new UsageEnvelope("install-1", "desktop", "Linux"));
        Assert.Equal(2, batch.Count);
        using (var body = JsonDocument.Parse(batch.Json))
        {
            var root = body.RootElement;
            // Session id and app version come from the events; install id and OS come from the
            // envelope.
            Assert.Equal(("install-1", "s1", "2.1", "Linux"), (root.GetProperty("installId").GetString(), root.GetProperty("sessionId").GetString(), root.GetProperty("appVersion").GetString(), root.GetProperty("os").GetString()));
            var open = root.GetProperty("events")[1];
            // Times are UTC with a Z suffix, and a bool prop is written as 1.
            Assert.Equal(("open", "2024-06-15T12:00:00Z", "Rich", 3, 1), (open.GetProperty("name").GetString(), open.GetProperty("t").GetString(),
                open.GetProperty("props").GetProperty("song").GetString(), open.GetProperty("props").GetProperty("tracks").GetInt32(), open.GetProperty("props").GetProperty("beta").GetInt32()));
        }
        // Removing the sent batch leaves only the close event.
        queue.Remove(batch);
        Assert.Equal(["close"], queue.Snapshot().Select(e => e.Name));

        // Pending events are saved and restored ahead of new ones, expired ones dropped, the cap kept.
        queue.Enqueue(Event("old", ageDays: 8));
        // The saved text holds the close event and the eight-day-old event.
        var saved = queue.SerializePending();
        var restarted = new UsageEventQueue(capacity: 3);
        restarted.Enqueue(Event("new"));
        restarted.Enqueue(Event("newer"));
        // The eight-day-old event is dropped as expired, so one event is restored, and it goes
        // ahead of the events already queued.
        Assert.Equal(1, restarted.RestorePending(saved, Now));
        Assert.Equal(["close", "new", "newer"], restarted.Snapshot().Select(e => e.Name));
        // The original queue prunes the same old event.
        Assert.Equal(1, queue.PruneExpired(Now));
        restarted.Enqueue(Event("newest"));
        // A fourth event into a queue of three keeps the count at the cap and counts one drop.
        Assert.Equal((3, 1L), (restarted.Count, restarted.Dropped));
        restarted.Enabled = false;
        Assert.False(restarted.Enqueue(Event("x")));
        // Disabling empties the queue and blocks restores as well as new events.
        Assert.Equal((0, 0), (restarted.Count, restarted.RestorePending(saved, Now)));
    }

    [Fact]
    public void Usage_limits_and_bug_report_requests_follow_their_rules()
    {
        var props = UsageProps.Sanitise([(" k ", "v"), ("k", "again"), ("", 1), ("nan", double.NaN), ("nan", 2.5), ("date", new DateTime(2024, 1, 2)), (new string('x', 40), 1)]);
        // Keys are trimmed and cut to 32 characters, a repeated key keeps its first value, an
        // empty key is dropped, a DateTime becomes text and numbers carry no Text.
        Assert.Equal([("k", "v"), ("nan", null), ("date", "01/02/2024 00:00:00"), (new string('x', 32), null)], props.Select(p => (p.Key, p.Text)));
        // Truncation does not split a surrogate pair, so "a" plus an emoji cut to 2 keeps only
        // "a".
        Assert.Equal(("ab", "a"), (UsageProps.Truncate("abc", 2), UsageProps.Truncate("a😀", 2)));
        // Three hundred events with about 480 characters of props each are far more than one
        // request may carry.
        var big = Enumerable.Range(0, 300).Select(i => Event("e", props: [("a", new string('y', 120)), ("b", new string('y', 120)), ("c", new string('y', 120)), ("d", new string('y', 120))])).ToList();
        var batch = UsagePayload.Build(new UsageEnvelope("i", "p", new string('o', 500)), big);
        Assert.InRange(batch.Json.Length, 60_000, UsageTelemetryLimits.MaxBytesPerRequest);
        // Build stops adding events before the byte cap, so fewer than 300 go in, yet the body
        // passes 60,000 characters.
        Assert.True(batch.Count < 300);
        // No events gives no batch.
        Assert.Null(UsagePayload.Build(new UsageEnvelope("i", "p", "o"), []));
        // Expected labels in order: a store reference, a factory name that is trimmed, lowercased
        // and prefixed, a user definition whose lookup is blank, and a plain device.
        Assert.Equal(("store", "factory:reverb", "user", "builtin"), (
            UsageModuleId.For(new ChainDevice { Ref = new ModuleRef() }, _ => null, _ => false),
            UsageModuleId.For(new ChainDevice { Name = " Reverb " }, _ => null, n => n.Trim() == "Reverb"),
            UsageModuleId.For(new ChainDevice { SourceDefinitionId = Guid.NewGuid() }, _ => " ", _ => false),
            UsageModuleId.For(new ChainDevice(), _ => null, _ => true)));

        // Bug reports: the portal link, the draft and check bodies, and reading the replies.
        Assert.Equal("https://bugs.example/?raise=bug&version=Unreleased&platform=Web%20%E2%80%94%20Edge&title=" + new string('t', 200),
            BugReport.QueryUrl("bug", "dev", BugReport.BrowserEnvironment("Mozilla/5.0 Chrome/120 Safari/537 Edg/120"), new string('t', 250)));
        // The iOS Firefox and Chrome tokens win over a Safari token, a Safari with Version/ is
        // Safari, and null is Other.
        Assert.Equal([BugReport.Environments.Firefox, BugReport.Environments.Chrome, BugReport.Environments.Safari, BugReport.Environments.Other],
            new[] { "FxiOS/1", "CriOS/1 Safari/1", "Version/17 Safari/605", null }.Select(BugReport.BrowserEnvironment));
        // A null title becomes "Unnamed problem", a null environment becomes "Other", and an empty
        // description is left out.
        using (var draft = JsonDocument.Parse(BugReport.DraftPayload("bug", null, "at X()", "2.1", null, description: "", severity: "high")))
        {
            var root = draft.RootElement;
            Assert.Equal(("Unnamed problem", "2.1", "Other", "at X()", "high", false), (root.GetProperty("title").GetString(), root.GetProperty("appVersion").GetString(),
                root.GetProperty("environment").GetString(), root.GetProperty("stackTrace").GetString(), root.GetProperty("severity").GetString(), root.TryGetProperty("description", out _)));
        }
        // A null stack trace is sent as an empty string.
        Assert.Equal("{\"stackTrace\":\"\"}", BugReport.CheckPayload(null));
        // A blank url or a reply that is not an object gives null.
        Assert.Equal(("https://bugs.example/d/1", null, null), (BugReport.DraftUrlFrom("{\"url\":\"https://bugs.example/d/1\"}"), BugReport.DraftUrlFrom("{\"url\":\" \"}"), BugReport.DraftUrlFrom("[]")));
        // raised must be a JSON bool and occurrences a number: a string raised gives (false, 0), a
        // string count gives 0, and non-JSON or an array gives (false, 0).
        Assert.Equal((true, 4), BugReport.KnownFrom("{\"raised\":true,\"occurrences\":4}"));
        Assert.Equal((false, 0), BugReport.KnownFrom("{\"raised\":\"true\",\"occurrences\":4}"));
        Assert.Equal((true, 0), BugReport.KnownFrom("{\"raised\":true,\"occurrences\":\"4\"}"));
        Assert.Equal((false, 0), BugReport.KnownFrom("nope"));
        Assert.Equal((false, 0), BugReport.KnownFrom("[true]"));
    }
}
