// Replacement for the VRC package-manager library's file and version helpers.
using System.Diagnostics;

namespace VRC.PackageManagement.Core;

public static class Utilities
{
    public static void DirectoryCopy(string sourceDir, string destDir, bool copySubDirs)
    {
        var source = new DirectoryInfo(sourceDir);
        Directory.CreateDirectory(destDir);
        foreach (var file in source.GetFiles())
            file.CopyTo(Path.Combine(destDir, file.Name), true);
        if (!copySubDirs) return;
        foreach (var dir in source.GetDirectories())
            DirectoryCopy(dir.FullName, Path.Combine(destDir, dir.Name), true);
    }

    public static Process? OpenFolder(string path)
    {
        if (!Directory.Exists(path)) return null;
        var opener = OperatingSystem.IsWindows() ? "explorer" : OperatingSystem.IsMacOS() ? "open" : "xdg-open";
        return Process.Start(new ProcessStartInfo(opener) { ArgumentList = { path }, UseShellExecute = false });
    }

    public static bool TryGetMajorUnityVersion(string version, out int major)
    {
        major = 0;
        var digits = new string((version ?? "").TakeWhile(char.IsDigit).ToArray());
        return int.TryParse(digits, out major);
    }

    public static bool FolderIsUnityProject(string path) =>
        !string.IsNullOrWhiteSpace(path) && Directory.Exists(Path.Combine(path, "Assets")) && Directory.Exists(Path.Combine(path, "ProjectSettings"));
}
