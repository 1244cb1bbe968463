namespace Selbevex.Core;

/// <summary>
/// The credit for a sound a song or module uses: where it came from and under which licence
/// tier (the service licence tiers: 0–6 usage tiers, 100–104 Creative Commons, 1000 unknown).
/// </summary>
public sealed class WaveCredit
{
    public string ServiceId { get; set; } = "";
    public string RemoteId { get; set; } = "";
    public string Title { get; set; } = "";
    public string Attribution { get; set; } = "";
    public int LicenceTier { get; set; }
    public Guid WaveBankEntryId { get; set; }
}
