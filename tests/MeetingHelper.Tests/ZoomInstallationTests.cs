using System.Diagnostics;
using MeetingHelper.Windows.Services;
using Xunit;

namespace MeetingHelper.Tests;

// One class, so that its tests, which look at the Zoom processes of this machine, never overlap.
public sealed class ZoomInstallationTests : IDisposable
{
    private readonly string _root = Path.Combine(Path.GetTempPath(), "mh-zoom-" + Guid.NewGuid().ToString("N"));

    public void Dispose() { if (Directory.Exists(_root)) Directory.Delete(_root, recursive: true); }

    [Fact]
    public void FindTrustedLooksInThePerUserInstallPlace()
    {
        // Environment variables are process-wide. The old value is restored in finally so other
        // tests see it.
        var previous = Environment.GetEnvironmentVariable("XDG_CONFIG_HOME");
        try
        {
            Directory.CreateDirectory(_root);
            Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", _root);
            // The config folder is empty, so no Zoom is found and the lookup throws.
            Assert.Throws<FileNotFoundException>(ZoomInstallation.FindTrusted);

            var zoom = Path.Combine(_root, "Zoom", "bin", "Zoom.exe");
            Directory.CreateDirectory(Path.GetDirectoryName(zoom)!);
            File.WriteAllText(zoom, "");
            var installation = ZoomInstallation.FindTrusted();

            Assert.Equal(zoom, installation.LaunchPath);
            Assert.Equal(new[] { zoom }, installation.TrustedPaths);
        }
        finally { Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", previous); }
    }

    [Fact]
    public void ARunningTrustedZoomBlocksDataChangesUntilItIsClosed()
    {
        // On other systems the test throws, so it fails rather than passing without checking
        // anything.
        if (!OperatingSystem.IsLinux()) throw new PlatformNotSupportedException("This test starts a copy of /bin/sleep named Zoom.");
        var zoom = Path.Combine(_root, "Zoom");
        Directory.CreateDirectory(_root);
        File.Copy("/bin/sleep", zoom);
        // The copy needs execute permission to be started.
        File.SetUnixFileMode(zoom, UnixFileMode.UserRead | UnixFileMode.UserExecute);
        // The process sleeps for 60 seconds. The finally block kills it if it is still alive, so a
        // failed assertion does not leave it running.
        using var process = Process.Start(zoom, "60");
        try
        {
            Assert.Throws<InvalidOperationException>(ZoomProcess.EnsureNotRunning);
            // A running Zoom whose path is not in the given list is not closed. The call throws
            // and the process keeps running.
            Assert.Throws<InvalidOperationException>(() => ZoomProcess.CloseForDataChange(new[] { "/opt/other/Zoom" }));
            Assert.False(process.HasExited);

            ZoomProcess.CloseForDataChange(new[] { zoom });

            // The process gets five seconds to exit after being closed.
            Assert.True(process.WaitForExit(5000));
            ZoomProcess.EnsureNotRunning();
        }
        finally { if (!process.HasExited) process.Kill(); }
    }
}
