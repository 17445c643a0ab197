using System.IO;
using System.Net.Http;
using System.Windows;
using MeetingHelper.Core;
using MeetingHelper.Windows.Services;

[assembly: ThemeInfo(ResourceDictionaryLocation.None, ResourceDictionaryLocation.SourceAssembly)]

namespace MeetingHelper.Windows;

/// <summary>
/// The start: creates the services, shows the main window and keeps a tray icon whose menu
/// reaches the window's entry points.
/// </summary>
public partial class App : Application
{
    private System.Windows.Forms.NotifyIcon? _trayIcon;

    public ZoomStateStore StateStore { get; private set; } = null!;
    public LicenseAccessService CommerceService { get; private set; } = null!;
    public ILaunchAccessGate LaunchAccessGate => CommerceService;
    public bool IsQuitting { get; private set; }

    protected override void OnStartup(StartupEventArgs e)
    {
        base.OnStartup(e);
        // Backups go to a folder outside Zoom's data folder. Clearing the data folder empties only
        // that folder, so a reset never deletes earlier backups.
        StateStore = new ZoomStateStore(
            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Zoom", "data"),
            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments), "prisalia Fixer"));
        // Without MEETINGHELPER_LICENSE_SERVICE_URL the client has no base address: not configured.
        var http = new HttpClient();
        // A relative or unparsable value also leaves BaseAddress null. LicenseAccessService then
        // answers every call with a not-configured result and sends nothing.
        if (Uri.TryCreate(Environment.GetEnvironmentVariable("MEETINGHELPER_LICENSE_SERVICE_URL"), UriKind.Absolute, out var address))
            http.BaseAddress = address;
        // Licensing state is kept under local AppData, apart from the backups in Documents.
        CommerceService = new LicenseAccessService(http,
            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "prisalia Fixer"));

        var window = new MainWindow();
        // Assigning MainWindow makes this the application's main window rather than the first one
        // that happens to open.
        MainWindow = window;
        CreateTrayIcon(window);
        window.Show();
    }

    protected override void OnExit(ExitEventArgs e)
    {
        // Disposing the NotifyIcon takes it out of the notification area at exit. Without this,
        // the icon can stay there after the process has gone.
        _trayIcon?.Dispose();
        base.OnExit(e);
    }

    private void CreateTrayIcon(MainWindow window)
    {
        var menu = new System.Windows.Forms.ContextMenuStrip();
        menu.Items.Add("Open prisalia Fixer", null, (_, _) => window.BringToFront());
        // These async handlers return void, so each menu click starts its operation and returns at
        // once.
        menu.Items.Add("Start Zoom with reset", null, async (_, _) => await window.StartWithResetAsync());
        menu.Items.Add("Start Zoom without reset", null, async (_, _) => await window.StartWithoutResetAsync());
        menu.Items.Add("Show backups", null, async (_, _) => await window.OpenBackupsAsync(false));
        menu.Items.Add("Restore a backup…", null, async (_, _) => await window.OpenBackupsAsync(true));
        menu.Items.Add("Online instructions", null, (_, _) => window.OpenInstructions());
        menu.Items.Add("Help & FAQ", null, (_, _) => window.ShowHelpPage());
        menu.Items.Add("License", null, (_, _) => window.ShowLicensePage());
        menu.Items.Add("Terms", null, (_, _) => window.ShowTermsPage());
        menu.Items.Add("Quit", null, (_, _) => Quit());
        _trayIcon = new System.Windows.Forms.NotifyIcon
        {
            Icon = System.Drawing.SystemIcons.Application,
            Text = "prisalia Fixer",
            ContextMenuStrip = menu,
            Visible = true
        };
        _trayIcon.DoubleClick += (_, _) => window.BringToFront();
    }

    private void Quit()
    {
        // The flag is set before Shutdown, so any code that runs while windows close during
        // shutdown already sees it as true.
        IsQuitting = true;
        Shutdown();
    }
}
