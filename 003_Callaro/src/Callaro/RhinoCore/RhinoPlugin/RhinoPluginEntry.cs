/*
 * Hooks the Callaro plug-in into Rhino's lifecycle. The static constructor sets up logging. OnLoad
 * subscribes to active-document changes, starts an update check, warms the session and creates the
 * viewport conduit, and OnShutdown releases these again. Document-level XR settings are stored in
 * Rhino files as one ArchivableDictionary, written by WriteDocument and read by ReadDocument.
 * ReadDocument also marks the document in RuntimeData, so OnActiveDocumentChanged can tell
 * documents it has read from all others. A companion command registers the MainView panel and
 * opens it on demand.
 */
using System;
using System.Diagnostics;
using System.Reflection;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;
using Rhino;
using Rhino.FileIO;
using Rhino.PlugIns;
using Rhino.UI;
using Callaro.RhinoCore;
using Callaro.RhinoCore.RhinoPlugin.UI;
using Rhino.Commands;
using System.Drawing;

namespace Callaro.RhinoCore.RhinoPlugin
{
    public class XRPlugin : Rhino.PlugIns.PlugIn
    {
        /// <summary>
        /// Created in OnLoad after Session.Warm; it stays null if loading fails before that step.
        /// </summary>
        internal static UserDisplayConduit ViewportRenderer;

        /// <summary>
        /// Runs before any static member is used, so Log is ready for OnLoad and the document
        /// callbacks. Inside Revit the logger is not initialized here, but Log is still created
        /// from LogFactory.
        /// </summary>
        static XRPlugin()
        {
            // Initialize logger for the plugin if outside of Revit
            if (LoggingEnabled)
            {
                Logger.InitializeLogger();
            }

            Log = LogFactory.CreateLogger<XRPlugin>();
        }

        public XRPlugin()
        {
            // OnLoad reads Version through this property, so it relies on Rhino constructing the
            // plug-in before calling OnLoad.
            Instance = this;
        }

        public override PlugInLoadTime LoadTime => PlugInLoadTime.AtStartup;

        private static ILogger Log;

        ///<summary>Gets the only instance of the XRSetupPlugInPlugIn plug-in.</summary>
        public static XRPlugin Instance
        {
            get; private set;
        }

        public static bool IsInsideRevit
        {
            // Evaluated on every read; LoggingEnabled, and through it the static constructor and
            // OnShutdown, depend on this check.
            get
            {
                // Revit isn't inserted into the RhinoIn assmbly call stack, so easiest way is to check for Revit.exe process name
                return Process.GetCurrentProcess().ProcessName.Contains("Revit");
            }
        }
        public static bool LoggingEnabled
        {
            get => !IsInsideRevit;
        }

        protected override LoadReturnCode OnLoad(ref string errorMessage)
        {
            // A base failure is printed to the console and returned unchanged, and all Callaro
            // setup is skipped.
            var code = base.OnLoad(ref errorMessage);
            if (code != LoadReturnCode.Success)
            {
                RhinoApp.WriteLine($"Callaro failed to load: {errorMessage}");
                return code;
            }

            try
            {
                string message = $"Version " + Instance.Version;

                message += " (Yak)";
                Log.LogInformation(message);

                RhinoDoc.ActiveDocumentChanged += OnActiveDocumentChanged;

                // The returned Task is not awaited, so OnLoad continues while the check runs;
                // failures are handled inside CheckForUpdates.
                CheckForUpdates();

                Session.Warm();

                ViewportRenderer = new UserDisplayConduit();

                // Also not awaited; it waits about a second before touching panels.
                ShowPanelIfUpdated();
                return LoadReturnCode.Success;
            }
            catch (Exception e)
            {
                // Any setup exception becomes a dialog message, and the full exception text goes
                // to the Rhino console.
                errorMessage = "Callaro ran into an exception while initializing: " + e.Message + "\nPlease see the Rhino console for more information.";
                RhinoApp.WriteLine("Callaro failed to load. Please contact support with the following message\n: " + e);
                return LoadReturnCode.ErrorShowDialog;
            }
        }

        // Reset properties when the active document has no stored XR data
        private void OnActiveDocumentChanged(object sender, Rhino.DocumentEventArgs e)
        {
            // ReadDocument sets this key, so only documents whose plug-in data was read keep their
            // properties; any other document that becomes active triggers a reset.
            if (!e.Document.RuntimeData.TryGetValue("hasXRProperties", out var readInitialXRData))
            {
                XRProperties.Reset();
            }
        }

        protected override void WriteDocument(RhinoDoc doc, BinaryArchiveWriter archive, FileWriteOptions options)
        {
            base.WriteDocument(doc, archive, options);

            // Written as a single dictionary so that ReadDocument can read it back with one
            // ReadDictionary call; the two methods must stay in step.
            var dictionary = new Rhino.Collections.ArchivableDictionary();
            XRProperties.OnWriteRhinoDocument(doc, dictionary, options);
            archive.WriteDictionary(dictionary);
        }

        protected override bool ShouldCallWriteDocument(FileWriteOptions options)
        {
            // Returning true makes Rhino call WriteDocument on every save, so each saved file
            // carries the dictionary.
            return true;
        }

        protected override void ReadDocument(RhinoDoc doc, BinaryArchiveReader archive, FileReadOptions options)
        {
            Rhino.Collections.ArchivableDictionary dictionary = null;
            try
            {
                dictionary = archive.ReadDictionary();
            }
            catch (Exception e)
            {
                // A missing or unreadable dictionary is not fatal: the dictionary stays null and
                // is still passed on, so OnReadRhinoDocument receives null in that case.
                Log.LogDebug("No XR data in archive: " + e);
            }

            XRProperties.OnReadRhinoDocument(doc, dictionary, options);
            // Set even when the dictionary was null, so OnActiveDocumentChanged will not reset
            // properties for this document.
            doc.RuntimeData["hasXRProperties"] = true;
        }

        protected override void OnShutdown()
        {
            // Settings are saved only when some value changed.
            if (Settings.ContainsModifiedValues(Settings))
            {
                SaveSettings();
            }

            XRSession.Instance?.Dispose();

            LocalSignalingServer.Shutdown();

            if (LoggingEnabled)
            {
                // The logger shuts down after the session and the signaling server, so their
                // shutdown can still log.
                Logger.Shutdown();
            }

            base.OnShutdown();
        }

        private async void ShowPanelIfUpdated()
        {
            await Task.Delay(1000); // allow plugin to fully load
            // Opening a panel touches UI, so the check is marshalled onto the UI thread after the
            // delay.
            RhinoApp.InvokeOnUiThread(() =>
            {
                if (XRSettings.HasPluginUpdated)
                {
                    Panels.OpenPanel(typeof(UI.MainView));
                }
            });
        }
        private async Task CheckForUpdates()
        {
            Version updateVersion = null;
            try
            {
                // Passes true only when UpdateTrack is exactly "alpha".
                updateVersion = await XRUpdateCheckCommand.CheckForUpdates(XRSettings.UpdateTrack == "alpha");
            }
            catch (Exception e)
            {
                Log.LogDebug("Update check with exception: \n" + e);
                return;
            }

            // A null result, or an earlier prompt, ends the check without showing anything.
            if (updateVersion == null)
            {
                return;
            }

            if (XRUpdateCheckCommand.HasPromptedUserForUpdate)
            {
                return;
            }

            // If the Callaro panel is already visible, prompt user immediately.
            // Otherwise, wait for the window to open before prompting.
            if (Rhino.UI.Panels.IsPanelVisible(typeof(Callaro.RhinoCore.RhinoPlugin.UI.MainView), true)
                && !XRUpdateCheckCommand.HasPromptedUserForUpdate)
            {
                XRUpdateCheckCommand.AlertUserOfNewVersion(updateVersion);
            }
            else
            {
                Panels.Show -= CheckShow;
                // The handler stays attached until the matching panel is shown.
                Panels.Show += CheckShow;
            }

            void CheckShow(object sender, ShowPanelEventArgs e)
            {
                // Only a show event for this fixed panel id triggers the alert; hide events and
                // other panels are ignored.
                if (e.Show && e.PanelId == Guid.Parse("A9DB9296-E548-4E6D-8DDF-5590C773C651"))
                {
                    // Detaching first makes the alert fire at most once. The flag is checked again
                    // because another path may have prompted the user since the subscription.
                    Panels.Show -= CheckShow;
                    if (XRUpdateCheckCommand.HasPromptedUserForUpdate)
                    {
                        return;
                    }
                    XRUpdateCheckCommand.AlertUserOfNewVersion(updateVersion);
                }
            }
        }
    }

    public class XRPluginWindowCommand : Command
    {
        public XRPluginWindowCommand()
        {
            // Rhino only creates one instance of each command class defined in a
            // plug-in, so it is safe to store a refence in a static property.
            Instance = this;

            // Needs XRPlugin.Instance to be set already, because the panel is registered against
            // the plug-in.
            Panels.RegisterPanel(XRPlugin.Instance, typeof(MainView), "Callaro", LoadIcon("favicon.ico"), PanelType.System);
        }

        ///<summary>The only instance of this command.</summary>
        public static XRPluginWindowCommand Instance
        {
            get; private set;
        }

        ///<returns>The command name as it appears on the Rhino command line.</returns>
        public override string EnglishName => "Callaro";

        protected override Result RunCommand(RhinoDoc doc, RunMode mode)
        {
            Panels.OpenPanel(typeof(UI.MainView));
            return Result.Success;
        }

        public static Icon LoadIcon(string resource)
        {
            // The resource name is the namespace plus ".EmbeddedResources." plus the file, so
            // "favicon.ico" resolves to
            // Callaro.RhinoCore.RhinoPlugin.EmbeddedResources.favicon.ico in the assembly that
            // holds MainView.
            return new Icon(Assembly.GetAssembly(typeof(UI.MainView)).GetManifestResourceStream(typeof(XRPlugin).Namespace + ".EmbeddedResources." + resource));
        }
    }
}
