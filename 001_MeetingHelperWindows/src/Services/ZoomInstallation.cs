using System.IO;

namespace MeetingHelper.Windows.Services;

/// <summary>
/// A Zoom installation found only in the known install places: Zoom\bin\Zoom.exe under the user's
/// application data, Program Files and Program Files (x86).
/// </summary>
public sealed class ZoomInstallation
{
    private ZoomInstallation(IReadOnlyList<string> trustedPaths)
    {
        TrustedPaths = trustedPaths;
        LaunchPath = trustedPaths[0];
    }

    public string LaunchPath { get; }
    public IReadOnlyList<string> TrustedPaths { get; }

    /// <summary>
    /// Throws FileNotFoundException, and only that, when Zoom is in none of the known places.
    /// </summary>
    public static ZoomInstallation FindTrusted()
    {
        var paths = new[]
            {
                Environment.SpecialFolder.ApplicationData,
                Environment.SpecialFolder.ProgramFiles,
                Environment.SpecialFolder.ProgramFilesX86
            }
            .Select(Environment.GetFolderPath)
            .Where(folder => !string.IsNullOrEmpty(folder))
            .Select(folder => Path.GetFullPath(Path.Combine(folder, "Zoom", "bin", "Zoom.exe")))
            .Where(File.Exists)
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToArray();
        if (paths.Length == 0)
            throw new FileNotFoundException("The Zoom app was not found in its usual install folders. Install Zoom, or use Zoom Web App.");
        return new ZoomInstallation(paths);
    }
}
