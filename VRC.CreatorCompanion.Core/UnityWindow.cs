using System;
using System.Diagnostics;
using System.IO;
using System.Linq;

namespace VRC.CreatorCompanion.Core
{
    public class UnityWindow
    {
        private readonly IntPtr _handle;

        private UnityWindow(IntPtr handle)
        {
            _handle = handle;
        }

        // Unity's window title names the project folder, e.g. "MyProject - SampleScene - Windows, Mac, Linux - Unity 2022.3.22f1 <DX11>"
        public static UnityWindow GetUnityWindowFromPath(string projectPath)
        {
            // Window titles and the user32 calls are only used on Windows; elsewhere this gives
            // null, just as when no Unity process matches.
            if (!Utilities.OperatingSystem.IsWindows()) return null;
            // Trailing separators are trimmed because GetFileName of "C:\Projects\MyProject\"
            // would give "" instead of "MyProject".
            string projectName = Path.GetFileName(projectPath.TrimEnd('/', '\\'));
            // Matching whole " - " segments means "Proj" does not match a "MyProject" window. If
            // several Unity processes show the same name, the first one listed wins.
            Process unityProcess = Process.GetProcessesByName("Unity").FirstOrDefault(p => p.MainWindowTitle.Split(" - ").Contains(projectName));
            return unityProcess == null ? null : new UnityWindow(unityProcess.MainWindowHandle);
        }

        public bool BringToFront()
        {
            // 9 restores a minimized window first, so it is visible once brought forward. Only
            // SetForegroundWindow's result is returned.
            Utilities.ShowWindow(_handle, 9); // SW_RESTORE
            return Utilities.SetForegroundWindow(_handle);
        }
    }
}
