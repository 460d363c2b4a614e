/*
 * Wraps the git command line and the Windows Git installer, and fetches package manifests from
 * GitHub through a small on-disk cache. RunAsync and Run start git with redirected output,
 * GetInstalledVersion probes `git --version`, and InstallGit first calls DownloadGit to save the
 * installer in the temp folder, then runs it unattended. GetRawUrlForGitHubManifestUri turns a
 * repository URL into a GitHub contents API URL for package.json. GetJsonForGitHubUrl fetches such
 * URLs, reading and writing a JSON cache file through the lazily loaded Lookup, where entries
 * count as fresh for 60 minutes.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Text;
using System.Threading.Tasks;
using VRC.PackageManagement;
using VRC.PackageManagement.Core;
using Project = VRC.CreatorCompanion.Core.Models.Project;

namespace VRC.CreatorCompanion.Core
{
    public class GitHelper
    {
        /// <summary>
        /// Working directory that RunAsync uses when the caller passes none: a Git folder under
        /// Program Files.
        /// </summary>
        private static readonly string winDefaultGitDir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), "Git");

        private static readonly string _gitSetupFilename = "Git-2.36.1-64-bit.exe";
        private static readonly string _gitDownloadUrl = $"https://github.com/git-for-windows/git/releases/download/v2.36.1.windows.1/{_gitSetupFilename}";

        /// <summary>
        /// DownloadGit writes the installer to this temp path, and InstallGit later runs it from
        /// the same path.
        /// </summary>
        private static readonly string _gitLocalDownloadLocation = Path.Combine(Path.GetTempPath(), _gitSetupFilename);

        /// <summary>
        /// The installer writes its log here because of the /LOG switch that InstallGit builds.
        /// </summary>
        private static readonly string _gitInstallLogLocation = Path.Combine(Path.GetTempPath(), "git-install-log.txt");

        /// <summary>
        /// Exceptions thrown while building the start info or calling ProcessAsyncHelper.RunAsync
        /// synchronously come back as an already completed result with ExitCode 1. A fault that
        /// happens later inside the returned task is not caught here.
        /// </summary>
        public static Task<ProcessAsyncHelper.Result> RunAsync(string args = "", string workingDirectory = null)
        {
            try
            {
                ProcessStartInfo startInfo = new ProcessStartInfo
                {
                    FileName = "git.exe",
                    Arguments = args,
                    RedirectStandardOutput = true,
                    RedirectStandardError = true,
                    UseShellExecute = false,
                    WorkingDirectory = workingDirectory ?? winDefaultGitDir,
                    CreateNoWindow = true,
                };

                return ProcessAsyncHelper.RunAsync(startInfo);
            }
            catch (Exception)
            {
                return Task.FromResult(new ProcessAsyncHelper.Result { ExitCode = 1 });
            }
        }
        /// <summary>
        /// Blocks on RunAsync. Any exception, including a faulted task surfacing through .Result,
        /// becomes ExitCode 1, so callers cannot tell a missing git from a failing command.
        /// </summary>
        public static ProcessAsyncHelper.Result Run(string args = "", string workingDirectory = null)
        {
            try
            {
                return RunAsync(args, workingDirectory).Result;
            }
            catch (Exception)
            {
                return new ProcessAsyncHelper.Result { ExitCode = 1 };
            }
        }

        /// <summary>
        /// Downloads the installer synchronously and overwrites any earlier copy. It returns true
        /// only if the file exists and is larger than 10000 bytes, so a tiny error body counts as
        /// failure. Network and IO exceptions return false.
        /// </summary>
        public static bool DownloadGit()
        {
            using (var client = new WebClient())
            {
                try
                {
                    client.DownloadFile(_gitDownloadUrl, _gitLocalDownloadLocation);

                    var fileInfo = new FileInfo(_gitLocalDownloadLocation);
                    return fileInfo.Exists && fileInfo.Length > 10000;
                }
                catch (Exception)
                {
                    return false;
                }
            }
        }

        /// <summary>
        /// GetInstalledVersion returns null when git cannot be started and "" when no version line
        /// was seen, so both cases count as not installed.
        /// </summary>
        public static bool GitIsInstalled()
        {
            return !string.IsNullOrWhiteSpace(GetInstalledVersion());
        }

        /// <summary>
        /// Runs `git --version` and reads stdout line by line through events. It returns the
        /// trimmed text after "git version " on the first matching line. For example, "git version
        /// 1.2.3" yields "1.2.3".
        /// </summary>
        public static string GetInstalledVersion()
        {
            ProcessStartInfo startInfo = new ProcessStartInfo
            {
                FileName = "git",
                Arguments = "--version",
                RedirectStandardOutput = true,
                RedirectStandardError = true,
                UseShellExecute = false,
                CreateNoWindow = true,
            };

            using Process proc = new Process
            {
                StartInfo = startInfo,
                EnableRaisingEvents = true
            };

            string version = "";
            proc.OutputDataReceived += (sender, eventArgs) =>
            {
                // After a version has been captured, later lines are ignored, so the first match
                // wins.
                if (!string.IsNullOrWhiteSpace(version))
                {
                    return;
                }

                if (string.IsNullOrWhiteSpace(eventArgs.Data))
                {
                    return;
                }

                string dataLine = eventArgs.Data;
                string prefix = "git version ";
                if (dataLine.Contains(prefix))
                {
                    var restVersion = dataLine.Substring(prefix.Length).Trim();
                    if (!string.IsNullOrWhiteSpace(restVersion))
                    {
                        version = restVersion;
                    }
                }
            };

            try
            {
                proc.Start();
                proc.BeginOutputReadLine();
                // The parameterless WaitForExit also waits until redirected asynchronous output is
                // drained, so version is final once it returns.
                proc.WaitForExit();

                return version;
            }
            catch (Exception)
            {
                // Start throws when no git executable can be found. That case returns null, unlike
                // the "" returned for output without a version.
                VRCLibLogger.LogWarning("Could not find git.");
                return null;
            }
        }

        /// <summary>
        /// Steps run in order: download, check the file, run the installer silently, and report
        /// success only when the exit code is 0.
        /// </summary>
        public static async Task<bool> InstallGit(Action<object, CustomDataReceivedEventArgs> stdOutCallback = null,
            Action<object, CustomDataReceivedEventArgs> stdErrCallback = null)
        {
            bool downloadSuccess = DownloadGit();
            if (!downloadSuccess)
            {
                return false;
            }

            if (!File.Exists(_gitLocalDownloadLocation))
            {
                VRCLibLogger.LogError("Could not find git after downloading.");
                return false;
            }

            // These switches run the installer without prompts, restart or cancel, close and
            // restart apps holding files, write a log to the temp log path and select the listed
            // components.
            var args =
                $"/SILENT" +
                $" /NORESTART" +
                $" /NOCANCEL" +
                $" /SP-" +
                $" /CLOSEAPPLICATIONS" +
                $" /RESTARTAPPLICATIONS" +
                $" /LOG=\"{_gitInstallLogLocation}\"" +
                $" /COMPONENTS=\"gitlfs,icons,assoc\"";


            ProcessStartInfo startInfo = new ProcessStartInfo
            {
                FileName = _gitLocalDownloadLocation,
                Arguments = args,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
                UseShellExecute = false,
                CreateNoWindow = true
            };

            // When the caller gives no callback, installer output is routed to the logger's
            // StdOut/StdErr handlers.
            var result = await ProcessAsyncHelper.RunAsync(startInfo, stdOutCallback ?? VRCLibLogger.StdOut, stdErrCallback ?? VRCLibLogger.StdErr);

            return result.ExitCode == 0;
        }

        /// <summary>
        /// Example: path /owner/repo.git, query ?path=/Packages/foo, fragment #main. The path
        /// becomes /owner/repo, the filter becomes Packages/foo and gitRef becomes ?ref=main,
        /// giving the api. host plus /repos/owner/repo/contents/Packages/foo/package.json?ref=main.
        /// Hosts other than exactly github.com are logged and return null.
        /// </summary>
        public static string GetRawUrlForGitHubManifestUri(Uri source)
        {
            string host = source.Host;
            if (host.CompareTo("github.com") != 0)
            {
                VRCLibLogger.LogError($"Cannot resolve manifest for non-github host {host}");
                return null;
            }

            // Replace removes every ".git" in the path, not only a trailing one.
            string owner = source.LocalPath.Replace(".git", "");
            // Without a query, filter stays empty and the result contains
            // "contents//package.json".
            string filter = source.Query.Replace("?path=", "");
            if (filter.StartsWith("/"))
            {
                filter = filter.Substring(1);
            }

            string gitRef = "";
            if (source.Fragment.Length > 0 && source.Fragment.StartsWith("#"))
            {
                gitRef = "?ref=" + source.Fragment.Substring(1);
            }

            return $"https://api.{host}/repos{owner}/contents/{filter}/package.json{gitRef}";
        }

        //
        // Simpler project cache system: cache Unity Manifest requests
        //
        public class CachedGitHubResponseLookup
        {
            // key: url
            public System.Collections.Generic.Dictionary<string, CachedGitHubResponse> entries =
                new System.Collections.Generic.Dictionary<string, CachedGitHubResponse>();

            /// <summary>
            /// Serializes the whole lookup and overwrites the cache file. The directory must
            /// already exist, and the Lookup getter creates it on first use.
            /// </summary>
            public void Save()
            {
                File.WriteAllText(
                    _pathToGitHubResponseLookupFile,
                    Newtonsoft.Json.JsonConvert.SerializeObject(this, Settings.JsonWriteOptions)
                );
            }
        }

        /// <summary>
        /// Freshness window for GetCachedJson. An entry is served only while DateTime.Now minus
        /// lastUpdate is under 60 minutes.
        /// </summary>
        private static readonly TimeSpan MAX_GITHUB_LOOKUP_AGE =
            TimeSpan.FromMinutes(60);

        public class CachedGitHubResponse
        {
            /// <summary>
            /// The constructor sets id to the request URL, which is also the dictionary key.
            /// </summary>
            public string id;                    // path/source description
            public string content;  // retrieved content
            /// <summary>
            /// Local time from DateTime.Now, compared against DateTime.Now in GetCachedJson.
            /// </summary>
            public DateTime lastUpdate;

            /// <summary>
            /// Leaves all fields at their defaults so the JSON reader can create an instance and
            /// fill them.
            /// </summary>
            public CachedGitHubResponse()
            {
                // empty ctor
            }

            /// <summary>
            /// Stamps lastUpdate with the current time, which starts the freshness window.
            /// </summary>
            public CachedGitHubResponse(string id, string content)
            {
                this.id = id;
                this.content = content;
                this.lastUpdate = DateTime.Now;
            }
        }

        /// <summary>
        /// The cache directory sits under the local application data folder.
        /// </summary>
        private static string _pathToGitHubResponseLookupDir =
            Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                "WeldaRiaCreatorCompanion",
                "Cache"
            );

        private static string _pathToGitHubResponseLookupFile =
            Path.Combine(
                _pathToGitHubResponseLookupDir,
                "githubLookup.json"
            );


        /// <summary>
        /// Stays null until the first Lookup access. After that, one instance is shared by every
        /// static caller, without locking.
        /// </summary>
        private static CachedGitHubResponseLookup _lookup = null;

        // lazy initializer
        private static CachedGitHubResponseLookup Lookup
        {
            get
            {
                if (_lookup != null)
                    return _lookup;

                // With no file yet, the getter creates the directory and saves an empty lookup, so
                // the read below always finds a file.
                if (!File.Exists(
                        _pathToGitHubResponseLookupFile
                    ))
                {
                    // file does not exist

                    // make directory first
                    System.IO.Directory.CreateDirectory(_pathToGitHubResponseLookupDir);

                    // then create new file
                    _lookup = new CachedGitHubResponseLookup();
                    _lookup.Save();
                }

                // Whether the file was just created or not, the instance is always replaced by
                // what is read back from disk.
                _lookup = Newtonsoft.Json.JsonConvert.DeserializeObject<CachedGitHubResponseLookup>(
                    File.ReadAllText
                    (
                        _pathToGitHubResponseLookupFile
                    ),
                    Settings.JsonReadOptions
                );

                return _lookup;
            }
        }

        /// <summary>
        /// This media type asks the GitHub contents API for the raw file body instead of its JSON
        /// metadata wrapper.
        /// </summary>
        private const string GitHubRawAcceptHeader = "application/vnd.github.v3.raw+json";
        private const string UserAgentDefault = "Mozilla/4.0 (compatible; MSIE 6.0; Windows NT 5.2; .NET CLR 1.0.3705;)";

        /// <summary>
        /// Updates content and time on an existing entry, or adds a new one keyed by URL, then
        /// rewrites the whole cache file on every call.
        /// </summary>
        private static void UpdateCache(string url, string content)
        {
            if (Lookup.entries.ContainsKey(url))
            {
                Lookup.entries[url].content = content;
                Lookup.entries[url].lastUpdate = DateTime.Now;
            }
            else
            {
                Lookup.entries.Add(url, new CachedGitHubResponse(url, content));
            }
            Lookup.Save();
        }

        /// <summary>
        /// Stale entries are not removed. They return null here and are overwritten by the next
        /// UpdateCache for that URL.
        /// </summary>
        private static string GetCachedJson(string url)
        {
            if (Lookup.entries.TryGetValue(url, out var cached) &&
                (DateTime.Now - cached.lastUpdate) < MAX_GITHUB_LOOKUP_AGE)
                return cached.content;

            return null;
        }

        /// <summary>
        /// Serves fresh cached content when allowed and not blank, otherwise does a live GET.
        /// skipCache bypasses both the cache read and the cache write. Exceptions from GetResponse
        /// propagate to the caller.
        /// </summary>
        public static string GetJsonForGitHubUrl(string url, bool skipCache = false)
        {
            if (!skipCache)
            {
                string json = GetCachedJson(url);
                if (!string.IsNullOrWhiteSpace(json))
                {
                    return json;
                }
            }
            var request = (HttpWebRequest)WebRequest.Create(new Uri(url));
            request.UserAgent = UserAgentDefault;
            request.Accept = GitHubRawAcceptHeader;
            var response = request.GetResponse();

            var responseStream = response.GetResponseStream();
            try
            {
                // The whole response body is read as UTF-8 text.
                StreamReader reader = new StreamReader(responseStream, Encoding.UTF8);
                string content = reader.ReadToEnd();
                if (!skipCache)
                    UpdateCache(url, content);
                return content;
            }
            finally
            {
                // The finally block releases the response stream even if reading or caching
                // throws.
                responseStream?.Dispose();
            }
        }
    }
}
