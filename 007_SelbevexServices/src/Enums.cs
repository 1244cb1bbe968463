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
}

public enum ServiceConnectionState
{
    SignedOut,
    SigningIn,
    Connected,
    Offline,
    Invalid,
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
}

public enum WaveSearchType
{
    None,
    Native,
    PluginProvided,
}

public enum WaveShape
{
    Unknown,
    Loop,
    OneShot,
}
