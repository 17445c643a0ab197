using System.ComponentModel;
using System.Diagnostics;

namespace MeetingHelper.Windows.Services;

/// <summary>
/// Makes sure that Zoom is closed before its data is changed.
/// </summary>
public static class ZoomProcess
{
    private const string ProcessName = "Zoom";
    private const int CloseWaitMilliseconds = 5000;

    /// <summary>
    /// Asks each Zoom process started from a trusted path to close, ends it after a short wait,
    /// then throws if any Zoom process still runs, so that no data is changed under it.
    /// </summary>
    public static void CloseForDataChange(IReadOnlyList<string> trustedPaths)
    {
        foreach (var process in Process.GetProcessesByName(ProcessName))
        {
            using (process)
            {
                var path = TryGetPath(process);
                if (path is null || !trustedPaths.Contains(path, StringComparer.OrdinalIgnoreCase)) continue;
                if (!process.CloseMainWindow() || !process.WaitForExit(CloseWaitMilliseconds)) process.Kill();
                process.WaitForExit(CloseWaitMilliseconds);
            }
        }

        EnsureNotRunning();
    }

    public static void EnsureNotRunning()
    {
        var running = Process.GetProcessesByName(ProcessName);
        foreach (var process in running) process.Dispose();
        if (running.Length > 0)
            throw new InvalidOperationException("Zoom is still running. Close Zoom completely, then try again. Zoom's data was not changed.");
    }

    private static string? TryGetPath(Process process)
    {
        try { return process.MainModule?.FileName; }
        catch (Exception exception) when (exception is Win32Exception or InvalidOperationException) { return null; }
    }
}
