/*
 * Launches the Unity editor on a project folder. MakeNewUnityProcess picks the executable from the
 * argument, then settings, then the first preferred editor once a valid one is found. It builds an
 * unstarted Process, which on Windows is a hidden cmd "start" launcher. OpenProject appends the
 * project arguments, starts it and, on Windows, swaps the out process for the newly appeared Unity
 * process.
 */
using System;
using System.Diagnostics;
using System.IO;
using VRC.PackageManagement;
using VRC.PackageManagement.Core;
using Serilog;

namespace VRC.CreatorCompanion.Core
{
    public class UnityEditorControl
    {
        private const string ASSEMBLY_UPDATER_FLAG = "-disable-assembly-updater";

        /// <summary>
        /// Returns false without starting anything when the folder is not a Unity project or no
        /// editor executable is available. The assembly updater flag is added unless
        /// enableAssemblyUpdater is true.
        /// </summary>
        public static bool OpenProject(string path, out Process process, string pathToUnityExe = null, bool enableAssemblyUpdater = false)
        {
            process = null;
            if (!Utilities.FolderIsUnityProject(path))
            {
                return false;
            }

            // Snapshot taken before launch, used afterwards to tell which Unity process is new.
            var existingUnityProcesses = Process.GetProcessesByName("Unity");

            process = MakeNewUnityProcess(pathToUnityExe);
            if (process == null)
            {
                return false;
            }

            // On Windows these arguments land after the quoted editor path inside the cmd start
            // line, so they reach Unity. Elsewhere they follow an empty string and begin with a
            // space.
            process.StartInfo.Arguments += $" -projectPath \"{path}\" -accept-apiupdate";
            if (!enableAssemblyUpdater)
            {
                process.StartInfo.Arguments += $" {ASSEMBLY_UPDATER_FLAG}";
            }

            process.Start();

            // On non-Windows the started process is the editor itself, so it is returned directly.
            if (!Utilities.OperatingSystem.IsWindows())
            {
                return true;
            }

            // wait for the launcher to exit, then pick up the new Unity.exe process;
            // note: Windows only
            process.WaitForExit();
            var unityProcesses = Process.GetProcessesByName("Unity");
            foreach (var unityProcess in unityProcesses)
            {
                // Picks the first Unity process whose Id was not in the snapshot. If none appears,
                // process remains the exited cmd launcher and true is still returned.
                var existing = Array.Exists(existingUnityProcesses, p => p.Id == unityProcess.Id);
                if (!existing)
                {
                    process = unityProcess;
                    break;
                }
            }


            return true;
        }

        public static bool CheckUnityProcessPath(string path)
        {
            return File.Exists(path);
        }

        public static Process MakeNewUnityProcess(string pathToUnityExe = null)
        {
            if (string.IsNullOrWhiteSpace(pathToUnityExe))
            {
                pathToUnityExe = Settings.Load().pathToUnityExe;
            }
            // This branch is taken when the chosen path is blank or has no file.
            if (!CheckUnityProcessPath(pathToUnityExe))
            {
                // If no valid editor is found, the error message depends on editorExists: an
                // unsupported version was found, or no editor at all.
                if (!UnityEditorList.TryFindValidUnityEditor(out bool editorExists))
                {
                    VRCLibLogger.Log.Error(editorExists
                        ? $"Found a Unity Editor with an unsupported version at {pathToUnityExe}. Please install one of the supported versions: {string.Join(",", UnityEditorList.SupportedUnityVersions)}"
                        : $"Cannot find Unity Editor at {pathToUnityExe}");
                    return null;
                }
                // Takes the first value of preferredUnityEditors from freshly loaded settings.
                // FirstOrDefault gives null if that map is empty.
                pathToUnityExe = Settings.Load().preferredUnityEditors.Values.FirstOrDefault();
                VRCLibLogger.LogInfo($"Unity path was not set, found it at {pathToUnityExe}, saving to settings.");
            }

            var process = new Process();
            if (Utilities.OperatingSystem.IsWindows())
            {
                process.StartInfo.FileName = "cmd";
                // "start" with the title "Unity" launches the editor and returns at once, so
                // waiting on cmd does not wait for the editor to close.
                process.StartInfo.Arguments = $"/c start \"Unity\" \"{pathToUnityExe}\"";
                process.StartInfo.WindowStyle = ProcessWindowStyle.Hidden;
                process.StartInfo.CreateNoWindow = true;
                process.StartInfo.UseShellExecute = false;
            }
            else
            {
                process.StartInfo.FileName = pathToUnityExe;
                process.StartInfo.Arguments = "";
            }

            return process;
        }
    }
}
