/*
 * Looks up the published package versions, picks the newest one above the installed plugin version
 * on the stable or alpha track, and offers to open the package manager when one is found.
 * RunCommand starts CheckForUpdates, whose continuation writes the version and result, and polls
 * on the UI thread until that continuation has completed. AlertUserOfNewVersion then shows the
 * prompt through the Eto UI thread.
 */
using System;
using System.Diagnostics;
using System.Net.Http;
using System.Threading.Tasks;
using Eto.Forms;
using Microsoft.Extensions.Logging;
using Rhino;
using Rhino.Commands;
using Rhino.Input;

namespace Callaro.RhinoCore.RhinoPlugin
{
    public class XRUpdateCheckCommand : Rhino.Commands.Command
    {
        public XRUpdateCheckCommand()
        {
            Instance = this;
        }

        public static XRUpdateCheckCommand Instance { get; private set; }

        public override string EnglishName => "XRUpdate";

        private static readonly ILogger Log = LogFactory.CreateLogger<XRUpdateCheckCommand>();
        /// <summary>
        /// Set as soon as any update prompt is raised, and never cleared afterwards.
        /// </summary>
        public static bool HasPromptedUserForUpdate { get; private set; } = false;

        protected override Result RunCommand(RhinoDoc doc, RunMode mode)
        {
            // The default track comes from settings, and only scripted runs can switch it through
            // a Stable/Alpha option.
            var useAlpha = XRSettings.UpdateTrack == "alpha";

            if (mode == RunMode.Scripted)
            {
                if (RhinoGet.GetBool("Version", true, "Stable", "Alpha",
                        ref useAlpha) == Result.Cancel)
                {
                    return Result.Cancel;
                }
            }

            Version version = null;
            Result result = Result.Nothing;

            // CheckForUpdates returns null instead of throwing when the lookup fails. A failed
            // lookup therefore ends as Success, with no version and no prompt.
            var checking = CheckForUpdates(useAlpha).ContinueWith((task) =>
            {
                if (task.IsFaulted)
                {
                    Log.LogWarning(
                        "Update check failed. If issues persist, please update manually at xrtools.example or contact support with the following message: " + (task.Exception.InnerException ?? task.Exception).Message);
                    result = Result.Failure;
                    return;
                }

                if (task.IsCanceled)
                {
                    result = Result.Cancel;
                    return;
                }

                version = task.Result;
                result = Result.Success;
            });

            var stopwatch = new Stopwatch();
            stopwatch.Start();

            // Waits with no timeout; the loop ends only once the continuation has run, whose
            // completion makes its writes to version and result visible to this thread.
            while (!checking.IsCompleted)
            {
                RhinoApp.Wait();
                RhinoApp.SetCommandPrompt($"Checking for updates... {stopwatch.ElapsedMilliseconds / 1000d:0.00}s");
            }

            if (version != null)
            {
                AlertUserOfNewVersion(version);
            }

            return result;
        }

        public static async Task<Version> CheckForUpdates(bool alphaVersion)
        {
            YakApi.ExtendedPackageInformation[] info;
            try
            {
                info = await YakApi.GetVersions("callaro");
            }
            catch (Exception err)
            {
                Log.LogError("Exception while checking for updates. Please check your internet connection.");
                Log.LogDebug(err.ToString());
                return null;
            }

            // Starting the search from the installed version means only strictly newer versions
            // can replace it.
            var installedVersion = Version.Parse(XRPlugin.Instance.Version);
            var latestVersion = installedVersion;

            foreach (var version in info)
            {
                // Prerelease entries are skipped on the stable track.
                if (version.Prerelease && !alphaVersion) continue;

                // A prerelease tag is turned into a fourth component, so 1.4.0-pre parses as
                // 1.4.0.0.
                Version parsedVersion = new Version(version.Version.Replace("-pre", ".0"));

                if (IsNewer(latestVersion, parsedVersion))
                {
                    latestVersion = parsedVersion;
                }
            }

            // Equal versions mean nothing newer was found, and null tells the caller there is
            // nothing to offer.
            if (installedVersion == latestVersion)
            {
                Log.LogDebug($"Version {installedVersion} is up to date");
                return null;
            }

            return latestVersion;
        }

        public static void AlertUserOfNewVersion(Version version)
        {
            HasPromptedUserForUpdate = true;
            // InvokeAsync queues the dialog on the UI thread and returns without waiting for the
            // user's answer.
            Application.Instance.InvokeAsync(new Action(() =>
            {
                if (MessageBox.Show(
                        $"A new version of Callaro is ready to install. Click OK to install via the package manager. \n{XRPlugin.Instance.Version} > {version}",
                        "Callaro Update Available", MessageBoxButtons.OKCancel, MessageBoxType.Information) ==
                    DialogResult.Ok)
                {
                    Log.LogDebug("Launching the Package Manager");
                    // OK runs the package manager's command-line search without echoing the
                    // script.
                    RhinoApp.RunScript("-PackageManager Search Callaro", false);
                }
                else
                {
                    Log.LogDebug($"User declined to update from {XRPlugin.Instance.Version} to {version}");
                }
            }));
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
}
