using System;
using System.Collections.Generic;
using System.IO;
using System.ComponentModel;
using System.Diagnostics;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using MeetingHelper.Windows.Services;
using MeetingHelper.Windows.Controls;
using Microsoft.Win32;

namespace MeetingHelper.Windows;

public partial class MainWindow : Window
{
    private const string InstructionsUrl = "https://support-desk.example/";
    private readonly App _app;
    private bool _busy;
    private string _lastEventPage = "Launch";
    private LicenseAccessService Commerce => _app.CommerceService;

    public bool IsBusy => _busy || _dialogOpen;
    private bool _dialogOpen;
    private DateTimeOffset? _foregroundStartedAt;

    public MainWindow()
    {
        InitializeComponent();
        _app = (App)Application.Current;
        BackupLocationText.Text = "Saved on this PC";
        StartSlider.StartRequested += async (_, _) => await StartWithResetAsync();
        MainTabs.SelectionChanged += MainTabs_SelectionChanged;
        Loaded += MainWindow_Loaded;
        Activated += MainWindow_Activated;
        Deactivated += MainWindow_Deactivated;
        TryLoadNotice("EULA.txt", TermsTextBlock, "The bundled EULA.txt could not be read. Protected features remain locked.");
        TryLoadNotice("Privacy.txt", PrivacyNoticeText, "The bundled Privacy.txt could not be read.");
        AnalyticsOptInCheckBox.IsChecked = Commerce.AnalyticsOptIn;
        DeviceNameText.Text = Commerce.DeviceName;
        CopySavedKeyButton.IsEnabled = Commerce.HasSavedLicenseKey;
        AgreeTermsButton.IsEnabled = AgreeTermsCheckBox.IsChecked == true
            && !string.IsNullOrWhiteSpace(TermsTextBlock.Text)
            && !Commerce.HasCurrentTermsAcceptance;
    }

    public void BringToFront()
    {
        if (!IsVisible) Show();
        if (WindowState == WindowState.Minimized) WindowState = WindowState.Normal;
        Activate();
    }

    public Task StartWithResetAsync() => RunResetAsync();
    public Task StartWithoutResetAsync() => RunWithoutResetAsync();

    public async Task OpenBackupsAsync(bool allowRestore)
    {
        if (!TryBeginOperation("Loading backups…")) return;
        try
        {
            var backups = await Task.Run(() => _app.StateStore.ListBackups());
            StatusText.Text = string.Empty;
            EndOperation();
            var picker = new BackupPickerWindow(backups, allowRestore) { Owner = this };
            _dialogOpen = true;
            try
            {
                if (picker.ShowDialog() == true && allowRestore && picker.SelectedBackup is { } backupId)
                {
                    _dialogOpen = false;
                    await RestoreBackupAsync(backupId);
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
            Process.Start(new ProcessStartInfo(InstructionsUrl) { UseShellExecute = true });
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

    public void ShowTermsPage()
    {
        BringToFront();
        MainTabs.SelectedIndex = 6;
    }

    protected override void OnClosing(CancelEventArgs e)
    {
        if (!_app.IsQuitting)
        {
            e.Cancel = true;
            Hide();
        }

        base.OnClosing(e);
    }

    private async void TryWithoutReset_Click(object sender, RoutedEventArgs e) => await RunWithoutResetAsync();
    private void ZoomWebApp_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            Process.Start(new ProcessStartInfo("https://app.zoom.us/wc") { UseShellExecute = true });
        }
        catch (Exception exception)
        {
            SetError("Could not open Zoom Web App: " + exception.Message);
        }
    }
    private void OpenInstructions_Click(object sender, RoutedEventArgs e) => OpenInstructions();
    private async void StartTrial_Click(object sender, RoutedEventArgs e) => await RunLicenseActionAsync(() => _app.LaunchAccessGate.StartTrialAsync());
    private async void CheckLicense_Click(object sender, RoutedEventArgs e) => await RunLicenseActionAsync(() => _app.LaunchAccessGate.ValidateAsync());
    private async void RedeemVoucher_Click(object sender, RoutedEventArgs e)
    {
        var code = VoucherCodePassword.Password.Trim();
        if (code.Length == 0) { LicenseStatusText.Text = "Enter a voucher code to continue."; return; }

        await RunLicenseActionAsync(() => _app.LaunchAccessGate.RedeemVoucherAsync(code));
    }

    private async Task RunLicenseActionAsync(Func<Task<LicenseAccessResult>> request)
    {
        if (!TryBeginOperation("Checking launch access…")) return;
        try
        {
            var result = await request();
            LicenseStatusText.Text = FormatLicenseStatus(result);
            LicenseStatusText.Foreground = (System.Windows.Media.Brush)FindResource(result.Active ? "Ink" : "MutedInk");
            StatusText.Text = result.Message;
            StatusText.Foreground = (System.Windows.Media.Brush)FindResource(result.Active ? "Ink" : "MutedInk");
            if (result.Active)
            {
                VoucherCodePassword.Clear();
                LicenseKeyPassword.Clear();
                CopySavedKeyButton.IsEnabled = Commerce.HasSavedLicenseKey;
            }
        }
        catch (Exception exception)
        {
            LicenseStatusText.Text = "Launch access could not be verified. Try again when online.";
            SetError(exception.Message);
        }
        finally { EndOperation(); }
    }

    private async void MainTabs_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (!ReferenceEquals(e.OriginalSource, MainTabs)) return;

        if (MainTabs.SelectedIndex == 1) await RefreshBackupsAsync();
        if ((MainTabs.SelectedItem as TabItem)?.Header?.ToString() == "Devices" && Commerce.HasCurrentTermsAcceptance) await RefreshDevicesAsync();
        var page = EventPageName((MainTabs.SelectedItem as TabItem)?.Header?.ToString() ?? "");
        Commerce.RecordEvent("page_view", _lastEventPage, page);
        _lastEventPage = page;
    }

    private static string FormatLicenseStatus(LicenseAccessResult result)
    {
        if (!result.Active) return result.Message;
        var kind = string.IsNullOrWhiteSpace(result.Kind) ? "active" : result.Kind;
        if (result.ExpiresAt is { } limit) return $"Launch access active ({kind}) through {limit.ToLocalTime():g}.";
        return $"Launch access active ({kind}).";
    }

    private async void RefreshBackups_Click(object sender, RoutedEventArgs e) => await RefreshBackupsAsync();

    private async Task RefreshBackupsAsync()
    {
        if (!TryBeginOperation("Reading saved backups…")) return;
        try
        {
            var backups = await Task.Run(() => _app.StateStore.ListBackups());
            BackupsList.ItemsSource = backups.Select(backup => new BackupPickerWindow.BackupEntry(backup)).ToArray();
            StatusText.Text = backups.Count == 0
                ? "No backups yet. A backup is created before Zoom data is reset."
                : $"{backups.Count} backup{(backups.Count == 1 ? "" : "s")} saved on this PC.";
            StatusText.Foreground = (System.Windows.Media.Brush)FindResource("MutedInk");
        }
        catch (Exception exception)
        {
            SetError("Could not read the backups: " + exception.Message);
        }
        finally { EndOperation(); }
    }

    private void BackupsList_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        RestoreSelectedButton.IsEnabled = !IsBusy
            && BackupsList.SelectedItem is BackupPickerWindow.BackupEntry entry
            && entry.Info.HasData;
    }

    private async void RestoreSelected_Click(object sender, RoutedEventArgs e)
    {
        if (BackupsList.SelectedItem is not BackupPickerWindow.BackupEntry entry
            || !entry.Info.HasData || IsBusy) return;
        if (MessageBox.Show(this,
                "Restore this Zoom data backup? Any current Zoom data will be saved as a separate backup first.",
                "Restore Zoom backup", MessageBoxButton.OKCancel, MessageBoxImage.Question) == MessageBoxResult.OK)
        {
            await RestoreBackupAsync(entry.Info.Id);
        }
    }

    private async void CopyDiagnostics_Click(object sender, RoutedEventArgs e)
    {
        if (IsBusy) return;
        try
        {
            var backupCount = await Task.Run(() => _app.StateStore.ListBackups().Count);
            var version = Assembly.GetExecutingAssembly().GetName().Version?.ToString() ?? "unknown";
            var details = $"""
prisalia Fixer {version}
Windows {Environment.OSVersion.Version}
Process architecture: {RuntimeInformation.ProcessArchitecture}
Zoom backups on this PC: {backupCount}
No data was uploaded.
""";
            Clipboard.SetText(details);
            StatusText.Text = "Diagnostics copied to the clipboard. Nothing was sent.";
            StatusText.Foreground = (System.Windows.Media.Brush)FindResource("MutedInk");
        }
        catch (Exception exception)
        {
            SetError("Could not copy diagnostics: " + exception.Message);
        }
    }

    private async Task RunResetAsync()
    {
        if (!RequireAcceptedTerms()) return;
        if (!TryBeginOperation("Checking launch access…")) return;
        try
        {
            var access = await _app.LaunchAccessGate.AuthorizeLaunchAsync();
            if (!access.Active) { ReportLaunchDenied(access.Message); return; }
            Commerce.RecordEvent("launch_attempt");
            StatusText.Text = "Checking the Zoom app…";
            var installation = await Task.Run(ZoomInstallation.FindTrusted);
            await Task.Run(() => ZoomProcess.CloseForDataChange(installation.TrustedPaths));
            StatusText.Text = "Backing up and resetting Zoom data…";
            var backup = await Task.Run(_app.StateStore.BackupAndReset);
            try
            {
                StartZoom(installation.LaunchPath);
                Commerce.RecordEvent("launch_success");
                StatusText.Text = backup.HasData
                    ? "Backup saved. Starting Zoom. You may need to sign in again."
                    : "No Zoom data was present. Starting Zoom.";
            }
            catch (Exception exception)
            {
                Commerce.RecordEvent("launch_failure", reasonCode: "zoom_launch_failed");
                SetError($"The backup and reset finished, but Zoom could not start. Backup: {backup.BackupPath}. {exception.Message}");
            }
        }
        catch (Exception exception)
        {
            Commerce.RecordEvent("launch_failure", reasonCode: "local_operation_failed");
            SetError(exception.Message);
        }
        finally { EndOperation(); }
    }

    private async Task RunWithoutResetAsync()
    {
        if (!RequireAcceptedTerms()) return;
        if (!TryBeginOperation("Checking launch access…")) return;
        try
        {
            var access = await _app.LaunchAccessGate.AuthorizeLaunchAsync();
            if (!access.Active) { ReportLaunchDenied(access.Message); return; }
            Commerce.RecordEvent("launch_attempt");
            StatusText.Text = "Checking the Zoom app…";
            var installation = await Task.Run(ZoomInstallation.FindTrusted);
            StartZoom(installation.LaunchPath);
            Commerce.RecordEvent("launch_success");
            StatusText.Text = "Starting Zoom without changing its data.";
        }
        catch (Exception exception)
        {
            Commerce.RecordEvent("launch_failure", reasonCode: "local_operation_failed");
            SetError(exception.Message);
        }
        finally { EndOperation(); }
    }

    private async Task RestoreBackupAsync(string backupId)
    {
        if (!TryBeginOperation("Checking the Zoom app…")) return;
        try
        {
            ZoomInstallation? installation = null;
            try
            {
                installation = await Task.Run(ZoomInstallation.FindTrusted);
            }
            catch (FileNotFoundException)
            {
                await Task.Run(ZoomProcess.EnsureNotRunning);
            }

            if (installation is not null) await Task.Run(() => ZoomProcess.CloseForDataChange(installation.TrustedPaths));
            StatusText.Text = "Restoring the selected backup…";
            var restored = await Task.Run(() => _app.StateStore.RestoreBackup(backupId));
            StatusText.Text = $"Backup from {restored.CreatedUtc.ToLocalTime():g} restored. Zoom is closed; start it when you’re ready.";
        }
        catch (Exception exception)
        {
            SetError(exception.Message);
        }
        finally { EndOperation(); }
    }

    private bool TryBeginOperation(string message)
    {
        if (IsBusy) return false;
        _busy = true;
        StartSlider.IsEnabled = false;
        TryWithoutResetButton.IsEnabled = false;
        ZoomWebAppButton.IsEnabled = false;
        StartTrialButton.IsEnabled = false;
        RedeemVoucherButton.IsEnabled = false;
        RestoreSelectedButton.IsEnabled = false;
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
        RestoreSelectedButton.IsEnabled = BackupsList.SelectedItem is BackupPickerWindow.BackupEntry entry && entry.Info.HasData;
    }

    private void ReportLaunchDenied(string message)
    {
        LicenseStatusText.Text = message;
        LicenseStatusText.Foreground = (System.Windows.Media.Brush)FindResource("MutedInk");
        SetError(message);
        MainTabs.SelectedIndex = 3;
    }

    private void SetError(string message)
    {
        StatusText.Text = message;
        StatusText.Foreground = System.Windows.Media.Brushes.DarkRed;
    }

    private void StartZoom(string path)
    {
        if (Process.Start(new ProcessStartInfo(path) { UseShellExecute = true }) is null)
            throw new InvalidOperationException("Windows did not create the Zoom process.");
    }

    private async void MainWindow_Loaded(object sender, RoutedEventArgs e)
    {
        if (!Commerce.HasCurrentTermsAcceptance)
        {
            MainTabs.SelectedIndex = 6;
            StatusText.Text = "Review and accept the End User License Agreement before using protected launch features. Backup recovery and browser fallback remain available.";
            return;
        }

        var result = await Commerce.ValidateAsync();
        PresentLicenseResult(result);
    }

    private void MainWindow_Activated(object? sender, EventArgs e) => _foregroundStartedAt = DateTimeOffset.UtcNow;
    private void MainWindow_Deactivated(object? sender, EventArgs e) => RecordForegroundUse();

    private void RecordForegroundUse()
    {
        if (_foregroundStartedAt is not { } started) return;
        _foregroundStartedAt = null;
        // Round to whole minutes and never record more than one day.
        var seconds = (int)Math.Clamp(Math.Round((DateTimeOffset.UtcNow - started).TotalSeconds / 60) * 60, 0, 86_400);
        if (seconds > 0) Commerce.RecordEvent("session_seconds", value: seconds);
    }

    private bool RequireAcceptedTerms()
    {
        if (Commerce.HasCurrentTermsAcceptance) return true;
        MainTabs.SelectedIndex = 6;
        StatusText.Text = "Accept the current End User License Agreement before starting Zoom.";
        return false;
    }

    private static string EventPageName(string title) => title switch
    {
        "Start Zoom" => "Launch",
        "Help & FAQ" => "Help & FAQ",
        _ => title
    };

    private static void TryLoadNotice(string fileName, TextBlock target, string fallback)
    {
        try { target.Text = File.ReadAllText(Path.Combine(AppContext.BaseDirectory, fileName), Encoding.UTF8); }
        catch (Exception exception) when (exception is FileNotFoundException or DirectoryNotFoundException or IOException or UnauthorizedAccessException)
        {
            target.Text = fallback;
        }
    }

    private void TermsAgreement_Changed(object sender, RoutedEventArgs e)
    {
        AgreeTermsButton.IsEnabled = AgreeTermsCheckBox.IsChecked == true
            && !string.IsNullOrWhiteSpace(TermsTextBlock.Text)
            && !Commerce.HasCurrentTermsAcceptance;
    }

    private async void AcceptTerms_Click(object sender, RoutedEventArgs e)
    {
        if (AgreeTermsCheckBox.IsChecked != true || string.IsNullOrWhiteSpace(TermsTextBlock.Text) || IsBusy) return;
        if (!TryBeginOperation("Saving your terms acceptance…")) return;
        try
        {
            var result = await Commerce.AcceptCurrentTermsAsync(AnalyticsOptInCheckBox.IsChecked == true, DeviceNameText.Text);
            PresentLicenseResult(result);
            if (result.Success)
            {
                AgreeTermsButton.IsEnabled = false;
                AgreeTermsCheckBox.IsEnabled = false;
                var access = await Commerce.ValidateAsync();
                PresentLicenseResult(access);
                MainTabs.SelectedIndex = access.Active ? 0 : 3;
            }
            else
            {
                StatusText.Text = "Your acceptance is saved on this PC. Connect to sync it before using a protected feature. Browser fallback and local recovery remain available.";
            }
        }
        catch (Exception)
        {
            SetError("Terms could not be synced. Your local backup and browser options remain available.");
        }
        finally { EndOperation(); }
    }

    private void DeclineTerms_Click(object sender, RoutedEventArgs e) => ZoomWebApp_Click(sender, e);

    private async void BuyLicense_Click(object sender, RoutedEventArgs e)
    {
        if (!RequireAcceptedTerms() || !TryBeginOperation("Opening secure checkout…")) return;
        try
        {
            var result = await Commerce.BeginCheckoutAsync();
            StatusText.Text = result.Message;
            if (!result.Success || result.CheckoutUrl is null)
            {
                LicenseStatusText.Text = result.Message;
                return;
            }

            Process.Start(new ProcessStartInfo(result.CheckoutUrl) { UseShellExecute = true });
            StatusText.Text = "Secure Lemon Squeezy checkout opened in your browser.";
        }
        catch
        {
            SetError("Secure checkout could not be opened. Your key and backup data were not sent to a browser redirect.");
        }
        finally { EndOperation(); }
    }

    private async void ActivateLicense_Click(object sender, RoutedEventArgs e)
    {
        var key = LicenseKeyPassword.Password;
        if (string.IsNullOrWhiteSpace(key))
        {
            LicenseStatusText.Text = "Enter a license key to continue.";
            return;
        }

        await RunLicenseActionAsync(() => Commerce.ActivateLicenseKeyAsync(key));
    }

    private void CopySavedKey_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            var key = Commerce.ReadSavedLicenseKeyForExplicitCopy();
            if (string.IsNullOrEmpty(key))
            {
                StatusText.Text = "No saved license key is available on this PC.";
                return;
            }

            Clipboard.SetText(key);
            StatusText.Text = "Saved license key copied to the clipboard at your request.";
        }
        catch
        {
            SetError("The saved license key could not be read from protected storage.");
        }
    }

    private async void RefreshDevices_Click(object sender, RoutedEventArgs e) => await RefreshDevicesAsync();
    private async Task RefreshDevicesAsync()
    {
        if (!Commerce.HasCurrentTermsAcceptance || !TryBeginOperation("Loading activated devices…")) return;
        try
        {
            var result = await Commerce.LoadDevicesAsync();
            DevicesItems.ItemsSource = result.Devices ?? Array.Empty<ActivatedDevice>();
            DevicesStatusText.Text = !result.Success ? result.Message
                : result.Devices is { Length: > 0 } devices ? $"{devices.Length} active device{(devices.Length == 1 ? "" : "s")}{(result.ActivationLimit is { } limit ? $" · limit {limit}" : "")}."
                : "No active devices were returned for this license.";
        }
        finally { EndOperation(); }
    }

    private async void DeactivateDevice_Click(object sender, RoutedEventArgs e)
    {
        if (sender is not Button { Tag: string id }) return;
        var device = (DevicesItems.ItemsSource as IEnumerable<ActivatedDevice>)?.FirstOrDefault(item => item.Id == id);
        if (device is null) return;
        var current = device.Current;
        var message = current
            ? "This is the current PC. Deactivating it will stop protected launch here immediately. Continue?"
            : $"Deactivate {device.Name}? That PC will lose protected launch access. You can activate it again if a license slot is available.";
        if (MessageBox.Show(this, message, current ? "Deactivate this PC?" : "Deactivate device?",
            MessageBoxButton.YesNo, MessageBoxImage.Warning) != MessageBoxResult.Yes) return;
        if (!TryBeginOperation("Deactivating device…")) return;
        try
        {
            var result = await Commerce.DeactivateDeviceAsync(id);
            DevicesItems.ItemsSource = result.Devices ?? Array.Empty<ActivatedDevice>();
            DevicesStatusText.Text = result.Message;
            if (current && result.Success)
            {
                LicenseStatusText.Text = "This PC was deactivated. Activate a license again to use protected launch.";
                MainTabs.SelectedIndex = 3;
            }
        }
        finally { EndOperation(); }
    }

    private async void SavePrivacyChoices_Click(object sender, RoutedEventArgs e)
    {
        Commerce.SaveAnalyticsChoice(AnalyticsOptInCheckBox.IsChecked == true, DeviceNameText.Text);
        if (!Commerce.HasCurrentTermsAcceptance)
        {
            StatusText.Text = "Your privacy choice is saved on this PC. Accept the terms before it is sent to the service.";
            return;
        }
        if (!TryBeginOperation("Saving privacy choices…")) return;
        try
        {
            var result = await Commerce.SyncConsentAsync();
            StatusText.Text = result.Success ? "Privacy choice and device label saved." : result.Message;
        }
        finally { EndOperation(); }
    }

    private void Rating_Click(object sender, RoutedEventArgs e)
    {
        if (sender is not Button { Tag: string tag } || !int.TryParse(tag, out var rating)) return;
        if (!Commerce.CanSendAnalyticsEvents)
        {
            StatusText.Text = "Turn on optional analytics, accept the current terms, and save your privacy choices before submitting a rating.";
            return;
        }
        Commerce.RecordEvent("rating", value: rating);
        StatusText.Text = "Thanks. Your optional rating is being sent in the background.";
    }

    private async void ExportPrivacyData_Click(object sender, RoutedEventArgs e)
    {
        if (!TryBeginOperation("Exporting your service data…")) return;
        try
        {
            var export = await Commerce.ExportPrivacyDataAsync();
            if (!export.Success || export.ExportJson is null) { StatusText.Text = export.Message; return; }
            var dialog = new SaveFileDialog { FileName = "prisalia-meeting-helper-data.json", Filter = "JSON file (*.json)|*.json", AddExtension = true };
            if (dialog.ShowDialog(this) == true)
            {
                await File.WriteAllTextAsync(dialog.FileName, export.ExportJson, Encoding.UTF8);
                StatusText.Text = "Your service data export was saved to the location you chose.";
            }
        }
        catch { SetError("Your service data could not be exported or saved."); }
        finally { EndOperation(); }
    }

    private async void DeletePrivacyData_Click(object sender, RoutedEventArgs e)
    {
        if (MessageBox.Show(this, "Delete this installation’s licensing, consent and optional event records, deactivate its service access, and clear this PC’s saved credentials? A minimal server-keyed Windows trial eligibility record remains to prevent repeat trials. Other devices, payment-provider records and local backups are unchanged.",
            "Delete service data?", MessageBoxButton.YesNo, MessageBoxImage.Warning, MessageBoxResult.No) != MessageBoxResult.Yes) return;
        if (!TryBeginOperation("Deleting service data…")) return;
        try
        {
            var result = await Commerce.DeletePrivacyDataAsync();
            StatusText.Text = result.Message;
            if (result.Success) { CopySavedKeyButton.IsEnabled = false; LicenseKeyPassword.Clear(); }
        }
        finally { EndOperation(); }
    }

    private void PresentLicenseResult(LicenseAccessResult result)
    {
        LicenseStatusText.Text = result.Active ? FormatLicenseStatus(result) : result.Message;
        LicenseStatusText.Foreground = (System.Windows.Media.Brush)FindResource(result.Active ? "Ink" : "MutedInk");
        StatusText.Text = result.Message;
        StatusText.Foreground = (System.Windows.Media.Brush)FindResource(result.Success ? "Ink" : "MutedInk");
        if (result.Active) CopySavedKeyButton.IsEnabled = Commerce.HasSavedLicenseKey;
    }
}
