#nullable enable

using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Threading.Tasks;
using VRC.CreatorCompanion.Core;
using VRC.PackageManagement.Core;
using VRC.PackageManagement.Core.Types;
using VRCLibLogger = VRC.PackageManagement.VRCLibLogger;

// ReSharper disable MemberCanBePrivate.Global - it's going to be used by VCC

namespace VRC.CreatorCompanion.Core
{
    /// <summary>
    /// Static helpers that download, install and uninstall Unity Hub and drive it to install
    /// editors. A single shared field tracks at most one running editor install.
    /// </summary>
    public class UnityInstaller
    {
        private static readonly string _hubSetupFilename = "UnityHubSetup.exe"; // For Win64
        private static readonly string _hubDownloadUrl = "https://public-cdn.cloud.unity3d.com/hub/prod/" + _hubSetupFilename;
        private static readonly string _hubLocalDownloadLocation = Path.Combine(Path.GetTempPath(), _hubSetupFilename);
        
        private static readonly string _modules = "android"; // We're only interested in Android modules for VRC

        /// <summary>
        /// Set only by InstallUnity. It is cleared once that process has exited or been killed, so
        /// a non-null value may still be running.
        /// </summary>
        private static Process? installerProcess;
        
        /// <summary>
        /// Runs the silent installer only if the download succeeded. Otherwise it returns false
        /// without starting a process.
        /// </summary>
        public static async Task<bool> InstallHub(Action<object, CustomDataReceivedEventArgs>? stdOutCallback = null, Action<object, CustomDataReceivedEventArgs>? stdErrCallback = null)
        {
            // If the download fails, cancel install
            if (!DownloadHub())
            {
                return false;
            }

            string hubInstallArgs = "/S"; // silent install
            
            var startInfo = new ProcessStartInfo
            {
                FileName = _hubLocalDownloadLocation,
                Arguments = hubInstallArgs,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
                UseShellExecute = false, // Required for stream reading
                CreateNoWindow = true, // No need to visualize the silent installer
                Verb = "runas"
            };

            var result = await ProcessAsyncHelper.RunAsync(startInfo, stdOutCallback ?? VRCLibLogger.StdOut, stdErrCallback ?? VRCLibLogger.StdErr);
            VRCLibLogger.LogInfo($"Finished Installing Hub with ExitCode {result.ExitCode}");
            // Only the exit code decides success here; output goes to the callbacks or the logger.
            return result.ExitCode == 0; // 0 is the return for successful install
        }

        public static async Task<bool> UninstallHub(Action<object, CustomDataReceivedEventArgs>? stdOutCallback = null, Action<object, CustomDataReceivedEventArgs>? stdErrCallback = null)
        {
            string silent = "/S"; // silent uninstall
            
            var startInfo = new ProcessStartInfo
            {
                FileName = Path.Combine(UnityEditorList.GetUnityHubPath()!, "..", "Uninstall Unity Hub.exe"),
                Arguments = silent,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
                UseShellExecute = false, // Required for stream reading
                CreateNoWindow = true, // No need to visualize the silent installer
                Verb = "runas"
            };
            
            var result = await ProcessAsyncHelper.RunAsync(startInfo, stdOutCallback ?? VRCLibLogger.StdOut, stdErrCallback ?? VRCLibLogger.StdErr);
            VRCLibLogger.LogInfo($"Finished Uninstalling Hub with ExitCode {result.ExitCode}");
            return result.ExitCode == 0; // 0 is the return for a successful uninstall
        }

        public static bool DownloadHub()
        {
            using (var wc = new WebClient())
            {
                try
                {
                    wc.DownloadFile(_hubDownloadUrl, _hubLocalDownloadLocation);
                    FileInfo fileInfo = new FileInfo(_hubLocalDownloadLocation);
                    // A download that raises no error but leaves a missing file, or one of 10000
                    // bytes or less, still counts as failed.
                    return fileInfo.Exists && fileInfo.Length > 10000;
                }
                catch (Exception)
                {
                    // Any download error is reported as false rather than thrown, so InstallHub
                    // simply stops.
                    return false;
                }
            }
        }
        
        /// <summary>
        /// Always passes the recommended version's own changeset, so no table lookup happens.
        /// </summary>
        public static Task<bool> InstallBestUnityForWeldaRia(Action<object, CustomDataReceivedEventArgs>? stdOutCallback = null, Action<object, CustomDataReceivedEventArgs>? stdErrCallback = null)
            => InstallUnity(UnityEditorList.RecommendedUnityVersion, UnityEditorList.RecommendedUnityVersionChangeset, stdOutCallback, stdErrCallback);
        
        /// <summary>
        /// Install Unity version with given changeset with a non-blocking call. This returns when the Unity Editor has been installed.
        /// If the hub is not installed, this will fail. Android modules will be included. The changeset lookup is not exhaustive. It is highly recommened
        /// to provide the changeset for the given version if not using the recommended version.
        /// </summary>
        /// <param name="version">Unity version to install</param>
        /// <param name="changeset">Changeset tag for install. If null, the list is looked into, then defaults attempted</param>
        /// <param name="stdOutCallback">Optional callback for stdOut from the background hub process</param>
        /// <param name="stdErrCallback">Optional callback for stdErr from the background hub process</param>
        /// <returns>Whether the install completed without error</returns>
        public static async Task<bool> InstallUnity(string version, string? changeset = null, Action<object, CustomDataReceivedEventArgs>? stdOutCallback = null, Action<object, CustomDataReceivedEventArgs>? stdErrCallback = null)
        {
            // Only one install is tracked at a time. A still-running earlier install is killed so
            // the field can hold the new one.
            if (installerProcess != null)
            {
                try
                {
                    if (!installerProcess.HasExited)
                    {
                        VRCLibLogger.LogError("Installer already running, terminating before starting a new install");
                        installerProcess.Kill();
                    }
                    installerProcess = null;
                }
                catch (InvalidOperationException)
                {
                    // This exception is thrown if the process has not been started
                    installerProcess = null;
                }
            }

            string? path = UnityEditorList.GetUnityHubPath();
            // File.Exists also rejects a path to a folder. Without the Hub executable there is
            // nothing to run.
            if (string.IsNullOrWhiteSpace(path) || !File.Exists(path))
            {
                VRCLibLogger.LogError("Could not find Unity Hub at " + path + ", will not be able to install Unity.");
                return false;
            }

            // Both values are pasted straight into the command line, so anything beyond the
            // allowed characters is refused. An empty or whitespace changeset is allowed and just
            // omits -c.
            if (!IsSafeArgument(version) || (!string.IsNullOrWhiteSpace(changeset) && !IsSafeArgument(changeset)))
            {
                VRCLibLogger.LogError("Invalid Unity version or changeset, will not be able to install Unity.");
                return false;
            }

            // For example, version "2022.3.6f1" gives "-- --headless install -v 2022.3.6f1 -m
            // android" before any changeset is added.
            string command = $"-- --headless install -v {version} -m {_modules}";
            
            // Changeset precedence: the recommended version always uses its known changeset and
            // ignores the caller's. Next comes the caller's value, then the lookup table. If none
            // applies, no -c is passed.
            if (version == UnityEditorList.RecommendedUnityVersion)
            {
                command += $" -c {UnityEditorList.RecommendedUnityVersionChangeset}";
            }
            else if (!string.IsNullOrWhiteSpace(changeset))
            {
                command += $" -c {changeset}";
            }
            else if (UnityChangesets.Changesets.TryGetValue(version, out changeset))
            {
                command += $" -c {changeset}";
            }
            
            installerProcess = new Process
            {
                StartInfo = new ProcessStartInfo
                {
                    FileName = path,
                    Arguments = command,
                    RedirectStandardOutput = true,
                    RedirectStandardError = true,
                    UseShellExecute = false, // Required for stream reading
                    CreateNoWindow = true,
                    Verb = "runas"
                },
                EnableRaisingEvents = true
            };
            
            var result = await ProcessAsyncHelper.RunAsync(
                installerProcess,
                stdOutCallback ?? VRCLibLogger.StdOut,
                stdErrCallback ?? VRCLibLogger.StdErr);
            
            // During the await, KillInstallerProcess or another InstallUnity call may have cleared
            // or replaced the field. Only an exited process is dropped here.
            if (installerProcess != null)
            {
                try
                {
                    if (installerProcess.HasExited)
                    {
                        installerProcess = null;
                    }
                }
                catch (InvalidOperationException)
                {
                    // This exception gets thrown if the process hasn't been started yet
                    installerProcess = null;
                }
            }

            VRCLibLogger.SaveStringAsLog(result.StdOut, "Unity Install");

            // Success is judged by whether a valid editor can be found afterwards, not by the
            // hub's exit code. An editor that was already installed also yields true.
            return UnityEditorList.TryFindValidUnityEditor(out _);
        }

        private static bool IsSafeArgument(string? value)
        {
            // Null or empty gives false. Letters (any Unicode letter), digits, '.', '-' and '_'
            // pass. For example, "2022.3.6f1" passes, while "1.0 -m x" fails on its spaces.
            return !string.IsNullOrEmpty(value) && value!.All(c => char.IsLetterOrDigit(c) || c == '.' || c == '-' || c == '_');
        }

        public static void KillInstallerProcess()
        {
            // Nothing is tracked, so there is nothing to kill.
            if (installerProcess == null) return;

            try
            {
                if (!installerProcess.HasExited)
                {
                    installerProcess.Kill();
                    VRCLibLogger.LogError("Terminated the installer process");
                }
                installerProcess = null;
            }
            catch (InvalidOperationException)
            {
                // This exception gets thrown if the process hasn't been started yet
                installerProcess = null;
            }
        }
        
        public static string? GetUnityChangesetFromVersion(string version)
        {
            // Returns null for versions missing from the table. Unlike InstallUnity, there is no
            // fallback to the recommended changeset.
            return UnityChangesets.Changesets.TryGetValue(version, out string? changeset) ? changeset : null;
        }
    }
}
