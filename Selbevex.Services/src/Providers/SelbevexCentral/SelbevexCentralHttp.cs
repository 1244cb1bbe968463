namespace Selbevex.Services.Providers.SelbevexCentral;

// The shapes selbevex central sends and takes.

/// <summary>
/// What comes back in the returnUrl after signing in.
/// </summary>
internal sealed class AuthReturn
{
    public Guid UserId { get; set; }
    public string Name { get; set; }
    public string AuthKey { get; set; }
}

/// <summary>
/// Body for selbevex central's app connection request.
/// </summary>
internal sealed class AppConnectionRequest
{
    /// <summary>
    /// The caller supplies this id to tie the connection request to a later answer.
    /// </summary>
    public Guid RequestId { get; set; }
    public string MachineName { get; set; } = "";
    public string OS { get; set; } = "";
    public string AppName { get; set; } = "";
}

/// <summary>One product as the catalogue describes it.</summary>
internal sealed class NgProduct
{
    public Guid Id { get; set; }
    public string Name { get; set; }
    public string FourLetterCode { get; set; }
    /// <summary>
    /// Kept as the raw integer from the service; no mapping to named kinds happens here.
    /// </summary>
    public int ProductType { get; set; }
    public string SalesPitch { get; set; }
    public string SalesPitchExtended { get; set; }
    public int UsageLicense { get; set; }
    public List<string> Images { get; set; }
    public NgProductCreator CreatedByUser { get; set; }
    public string DemoMP3 { get; set; }
}

/// <summary>
/// The creator nested in <see cref="NgProduct.CreatedByUser"/>.
/// </summary>
internal sealed class NgProductCreator
{
    public Guid Id { get; set; }
    public string Name { get; set; }
}

/// <summary>
/// One file in a cloud folder listing.
/// </summary>
internal sealed class CloudFile
{
    public string Name { get; set; }
    public string FileSystemPath { get; set; }
    public string CloudPath { get; set; }
    /// <summary>
    /// An int, so a file over about 2 GiB cannot be represented.
    /// </summary>
    public int Size { get; set; }
    public string SongName { get; set; }
    public string SongAuthor { get; set; }
    public int BPM { get; set; }
    public Guid UID { get; set; }
    public DateTime LastModified { get; set; }
}

/// <summary>
/// One level of a cloud listing: subfolders arrive only as names, to be listed separately.
/// </summary>
internal sealed class CloudFolder
{
    public string Name { get; set; }
    public string FileSystemPath { get; set; }
    public string CloudPath { get; set; }
    public List<CloudFile> Files { get; set; } = new();
    public List<string> SubFolders { get; set; } = new();
}

internal sealed class UploadModel
{
    /// <summary>
    /// Starts empty rather than null so serialising an unset model still sends a string.
    /// </summary>
    public string File { get; set; } = "";
}
