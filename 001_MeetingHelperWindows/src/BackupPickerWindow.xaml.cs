using System.Windows;
using System.Windows.Controls;
using MeetingHelper.Core;

namespace MeetingHelper.Windows;

/// <summary>
/// Lists the backups; with restore allowed, a chosen backup that holds data is handed back as
/// SelectedBackup and the dialog closes with true.
/// </summary>
public partial class BackupPickerWindow : Window
{
    public BackupPickerWindow(IReadOnlyList<BackupInfo> backups, bool allowRestore)
    {
        InitializeComponent();
        BackupsList.ItemsSource = backups.Select(backup => new BackupEntry(backup)).ToArray();
        RestoreButton.Visibility = allowRestore ? Visibility.Visible : Visibility.Collapsed;
        HeaderText.Text = backups.Count == 0
            ? "No backups yet. A backup is created before Zoom data is reset."
            : allowRestore
                ? "Choose a backup to restore. Any current Zoom data will be saved as a separate backup first."
                : "Backups saved on this PC, newest first.";
    }

    public string? SelectedBackup { get; private set; }

    private void BackupsList_SelectionChanged(object sender, SelectionChangedEventArgs e)
        => RestoreButton.IsEnabled = BackupsList.SelectedItem is BackupEntry { Info.HasData: true };

    private void Restore_Click(object sender, RoutedEventArgs e)
    {
        if (BackupsList.SelectedItem is not BackupEntry { Info.HasData: true } entry) return;
        SelectedBackup = entry.Info.Id;
        DialogResult = true;
    }

    /// <summary>
    /// One line of a backups list: the local date and time, and whether it holds no Zoom data.
    /// </summary>
    public sealed record BackupEntry(BackupInfo Info)
    {
        public override string ToString() => Info.HasData
            ? $"{Info.CreatedUtc.ToLocalTime():G}"
            : $"{Info.CreatedUtc.ToLocalTime():G} (holds no Zoom data)";
    }
}
