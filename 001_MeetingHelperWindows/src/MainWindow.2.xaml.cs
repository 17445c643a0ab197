using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using MeetingHelper.Windows.Services;

namespace MeetingHelper.Windows;

public partial class MainWindow : Window
{
    private const string InstructionsUrl = "https://meetinghelp.example/";
    private readonly App _app;
    private bool _busy;
    private bool _dialogOpen;
    /// <summary>
    /// Busy covers both a running operation and an open backup picker, so nothing else can start
    /// while the modal picker is showing.
    /// </summary>
    public bool IsBusy => _busy || _dialogOpen;
    public MainWindow()
    {
        InitializeComponent();
        _app = (App)Application.Current;
        BackupLocationText.Text = "Saved on this PC";
        StartSlider.StartRequested += async (_, _) => await StartWithResetAsync();
        MainTabs.SelectionChanged += MainTabs_SelectionChanged;
    }
    public void BringToFront()
    {
        if (!IsVisible)
        {
            Show();
        }
        if (WindowState == WindowState.Minimized)
        {
            WindowState = WindowState.Normal;
        }
        Activate();
    }
    /// <summary>
    /// Both start entry points share the busy guard of the run methods, so a second request made
    /// while one is running is dropped silently.
    /// </summary>
    public Task StartWithResetAsync() => RunResetAsync();
    public Task StartWithoutResetAsync() => RunWithoutResetAsync();
    public async Task OpenBackupsAsync(bool allowRestore)
    {
        if (!TryBeginOperation("Loading backups…"))
        {
            return;
        }
        try
        {
            var backups = await Task.Run(_app.StateStore.ListBackups);
            StatusText.Text = string.Empty;
            EndOperation();
            var picker = new BackupPickerWindow(backups, allowRestore) { Owner = this };
            _dialogOpen = true;
            try
            {
                if (picker.ShowDialog() == true && allowRestore &&
                    picker.SelectedBackup is { } id)
                {
                    // The dialog flag is cleared before the restore, because RestoreBackupAsync
                    // goes through TryBeginOperation and would refuse to start while IsBusy is
                    // still true.
                    _dialogOpen = false;
                    await RestoreBackupAsync(id);
                }
            }
            finally { _dialogOpen = false; }
        }
        catch (Exception exception) { SetError("Could not read the backups: " + exception.Message); }
        finally { EndOperation(); }
    }
    public void OpenInstructions()
    {
        try
        {
            Process.Start(new ProcessStartInfo(InstructionsUrl)
            { UseShellExecute = true });
        }
        catch (Exception exception)
        {
            SetError("Could not open the instructions: " + exception.Message);
        }
    }

    public void ShowHelpPage()
    {
        BringToFront();
        MainTabs.SelectedIndex = 2;
    }

    public void ShowLicensePage()
    {
        BringToFront();
        MainTabs.SelectedIndex = 3;
    }
    protected override void OnClosing(
        System.ComponentModel.CancelEventArgs e)
    {
        // Closing only hides the window unless the app is quitting, so the window instance stays
        // alive and BringToFront can show it again.
        if (!_app.IsQuitting)
        {
            e.Cancel = true;
            Hide();
        }
        base.OnClosing(e);
    }
    private async void TryWithoutReset_Click(
        object sender,
        RoutedEventArgs e) => await RunWithoutResetAsync();
    private void ZoomWebApp_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            Process.Start(new ProcessStartInfo(
                "https://app.zoom.us/wc")
            { UseShellExecute = true });
        }
        catch (Exception exception)
        {
            SetError("Could not open Zoom Web App: " + exception.Message);
        }
    }
    private void OpenInstructions_Click(
        object sender,
        RoutedEventArgs e) => OpenInstructions();
    private async void StartTrial_Click(object sender, RoutedEventArgs e) =>
        await RunLicenseActionAsync(() =>
            _app.LaunchAccessGate.StartTrialAsync());
    private async void CheckLicense_Click(object sender, RoutedEventArgs e) =>
        await RunLicenseActionAsync(() =>
            _app.LaunchAccessGate.ValidateAsync());
    private async void RedeemVoucher_Click(object sender, RoutedEventArgs e)
    {
        var code = VoucherCodeText.Text.Trim();
        if (code.Length == 0)
        {
            LicenseStatusText.Text = "Enter a voucher code to continue.";
            return;
        }
        await RunLicenseActionAsync(() =>
            _app.LaunchAccessGate.RedeemVoucherAsync(code));
    }

    private async Task RunLicenseActionAsync(
        Func<Task<LicenseAccessResult>> request)
    {
        // The shared guard keeps trial, check and voucher requests from overlapping each other or
        // a launch, reset or restore.
        if (!TryBeginOperation("Checking launch access…")) return;
        try
        {
            var access = await request();
            LicenseStatusText.Text = FormatLicenseStatus(access);
            LicenseStatusText.Foreground = (System.Windows.Media.Brush)FindResource(
                access.Active ? "Ink" : "MutedInk");
            StatusText.Text = access.Message;
            StatusText.Foreground = (System.Windows.Media.Brush)FindResource(
                access.Active ? "Ink" : "MutedInk");
            // The voucher box is cleared only when access ended up active, so a failed code stays
            // in the box for correction.
            if (access.Active)
            {
                VoucherCodeText.Clear();
            }
        }
        catch (Exception exception)
        {
            LicenseStatusText.Text =
                "Launch access could not be verified. Try again when online.";
            SetError(exception.Message);
        }
        finally { EndOperation(); }
    }

    private static string FormatLicenseStatus(LicenseAccessResult result)
    {
        if (!result.Active)
        {
            return result.Message;
        }
        // A blank kind from the result is shown as "active", and a missing expiry leaves the
        // "through" part off. For example, the text reads "Launch access active (trial) through"
        // followed by the local short date and time.
        var kind = string.IsNullOrWhiteSpace(result.Kind)
            ? "active" : result.Kind;
        if (result.ExpiresAt is not { } expires)
        {
            return $"Launch access active ({kind}).";
        }
        return $"Launch access active ({kind}) through {expires.ToLocalTime():g}.";
    }

    private async void MainTabs_SelectionChanged(object sender,
        SelectionChangedEventArgs e)
    {
        // Selection changes of nested selectors bubble up to here; only a
        // switch of the main tabs to the backups page refreshes the list.
        if (!ReferenceEquals(e.OriginalSource, MainTabs) ||
            MainTabs.SelectedIndex != 1)
        {
            return;
        }
        await RefreshBackupsAsync();
    }
    private async void RefreshBackups_Click(object sender, RoutedEventArgs e) =>
        await RefreshBackupsAsync();
    private async Task RefreshBackupsAsync()
    {
        if (!TryBeginOperation("Reading saved backups…"))
        {
            return;
        }
        try
        {
            var backups = await Task.Run(_app.StateStore.ListBackups);
            BackupsList.ItemsSource = backups.Select(
                backup => new BackupPickerWindow.BackupEntry(backup))
                .ToArray();
            StatusText.Text = backups.Count == 0
                ? "No backups yet. A backup is created before Zoom data is reset."
                : $"{backups.Count} backup{(backups.Count == 1 ? "" : "s")} saved on this PC.";
            StatusText.Foreground = (System.Windows.Media.Brush)FindResource("MutedInk");
        }
        catch (Exception exception) { SetError("Could not read the backups: " + exception.Message); }
        finally { EndOperation(); }
    }
    private void BackupsList_SelectionChanged(object sender,
        SelectionChangedEventArgs e) =>
        RestoreSelectedButton.IsEnabled = !IsBusy &&
            BackupsList.SelectedItem is BackupPickerWindow.BackupEntry { Info.HasData: true };
    private async void RestoreSelected_Click(object sender, RoutedEventArgs e)
    {
        // The busy and data conditions are checked again at click time, because the enabled state
        // of the button can lag behind the selection and the busy flag.
        if (BackupsList.SelectedItem is not BackupPickerWindow.BackupEntry
                { Info.HasData: true } backup || IsBusy)
        {
            return;
        }
        var confirmed = MessageBox.Show(
            this,
            "Restore this Zoom data backup? Any current Zoom data will be saved as a separate backup first.",
            "Restore Zoom backup",
            MessageBoxButton.OKCancel,
            MessageBoxImage.Question);
        if (confirmed == MessageBoxResult.OK)
        {
            await RestoreBackupAsync(backup.Info.Id);
        }
    }
    private async void CopyDiagnostics_Click(object sender, RoutedEventArgs e)
    {
        // This is not a tracked operation, so it only checks IsBusy and does not disable other
        // controls while it counts the backups.
        if (IsBusy)
        {
            return;
        }
        try
        {
            var backupCount = (await Task.Run(_app.StateStore.ListBackups)).Count;
            var version = System.Reflection.Assembly.GetExecutingAssembly()
                .GetName().Version?.ToString() ?? "unknown";
            Clipboard.SetText(
                $"1132 Meeting Helper {version}\n" +
                $"Windows {Environment.OSVersion.Version}\n" +
                $"Process architecture: {System.Runtime.InteropServices.RuntimeInformation.ProcessArchitecture}\n" +
                $"Zoom backups on this PC: {backupCount}\n" +
                "No data was uploaded.");
            StatusText.Text = "Diagnostics copied to the clipboard. Nothing was sent.";
            StatusText.Foreground = (System.Windows.Media.Brush)
                FindResource("MutedInk");
        }
        catch (Exception exception)
        {
            SetError("Could not copy diagnostics: " + exception.Message);
        }
    }
    private async Task RunResetAsync()
    {
        // Access is checked before anything on disk is touched. If access is denied, the handler
        // returns before any close, backup or reset.
        if (!TryBeginOperation("Checking launch access…")) return;
        try
        {
            var access = await _app.LaunchAccessGate
                .AuthorizeLaunchAsync();
            if (!access.Active)
            {
                ReportLaunchDenied(access.Message);
                return;
            }
            StatusText.Text = "Checking the Zoom app…";
            // FindTrusted runs before any data change, so an exception from it stops the reset
            // with the data untouched.
            var installation = await Task.Run(ZoomInstallation.FindTrusted);

            // Zoom is closed before the backup and reset, so its data is not changed while the app
            // still has it open.
            await Task.Run(() => ZoomProcess.CloseForDataChange(installation.TrustedPaths));
            StatusText.Text = "Backing up and resetting Zoom data…";
            var backup = await Task.Run(_app.StateStore.BackupAndReset);
            // A failure to start Zoom is handled on its own, because by then the data was already
            // backed up and reset. The message names the backup path so the user can find it.
            try
            {
                StartZoom(installation.LaunchPath);
                StatusText.Text = backup.HasData
                    ? "Backup saved. Starting Zoom. You may need to sign in again."
                    : "No Zoom data was present. Starting Zoom.";
            }
            catch (Exception startException)
            {
                SetError("The backup and reset finished, but Zoom could not start. " +
                         $"Backup: {backup.BackupPath}. {startException.Message}");
            }
        }
        catch (Exception exception) { SetError(exception.Message); }
        finally { EndOperation(); }
    }
    private async Task RunWithoutResetAsync()
    {
        if (!TryBeginOperation("Checking launch access…")) return;
        try
        {
            var access = await _app.LaunchAccessGate
                .AuthorizeLaunchAsync();
            if (!access.Active)
            {
                ReportLaunchDenied(access.Message);
                return;
            }
            StatusText.Text = "Checking the Zoom app…";
            var installation = await Task.Run(ZoomInstallation.FindTrusted);
            StartZoom(installation.LaunchPath);
            StatusText.Text = "Starting Zoom without changing its data.";
        }
        catch (Exception exception) { SetError(exception.Message); }
        finally { EndOperation(); }
    }
    private async Task RestoreBackupAsync(string backupId)
    {
        if (!TryBeginOperation("Checking the Zoom app…")) return;
        try
        {
            // A restore also works when Zoom is not installed; then it is
            // only made sure that no Zoom process is running.
            ZoomInstallation? installation = null;
            // Only FileNotFoundException is treated as "not installed". Any other failure from
            // FindTrusted aborts the restore through the outer catch.
            try
            {
                installation = await Task.Run(ZoomInstallation.FindTrusted);
            }
            catch (FileNotFoundException)
            {
                await Task.Run(ZoomProcess.EnsureNotRunning);
            }
            if (installation is not null)
            {
                await Task.Run(() =>
                    ZoomProcess.CloseForDataChange(installation.TrustedPaths));
            }
            // The restore runs only after Zoom is known to be closed, either by its trusted paths
            // or by the not-running check.
            StatusText.Text = "Restoring the selected backup…";
            var result = await Task.Run(() => _app.StateStore.RestoreBackup(backupId));
            // Zoom is deliberately left closed after a restore, and the user starts it when ready.
            StatusText.Text =
                $"Backup from {result.CreatedUtc.ToLocalTime():g} restored. Zoom is closed; start it when you’re ready.";
        }
        catch (Exception exception) { SetError(exception.Message); }
        finally { EndOperation(); }
    }
    /// <summary>
    /// Returns false without changing anything if an operation or dialog is active. Every true
    /// return must be paired with EndOperation in a finally block.
    /// </summary>
    private bool TryBeginOperation(string message)
    {
        if (IsBusy)
        {
            return false;
        }
        _busy = true;
        StartSlider.IsEnabled = false;
        TryWithoutResetButton.IsEnabled = false;
        ZoomWebAppButton.IsEnabled = false;
        StartTrialButton.IsEnabled = false;
        RedeemVoucherButton.IsEnabled = false;
        RestoreSelectedButton.IsEnabled = false;
        RestoreSelectedButton.IsEnabled = false;
        // A resource reference is used here instead of a brush copy, so the muted color follows
        // later resource changes until SetError or another assignment replaces it.
        StatusText.SetResourceReference(TextBlock.ForegroundProperty, "MutedInk");
        StatusText.Text = message;
        return true;
    }
    private void EndOperation()
    {
        _busy = false;
        StartSlider.IsEnabled = true;
        TryWithoutResetButton.IsEnabled = true;
        ZoomWebAppButton.IsEnabled = true;
        StartTrialButton.IsEnabled = true;
        RedeemVoucherButton.IsEnabled = true;
        // The restore button is not simply re-enabled. It again follows the current selection, so
        // entries without data keep it off.
        RestoreSelectedButton.IsEnabled =
            BackupsList.SelectedItem is BackupPickerWindow.BackupEntry
                { Info.HasData: true };
    }
    private void ReportLaunchDenied(string message)
    {
        LicenseStatusText.Text = message;
        LicenseStatusText.Foreground =
            (System.Windows.Media.Brush)FindResource("MutedInk");
        SetError(message);
        // On a denied launch the window switches to the License tab so the user can start a trial,
        // check the licence or redeem a voucher.
        MainTabs.SelectedIndex = 3;
    }
    private void SetError(string message)
    {
        StatusText.Text = message;
        StatusText.Foreground = System.Windows.Media.Brushes.DarkRed;
    }

    private void StartZoom(string path)
    {
        var started = Process.Start(new ProcessStartInfo(path)
        {
            UseShellExecute = true
        });
        // With shell execute, Process.Start can return null without throwing. That case is turned
        // into an exception so callers report it as a failure.
        if (started is null)
        {
            throw new InvalidOperationException(
                "Windows did not create the Zoom process.");
        }
    }
}
