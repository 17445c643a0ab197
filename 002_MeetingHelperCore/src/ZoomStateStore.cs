using System.Globalization;
using System.IO.Compression;

namespace MeetingHelper.Core;

/// <summary>
/// Backs up Zoom's local data folder into zip files in the backup folder, clears it, lists the
/// backups and restores one of them.
/// </summary>
public sealed class ZoomStateStore
{
    private const string BackupPrefix = "zoom-backup-";
    private const string TimestampFormat = "yyyyMMdd-HHmmss-fff";
    private readonly string _dataFolder;
    private readonly string _backupFolder;

    public ZoomStateStore(string dataFolder, string backupFolder)
    {
        _dataFolder = dataFolder;
        _backupFolder = backupFolder;
    }

    public BackupInfo BackupAndReset()
    {
        // The backup is written before anything is deleted. If writing throws, the data folder is
        // left untouched.
        var backup = WriteBackup();
        ClearDataFolder();
        return backup;
    }

    public IReadOnlyList<BackupInfo> ListBackups()
    {
        if (!Directory.Exists(_backupFolder)) return Array.Empty<BackupInfo>();
        var backups = new List<BackupInfo>();
        foreach (var path in Directory.EnumerateFiles(_backupFolder, BackupPrefix + "*.zip"))
        {
            var id = Path.GetFileNameWithoutExtension(path);
            // A name whose suffix is not in the timestamp format is skipped, so other zips in the
            // folder are ignored. Times are read as UTC, matching how they are written.
            if (!DateTimeOffset.TryParseExact(id[BackupPrefix.Length..], TimestampFormat, CultureInfo.InvariantCulture,
                    DateTimeStyles.AssumeUniversal | DateTimeStyles.AdjustToUniversal, out var created)) continue;
            using var archive = ZipFile.OpenRead(path);
            // An entry with an empty Name is a folder entry. Only file entries count as data.
            backups.Add(new BackupInfo(id, path, created, archive.Entries.Any(entry => entry.Name.Length > 0)));
        }

        return backups.OrderByDescending(backup => backup.CreatedUtc).ToArray();
    }

    public BackupInfo RestoreBackup(string backupId)
    {
        var chosen = ListBackups().FirstOrDefault(backup => backup.Id == backupId)
            ?? throw new FileNotFoundException($"The backup \"{backupId}\" was not found in {_backupFolder}.");
        // Any current Zoom data is saved as a separate backup before it is replaced.
        if (DataFiles().Any()) WriteBackup();
        // ExtractToDirectory throws if a file already exists, so the folder must be emptied first.
        // Emptying it also keeps old and restored files from mixing.
        ClearDataFolder();
        Directory.CreateDirectory(_dataFolder);
        ZipFile.ExtractToDirectory(chosen.BackupPath, _dataFolder);
        return chosen;
    }

    private IEnumerable<string> DataFiles() => Directory.Exists(_dataFolder)
        ? Directory.EnumerateFiles(_dataFolder, "*", SearchOption.AllDirectories)
        : Enumerable.Empty<string>();

    private BackupInfo WriteBackup()
    {
        Directory.CreateDirectory(_backupFolder);
        // Ids carry milliseconds; a backup made within the same millisecond takes the next one.
        var created = DateTimeOffset.UtcNow;
        // The time is cut to whole milliseconds so the id and the returned time match what
        // ListBackups parses later. For example, 12:00:00.1234567 becomes 12:00:00.123.
        created = created.AddTicks(-(created.Ticks % TimeSpan.TicksPerMillisecond));
        while (File.Exists(Path.Combine(_backupFolder, IdFor(created) + ".zip"))) created = created.AddMilliseconds(1);
        var id = IdFor(created);
        var path = Path.Combine(_backupFolder, id + ".zip");
        var hasData = false;
        using (var archive = ZipFile.Open(path, ZipArchiveMode.Create))
        {
            foreach (var file in DataFiles())
            {
                // Zip entry names use forward slashes. For example, sub\a.txt is stored as
                // sub/a.txt.
                archive.CreateEntryFromFile(file, Path.GetRelativePath(_dataFolder, file).Replace('\\', '/'));
                hasData = true;
            }
        }

        return new BackupInfo(id, path, created, hasData);
    }

    private static string IdFor(DateTimeOffset created) => BackupPrefix + created.ToString(TimestampFormat, CultureInfo.InvariantCulture);

    private void ClearDataFolder()
    {
        if (!Directory.Exists(_dataFolder)) return;
        // Only the contents are removed. The data folder itself stays.
        foreach (var folder in Directory.EnumerateDirectories(_dataFolder)) Directory.Delete(folder, recursive: true);
        foreach (var file in Directory.EnumerateFiles(_dataFolder)) File.Delete(file);
    }
}
