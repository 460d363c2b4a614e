#nullable enable

using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using Claunia.PropertyList;
using LiteDB;
using VRCLibLogger = VRC.PackageManagement.VRCLibLogger;

namespace VRC.CreatorCompanion.Core
{
    /// <summary>
    /// Finds editors in the registry, the Hub folder and the Hub CLI. Stores them in
    /// UnityVersionCollection and keeps preferredUnityEditors in step with it.
    /// </summary>
    public class UnityEditorList
    {
        /// <summary>
        /// Must match the strings read from editors exactly. Keep it in step with UnityChangesets
        /// and RecommendedUnityVersion.
        /// </summary>
        public static readonly List<string> SupportedUnityVersions = new()
        {
            "2022.3.22f1",
            "2022.3.6f1",
            "2019.4.31f1",
        };
        public static readonly string RecommendedUnityVersion = "2022.3.22f1";
        public static readonly string RecommendedUnityVersionChangeset = "887be4894c44";
        
        /// <summary>
        /// Only the default Hub install location under Program Files is scanned.
        /// </summary>
        private static readonly string _hubEditorDir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), "Unity", "Hub", "Editor");

        /// <summary>
        /// Gets all possible Unity Editors on the system, with empty or duplicate entries pruned out.
        /// Even if this does not contain the exact version of Unity that VRC recommends, the upgrade process will handle that.
        /// </summary>
        /// <param name="forceAll">If true, will still look for Unity Hub Installs even if the other methods find something</param>
        /// <returns></returns>
        public static List<string> GetAll(bool forceAll = false)
        {
            // Union drops only exact duplicates, so the same path in a different case or with
            // different separators counts twice. The slow Hub CLI runs only when forceAll is set
            // or the cheaper sources find nothing.
            List<string> all = GetFromRegistry().Union(GetFromHubDirectory()).ToList();
            if (forceAll || all.Count == 0)
                all = all.Union(GetFromHub()).ToList();
            return all;
        }

        public static string GetUnityExePathFromEditorBase(string baseDir)
        {
            // Example: "...\Hub\Editor\2022.3.22f1" becomes
            // "...\Hub\Editor\2022.3.22f1\Editor\Unity.exe".
            return Path.Combine(baseDir, "Editor", "Unity.exe");
        }

        /// <summary>
        /// Checks if a directory contains a Unity editor. This only checks for the presence of a Unity exe, an Editor directory and a modules.json file
        /// </summary>
        public static bool DirectoryIsUnityEditorBase(string path)
        {
            return File.Exists(Path.Combine(path, "modules.json")) && Directory.Exists(Path.Combine(path, "Editor")) && File.Exists(GetUnityExePathFromEditorBase(path));
        }

        /// <summary>
        /// A refresh runs when the database holds no supported editor or settings hold no preferred
        /// editor. The answer comes from querying the database again afterwards. isInvalidVersion
        /// is true only when editors remain but none is supported; refreshes keep unsupported
        /// editors too.
        /// </summary>
        public static bool TryFindValidUnityEditor(out bool isInvalidVersion)
        {
            List<UnityVersion> foundEditors = VCCDatabase.Instance.UnityVersionCollection
                .Query().Where(v => SupportedUnityVersions.Contains(v.Version)).ToList();
            PackageManagement.Core.Settings settings = PackageManagement.Core.Settings.Load();

            if (foundEditors.Count == 0 || settings.preferredUnityEditors.Count == 0)
            {
                VRCLibLogger.LogVerbose("No editors found in the database or settings, refreshing");
                if (!RefreshEditorList())
                {
                    VRCLibLogger.LogVerbose("No editors found during refresh");
                    isInvalidVersion = false;
                    return false;
                }
            }

            foundEditors = VCCDatabase.Instance.UnityVersionCollection.Query()
                .Where(v => SupportedUnityVersions.Contains(v.Version)).ToList();
            isInvalidVersion = foundEditors.Count == 0;
            return foundEditors.Count > 0;
        }

        /// <summary>
        /// Gets the Unity Hub exe path
        /// </summary>
        /// <returns>The Unity Hub exe path for Windows/Linux/MacOS, nullable</returns>
        public static string? GetUnityHubPath()
        {
            // The settings value wins on every platform. Linux has no other source.
            PackageManagement.Core.Settings settings = PackageManagement.Core.Settings.Load();
            if (!string.IsNullOrWhiteSpace(settings.pathToUnityHub))
                return settings.pathToUnityHub;

            if (Utilities.OperatingSystem.IsWindows())
            {
                // The DefaultIcon value of the unityhub protocol is returned as the executable
                // path, without further parsing.
                return Utilities.GetRegistryValueSafe("HKEY_LOCAL_MACHINE\\SOFTWARE\\Classes\\unityhub\\DefaultIcon", "", "")?.ToString();
            }

            if (Utilities.OperatingSystem.IsMacOS())
            {
                string macHubExe = "/Applications/Unity Hub.app/Contents/MacOS/Unity Hub";
                return !File.Exists(macHubExe) ? null : macHubExe;
            }

            if (Utilities.OperatingSystem.IsLinux())
            {
                VRCLibLogger.LogError("Can't find Unity Hub on Linux Systems, you'll need to set 'pathToUnityHub' in your settings.json file.");
                return null;
            }

            return null;
        }

        public static string? GetHubVersion()
        {
            string? path = GetUnityHubPath();
            if (string.IsNullOrWhiteSpace(path) || !File.Exists(path))
                return null;

            // Windows returns FileVersion and macOS returns CFBundleVersion. Any other platform
            // logs an error and returns null.
            if (Utilities.OperatingSystem.IsWindows())
                return FileVersionInfo.GetVersionInfo(path).FileVersion;
            
            if (Utilities.OperatingSystem.IsMacOS())
            {
                string plist = Utilities.GetPlistForMacApp(path);
                if (string.IsNullOrWhiteSpace(plist))
                {
                    VRCLibLogger.LogError("Could not get plist from " + path);
                    return null;
                }
                try
                {
                    NSDictionary rootDict = (NSDictionary)PropertyListParser.Parse(new FileInfo(plist));
                    return rootDict.ObjectForKey("CFBundleVersion").ToString();
                }
                catch (Exception e)
                {
                    VRCLibLogger.LogError(e.StackTrace);
                }
            }
            else
            {
                VRCLibLogger.LogError("Can only get Hub version on Windows and Mac so far...");
            }

            return null;
        }

        /// <summary>
        /// This attempts to look through the filesystem for directories that the UnityHub uses
        /// It will fail if the user is using a non default install location, but it will be faster
        /// </summary>
        /// <returns>A list of strings containing the editor exe paths</returns>
        public static IReadOnlyCollection<string> GetFromHubDirectory()
        {
            var editors = new List<string>();
            
            if (!Directory.Exists(_hubEditorDir))
                return editors;

            // Only direct child folders holding modules.json, an Editor folder and
            // Editor\Unity.exe are counted.
            foreach (string editorDir in Directory.GetDirectories(_hubEditorDir))
            {
                if (DirectoryIsUnityEditorBase(editorDir))
                {
                    editors.Add(GetUnityExePathFromEditorBase(editorDir));
                }
            }

            return editors;
        }

        /// <summary>
        /// This asks the UnityHub application for the editor list, which can be very slow and has to launch the Hub application
        /// </summary>
        /// <returns>A list of strings containing the editor exe paths</returns>
        public static IReadOnlyCollection<string> GetFromHub()
        {
            string? path = GetUnityHubPath();
            // File.Exists(null) is false, which also covers a Hub that was not found.
            if (!File.Exists(path))
                return new List<string>(); // We couldn't find hub, return an empty collection.
            
            var startInfo = new ProcessStartInfo
            {
                FileName = path,
                Arguments = "-- --headless editors -i",
                RedirectStandardOutput = true,
                RedirectStandardError = true,
                UseShellExecute = false, // Required for stream capture functionality
            };
            
            using var hubProcess = new Process
            {
                StartInfo = startInfo,
                EnableRaisingEvents = true
            };
            
            var editorPaths = new List<string>();
            hubProcess.OutputDataReceived += (sender, eventArgs) =>
            {
                if (string.IsNullOrWhiteSpace(eventArgs.Data)) return;

                string data = eventArgs.Data;
                if (!data.Contains("installed at")) return;
                
                // 13 is the length of "installed at" plus the space that follows. For example,
                // "2022.3.22f1 , installed at C:\U\Editor\Unity.exe" gives
                // "C:\U\Editor\Unity.exe". LastIndexOf keeps paths that contain the phrase intact.
                int index = data.LastIndexOf("installed at", StringComparison.Ordinal) + 13;
                string editorPath = data.Substring(index, data.Length - index);
                // On macOS the Hub reports the .app bundle, so the path is mapped to the binary
                // inside it.
                if (Utilities.OperatingSystem.IsMacOS() && editorPath.EndsWith(".app"))
                {
                    editorPath = Path.Combine(editorPath, "Contents", "MacOS", "Unity");
                }
                editorPaths.Add(editorPath);
            };
            hubProcess.Start();
            hubProcess.BeginOutputReadLine();
            // After 60 s the whole Hub process tree is killed. Lines read up to then are kept.
            if (!hubProcess.WaitForExit(60 * 1000))
            {
                VRCLibLogger.LogError("Unity Hub took longer than 60s to list editors");
                hubProcess.Kill(true);
            }
            hubProcess.WaitForExit(); // lets the output handler see every line

            return editorPaths;
        }

        /// <summary>
        /// This collects known Unity installation paths from different windows registry locations
        /// </summary>
        /// <returns>A list of strings containing the editor exe paths</returns>
        public static IReadOnlyCollection<string> GetFromRegistry()
        {
            // Everything after this is only relevant on Windows
            if (!RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
                return new List<string>();
            
            // The set avoids duplicates across the five registry sources.
            var collection = new HashSet<string>();
            
            // This location has information about the default unity editor version that was installed on the system.
            AddIfValidAndNew(Utilities.GetRegistryValueSafe("HKEY_LOCAL_MACHINE\\SOFTWARE\\WOW6432Node\\Microsoft\\Windows\\CurrentVersion\\Uninstall\\Unity", "DisplayIcon", "")?.ToString(), collection);
            
            // These 4 are known ways that the .unitypackage files are opened with .Exe files, so they have editor information
            string? res1 = Utilities.GetRegistryValueSafe("HKEY_CLASSES_ROOT\\Applications\\Unity.exe\\shell\\open\\command", "", "")?.ToString(); // .unitypackage
            string? res2 = Utilities.GetRegistryValueSafe("HKEY_CLASSES_ROOT\\com.unity3d.kharma\\shell\\Open\\command", "", "")?.ToString(); // .unity3d
            string? res3 = Utilities.GetRegistryValueSafe("HKEY_CLASSES_ROOT\\Unity package file\\DefaultIcon", "", "")?.ToString(); // .unitypackage
            string? res4 = Utilities.GetRegistryValueSafe("HKEY_CLASSES_ROOT\\Unity scene file\\shell\\open\\command", "", "")?.ToString(); // .unity
            
            // Keeps the first quoted part. For example, "\"C:\U\Editor\Unity.exe\" \"%1\"" gives
            // C:\U\Editor\Unity.exe. Unquoted values give "" and are skipped. The DisplayIcon
            // value above is not passed through this, so it has to be a bare path.
            AddIfValidAndNew(GetStringFromCommand(res1), collection);
            AddIfValidAndNew(GetStringFromCommand(res2), collection);
            AddIfValidAndNew(GetStringFromCommand(res3), collection);
            AddIfValidAndNew(GetStringFromCommand(res4), collection);

            return collection;
        }

        private static string GetStringFromCommand(string? command)
        {
            // The reasons for every split here is so far Magic
            if (command == null) return "";
            string[] parts = command.Split('"');
            return parts.Length < 2 ? "" : parts[1];
        }
        
        /// <summary>
        /// The "Unity.exe" check is case-sensitive, so a path spelled unity.exe is skipped.
        /// </summary>
        private static void AddIfValidAndNew(string? path, ICollection<string> collection)
        {
            // Unity will leave spaces in the registry when it has been uninstalled, but not cleaned up the OpenWith path
            // We only bother to put Unity.exe paths in the editors list
            if (!string.IsNullOrWhiteSpace(path) && path!.Contains("Unity.exe") && File.Exists(path) && !collection.Contains(path))
            {
                collection.Add(path);
                return;
            }
        }
        
        public static bool HubIsInstalled()
        {
            return File.Exists(GetUnityHubPath());
        }

        /// <summary>
        /// A public method of updating the list of available Unity Editors installed on this system, which can fix up the settings in the case that one of the editors VCC is using has changed location or been uninstalled.
        /// </summary>
        /// <returns>True if any editors were found</returns>
        public static bool RefreshEditorList()
        {
            // The order matters. Editors are validated first. The database is pruned before
            // preferred entries are checked against it, and new paths are inserted before the
            // migration and default-preferred steps look them up.
            List<string> validEditors = new();
            
            // Get the editors from the Hub
            List<string> unityEditors = GetAll(true);
            VRCLibLogger.LogVerbose(string.Format("Loaded {0} editors from Unity Hub", unityEditors.Count));
            // and from the DB, which might contain entries that aren't on the Hub list
            List<UnityVersion> dbEditors = VCCDatabase.Instance.UnityVersionCollection.FindAll().ToList();
            VRCLibLogger.LogVerbose(string.Format("Loaded {0} from database", dbEditors.Count));
            
            // Combine the two
            List<string> allEditors = new();
            allEditors.AddRange(unityEditors);
            allEditors.AddRange(dbEditors.Select(p => p.Path));
            // And distinct it (a Hub/DB editor path might be in both)
            allEditors = allEditors.Distinct().ToList();
            
            VRCLibLogger.LogVerbose(string.Format("VCC found {0} unique editor paths", allEditors.Count));
            
            // Check each of the collected editors to see if they're actually valid
            foreach (string editorPath in allEditors)
            {
                // Unsupported versions are kept and stored as well. Only missing files and
                // unreadable versions are dropped.
                if (TryPathIsValidUnityVersion(editorPath, out var invalidVersion))
                {
                    validEditors.Add(editorPath);
                }
                else if (invalidVersion)
                {
                    validEditors.Add(editorPath);
                    VRCLibLogger.LogVerbose("Editor version at " + editorPath + " is valid but is not officially supported by WeldaRia");
                }
                else
                {
                    VRCLibLogger.LogVerbose("Editor version at " + editorPath + " is invalid. See earlier logs for details");
                }
            }
            
            PackageManagement.Core.Settings settings = PackageManagement.Core.Settings.Load();
            
            // No editors were found on the system, so permanently clear it out and clear selection
            if (validEditors.Count == 0)
            {
                // With no usable editor, all stored editors, the legacy path and every preferred
                // entry are cleared.
                VRCLibLogger.LogInfo("Found No Supported Editors");
                VCCDatabase.Instance.UnityVersionCollection.DeleteAll();
                settings.pathToUnityExe = "";
                settings.preferredUnityEditors?.Clear();
                settings.Save();
                return false;
            }
            
            // Iterate over the matches that were or weren't on the hub, delete ones that aren't on the hub or on disk anymore
            foreach (UnityVersion dbEditor in dbEditors)
            {
                // Hub-sourced rows go once GetAll stops listing them, even if the file remains.
                // Other rows go only when the file is gone. Rows inserted below are not checked in
                // this pass.
                if ((dbEditor.LoadedFromHub && !unityEditors.Contains(dbEditor.Path)) || !File.Exists(dbEditor.Path))
                {
                    VCCDatabase.Instance.UnityVersionCollection.Delete(dbEditor.UnityVersionId);
                    VRCLibLogger.LogVerbose(string.Format("Removed {0} from database as it was removed from Unity Hub or from disk",
                        dbEditor.UnityVersionId));
                }
            }
            
            // go through each preferred editor and remove it if it's not in the database anymore
            if (settings.preferredUnityEditors != null)
            {
                // A copy is taken because entries are removed while iterating.
                var preferredEditors = settings.preferredUnityEditors.ToArray();
                foreach (var preferredEditor in preferredEditors)
                {
                    if (!VCCDatabase.Instance.UnityVersionCollection.Exists(v => v.Path == preferredEditor.Value))
                    {
                        settings.preferredUnityEditors.Remove(preferredEditor.Key);
                        VRCLibLogger.LogVerbose("Removed " + preferredEditor.Value + " from preferred list as it is no longer in the database");
                    }
                }
            }
            
            // Sort it to be descending by version string, so later versions are always displayed at the top
            validEditors = validEditors.OrderByDescending(e => e).ToList();

            // Update the database to match, which is way way way WAY easier than doing a patch
            foreach (string unityEditor in validEditors)
            {
                // Only unknown paths are inserted, and existing rows keep their flag. The flag is
                // true for any path from GetAll, which covers the registry, the Hub folder and the
                // Hub CLI, not only the Hub.
                if (!VCCDatabase.Instance.UnityVersionCollection.Exists(p => p.Path == unityEditor))
                {
                    VCCDatabase.Instance.UnityVersionCollection.Insert(new UnityVersion(unityEditor, unityEditors.Contains(unityEditor)));
                }
            }
            
            // if the pathToUnityExe is set, remove it and migrate it to preferredUnityEditors if it still exists in the database
            if (!string.IsNullOrWhiteSpace(settings.pathToUnityExe))
            {
                // The legacy single path moves into its major-version slot; for example,
                // 2022.3.22f1 goes to key "2022" and overwrites that slot. It is cleared only when
                // the database holds it. If the major cannot be read, it is cleared without being
                // migrated.
                UnityVersion? defaultEditor = VCCDatabase.Instance.UnityVersionCollection.FindOne(v => v.Path == settings.pathToUnityExe);
                if (defaultEditor != null)
                {
                    settings.pathToUnityExe = "";
                    if (PackageManagement.Core.Utilities.TryGetMajorUnityVersion(defaultEditor.Version, out var major))
                    {
                        settings.preferredUnityEditors[major.ToString()] = defaultEditor.Path;
                        VRCLibLogger.LogVerbose(string.Format("Migrated editor at {0} from pathToUnityExe to preferredEditor for {1}", defaultEditor.Path, major));
                    }
                }
            }
            
            // make sure all supported unity editors have a preferred editor
            foreach (var editor in VCCDatabase.Instance.UnityVersionCollection.FindAll().ToList())
            {
                // Only empty slots are filled, so the first supported editor in database order
                // wins. For example, 2022.3.22f1 and 2022.3.6f1 both compete for "2022".
                if (SupportedUnityVersions.Contains(editor.Version))
                {
                    if (PackageManagement.Core.Utilities.TryGetMajorUnityVersion(editor.Version, out var major) && !settings.preferredUnityEditors.ContainsKey(major.ToString()))
                    {
                        settings.preferredUnityEditors[major.ToString()] = editor.Path;
                        VRCLibLogger.LogVerbose(string.Format("Assigned {0} as preferred editor for {1}", editor.Path, major));
                    }
                }
            }
            
            settings.Save();
            // Always true here, since the empty case returned earlier.
            return validEditors.Count != 0;
        }

        /// <summary>
        /// Checks if the file at <paramref name="path"/> is a valid Unity VersionType build for VCC
        /// </summary>
        /// <param name="path">The path to Unity</param>
        /// <param name="isInvalidVersion">Will be true if and only if the path was valid but the version was an invalid VersionType, false otherwise</param>
        /// <returns>True if and only if the path was a valid Unity install with a valid version, and false if the version was an invalid VersionType or the path was invalid</returns>
        public static bool TryPathIsValidUnityVersion(string path, out bool isInvalidVersion)
        {
            isInvalidVersion = false;
            
            if (!File.Exists(path))
            {
                VRCLibLogger.LogVerbose("Editor does not exist at " + path);
                return false;
            }

            // Success with a null version happens on Linux and is resolved through the database
            // below.
            if (!TryGetVersionFromPath(path, out string? version))
            {
                VRCLibLogger.LogVerbose("Failed to parse editor version for " + path);
                return false;
            }

            // Linux reads no version from an editor: use the one it was added with
            if (string.IsNullOrWhiteSpace(version))
                version = VCCDatabase.Instance.UnityVersionCollection.FindOne(v => v.Path == path)?.Version;

            if (string.IsNullOrWhiteSpace(version))
            {
                VRCLibLogger.LogVerbose("Version is empty for " + path);
                return false;
            }
            
            // True means the version is readable but not in SupportedUnityVersions.
            isInvalidVersion = !SupportedUnityVersions.Contains(version);
            return !isInvalidVersion; // If it's not invalid, it's a valid version type
        }

        /// <summary>
        /// Windows reads ProductVersion and macOS reads CFBundleVersion. Linux succeeds with a null
        /// version.
        /// </summary>
        public static bool TryGetVersionFromPath(string path, out string? version)
        {
            if (!File.Exists(path))
            {
                version = null;
                return false;
            }
            
            if (Utilities.OperatingSystem.IsWindows())
            {
                FileVersionInfo versionInfo = FileVersionInfo.GetVersionInfo(path);
                if (versionInfo.ProductVersion == null)
                {
                    version = null;
                    return false;
                }

                string productVersion = versionInfo.ProductVersion;

                try
                {
                    if (!PackageManagement.Core.Utilities.TryGetMajorUnityVersion(productVersion, out var major))
                    {
                        version = null;
                        return false;
                    }
                    // Drops the last dot-separated part; for example, "2018.4.1.5" gives
                    // "2018.4.1".
                    if (major <= 2018)
                    {
                        // 2018 and older use semantic versioning for the ProductVersion
                        version = productVersion.Substring(0, productVersion.LastIndexOf('.'));
                        return true;
                    }
                }
                catch (Exception ex)
                {
                    VRCLibLogger.LogError("Failed to parse Unity Version from path: " + ex.Message);
                    version = null;
                    return false;
                }

                // 2019 and newer use an old form of unity versioning that contains the VersionType in the name.
                // So trim off the suffix added after _
                if (productVersion.Contains('_'))
                {
                    // Example: "2022.3.22f1_<suffix>" gives "2022.3.22f1"; LastIndexOf cuts at the
                    // final underscore.
                    version = productVersion.Substring(0, productVersion.LastIndexOf('_'));
                    return true;
                }
            }
            
            if (Utilities.OperatingSystem.IsMacOS())
            {
                string plist = Utilities.GetPlistForMacApp(path);
                if (string.IsNullOrWhiteSpace(plist))
                {
                    VRCLibLogger.LogError("Could not get plist from " + path);
                    version = null;
                    return false;
                }
                try
                {
                    NSDictionary rootDict = (NSDictionary)PropertyListParser.Parse(new FileInfo(plist));
                    // Used exactly as read, so it counts as supported only if it equals a listed
                    // version string.
                    version = rootDict.ObjectForKey("CFBundleVersion").ToString();
                    return true;
                }
                catch (Exception e)
                {
                    VRCLibLogger.LogError(e.StackTrace);
                }
            }

            if (Utilities.OperatingSystem.IsLinux())
            {
                VRCLibLogger.LogInfo("VPM Doesn't know how to look at Linux executables for version yet, so just returning true for PathIsValidUnityVersion(" + path + ")");
                version = null;
                return true;
            }

            // Reached on Windows when a 2019-or-newer ProductVersion has no "_", on macOS when the
            // plist could not be parsed, and on any other platform.
            version = null;
            return false;
        }
    }
}
