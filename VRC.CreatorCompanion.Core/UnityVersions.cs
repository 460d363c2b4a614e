#nullable enable

using System;
using System.Collections.Generic;
using System.Linq;
using VRC.CreatorCompanion.Core;
using VRC.PackageManagement.Core;
using VRCLibLogger = VRC.PackageManagement.VRCLibLogger;

namespace VRC.CreatorCompanion.Core
{
    /// <summary>
    /// Brings saved editor settings in line with the editor database.
    /// </summary>
    public class UnityVersions
    {
        /// <summary>
        /// Upgrade older versions of the UnityVersions.json in-memory to the new format
        /// Currently, this upgrades pathToUnityExe to preferredEditors for the major version and moves all database items
        /// into LiteDB and into their own preferred group, resulting in the UI showing them as manual editors
        /// that cannot be deleted (since they're missing from the Hub).<br/>
        /// 1. Promote a pathToUnityExe editor to be the preferred editor for (major) version <br/>
        /// 2. Migrate the unityEditors items from the database <br/>
        /// 3. Cleanup the property and save the settings<br/>
        /// </summary>
        public static void SyncWithSettings()
        {
            // Migrate old settings format to new preferred editor construct
            PackageManagement.Core.Settings settings = PackageManagement.Core.Settings.Load();
            
            // Stash all the hub editors into the database
            foreach (string unityVersionPath in settings.unityEditors.ToArray())
            {
                // Paths already stored are skipped, so running the sync again never inserts
                // duplicates.
                if (VCCDatabase.Instance.UnityVersionCollection.FindOne(p => p.Path == unityVersionPath) == null)
                {
                    UnityVersion version = new UnityVersion(unityVersionPath, false);
                    VCCDatabase.Instance.UnityVersionCollection.Insert(version);
                }
            }
            // We've migrated to LiteDB now, so we shouldn't have a need to ever save unityEditors
            settings.unityEditors = new List<string>();

            if (!string.IsNullOrWhiteSpace(settings.pathToUnityExe) &&
                UnityEditorList.TryGetVersionFromPath(settings.pathToUnityExe, out var unityExeVersion))
            {
                try
                {
                    // Try to add the pathToUnityExe as the preferred editor for it's (major) version
                    if (PackageManagement.Core.Utilities.TryGetMajorUnityVersion(unityExeVersion, out int major))
                    {
                        // pathToUnityExe is cleared only after Add returns. If Add throws, the old
                        // path stays in settings and gets saved as is.
                        settings.preferredUnityEditors.Add(major.ToString(), settings.pathToUnityExe);
                        settings.pathToUnityExe = "";
                    }
                }
                catch (Exception)
                {
                    VRCLibLogger.LogError("Failed to migrate path to unity exe into preferred editors list");
                }
            }

            if (settings.preferredUnityEditors != null)
            {
                // Remove invalid preferred editors that don't exist in the database but exist in the preferrred editors
                var preferredEditors = settings.preferredUnityEditors.ToArray();
                foreach (var preferredEditor in preferredEditors)
                {
                    if (!VCCDatabase.Instance.UnityVersionCollection.Exists(v => v.Path == preferredEditor.Value))
                    {
                        settings.preferredUnityEditors.Remove(preferredEditor.Key);
                    }
                }
            }

            // Add preferred editors for the database editors in case the user doesn't have one for a supported version's major version
            foreach (string supportedVersion in UnityEditorList.SupportedUnityVersions)
            {
                // FindOne returns only the first editor with this exact version string.
                var unityVersion = VCCDatabase.Instance.UnityVersionCollection.FindOne(v => v.Version == supportedVersion);
                if (unityVersion != null)
                {
                    // Keys are the major version as text; for example, major 2022 gives key
                    // "2022". An existing preference for that major is never overwritten, and only
                    // missing ones are filled.
                    if (PackageManagement.Core.Utilities.TryGetMajorUnityVersion(supportedVersion, out int major) && !settings.preferredUnityEditors.ContainsKey(major.ToString()))
                    {
                        settings.preferredUnityEditors.Add(major.ToString(), unityVersion.Path);
                    }
                }
            }
            
            // Saving here also persists the emptied unityEditors list, so the migrated paths live
            // only in the database.
            settings.Save();
            // The index is non-unique (false) because several stored paths can report the same
            // version.
            VCCDatabase.Instance.UnityVersionCollection.EnsureIndex(p => p.Version, false);
        }
    }
}
