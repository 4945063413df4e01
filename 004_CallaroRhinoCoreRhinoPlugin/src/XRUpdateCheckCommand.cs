/*
 * Checks Rhino's Yak package server for newer releases of the plugin and offers to open the
 * Package Manager when one is found. RunCommand picks the stable or prerelease track, starts
 * CheckForUpdates and keeps the Rhino UI responsive until its continuation finishes. If a newer
 * version came back, it then calls AlertUserOfNewVersion. CheckForUpdates fetches every published
 * version through YakApi.GetVersions, skips prereleases unless the alpha track is chosen, and
 * keeps the highest version using IsNewer. YakApi and its nested classes hold the HTTP calls and
 * the JSON shapes that Newtonsoft deserializes the responses into.
 */
using System;
using System.Diagnostics;
using System.Net.Http;
using System.Threading.Tasks;
using Newtonsoft.Json;
using RhinoCommand = Rhino.Commands.Command;
using Rhino;
using Rhino.Commands;
using Grasshopper;
using Eto.Forms;
using Command = Rhino.Commands.Command;
using Eto;
using Microsoft.Extensions.Logging;
using Rhino.Input;

namespace Callaro.RhinoCore.RhinoPlugin
{
    /// <summary>
    /// Checks https://yak.rhino3d.com/versions/callaro to see if an update is available
    /// Prompts the user to install it via the package manager if available
    /// </summary>
    public class XRUpdateCheckCommand : Command
    {
        /// <summary>
        /// Gets or sets whether the user has been prompted with a message to install the
        /// latest version. This can be used to prevent multiple prompts.
        /// </summary>
        public static bool HasPromptedUserForUpdate { get; private set; } = false;
        private static readonly ILogger Log = LogFactory.CreateLogger<XRUpdateCheckCommand>();

        public XRUpdateCheckCommand()
        {
            Instance = this;
        }

        public static XRUpdateCheckCommand Instance { get; private set; }

        public override string EnglishName
        {
            get { return "XRUpdate"; }
        }

        protected override Result RunCommand(RhinoDoc doc, RunMode mode)
        {
            // The track defaults from the UpdateTrack setting. Only scripted runs can override it,
            // and choosing Alpha there sets alphaVersion to true.
            bool alphaVersion = XRSettings.Instance.UpdateTrack == "alpha";
            if (mode == RunMode.Scripted)
            {
                Result boolResult = RhinoGet.GetBool("Version", true, "Stable", "Alpha", ref alphaVersion);
                if (boolResult == Result.Cancel)
                {
                    return Result.Cancel;
                }
            }

            Version latestVersion = null;
            var runningResult = Rhino.Commands.Result.Nothing;

            // The continuation writes latestVersion and runningResult. CheckForUpdates already
            // catches fetch errors and returns null, so the faulted branch covers exceptions
            // raised after the fetch, such as a version string that fails to parse.
            var checking = CheckForUpdates(alphaVersion).ContinueWith(task =>
            {
                if (task.IsFaulted)
                {
                    Log.LogWarning($"Update check failed. If issues persist, please update manually at callaro.com or contact support with the following message: {(task.Exception.InnerException ?? task.Exception).Message}");
                    runningResult = Rhino.Commands.Result.Failure;
                }
                else if (task.IsCanceled)
                {
                    runningResult = Rhino.Commands.Result.Cancel;
                }
                else
                {
                    // A null result means either up to date or a handled network error, and in
                    // both cases the command still returns Success.
                    latestVersion = task.Result;
                    runningResult = Rhino.Commands.Result.Success;
                }
            });

            var stopwatch = new Stopwatch();
            stopwatch.Start();

            // Unlike XRStart this loop has no timeout or Escape handling; it ends only when the
            // check's continuation completes, which also makes its writes visible here.
            while (!checking.IsCompleted)
            {
                RhinoApp.Wait();
                RhinoApp.SetCommandPrompt($"Checking for updates... {(stopwatch.ElapsedMilliseconds / 1000.0):0.00}s");
            }

            // Reached only after the loop ends, so the continuation has finished and its writes
            // are visible.
            if (latestVersion != null)
            {
                AlertUserOfNewVersion(latestVersion);
            }

            return runningResult;
        }

        /// <summary>
        /// Returns the newest version above the installed one on the chosen track. Returns null
        /// when nothing is newer or when the server could not be reached.
        /// </summary>
        public static async Task<Version> CheckForUpdates(bool alphaVersion)
        {
            YakApi.ExtendedPackageInformation[] yakVersions;
            try
            {
                // Get Callaro package information from yak API
                yakVersions = await YakApi.GetVersions("callaro");
            }
            catch (Exception e)
            {
                Log.LogError($"Exception while checking for updates. Please check your internet connection.");
                Log.LogDebug(e.ToString());
                return null;
            }

            // Setup variables to iterate and find latest version
            var currentVersion = Version.Parse(XRPlugin.Instance.Version);
            // Starting from the installed version means only strictly newer entries can replace
            // it.
            var latestVersion = currentVersion;

            // Compare versions of installed vs YAK
            foreach (var version in yakVersions)
            {
                if (version.Prerelease && !alphaVersion)
                {
                    // Not interested in alpha versions
                    continue;
                }
                // The prerelease suffix becomes a fourth version part so Version can parse it; for
                // example '1.4.0-pre' becomes 1.4.0.0. A string that still fails to parse throws
                // out of this method.
                var newVersion = new Version(version.Version.Replace("-pre", ".0"));
                if (IsNewer(latestVersion, newVersion))
                {
                    latestVersion = newVersion;
                }
            }

            // When nothing was newer, latestVersion is still the installed version, so they
            // compare equal and null is returned.
            if (currentVersion == latestVersion)
            {
                Log.LogDebug($"Version {currentVersion} is up to date");
                return null;
            }

            return latestVersion;
        }

        public static void AlertUserOfNewVersion(Version version)
        {
            // Set before the dialog appears, so it is true even if the user declines or the dialog
            // has not shown yet.
            HasPromptedUserForUpdate = true;
            // Run on the UI thread
            Application.Instance.InvokeAsync(() =>
            {
                // Prompt user to install update via yak
                if (MessageBox.Show(
                    $"A new version of Callaro is ready to install. Click OK to install via the package manager. \n{XRPlugin.Instance.Version} > {version}",
                    "Callaro Update Available",
                    MessageBoxButtons.OKCancel,
                    MessageBoxType.Information) == DialogResult.Ok)
                {
                    Log.LogDebug("Launching the Package Manager");
                    // Start Rhino Package Manager
                    RhinoApp.RunScript($"-PackageManager Search Callaro", false);
                }
                else
                {
                    Log.LogDebug($"User declined to update from {XRPlugin.Instance.Version} to {version}");
                }
            });
        }

        private static bool IsNewer(Version currentVersion, Version newVersion)
        {
            Log.LogTrace($"Comparing {currentVersion} and {newVersion}");
            if (newVersion == currentVersion) return false;
            if (newVersion.Major > currentVersion.Major) return true;
            if (newVersion.Major < currentVersion.Major) return false;
            if (newVersion.Minor > currentVersion.Minor) return true;
            if (newVersion.Minor < currentVersion.Minor) return false;
            if (newVersion.Build > currentVersion.Build) return true;
            if (newVersion.Build < currentVersion.Build) return false;
            if (Math.Max(0, newVersion.Revision) > Math.Max(currentVersion.Revision, 0)) return true;
            return false;
        }
    }

    /// <summary>
    /// A thin static wrapper over the Yak HTTP endpoints that shares one HttpClient. Both calls
    /// throw HttpRequestException on a non-success status or a null deserialization result, leaving
    /// error handling to callers.
    /// </summary>
    public static class YakApi
    {
        private static HttpClient httpClient = new HttpClient();

        /// <summary>
        /// Get all package versions and information by Package Name
        /// </summary>
        /// <param name="name">Name of the YAK package</param>
        /// <returns>An array of ExtendedPackageInformation that was deserialized from the YAK API</returns>
        /// <exception cref="InvalidOperationException"></exception>
        /// <exception cref="HttpRequestException"></exception>
        public static async Task<ExtendedPackageInformation[]> GetVersions(string name)
        {
            var response = await httpClient.GetAsync($"https://yak.rhino3d.com/versions/{name}");
            if (response.IsSuccessStatusCode)
            {
                // Expects the body to be a JSON array with one entry per published version.
                var deserialized = JsonConvert.DeserializeObject<ExtendedPackageInformation[]>(await response.Content.ReadAsStringAsync());
                if (deserialized == null) throw new HttpRequestException($"Unable to deserialize request to {nameof(ExtendedPackageInformation)}");
                return deserialized;
            }
            else
            {
                throw new HttpRequestException($"Non-success status code {response.StatusCode}");
            }
        }

        /// <summary>
        /// Get a Yak Package information by Package Name
        /// </summary>
        /// <param name="name">Name of the YAK package</param>
        /// <returns>PackageInformation for the given name</returns>
        /// <exception cref="InvalidOperationException"></exception>
        /// <exception cref="HttpRequestException"></exception>
        public static async Task<PackageInformation> GetPackage(string name)
        {
            var response = await httpClient.GetAsync($"https://yak.rhino3d.com/packages/{name}");
            if (response.IsSuccessStatusCode)
            {
                var deserialized = JsonConvert.DeserializeObject<PackageInformation>(await response.Content.ReadAsStringAsync());
                if (deserialized == null) throw new HttpRequestException($"Unable to deserialize request to {nameof(PackageInformation)}");
                return deserialized;
            }
            else
            {
                throw new HttpRequestException($"Non-success status code {response.StatusCode}");
            }
        }

        /// <summary>
        /// Mirrors fields of the Yak package JSON. JsonProperty maps the snake_case names, and
        /// fields missing from a response keep their default values.
        /// </summary>
        public class PackageInformation
        {
            [JsonProperty("authors")]
            public string Authors { get; set; }

            [JsonProperty("download_count")]
            public int DownloadCount { get; set; }

            [JsonProperty("name")]
            public string Name { get; set; }

            [JsonProperty("url")]
            public string Url { get; set; }

            [JsonProperty("version")]
            public string Version { get; set; }
        }

        /// <summary>
        /// One record per published version from the versions endpoint; its Prerelease flag drives
        /// the track filter in CheckForUpdates.
        /// </summary>
        public class ExtendedPackageInformation : PackageInformation
        {
            [JsonProperty("created_at")]
            public string CreatedAt { get; set; }

            [JsonProperty("dependencies")]
            public System.Collections.Generic.List<object> Dependencies { get; set; }

            [JsonProperty("description")]
            public string Description { get; set; }

            [JsonProperty("distributions")]
            public System.Collections.Generic.List<Distribution> Distributions { get; set; }

            [JsonProperty("download_url")]
            public object DownloadUrl { get; set; }

            [JsonProperty("downloads")]
            public DownloadStatistics Downloads { get; set; }

            [JsonProperty("homepage_url")]
            public string HomepageUrl { get; set; }

            [JsonProperty("icon_url")]
            public string IconUrl { get; set; }

            [JsonProperty("keywords")]
            public System.Collections.Generic.List<string> Keywords { get; set; }

            [JsonProperty("prerelease")]
            public bool Prerelease { get; set; }
        }

        public class Distribution
        {
            [JsonProperty("created_at")]
            public string CreatedAt { get; set; }

            [JsonProperty("filename")]
            public string Filename { get; set; }

            [JsonProperty("platform")]
            public string Platform { get; set; }

            [JsonProperty("rhino_version")]
            public string RhinoVersion { get; set; }

            [JsonProperty("size")]
            public object Size { get; set; }

            [JsonProperty("url")]
            public string Url { get; set; }
        }

        public class DownloadStatistics
        {
            [JsonProperty("last_day")]
            public int LastDay { get; set; }

            [JsonProperty("last_month")]
            public int LastMonth { get; set; }

            [JsonProperty("last_week")]
            public int LastWeek { get; set; }
        }
    }
}
