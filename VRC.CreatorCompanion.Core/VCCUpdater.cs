using System;
using System.IO;
using System.Net;
using System.Reflection;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;
using VRC.PackageManagement;
using VRC.PackageManagement.Core;

namespace VRC.CreatorCompanion.Core
{
    public static class VCCUpdater
    {
        public class UpdateInfo
        {
            public string InstalledVersion { get; set; }
            public string LatestVersion { get; set; }
            public string InstallerUrl { get; set; }
            public bool UpdateAvailable { get; set; }
        }

        // Reads the update feed (Settings.updateFeedUrl unless given): { "version": newest version, "url": its installer, relative to the feed }
        public static async Task<UpdateInfo> UpdateAvailable(string installedVersion = null, string feedUrl = null)
        {
            feedUrl ??= Settings.Load().updateFeedUrl;
            using var client = new WebClient();
            JObject feed = JObject.Parse(await client.DownloadStringTaskAsync(feedUrl));
            var info = new UpdateInfo
            {
                InstalledVersion = installedVersion ?? GetInstalledVersion(),
                LatestVersion = (string)feed["version"],
                InstallerUrl = new Uri(new Uri(feedUrl), (string)feed["url"]).ToString()
            };
            // Parse throws on a version that is not semantic. "2.1.0" against "2.0.3" gives true,
            // and equal versions give false.
            info.UpdateAvailable = SemanticVersioning.Version.Parse(info.LatestVersion) > SemanticVersioning.Version.Parse(info.InstalledVersion);
            return info;
        }

        /// <summary>
        /// Never throws. Any failure, including the feed check, is logged and reported as
        /// onDownloaded(""), so callers must treat "" as failure.
        /// </summary>
        public static async Task DownloadUpdate(DownloadProgressChangedEventHandler onProgress, Action<string> onDownloaded)
        {
            try
            {
                UpdateInfo info = await UpdateAvailable();
                // The file is saved in the temp folder under the installer url's file name.
                string filePath = Path.Combine(Path.GetTempPath(), Path.GetFileName(new Uri(info.InstallerUrl).LocalPath));
                using var client = new WebClient();
                client.DownloadProgressChanged += onProgress;
                await client.DownloadFileTaskAsync(info.InstallerUrl, filePath);
                onDownloaded(filePath);
            }
            catch (Exception e)
            {
                VRCLibLogger.LogError("Could not download the update: " + e.Message);
                onDownloaded("");
            }
        }

        public static string GetInstalledVersion() => (Assembly.GetEntryAssembly() ?? Assembly.GetExecutingAssembly()).GetName().Version?.ToString(3) ?? "0.0.0";
    }
}
