/*
 * Unit tests for three helpers. They cover AtomicFile's writes through a temp file with an
 * optional backup, BrowseHistory's bounded back and forward list, and the way EntryActions follows
 * StorageCapabilities.
 */
using Selbevex.Services;
using Location = Selbevex.Services.BrowseHistory.Location;

namespace Selbevex.Tests.Services;

public class HelperTests
{
    [Fact]
    public void Atomic_writes_replace_through_a_temp_file_keep_a_backup_and_leave_the_target_on_failure()
    {
        var path = Path.Combine(Directory.CreateTempSubdirectory().FullName, "song.ezproj");
        AtomicFile.WriteAllBytes(path, [1], keepBackup: true);
        // The first write has no earlier file, so no backup is made even with keepBackup set.
        Assert.False(File.Exists(path + AtomicFile.BackupSuffix));
        // IsProjectPath is true for this .ezproj path, as the backup holding [1] shows.
        AtomicFile.WriteAllBytes(path, [2], keepBackup: AtomicFile.IsProjectPath(path));
        Assert.Equal([2], File.ReadAllBytes(path));
        Assert.Equal([1], File.ReadAllBytes(path + AtomicFile.BackupSuffix));

        // The writer throws after writing one byte. The exception reaches the caller, the target
        // keeps [2] and no temp file is left.
        Assert.Throws<InvalidOperationException>(() => AtomicFile.Write(path, s => { s.WriteByte(3); throw new InvalidOperationException(); }, keepBackup: false));
        Assert.Equal([2], File.ReadAllBytes(path));
        Assert.False(File.Exists(path + AtomicFile.TempSuffix));
    }

    [Fact]
    public void Browse_history_goes_back_and_forward_and_a_new_branch_drops_the_forward_tail()
    {
        // Capacity 3 bounds how many places are kept.
        var history = new BrowseHistory(capacity: 3);
        foreach (var path in new[] { "a", "b", "c" }) Assert.True(history.Navigate(new Location("drive", path)));
        // "C/" right after "c" returns false, so it counts as the current place rather than a new
        // entry.
        Assert.False(history.Navigate(new Location("drive", "C/")));
        Assert.Equal("b", history.Back()?.Path);
        Assert.Equal("a", history.Back()?.Path);
        Assert.Null(history.Back());
        Assert.Equal("b", history.Forward()?.Path);
        // Navigating from b drops the forward entry c, leaving a, b, d with nothing forward.
        history.Navigate(new Location("drive", "d"));
        Assert.Equal((false, 3), (history.CanGoForward, history.Count));
        // The same path under another service is a new place; the fourth entry pushes the list
        // past capacity.
        history.Navigate(new Location("local", "d"));
        // At capacity the oldest place, "a", is gone.
        Assert.Equal(["d", "b"], [history.Back()?.Path, history.Back()?.Path]);
        Assert.False(history.CanGoBack);
    }

    [Fact]
    public void Entry_actions_follow_the_storage_capabilities()
    {
        var all = StorageCapabilities.Read | StorageCapabilities.Write | StorageCapabilities.Move | StorageCapabilities.Delete;
        Assert.Equal(new EntryActions(true, true, true), EntryActions.For(all, isFolder: false));
        // A folder keeps the first and third actions but loses the second.
        Assert.Equal(new EntryActions(true, false, true), EntryActions.For(all, isFolder: true));
        // Without Write, Move or Delete, no action is allowed.
        Assert.Equal(new EntryActions(false, false, false), EntryActions.For(StorageCapabilities.Read | StorageCapabilities.List, isFolder: false));
    }
}
