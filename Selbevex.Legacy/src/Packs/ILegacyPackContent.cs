namespace Selbevex.Legacy.Packs;

/// <summary>
/// What LegacyPackLibrary.ProcessPack reads from a pack: its folders and files by path, and the
/// text of its names files. LegacyPackFile serves a whole pack; LegacyPackToc only its listing.
/// </summary>
public interface ILegacyPackContent
{
    bool Exists(string path);

    /// <summary>The direct subfolders of a folder; "" is the pack root.</summary>
    List<string> GetFolders(string folder);

    /// <summary>The files directly in a folder, as their stored paths.</summary>
    List<string> GetFiles(string folder);

    string GetString(string path);

    List<string> ReadAllLines(string path);
}
