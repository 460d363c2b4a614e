using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;

namespace VRC.CreatorCompanion.Core
{
    public static class Utilities
    {
        public static class OperatingSystem
        {
            public static bool IsWindows() => System.OperatingSystem.IsWindows();

            public static bool IsMacOS() => System.OperatingSystem.IsMacOS();

            public static bool IsLinux() => System.OperatingSystem.IsLinux();

            public static int GetMaxPathLength() => IsWindows() ? 260 : IsMacOS() ? 1024 : 4096;

            public static string DirectorySeparator { get; } = Path.DirectorySeparatorChar.ToString();

            public static string EOL { get; } = Environment.NewLine;

            public static string GetOSInformation() => $"{RuntimeInformation.OSDescription} ({RuntimeInformation.OSArchitecture})";
        }

        public class ProjectPathValidationResult
        {
            public bool isValid;
            public string sanitizedPath = "";
            public string message = "";
        }

        public static ProjectPathValidationResult ValidateProjectPath(string projectFolder, string projectName)
        {
            var result = new ProjectPathValidationResult();
            // A null, empty or whitespace-only name stops here, so sanitizedPath stays "".
            if (string.IsNullOrWhiteSpace(projectName))
            {
                result.message = "Project name cannot be empty";
                return result;
            }
            // A null folder becomes "" so Combine does not throw. The folder check below still
            // reports it.
            result.sanitizedPath = Path.Combine(projectFolder ?? "", projectName.Trim());
            // Checks run in order and only the first failure's message is kept. The explicit list
            // adds Windows-invalid characters that GetInvalidFileNameChars leaves out on macOS and
            // Linux, where it holds only '/' and '\0'. The length check uses >=, so on Windows the
            // longest full path accepted is 259 characters.
            if (projectName.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0 || projectName.IndexOfAny(new[] { '<', '>', ':', '"', '|', '?', '*', '\\' }) >= 0)
                result.message = "Project name contains characters that are not allowed in a folder name";
            else if (string.IsNullOrWhiteSpace(projectFolder) || !Directory.Exists(projectFolder))
                result.message = "Project folder does not exist: " + projectFolder;
            else if (Directory.Exists(result.sanitizedPath) || File.Exists(result.sanitizedPath))
                result.message = "A file or folder already exists at " + result.sanitizedPath;
            else if (Path.GetFullPath(result.sanitizedPath).Length >= OperatingSystem.GetMaxPathLength())
                result.message = "Project path is longer than the operating system allows";
            else
                result.isValid = true;
            return result;
        }

        /// <summary>
        /// Trailing separators are trimmed so "/a/b/" splits into folder "/a" and name "b". A null
        /// path gives a null name and the "cannot be empty" result.
        /// </summary>
        public static ProjectPathValidationResult ValidateProjectPath(string projectPath) =>
            ValidateProjectPath(Path.GetDirectoryName(projectPath?.TrimEnd('/', '\\')), Path.GetFileName(projectPath?.TrimEnd('/', '\\')));

        /// <summary>
        /// Works like UnityWindow.BringToFront but ignores whether the window came to the front.
        /// </summary>
        public static void BringToFront(IntPtr windowHandle)
        {
            ShowWindow(windowHandle, 9); // SW_RESTORE
            SetForegroundWindow(windowHandle);
        }

        /// <summary>
        /// These user32 imports exist only on Windows. Calling them elsewhere fails at run time, so
        /// callers check IsWindows first.
        /// </summary>
        [DllImport("user32.dll")]
        public static extern short GetAsyncKeyState(int vKey);

        [DllImport("user32.dll")]
        internal static extern bool SetForegroundWindow(IntPtr hWnd);

        [DllImport("user32.dll")]
        internal static extern bool ShowWindow(IntPtr hWnd, int nCmdShow);

        public static bool FolderIsUnityProject(string path) => PackageManagement.Core.Utilities.FolderIsUnityProject(path);

        public static object GetRegistryValueSafe(string keyName, string valueName, object defaultValue)
        {
            if (!OperatingSystem.IsWindows()) return defaultValue;
            try
            {
                // Registry.GetValue gives null when the key itself is missing, so that case also
                // falls back to defaultValue.
                return Microsoft.Win32.Registry.GetValue(keyName, valueName, defaultValue) ?? defaultValue;
            }
            catch (Exception)
            {
                return defaultValue;
            }
        }

        /// <summary>
        /// Walks up through the parents to the enclosing ".app" folder (case-sensitive). For
        /// example "/Applications/Unity.app/Contents/MacOS/Unity" gives
        /// "/Applications/Unity.app/Contents/Info.plist". Returns "" when there is no such folder
        /// or no plist in it.
        /// </summary>
        public static string GetPlistForMacApp(string appPath)
        {
            var dir = appPath;
            while (!string.IsNullOrEmpty(dir) && !dir.EndsWith(".app"))
                dir = Path.GetDirectoryName(dir);
            if (string.IsNullOrEmpty(dir)) return "";
            var plist = Path.Combine(dir, "Contents", "Info.plist");
            return File.Exists(plist) ? plist : "";
        }

        /// <summary>
        /// Returns default(TKey) when no value matches. With several matches, the first in the
        /// dictionary's enumeration order wins.
        /// </summary>
        public static TKey FindFirstKeyByValue<TKey, TValue>(this Dictionary<TKey, TValue> dictionary, TValue value) =>
            dictionary.FirstOrDefault(pair => EqualityComparer<TValue>.Default.Equals(pair.Value, value)).Key;
    }
}
