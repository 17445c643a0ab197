using MeetingHelper.Core;
using Xunit;

namespace MeetingHelper.Tests;

public sealed class ZoomStateStoreTests : IDisposable
{
    /// <summary>
    /// Each test instance gets its own temp root, removed in Dispose, so tests never see each
    /// other's files.
    /// </summary>
    private readonly string _root = Path.Combine(Path.GetTempPath(), "mh-store-" + Guid.NewGuid().ToString("N"));
    private string Data => Path.Combine(_root, "data");
    private string Backups => Path.Combine(_root, "backups");

    public void Dispose() { if (Directory.Exists(_root)) Directory.Delete(_root, recursive: true); }

    private void WriteData(string relativePath, string text)
    {
        var path = Path.Combine(Data, relativePath);
        // Nested paths such as logs/today need their parent folders created first.
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        File.WriteAllText(path, text);
    }

    [Fact]
    public void ResetBacksUpEveryFileAndEmptiesTheDataFolder()
    {
        WriteData("zoomus.enc.db", "settings");
        WriteData(Path.Combine("logs", "today", "zoom.log"), "log");
        var store = new ZoomStateStore(Data, Backups);

        var backup = store.BackupAndReset();

        Assert.True(backup.HasData);
        Assert.Equal(Path.Combine(Backups, backup.Id + ".zip"), backup.BackupPath);
        Assert.Matches(@"^zoom-backup-\d{8}-\d{6}-\d{3}$", backup.Id);
        Assert.Empty(Directory.EnumerateFileSystemEntries(Data));
        Assert.Equal(backup, Assert.Single(store.ListBackups()));
        store.RestoreBackup(backup.Id);
        Assert.Equal("log", File.ReadAllText(Path.Combine(Data, "logs", "today", "zoom.log")));
        Assert.Equal("settings", File.ReadAllText(Path.Combine(Data, "zoomus.enc.db")));
    }

    [Fact]
    public void ResetWithoutDataStillWritesABackupWithoutData()
    {
        // The data folder is never created here, yet reset must still write a backup.
        var store = new ZoomStateStore(Data, Backups);
        Assert.Empty(store.ListBackups());

        var backup = store.BackupAndReset();

        Assert.False(backup.HasData);
        Assert.True(File.Exists(backup.BackupPath));
        Assert.False(Assert.Single(store.ListBackups()).HasData);
    }

    [Fact]
    public void ListIsNewestFirstAndRestoreSavesCurrentDataFirst()
    {
        var store = new ZoomStateStore(Data, Backups);
        WriteData("a.txt", "first");
        var first = store.BackupAndReset();
        var empty = store.BackupAndReset();
        WriteData("b.txt", "current");

        // Restore first saves the current data as a new backup, so the list grows from two entries
        // to three.
        var restored = store.RestoreBackup(first.Id);

        Assert.Equal(first, restored);
        var backups = store.ListBackups();
        Assert.Equal(3, backups.Count);
        Assert.Equal(new[] { true, false, true }, backups.Select(backup => backup.HasData));
        Assert.Equal(new[] { empty.Id, first.Id }, backups.Skip(1).Select(backup => backup.Id));
        Assert.True(backups[0].CreatedUtc > empty.CreatedUtc);
        // Restore replaces the data folder rather than merging into it, so b.txt is gone.
        Assert.Equal(new[] { "a.txt" }, Directory.EnumerateFiles(Data).Select(Path.GetFileName));
        // The backup made by the restore holds the data that was current before it.
        store.RestoreBackup(backups[0].Id);
        Assert.Equal("current", File.ReadAllText(Path.Combine(Data, "b.txt")));
    }

    [Fact]
    public void RestoringAnUnknownBackupThrowsAndKeepsTheData()
    {
        WriteData("a.txt", "keep");
        var store = new ZoomStateStore(Data, Backups);

        var error = Assert.Throws<FileNotFoundException>(() => store.RestoreBackup("zoom-backup-19990101-000000-000"));

        Assert.Contains("zoom-backup-19990101-000000-000", error.Message);
        Assert.Equal("keep", File.ReadAllText(Path.Combine(Data, "a.txt")));
        // A failed restore must not leave a pre-restore backup behind.
        Assert.Empty(store.ListBackups());
    }
}
