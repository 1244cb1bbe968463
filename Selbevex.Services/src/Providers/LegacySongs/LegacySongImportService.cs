using Selbevex.Core;
using Selbevex.Legacy;

namespace Selbevex.Services.Providers.LegacySongs;

/// <summary>
/// Opens songs saved by the older program (<c>.eez</c>, <c>.eee</c>): the legacy reader parses
/// the save, compressed or plain, and the legacy importer maps it onto a song. Local only.
/// </summary>
public sealed class LegacySongImportService : ServiceBase, ISongImporter
{
    public const string ServiceId = "legacy-songs";

    public override string Id => ServiceId;
    public override string Name => "Older selbevex songs";
    public override string Description => "Opens songs saved by the older program. No account, no network.";
    public override string? Website => null;
    public override ServiceCapabilities Capabilities => ServiceCapabilities.Import;

    public override Task ConnectAsync(CancellationToken cancellationToken = default)
    {
        State = ServiceConnectionState.Connected;
        return Task.CompletedTask;
    }

    public string ImportLabel => "Older selbevex song";

    public IReadOnlyList<string> ImportExtensions => [".eez", ".eee"];

    public string? UnavailableReason => null;

    public bool NeedsLocalFile => false;

    /// <summary>Claimed by extension, since a save can be plain JSON like any other.</summary>
    public bool Recognises(string fileName, byte[] bytes) =>
        ImportExtensions.Contains(Path.GetExtension(fileName), StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Reads the request's bytes, or its file when it has none. Throws what the reader throws
    /// for a save it cannot read.
    /// </summary>
    public Task<Song> ImportAsync(SongImportRequest request, CancellationToken cancellationToken = default) =>
        Task.Run(() =>
        {
            request.Progress?.Report(request.FileName);
            var bytes = request.Bytes.Length > 0 || request.LocalPath is null ? request.Bytes : File.ReadAllBytes(request.LocalPath);
            return LegacySongImporter.Import(LegacySongReader.Load(new MemoryStream(bytes)));
        }, cancellationToken);
}
