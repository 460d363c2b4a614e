using System;
using System.Net;
using System.Reflection;
using System.Threading.Tasks;

namespace VRC.CreatorCompanion.Core
{
    public static class VCCUpdater
    {
        public class UpdateInfo
        {
            public bool UpdateAvailable { get; set; }
        }

        public static Task<UpdateInfo> UpdateAvailable(string arg1 = null, string arg2 = null) => throw new NotImplementedException();

        public static Task DownloadUpdate(DownloadProgressChangedEventHandler onProgress, Action<string> onDownloaded) => throw new NotImplementedException();

        public static string GetInstalledVersion() => (Assembly.GetEntryAssembly() ?? Assembly.GetExecutingAssembly()).GetName().Version?.ToString(3) ?? "0.0.0";
    }
}
