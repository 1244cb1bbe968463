namespace Selbevex.Services;

public enum AudioFormat
{
    Wav,
    OggVorbis,
    Mp3,
    Flac,
}

public enum LicenceTier
{
    CompoOnly = 0,
    PersonalOnly = 1,
    PersonalOrCharity = 2,
    SmallChannels = 3,
    StreamingMonetisation = 4,
    SmallBusiness = 5,
    Unlimited = 6,
    /// <summary>
    /// The values are explicit, so reordering members would not change stored or sent numbers.
    /// Creative Commons tiers start at 100 and Unknown sits at 1000.
    /// </summary>
    Cc0 = 100,
    CcBy = 101,
    CcBySa = 102,
    CcByNc = 103,
    SamplingPlus = 104,
    /// <summary>The same Creative Commons tiers under the names some providers use.</summary>
    PublicDomain = Cc0,
    Attribution = CcBy,
    AttributionShareAlike = CcBySa,
    AttributionNonCommercial = CcByNc,
    Sampling = SamplingPlus,
    Unknown = 1000,
}

public enum ListingStyle
{
    Rows,
    Cards,
}

/// <summary>
/// Powers of two, so one service can combine capabilities; None is the empty set.
/// </summary>
[Flags]
public enum ServiceCapabilities
{
    None = 0,
    SongStorage = 1,
    WaveSource = 2,
    PackStore = 4,
    Publish = 8,
    Import = 16,
    /// <summary>Names some providers give their wave source.</summary>
    Audio = WaveSource,
    SiftProvider = WaveSource,
}

public enum ServiceGroup
{
    Accounts,
    Songs,
    Sounds,
    Packs,
    Sharing,
    Import,
}

public enum ServiceSettingKind
{
    Text,
    Secret,
    Toggle,
    Folder,
    Number,
    Choice,
}

public enum SignInStyle
{
    SettingsOnly,
    BrowserHandshake,
    OAuthRedirect,
    /// <summary>No account: signing in reruns the service's own scan of what it finds.</summary>
    SessionPoll,
    /// <summary>The user pastes the code or address the provider's sign-in page ends on.</summary>
    CodeExchange,
    /// <summary>An OAuth redirect caught by the host's loopback listener.</summary>
    LoopbackRedirect = OAuthRedirect,
}

[Flags]
public enum StorageCapabilities
{
    /// <summary>
    /// Has no zero member, so an empty set has no name here.
    /// </summary>
    Read = 1,
    Write = 2,
    Delete = 4,
    CreateFolder = 8,
    NestedFolders = 16,
    Move = 32,
    /// <summary>Lists folders.</summary>
    List = 64,
}

public enum WaveSearchType
{
    None,
    Native,
    PluginProvided,
    /// <summary>Searches a provider answers itself, named by what they look for.</summary>
    Sample = Native,
    Keyword = Native,
    AudioFiles = Native,
}

public enum WaveShape
{
    Unknown,
    Loop,
    OneShot,
    /// <summary>Longer than a one-shot and not looped: a recording or a whole track.</summary>
    Long,
    /// <summary>Names providers give audio whose shape they do not know.</summary>
    Sample = Unknown,
    Stereo = Unknown,
}
