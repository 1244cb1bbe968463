using System.Collections.Concurrent;

namespace Selbevex.Services.Providers.SelbevexCentral;

/// <summary>The running copy's conversations, rebuilt from the pulse.</summary>
/// <remarks>
/// <para>One stream carries everything this talks about - presence, requests and messages - so
/// the buddy list needs no connection of its own and nothing here can drift out of step with
/// itself.</para>
/// <para>The network runs on a worker, never this object. Each answer lands as a continuation
/// queued for <see cref="Drain"/>, and the generation it was started under decides whether it may
/// still apply - so an answer from before a sign-out or an account change can never reach the
/// conversations that replaced it.</para>
/// </remarks>
public sealed class BuddyLive {
    /// <summary>History kept per conversation.</summary>
    public const int ThreadCap = 200;
    /// <summary>
    /// Size of the first history fetch when a conversation opens; older messages beyond it stay
    /// unfetched here.
    /// </summary>
    public const int HistoryPage = 40;

    /// <summary>The longest message the text box lets out.</summary>
    public const int MaxBody = 2000;

    private readonly Func<DateTime> clock;
    private IBuddyTransport? transport;
    private string? me;
    /// <summary>
    /// Watermark from the last pulse, sent back so the service returns only what's newer; null asks
    /// for everything.
    /// </summary>
    private DateTime? since;
    /// <summary>
    /// Guards against overlapping pulses: set before the request goes out and cleared only inside a
    /// landed continuation, so it is cleared on the drain thread.
    /// </summary>
    private bool inFlight;
    private bool refused;
    /// <summary>
    /// Bumped by Reset; any continuation queued under an older value is dropped in Land.
    /// </summary>
    private int generation;
    private readonly PulseSchedule schedule = new();

    private readonly ConcurrentQueue<Action> landed = new();
    /// <summary>
    /// Keyed by the other party's id, case-insensitively, matching how buddy ids are compared
    /// everywhere else.
    /// </summary>
    private readonly Dictionary<string, List<BuddyMessage>> threads = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Message ids already merged, so a message repeated across pulses, or echoed after a send, is
    /// added once.
    /// </summary>
    private readonly HashSet<string> seen = new(StringComparer.OrdinalIgnoreCase);

    /// <param name="clock">Defaults to UTC.</param>
    public BuddyLive(Func<DateTime>? clock = null) =>
        this.clock = clock ?? (() => DateTime.UtcNow);

    public IReadOnlyList<Buddy> Buddies { get; private set; } = Array.Empty<Buddy>();
    public IReadOnlyList<BuddyRequest> Incoming { get; private set; } = Array.Empty<BuddyRequest>();
    public IReadOnlyList<BuddyRequest> Outgoing { get; private set; } = Array.Empty<BuddyRequest>();
    /// <summary>The conversation on screen, so an arriving message reads as seen.</summary>
    public string? OpenConversation { get; private set; }

    /// <summary>What this session says it's doing.</summary>
    public string Detail { get; set; } = "In selbevex studio";

    /// <summary>True once a pulse has come back for the current account.</summary>
    public bool HasPulsed { get; private set; }

    public bool Running { get => me is not null; }
    public bool Refused { get => refused; }
    public string? LastError { get; private set; }
    /// <summary>Bumps on every change a screen should repaint for.</summary>
    public int Version { get; private set; }

    /// <summary>The pulse calendar of the running copy.</summary>
    public PulseSchedule Schedule { get => schedule; }

    /// <summary>Messages from others that arrived while their conversation wasn't on screen.</summary>
    public event Action<IReadOnlyList<BuddyMessage>>? MessagesArrived;

    /// <summary>
    /// Summed from the list, so zeroing a buddy's Unread is enough to clear it from the total.
    /// </summary>
    public int UnreadTotal { get => Buddies.Sum(b => b.Unread); }
    public int OnlineCount { get => Buddies.Count(b => b.Presence.Online); }

    public Buddy? Find(string userId) =>
        Buddies.FirstOrDefault(b => string.Equals(b.Id, userId, StringComparison.OrdinalIgnoreCase));

    public IReadOnlyList<BuddyMessage> Thread(string userId) =>
        threads.TryGetValue(userId ?? "", out var rows) ? rows : Array.Empty<BuddyMessage>();

    /// <summary>Whether <paramref name="message"/> was written on this copy rather than heard.</summary>
    public bool IsMine(BuddyMessage message) =>
        me is not null && string.Equals(message.FromId, me, StringComparison.OrdinalIgnoreCase);

    /// <summary>Starts, restarts or stops the stream to follow the current account and copy.</summary>
    /// <remarks>
    /// Near-free while the account hasn't moved, and means "going offline" rather than
    /// "reaching for the network" whenever <paramref name="transport"/> is null.
    /// </remarks>
    public void Tick(IBuddyTransport? transport, string myId, bool focused)
    {
        // Drain first so answers that finished since the last frame apply before deciding whether
        // to pulse.
        Drain();
        if (transport is null || string.IsNullOrEmpty(myId))
        {
            if (me is not null) Reset();
            return;
        }
        // A different account or a different transport instance counts as a new session:
        // everything from the old one is wiped.
        if (!string.Equals(me, myId, StringComparison.OrdinalIgnoreCase) || !ReferenceEquals(this.transport, transport))
        {
            Reset();
            me = myId;
            this.transport = transport;
        }
        // After an auth refusal nothing pulses again until the account or transport changes, since
        // only Reset clears it.
        if (refused || inFlight) return;
        var now = clock();
        // Retarget runs every tick so a focus change can move the next due time.
        schedule.Retarget(now, focused);
        if (schedule.IsDue(now)) _ = PulseAsync(focused);
    }

    /// <summary>Runs the continuations finished since the last frame, on the calling thread.</summary>
    public void Drain()
    {
        while (landed.TryDequeue(out var apply)) apply();
    }

    /// <summary>Asks for a pulse now rather than waiting out the low-activity cadence.</summary>
    public void PulseSoon() => schedule.Reset();

    public async Task PulseAsync(bool focused)
    {
        // Captured once so a Reset mid-call can't swap the transport under this request.
        var wire = transport;
        if (wire is null || inFlight) return;
        inFlight = true;
        // Taken before awaiting; if Reset runs meanwhile, the result is discarded and inFlight was
        // already cleared by Reset.
        var gen = generation;
        var request = new PulseRequest(since, "studio", Detail, !focused);
        try
        {
            var pulse = await wire.PulseAsync(request).ConfigureAwait(false);
            Land(gen, () =>
            {
                inFlight = false;
                LastError = null;
                schedule.Succeeded(clock(), focused);
                Apply(pulse);
            });
        }
        catch (ServiceAuthException ex)
        {
            // Stop for this session rather than going around again: the key won't start working
            // on its own, and a retry per minute would hammer the service and re-raise the
            // signed-out state over and over.
            Land(gen, () => { inFlight = false; refused = true; LastError = ex.Message; Version++; });
        }
        catch (Exception ex)
        {
            Land(gen, () =>
            {
                inFlight = false;
                LastError = ServiceBase.Describe(ex);
                schedule.Failed(clock(), focused);
                Version++;
            });
        }
    }

    /// <summary>Opens a conversation: clears its badge at once and fetches what's on record.</summary>
    public async Task OpenAsync(string userId)
    {
        var wire = transport;
        if (wire is null || string.IsNullOrEmpty(userId)) return;
        // Set before the await so messages arriving in a pulse during the fetch are treated as
        // read.
        OpenConversation = userId;
        ZeroUnread(userId);
        Version++;                       // the badge clears now, not after the round trip
        var gen = generation;
        try
        {
            // Started without awaiting so the read-mark and the history fetch run together;
            // awaited afterwards so its failure still reaches the catch.
            var clearing = wire.MarkReadAsync(userId);
            var history = await wire.ConversationAsync(userId, null, HistoryPage).ConfigureAwait(false);
            Land(gen, () => Merge(history));
            await clearing.ConfigureAwait(false);
        }
        catch (Exception ex) { Land(gen, () => { LastError = ServiceBase.Describe(ex); Version++; }); }
    }

    /// <summary>Closes the open conversation. Messages arriving now count as new again.</summary>
    public void Close()
    {
        if (OpenConversation is null) return;
        OpenConversation = null;
        Version++;
    }

    /// <summary>Sends a message, shows it at once, and returns the failure to report (null on success).</summary>
    public async Task<string?> SendAsync(string userId, string text)
    {
        var wire = transport;
        var body = (text ?? "").Trim();
        if (wire is null) return "Sign in to selbevex central to send messages.";
        if (body.Length == 0) return "Nothing to send.";
        // Overlong text is cut to MaxBody rather than refused; e.g. 2500 characters sends the
        // first 2000.
        if (body.Length > MaxBody) body = body[..MaxBody];
        var gen = generation;
        try
        {
            var sent = await wire.SendAsync(userId, body).ConfigureAwait(false);
            // Merged at once rather than waiting for the next pulse; the pulse echo is then
            // skipped by the seen set.
            if (sent is not null) Land(gen, () => Merge(new[] { sent }));
            return null;
        }
        catch (Exception ex) { return "Couldn't send it: " + ServiceBase.Describe(ex).TrimEnd('.') + "."; }
    }

    /// <summary>Accepts or declines another collector's request. Returns the failure, or null.</summary>
    public async Task<string?> AnswerAsync(string userId, bool accept)
    {
        var wire = transport;
        if (wire is null) return "Sign in to selbevex central first.";
        var gen = generation;
        try
        {
            await wire.AnswerAsync(userId, accept).ConfigureAwait(false);
            Land(gen, () =>
            {
                Incoming = Incoming.Where(r => !string.Equals(r.Id, userId, StringComparison.OrdinalIgnoreCase)).ToList();
                // Answering changes the buddy list, so the next tick pulses instead of waiting out
                // the cadence.
                schedule.Reset();
                Version++;
            });
            return null;
        }
        catch (Exception ex) { return "Couldn't answer it: " + ServiceBase.Describe(ex).TrimEnd('.') + "."; }
    }

    /// <summary>The buddy list's order: who's here first, with movement above the quiet, then by name.</summary>
    public static List<Buddy> Order(IEnumerable<Buddy> buddies) =>
        buddies.OrderBy(b => b.Presence.Online ? (b.Presence.Idle ? 1 : 0) : 2)
               .ThenByDescending(b => b.Unread)
               .ThenBy(b => b.Name, StringComparer.OrdinalIgnoreCase)
               .ToList();

    /// <summary>One line summing up replies that arrived while their windows were shut.</summary>
    public static string Headline(IReadOnlyList<BuddyMessage> arrived, Func<string, string> nameOf)
    {
        // An empty result means there is nothing to announce.
        if (arrived is null || arrived.Count == 0) return "";
        var senders = arrived.Select(m => m.FromId).Distinct(StringComparer.OrdinalIgnoreCase).ToList();
        var first = nameOf(senders[0]);
        if (arrived.Count == 1)
        {
            var said = arrived[0].Text();
            // One message is quoted up to 90 characters plus an ellipsis; a 120-character text
            // shows its first 90.
            if (said.Length > 90) said = said[..90].TrimEnd() + "…";
            return said.Length == 0 ? first + " sent you a message" : first + ": " + said;
        }
        if (senders.Count == 1) return arrived.Count + " new messages from " + first;
        if (senders.Count == 2) return arrived.Count + " new messages from " + first + " and " + nameOf(senders[1]);
        // Three or more senders: "7 new messages from A and 2 others" counts senders beyond the
        // first.
        return arrived.Count + " new messages from " + first + " and " + (senders.Count - 1) + " others";
    }

    // ---- apply ----

    /// <summary>Queues a continuation for the next <see cref="Drain"/>, which is the calling
    /// thread, and drops it if the account or copy it was started for has since changed.</summary>
    private void Land(int gen, Action apply) =>
        landed.Enqueue(() => { if (gen == generation) apply(); });

    private void Apply(BuddyPulse pulse)
    {
        // A pulse without a watermark keeps the previous one, so the next request doesn't fall
        // back to a full fetch.
        since = pulse.Since == default ? since : pulse.Since;
        var buddies = pulse.Buddies.ToList();
        // The service may still count unread for the conversation on screen; shown as zero here so
        // its badge doesn't flash back.
        if (OpenConversation is not null)
            buddies = buddies.Select(b => string.Equals(b.Id, OpenConversation, StringComparison.OrdinalIgnoreCase)
                    ? b with { Unread = 0 } : b).ToList();
        Buddies = Order(buddies);
        Incoming = pulse.Incoming;
        Outgoing = pulse.Outgoing;

        var arrived = new List<BuddyMessage>();
        var reading = false;
        // Only messages new to this copy are considered, so a repeated message never raises a
        // second notification.
        foreach (var message in Merge(pulse.Messages))
        {
            if (IsMine(message)) continue;                       // our own send, echoed back
            if (OpenConversation is not null && string.Equals(message.FromId, OpenConversation, StringComparison.OrdinalIgnoreCase))
                reading = true;                                  // they're already on screen
            else arrived.Add(message);
        }
        // The open conversation received something, so tell the service it's read; not awaited and
        // failures are ignored.
        if (reading && transport is { } wire && OpenConversation is not null)
            _ = SafeMarkRead(wire, OpenConversation);
        HasPulsed = true;
        Version++;
        // Raised last, after state and Version are updated, so handlers see the merged threads.
        if (arrived.Count > 0) MessagesArrived?.Invoke(arrived);
    }

    private static async Task SafeMarkRead(IBuddyTransport wire, string userId)
    {
        try { await wire.MarkReadAsync(userId).ConfigureAwait(false); } catch { /* best effort */ }
    }

    /// <summary>Adds messages, newest-last, once each, trimming every thread to its cap.</summary>
    private List<BuddyMessage> Merge(IEnumerable<BuddyMessage> messages)
    {
        var fresh = new List<BuddyMessage>();
        // Without a signed-in id there's no way to tell which side is the other party, so nothing
        // is merged.
        if (me is null) return fresh;
        var touched = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var message in messages)
        {
            if (!seen.Add(message.Id)) continue;
            var other = message.OtherThan(me);
            if (!threads.TryGetValue(other, out var rows))
            {
                rows = new List<BuddyMessage>();
                threads[other] = rows;
            }
            rows.Add(message);
            touched.Add(other);
            fresh.Add(message);
        }
        foreach (var other in touched)
        {
            var rows = threads[other];
            // Ordered by the service's sequence, with send time breaking ties; the oldest are then
            // trimmed, e.g. 230 rows keep the last 200.
            rows.Sort((a, b) => a.Seq == b.Seq ? a.Sent.CompareTo(b.Sent) : a.Seq.CompareTo(b.Seq));
            if (rows.Count > ThreadCap) rows.RemoveRange(0, rows.Count - ThreadCap);
        }
        if (fresh.Count > 0) Version++;
        return fresh;
    }

    private void ZeroUnread(string userId) =>
        Buddies = Buddies.Select(b => string.Equals(b.Id, userId, StringComparison.OrdinalIgnoreCase)
            ? b with { Unread = 0 } : b).ToList();

    private void Reset()
    {
        // Bumped first so anything already queued or still in flight is discarded when it lands.
        generation++;
        me = null;
        transport = null;
        since = null;
        inFlight = false;
        refused = false;
        HasPulsed = false;
        LastError = null;
        OpenConversation = null;
        Buddies = Array.Empty<Buddy>();
        Incoming = Array.Empty<BuddyRequest>();
        Outgoing = Array.Empty<BuddyRequest>();
        threads.Clear();
        seen.Clear();
        schedule.Reset();
        Version++;
        // Queued continuations carry the old generation and would be dropped anyway; clearing
        // frees them now.
        while (landed.TryDequeue(out _)) { }
    }
}
