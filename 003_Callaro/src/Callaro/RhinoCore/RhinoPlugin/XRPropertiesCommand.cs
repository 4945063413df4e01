/*
 * Implements XRProperties, a command-line editor for the shared XRProperties.Instance settings.
 * Each pass of the loop builds a GetObject prompt whose options show the current values. It
 * applies the one option the user picked, raises the change event and prompts again; any result
 * that is not an option ends the command. Flag properties are edited in a nested prompt by
 * GetOptionFlags, which shows an On/Off toggle for each non-zero enum member and returns the
 * combined flags.
 */
using System;
using System.Linq;
using Microsoft.Extensions.Logging;
using Rhino;
using Rhino.Commands;
using Rhino.Input;
using Rhino.Input.Custom;
using Rhino.PlugIns;

namespace Callaro.RhinoCore.RhinoPlugin
{

    public class XRPropertiesCommand : Rhino.Commands.Command
    {
        private static readonly ILogger Log = LogFactory.CreateLogger<XRPropertiesCommand>();

        public XRPropertiesCommand()
        {
            // Rhino only creates one instance of each command class defined in a
            // plug-in, so it is safe to store a refence in a static property.
            Instance = this;
        }

        ///<summary>The only instance of this command.</summary>
        public static XRPropertiesCommand Instance
        {
            get; private set;
        }

        ///<returns>The command name as it appears on the Rhino command line.</returns>
        public override string EnglishName => "XRProperties";

        protected override Result RunCommand(RhinoDoc doc, RunMode mode)
        {
            // The prompt is rebuilt on each pass, so option labels and defaults show the value
            // just changed.
            while (true)
            {
                GetObject obj = new GetObject();
                obj.SetCommandPrompt("Properties");

                // Flag enums print as comma-separated names such as "A, B"; removing the spaces
                // keeps the shown value as one token.
                var userDisplayIdx = obj.AddOption("ViewportDisplay", XRProperties.Instance.UserDisplay.ToString().Replace(" ", ""));
                var interactivityIdx = obj.AddOption("Interactivity", XRProperties.Instance.Interactivity.ToString().Replace(" ", ""));
                var objectDisplayIdx = obj.AddOptionEnumList<DisplayMode>("ObjectDisplay", XRProperties.Instance.ObjectDisplay);
                // Rhino limits a typed scale to the range 0.001 to 1000.
                var scaleOption = new OptionDouble(XRProperties.Instance.Scale, 0.001, 1000.0);
                var scaleIdx = obj.AddOptionDouble("Scale", ref scaleOption, "Set the display scale of the model.");
                var zupOption = new OptionToggle(XRProperties.Instance.EnforceZUp, "Free", "ZUp");
                var enforceZUpIdx = obj.AddOptionToggle("Alignment", ref zupOption);

                // A typed texture size must lie between 32 and 8192.
                var maxTextureOption = new OptionInteger(XRProperties.Instance.MaxTextureDimension, 32, 8192);
                var maxTextureSizeIdx = obj.AddOptionInteger("MaxTextureSize", ref maxTextureOption, "Set the maximum texture resolution");

                // A typed far clip distance must lie between 1 and 10000.
                var farClipOption = new OptionDouble(XRProperties.Instance.FarClipDistance, 1.0, 10000.0);
                var farClipIdx = obj.AddOptionDouble("FarClip", ref farClipOption, "Set the camera far clipping distance (meters)");

                // Picking an object, pressing Enter or cancelling ends the loop, and the command
                // still reports success.
                var res = obj.Get();

                if (res == GetResult.Option)
                {
                    // For number and toggle options, Rhino has already stored the new value in the
                    // option object when Get returns, so each branch copies CurrentValue back.
                    var idx = obj.Option().Index;
                    if (idx == scaleIdx)
                    {
                        // The double is narrowed to float, so very precise inputs lose digits.
                        XRProperties.Instance.Scale = (float)scaleOption.CurrentValue;
                        XRProperties.Instance.RaiseOnChanged();
                    }
                    else if (idx == farClipIdx)
                    {
                        XRProperties.Instance.FarClipDistance = (float)farClipOption.CurrentValue;
                        XRProperties.Instance.RaiseOnChanged();
                    }
                    else if (idx == enforceZUpIdx)
                    {
                        XRProperties.Instance.EnforceZUp = zupOption.CurrentValue;
                        XRProperties.Instance.RaiseOnChanged();
                    }
                    else if (idx == userDisplayIdx)
                    {
                        // The change is applied and announced only when the nested prompt succeeds
                        // and the flags actually differ.
                        if (GetOptionFlags<XRProperties.FeatureFlags>("User Display", XRProperties.Instance.UserDisplay, false, out XRProperties.FeatureFlags newFlags))
                        {
                            if(newFlags != XRProperties.Instance.UserDisplay)
                            {
                                XRProperties.Instance.UserDisplay = newFlags;
                                XRProperties.Instance.RaiseOnChanged();
                            }
                        }

                    }
                    else if (idx == objectDisplayIdx)
                    {
                        // The enum list option records which member the user chose, and that value
                        // is read back here.
                        XRProperties.Instance.ObjectDisplay = obj.GetSelectedEnumValue<DisplayMode>();
                        XRProperties.Instance.RaiseOnChanged();
                    }
                    else if (idx == interactivityIdx)
                    {
                        if (GetOptionFlags<InteractionType>("Interactivity", XRProperties.Instance.Interactivity, false, out InteractionType newInteractivityFlags))
                        {
                            if(newInteractivityFlags != XRProperties.Instance.Interactivity)
                            {
                                XRProperties.Instance.Interactivity = newInteractivityFlags;
                                XRProperties.Instance.RaiseOnChanged();
                            }
                        }
                    }
                    else if (idx == maxTextureSizeIdx)
                    {
                        XRProperties.Instance.MaxTextureDimension = maxTextureOption.CurrentValue;
                        XRProperties.Instance.RaiseOnChanged();
                    }
                    else
                    {
                        // Reached only if the option index matches none of the options added
                        // above.
                        Log.LogWarning("No handler for property option: " + idx);
                    }
                }
                else
                {
                    break;
                }
            }

            return Result.Success;
        }

        private bool GetOptionFlags<T>(string prompt, T initialValue, bool includeReset, out T result) where T : Enum
        {
            // Flags are combined as an int, so bits can be set and cleared directly.
            int currentEnum = Convert.ToInt32(initialValue);

            GetOption go = new GetOption();
            go.SetCommandPrompt(prompt);

            // Inherit is not in optionIdxs, so choosing it takes the else branch below. There the
            // result is default and the method returns false, which leaves the caller's value
            // unchanged.
            go.AddOption("Inherit");
            // The zero member is skipped because it has no bit to toggle.
            var optionValues = Enum.GetValues(typeof(T)).Cast<int>().Where(x => Convert.ToInt32(x) != 0).ToList();
            // Each toggle starts On when the current value shares any bit with its member.
            var options = optionValues.Select(x => new OptionToggle((currentEnum & x) != 0, "Off", "On")).ToList();
            var optionIdxs = new System.Collections.Generic.Dictionary<int, int>();
            for (int j = 0; j < optionValues.Count; j++)
            {
                var option = options[j];
                // The map links Rhino's option index back to the member's position in
                // optionValues.
                optionIdxs[go.AddOptionToggle(((T)(object)optionValues[j]).ToString(), ref option)] = j;
                options[j] = option;
            }

            while (go.Get() == GetResult.Option)
            {
                if (optionIdxs.TryGetValue(go.OptionIndex(), out int enumIdx))
                {
                    int enumValue = optionValues[enumIdx];
                    // The toggle has already flipped when Get returns, so its new state decides
                    // the change. With a current value of 5, turning 2 On gives 5|2 = 7, and
                    // turning 4 Off gives 5 & ~4 = 1.
                    if (options[enumIdx].CurrentValue)
                    {
                        currentEnum |= enumValue;
                    }
                    else
                    {
                        currentEnum &= ~enumValue;
                    }
                }
                else
                {
                    result = default;
                    return false;
                }
            }

            // Any result that is not an option, such as Enter, ends the loop; the accumulated
            // flags are returned with true.
            result = (T)(object)currentEnum;
            return true;
        }
    }
}
