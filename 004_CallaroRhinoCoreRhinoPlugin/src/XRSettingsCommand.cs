using Rhino;
using Rhino.Commands;
using Rhino.Input;
using Rhino.Input.Custom;
using RCommand = Rhino.Commands.Command;
using Microsoft.Extensions.Logging;

namespace Callaro.RhinoCore.RhinoPlugin
{
    // Use the Settings command to view or change current
    // XR settings that determine local and default behavior.
    // For example, the URL of the signaling server.
    public class XRSettingsCommand : RCommand
    {
        /// <summary>
        /// Rhino creates one instance per command class, so this stores the latest registered
        /// instance for static access.
        /// </summary>
        public XRSettingsCommand()
        {
            Instance = this;
        }

        public static XRSettingsCommand Instance { get; private set; }

        public override string EnglishName
        {
            get { return "XRSettings"; }
        }

        /// <summary>
        /// Only the three listed options do anything; a pick of an object, Enter or Escape at the
        /// first prompt falls through to Cancel.
        /// </summary>
        protected override Result RunCommand(RhinoDoc doc, RunMode mode)
        {
            GetObject go = new GetObject();
            go.SetCommandPrompt("Settings");
            int openFileIndex = go.AddOption("OpenFile");
            int reloadFileIndex = go.AddOption("ReloadFile");
            int resetFileIndex = go.AddOption("ResetFile");

            if (go.Get() == GetResult.Option)
            {
                int optionIndex = go.OptionIndex();

                if (optionIndex == openFileIndex)
                {
                    // Always load before, to ensure changes are not overwritten if
                    // the command is run after the save timeout has passed.
                    // When the user selects OK, the program will eventually
                    // respond to the file being overwritten and load changes.
                    XRSettings.Load();
                    XRSettings.OpenFile();

                    // The second prompt blocks the command until the user has finished editing the
                    // opened file, so the later load picks up the saved edits.
                    var reloadOption = new GetOption();
                    reloadOption.AcceptNothing(true);
                    reloadOption.SetCommandPrompt("Opened settings configuration file. Press enter to confirm changes or escape to cancel.");

                    // Escape keeps the settings loaded before the file was opened; Enter (nothing)
                    // and any other result go on to reload.
                    if (reloadOption.Get() == GetResult.Cancel)
                    {
                        return Result.Cancel;
                    }

                    XRSettings.Load();
                    RhinoApp.WriteLine("Settings have been re-loaded from file.");
                    return Result.Success;
                }
                else if (optionIndex == reloadFileIndex)
                {
                    XRSettings.Load();
                    RhinoApp.WriteLine("Settings have been re-loaded from file.");
                    return Result.Success;
                }
                else if (optionIndex == resetFileIndex)
                {
                    // Reset replaces the file contents, so any unsaved edits in an open editor
                    // would overwrite the defaults when saved.
                    XRSettings.Reset();
                    RhinoApp.WriteLine("Settings have been reset to defaults.");
                    return Result.Success;
                }
            }
            return Result.Cancel;
        }
    }
}
