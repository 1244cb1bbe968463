namespace Selbevex.Legacy.Packs;

/// <summary>
/// Reads the legacy pack model off a TOC file map. Installed packs are named "Name__guid.toc".
/// </summary>
public static class LegacyPackLibrary
{
    /// <summary>
    /// Ids 0 to 5 index ChannelColours in this order; any other type, including "other", gets 6,
    /// which lies past the table and so is drawn white.
    /// </summary>
    public static int ChannelTypeIdFor(string packType) => packType.ToLowerInvariant() switch
    {
        "breaks" => 0, "lead" => 1, "bass" => 2, "atmos" => 3, "vocals" => 4, "sfx" => 5, _ => 6,
    };

    /// <summary>Parses "Name_With_Spaces__guid.toc" into a pack record.</summary>
    public static LegacyInstalledPack ParsePackFileName(string fileName)
    {
        // Drops the last four characters without checking them; a name shorter than four throws
        // ArgumentOutOfRangeException.
        var core = fileName[..^4];
        // Splits at the first "__". PackFileName collapses underscore runs, so its names never
        // hold "__" before the guid.
        var nameEnd = core.IndexOf("__", StringComparison.Ordinal);
        if (nameEnd < 0) throw new FormatException($"Pack file name '{fileName}' does not match 'Name__<guid>.toc'.");

        return new LegacyInstalledPack
        {
            FileName = fileName,
            Name = core[..nameEnd].Replace("_", " "),
            Id = Guid.Parse(core[(nameEnd + 2)..]),
        };
    }

    /// <summary>
    /// Order must match the ids from ChannelTypeIdFor: breaks, lead, bass, atmos, vocals, sfx.
    /// </summary>
    static readonly LegacyColor[] ChannelColours =
    [
        new(104, 209, 105),
        new(205, 199, 101),
        new(99, 131, 209),
        new(166, 73, 91),
        new(133, 133, 133),
        new(88, 65, 85),
    ];

    /// <summary>
    /// Builds channels from folders "Name_type/NN_Name~Author/NN_track~Artist.ext".
    /// Per-loop display titles come from the sibling ".inf" entry when present, otherwise from the
    /// loopNames txt files, otherwise from the file name.
    /// </summary>
    public static List<LegacyChannelType> ProcessPack(ILegacyPackContent pack, string packName, Guid productId)
    {
        var channels = new List<LegacyChannelType>();
        foreach (var channelFolder in pack.GetFolders(""))
        {
            if (pack.Exists(channelFolder + "/packConfig.Json"))
                throw new NotSupportedException("packConfig.Json packs were never implemented in selbevex3.");

            // The type is the text after the last underscore, e.g. "Deep_Jungle_vocals" gives
            // "vocals"; a folder with no underscore uses its whole name.
            var channelType = channelFolder.Split('_').Last().ToLower();
            var channelTypeId = ChannelTypeIdFor(channelType);
            var channel = new LegacyChannelType
            {
                PackName = packName, ProductId = productId,
                Name = channelFolder.Split('/').Last(),
                ChannelType = channelType, PrettyNameName = packName + " / " + channelType,
                ChannelTypeId = channelTypeId,
                Color = channelTypeId < ChannelColours.Length ? ChannelColours[channelTypeId] : LegacyColor.White,
            };

            foreach (var packFolder in pack.GetFolders(channelFolder))
            {
                var packFolderName = packFolder.Replace("/", "\\").Split('\\').Last();
                // The folder must begin with digits before its first underscore, or int.Parse
                // throws; "01_Breaks~Selbevex" gives 1.
                var packNum = int.Parse(packFolderName.Split('_').First(), System.Globalization.CultureInfo.InvariantCulture);
                var groupParts = packFolderName.Split('_');
                // Hyphens turn back into spaces, undoing LoopPackFolder: "01_Deep-Jungle~Some-One"
                // gives "Deep Jungle~Some One".
                var nameWithControlChars = packFolderName[(groupParts[0].Length + 1)..].Replace("-", " ");
                var packName2 = nameWithControlChars.Split('~').First();
                // With no '~', the author is the whole name.
                var packAuthor = nameWithControlChars.Split('~').Last();

                List<string>? loopNames = null;
                if (pack.Exists(packFolder + "/loopNames.txt")) loopNames = pack.ReadAllLines(packFolder + "/loopNames.txt");
                // When both files exist, "loopNames (1).txt" wins because it is read second.
                if (pack.Exists(packFolder + "/loopNames (1).txt")) loopNames = pack.ReadAllLines(packFolder + "/loopNames (1).txt");

                var loopPack = new LegacyLoopPack
                {
                    Name = packName2.Replace("_", " "),
                    NameWithControlChars = packName2,
                    Author = packAuthor,
                    PackNum = packNum,
                    PackId = GuidBuilder.Build(productId, packNum, 0),
                    BetterPackId = GuidBuilder.Build(productId, packNum, 0, channelTypeId),
                    PackImagePath = pack.Exists(packFolder + "/packImage.png") ? packFolder + "/packImage.png" : null,
                    ArtistImagePath = pack.Exists(packFolder + "/artist.png") ? packFolder + "/artist.png" : null,
                    ArtistImageMiniPath = pack.Exists(packFolder + "/artist_mini.png") ? packFolder + "/artist_mini.png" : null,
                };

                // The nth file in sorted order takes the nth line of loopNames, so sorting and
                // counting must stay in step.
                var index = 0;
                foreach (var file in pack.GetFiles(packFolder).Where(Audio.LegacyDecoderRegistry.IsSupportedExtension).OrderBy(o => o))
                {
                    var ext = file.Split('.').Last();
                    // Keeps the dot: "a/00_Foo.wv" gives "a/00_Foo.inf".
                    var infFile = file[..^ext.Length] + "inf";
                    var fileName = file.Replace('/', '\\').Split('\\').Last();

                    if (pack.Exists(infFile))
                    {
                        fileName = pack.GetString(infFile);
                    }
                    else
                    {
                        // Only .wav and .wv extensions are stripped. A result under three
                        // characters gets the pack name in front: "07.wv" in pack "Breaks" gives
                        // "Breaks 07".
                        if (loopNames != null && index < loopNames.Count) fileName = loopNames[index];
                        fileName = fileName.Replace(".wav", "").Replace(".wv", "").Replace("_", " ");
                        if (fileName.Length < 3) fileName = packName2.Split('~').First() + " " + fileName;
                    }

                    // Takes the last path segment up to its first dot, then the part after its
                    // last hyphen: "x/00_Foo~Selbevex.wv" gives "00_Foo~Selbevex".
                    var fullName = file.Replace("\\", "/").Split('/').Last().Split('.').First().Split('-').Last();
                    var loopAuthor = fullName.Split('~').Last();
                    if (loopAuthor == fullName) loopAuthor = packAuthor;

                    var loopName = fullName.Split('~').First();
                    // With no numeric prefix, TryParse leaves loopIndex at 0 and loopName keeps
                    // its text. "00_Foo" gives index 0 and name "Foo".
                    if (int.TryParse(fullName.Split('_').First(), out var loopIndex)) loopName = loopName[(loopName.IndexOf('_') + 1)..];
                    var numberPrefix = GuidBuilder.PadInt(loopIndex, 2) + "_";
                    // Strips a repeated number prefix that ends in a double underscore, e.g.
                    // "03__Bar" after index 3.
                    if (loopName.StartsWith(numberPrefix + "_", StringComparison.Ordinal)) loopName = loopName[(numberPrefix.Length + 1)..];
                    loopName = loopName.Replace("_", " ");

                    // fileName replaces the parsed name when a .inf or a loopNames file exists;
                    // with neither, the parsed name stands.
                    if ((loopNames != null || pack.Exists(infFile)) && !string.IsNullOrWhiteSpace(fileName)) loopName = fileName;

                    loopPack.Loops.Add(new LegacyLoop
                    {
                        Name = loopName, Author = loopAuthor, PackName = packName2.Replace("_", " "),
                        Path = file,
                        Id = GuidBuilder.Build(productId, packNum, loopIndex),
                        BetterId = GuidBuilder.Build(productId, packNum, loopIndex, channelTypeId),
                        ChannelTypeId = channelTypeId, LoopPackId = loopPack.PackId,
                        VolumeBoost = 1.0f,
                    });
                    index++;
                }

                channel.Packs.Add(loopPack);
            }

            channels.Add(channel);
        }

        return channels;
    }

    public static LegacyChannelType CreateMasterChannelType() => new()
    {
        Name = "Master", PrettyNameName = "Master", Color = LegacyColor.White,
    };
}

/// <summary>Screen colour.</summary>
public readonly record struct LegacyColor(byte R, byte G, byte B)
{
    public static readonly LegacyColor White = new(255, 255, 255);
}

/// <summary>One installed pack: "Name__guid.toc".</summary>
public class LegacyInstalledPack
{
    /// <summary>The pack's product guid.</summary>
    public Guid Id { get; init; }

    /// <summary>Display name with underscores as spaces.</summary>
    public string Name { get; init; } = "";

    /// <summary>"Name__guid.toc" exactly as written on disk.</summary>
    public string FileName { get; init; } = "";

    /// <summary>SHA-512 of the toc bytes, hex.</summary>
    public string? Checksum { get; set; }
}

/// <summary>A pack channel: one top-level folder like "Name_vocals", holding loop-pack subfolders.</summary>
public class LegacyChannelType
{
    public Guid ProductId { get; init; }
    public string PackName { get; init; } = "";
    public string Name { get; init; } = "";
    public string ChannelType { get; init; } = "";
    public string PrettyNameName { get; init; } = "";
    public int ChannelTypeId { get; init; }
    public LegacyColor Color { get; init; }

    public List<LegacyLoopPack> Packs { get; } = [];
}

/// <summary>A group of loops: one subfolder of a channel, e.g. "01_Breaks~Selbevex".</summary>
public class LegacyLoopPack
{
    public int PackNum { get; init; }
    public Guid PackId { get; init; }
    public Guid BetterPackId { get; init; }

    /// <summary>Display name with underscores as spaces.</summary>
    public string Name { get; init; } = "";

    /// <summary>Name as written on disk, underscores kept.</summary>
    public string NameWithControlChars { get; init; } = "";

    public string Author { get; init; } = "";
    public string? PackImagePath { get; init; }
    public string? ArtistImagePath { get; init; }
    public string? ArtistImageMiniPath { get; init; }

    public List<LegacyLoop> Loops { get; } = [];
}

/// <summary>A single loop file.</summary>
public class LegacyLoop
{
    public Guid Id { get; init; }
    public Guid BetterId { get; init; }

    /// <summary>Display name with underscores as spaces.</summary>
    public string Name { get; init; } = "";

    public string Author { get; init; } = "";
    public string PackName { get; init; } = "";

    /// <summary>Path inside the TOC, e.g. "PACK_trance/01_Breaks~Selbevex/00_Foo~Selbevex.wv".</summary>
    public string Path { get; init; } = "";

    public int ChannelTypeId { get; init; }
    public Guid LoopPackId { get; init; }
    public float VolumeBoost { get; init; } = 1;
}

/// <summary>
/// Pack storage naming.
/// </summary>
public static class LegacyPackNaming
{
    /// <summary>SHA-512 hex of the raw .toc bytes — the legacy pack checksum.</summary>
    public static string ChecksumOf(byte[] toc)
    {
        using var sha = System.Security.Cryptography.SHA512.Create();
        return Convert.ToHexString(sha.ComputeHash(toc));
    }

    /// <summary>"Name__guid.toc": spaces→underscores, underscores merge to single, then "__" + productId.</summary>
    public static string PackFileName(string name, Guid productId)
    {
        // Keeps ASCII letters, digits, '_' and '-'; whitespace becomes '_'. "Deep Jungle: Vol 3"
        // gives "Deep_Jungle_Vol_3".
        var safe = Clean(name, extra: "-", spaceAs: '_');
        while (safe.Contains("__", StringComparison.Ordinal)) safe = safe.Replace("__", "_");
        safe = safe.Trim('_');
        // An empty result becomes "Pack", so the file name always has text before "__".
        return (safe.Length == 0 ? "Pack" : safe) + "__" + productId + ".toc";
    }

    /// <summary>
    /// Short code from a pack name: multi-word names combine their initial letters
    /// ("Deep Jungle Vol 3" -> "djv3"); single/letterless names take up to four leading alphanumerics.
    /// </summary>
    public static string ShortCode(string? name)
    {
        var words = (name ?? "").Split([' ', '-', '_', '.', '/', '\\'], StringSplitOptions.RemoveEmptyEntries);
        var initials = new System.Text.StringBuilder();
        foreach (var word in words)
            foreach (var ch in word)
                if (char.IsLetterOrDigit(ch)) { initials.Append(char.ToLowerInvariant(ch)); break; }
        // Needs more than one word and at least two initials; otherwise "Breaks" gives "brea".
        // Unlike Clean, non-ASCII letters count here.
        if (words.Length > 1 && initials.Length >= 2) return initials.ToString();

        var compact = new System.Text.StringBuilder();
        foreach (var ch in name ?? "")
        {
            if (!char.IsLetterOrDigit(ch)) continue;
            compact.Append(char.ToLowerInvariant(ch));
            if (compact.Length == 4) break;
        }
        return compact.Length > 0 ? compact.ToString() : "pack";
    }

    /// <summary>Channel folder inside Pack/: "&lt;pack-prefix&gt;_&lt;type&gt;".</summary>
    public static string TypeFolder(string? prefix, string legacyType)
    {
        // Underscores in the prefix become hyphens, so the '_' before the type is the last one,
        // which is where ProcessPack splits.
        var pre = Clean(prefix, extra: "-", spaceAs: '-').Replace("_", "-").Trim('-');
        return (pre.Length == 0 ? "pack" : pre) + "_" + legacyType.ToLowerInvariant();
    }

    /// <summary>Sample-folder name: "NN_&lt;pack&gt;~&lt;author&gt;", cleaned.</summary>
    public static string LoopPackFolder(int packNum, string? name, string? author)
    {
        // Clean drops '~' and underscores become hyphens, so '~' and the first '_' stay
        // unambiguous when ProcessPack splits the name back apart.
        var n = Clean(name, extra: "-", spaceAs: '-').Replace("_", "-").Trim('-');
        var a = Clean(author, extra: "-", spaceAs: '-').Replace("_", "-").Trim('-');
        // A negative number is clamped to 0; an empty author gives "~Unknown".
        return GuidBuilder.PadInt(Math.Max(0, packNum), 2) + "_"
             + (n.Length == 0 ? "Pack" : n) + "~" + (a.Length == 0 ? "Unknown" : a);
    }

    /// <summary>Loop file name: zero-padded ordinal + "_&lt;name&gt;" + ".wv".</summary>
    public static string LoopFileName(int ordinal, string? name)
    {
        // Hyphens become underscores and runs collapse: "Big Kick-2" gives "Big_Kick_2". An empty
        // name leaves only the number and ".wv".
        var n = Clean(name, extra: "-", spaceAs: '_').Replace("-", "_");
        while (n.Contains("__", StringComparison.Ordinal)) n = n.Replace("__", "_");
        n = n.Trim('_');
        var suffix = n.Length == 0 ? "" : "_" + n;
        return GuidBuilder.PadInt(Math.Max(0, ordinal), 3) + suffix + ".wv";
    }

    /// <summary>Group name → legacy TOC channel type.</summary>
    public static string LegacyTypeFor(string? group) => (group ?? "").ToLowerInvariant() switch
    {
        "vocal" or "vocals" => "vocals",
        "breaks" => "breaks",
        "lead" => "lead",
        "bass" => "bass",
        "atmos" => "atmos",
        "sfx" => "sfx",
        _ => "other",
    };

    static string Clean(string? text, string extra, char spaceAs)
    {
        var builder = new System.Text.StringBuilder((text ?? "").Length);
        foreach (var ch in text ?? "")
        {
            // Every other character is dropped, including '~', '.', '/' and non-ASCII letters.
            if (char.IsAsciiLetterOrDigit(ch) || ch == '_' || extra.Contains(ch)) builder.Append(ch);
            else if (char.IsWhiteSpace(ch)) builder.Append(spaceAs);
        }
        return builder.ToString();
    }
}
