namespace Selbevex.Services.Providers.SelbevexCentral;

/// <summary>The buddy routes at selbevex central that the chat needs.</summary>
public interface IBuddyTransport
{
    /// <summary>
    /// One round trip that takes a PulseRequest and returns a BuddyPulse; nothing in this contract
    /// says what the pulse holds.
    /// </summary>
    Task<BuddyPulse> PulseAsync(
        PulseRequest request,
        CancellationToken cancellationToken = default);

    /// <summary>One conversation; <paramref name="before"/> pages back through history.</summary>
    Task<IReadOnlyList<BuddyMessage>> ConversationAsync(
        string userId,
        long? before,
        int take,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Returns a BuddyMessage for what was just sent.
    /// </summary>
    Task<BuddyMessage> SendAsync(
        string userId,
        string body,
        CancellationToken cancellationToken = default);

    /// <summary>Clears someone's unread marker.</summary>
    Task MarkReadAsync(
        string userId,
        CancellationToken cancellationToken = default);

    /// <summary>Accept or decline a pending request.</summary>
    Task AnswerAsync(
        string userId,
        bool accept,
        CancellationToken cancellationToken = default);
}
