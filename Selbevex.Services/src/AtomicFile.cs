using System;
using System.IO;
using System.Threading;
using System.Threading.Tasks;

namespace Selbevex.Services;

/// <summary>
/// Writes a file without ever leaving a half-written one behind.
///
/// Every plain <see cref="File.WriteAllBytes"/> this replaced had a window where a
/// power cut, a crash, or a second writer landing mid-call left a <i>truncated</i>
/// file — for a project that is the whole tab state, for a song the whole track.
///
/// The trick is the classic one: write the next version somewhere else, then swap it
/// into place with <see cref="File.Move(string, string, bool)"/> with overwrite, which
/// on the same volume is an atomic replace. A reader can never observe a partial file;
/// it sees either the old one or the new one.
///
/// The <c>.tmp</c> lives beside the target so the rename never crosses a volume.
/// </summary>
public static class AtomicFile
{
    /// <summary>Suffix of the in-flight copy.</summary>
    public const string TempSuffix = ".tmp";

    /// <summary>Suffix of the previous good copy, kept when the caller asks for it.</summary>
    public const string BackupSuffix = ".bak";

    /// <summary>
    /// Whether <paramref name="path"/> is a tab project — the one format whose
    /// previous save is worth keeping, because it is the user's whole session and
    /// was otherwise only ever replaced, never preserved.
    /// </summary>
    public static bool IsProjectPath(string path) =>
        path != null && path.EndsWith(".ezproj", StringComparison.OrdinalIgnoreCase);

    /// <summary>Atomically replaces <paramref name="path"/> with <paramref name="content"/>.</summary>
    public static void WriteAllBytes(string path, byte[] content, bool keepBackup)
    {
        // Only the content is checked here; a null path is left to Write, which checks it before
        // any file is opened.
        ArgumentNullException.ThrowIfNull(content);
        Write(path, stream => stream.Write(content, 0, content.Length), keepBackup);
    }

    /// <summary>
    /// Asynchronous form of <see cref="WriteAllBytes"/>: the same
    /// write-to-temporary-then-rename sequence. Honours the cancellation token
    /// during the write and again before committing, so a cancelled flush does
    /// not go on to promote a temporary file that the awaiting caller has
    /// already stopped waiting for.
    /// </summary>
    public static async Task WriteAllBytesAsync(string path, byte[] content, bool keepBackup, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(path);
        ArgumentNullException.ThrowIfNull(content);

        // The temporary name is fixed, so two writers saving the same path at once share one
        // ".tmp" and can overwrite each other's copy before either commits.
        string tmp = path + TempSuffix;
        try
        {
            // FileMode.Create truncates any ".tmp" left behind by an earlier failed run, so a
            // stale copy never leaks into the new version.
            var stream = new FileStream(tmp, FileMode.Create, FileAccess.Write, FileShare.None, 81920, useAsync: true);
            await using (stream.ConfigureAwait(false))
            {
                await stream.WriteAsync(content, cancellationToken).ConfigureAwait(false);
                // The data must be on disk before the swap, or a crash just after it
                // leaves the new name pointing at a file whose bytes never landed.
                stream.Flush(flushToDisk: true);
            }
            // Checked after the stream is closed and before the swap, because WriteAsync may
            // finish anyway; once Commit starts, the new content replaces the old.
            cancellationToken.ThrowIfCancellationRequested();
            Commit(tmp, path, keepBackup);
        }
        catch
        {
            // Cancellation lands here as well, so a cancelled save also removes its temporary file
            // before the exception reaches the caller.
            TryDelete(tmp);
            throw;
        }
    }

    /// <summary>
    /// Atomically replaces <paramref name="path"/>, calling <paramref name="write"/>
    /// with a stream on the temporary file. The stream is flushed to the device
    /// before the swap, so the new content is never renamed into place ahead of
    /// its own data.
    /// </summary>
    public static void Write(string path, Action<Stream> write, bool keepBackup)
    {
        ArgumentNullException.ThrowIfNull(path);
        ArgumentNullException.ThrowIfNull(write);

        string tmp = path + TempSuffix;
        try
        {
            using (var stream = new FileStream(tmp, FileMode.Create, FileAccess.Write, FileShare.None))
            {
                // The callback may throw partway through; the catch below then deletes the partial
                // temporary file and leaves the target unchanged.
                write(stream);
                stream.Flush(flushToDisk: true);
            }
            // Commit runs only after the using block has closed the stream, because the move needs
            // the temporary file's handle released.
            Commit(tmp, path, keepBackup);
        }
        catch
        {
            // A failed write must not leave a half-file around to be mistaken for
            // an interrupted save on the next start.
            TryDelete(tmp);
            throw;
        }
    }

    private static void Commit(string tmp, string path, bool keepBackup)
    {
        // With no existing target this is a first save, so there is nothing to back up and no
        // ".bak" is created.
        if (keepBackup && File.Exists(path))
        {
            // The old copy is copied aside before it is replaced, so a caller that
            // cares — the tab-project format — can hand back what it replaced.
            try { File.Copy(path, path + BackupSuffix, overwrite: true); }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                // A backup that cannot be written is logged and skipped; the save still goes
                // ahead, so the ".bak" may be older than the file it sits beside.
                Console.WriteLine($"[atomicfile] could not keep {path}{BackupSuffix}: {ex.Message}");
            }
        }
        // If this move throws, the catch in the caller deletes the temporary file, and the target
        // keeps its old content.
        File.Move(tmp, path, overwrite: true);
    }

    private static void TryDelete(string path)
    {
        // Any exception is swallowed and logged so cleanup can never hide the exception that
        // caused it, which the caller then rethrows.
        try { if (File.Exists(path)) File.Delete(path); }
        catch (Exception ex) { Console.WriteLine($"[atomicfile] could not remove {path}: {ex.Message}"); }
    }
}
