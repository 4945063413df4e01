/*
 * Shows document-wide XR settings as a panel of drop-downs: scale, user visualization flags,
 * interactivity flags and display mode. Each drop-down only displays the current value. Clicking
 * it opens a context menu of check items, and their handlers set a property. Each setter writes
 * into the shared XRProperties.Instance, raises its change event and refreshes the drop-down.
 * External changes arrive through XRProperties.Changed and go through the same setters, whose
 * comparisons stop the echo from looping.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using Eto.Drawing;
using Eto.Forms;
using Rhino.UI;

namespace Callaro.RhinoCore.RhinoPlugin.UI
{
    public class DocumentPropertiesView : Panel
    {
        DropDown interactivityDropDown;
        DropDown displayModeDropDown;
        DropDown userDisplayDropDown;
        DropDown scaleDropDown;

        Label configLabel;

        float currentScale = 1f;
        /// <summary>
        /// The interactivity menu never lists None or Move, so Move stays set unless the shared
        /// properties drop it.
        /// </summary>
        InteractionType currentInteractionType = InteractionType.Move | InteractionType.Select;
        DisplayMode? currentDisplayMode = DisplayMode.Rendered;
        XRProperties.FeatureFlags? userDisplayMode = XRProperties.FeatureFlags.Users;
        /// <summary>
        /// Counter for the unique style names that Styled hands out; it starts at 1000 and is
        /// incremented on each call.
        /// </summary>
        long currentId = 1000;
                
        public DocumentPropertiesView()
        {

            // Must run before the values are synced, because every setter writes to the drop-downs
            // created here.
            InitializeComponent();

            XRProperties.Changed += OnPropertiesChanged;
            // Pulls the initial values, using a fresh XRProperties when no instance exists.
            OnPropertiesChanged(XRProperties.Instance ?? new XRProperties());
        }

        private void OnPropertiesChanged(XRProperties obj)
        {
            CurrentInteractionType = obj.Interactivity;
            CurrentDisplayMode = obj.ObjectDisplay;
            CurrentScale = obj.Scale;
            UserDisplayMode = obj.UserDisplay;

        }

        protected override void Dispose(bool disposing)
        {
            // The static event would otherwise keep a closed panel alive and updating its controls.
            XRProperties.Changed -= OnPropertiesChanged;
            base.Dispose(disposing);
        }


        public float CurrentScale
        {
            get => currentScale;
            set
            {
                if (currentScale != value)
                {
                    currentScale = value;
                    if (XRProperties.Instance.Scale != currentScale)
                    {
                        XRProperties.Instance.Scale = currentScale;
                        XRProperties.Instance.RaiseOnChanged();
                    }

                    // The drop-down holds only the formatted current value; the choosing happens
                    // in the context menu.
                    scaleDropDown.DataStore = new object[] { FormatScale(CurrentScale) };
                    scaleDropDown.SelectedValue = FormatScale(CurrentScale);

                }
            }
        }

        protected InteractionType CurrentInteractionType
        {
            get => currentInteractionType;
            set
            {
                if (currentInteractionType != value)
                {
                    currentInteractionType = value;

                    if (XRProperties.Instance.Interactivity != currentInteractionType)
                    {
                        XRProperties.Instance.Interactivity = currentInteractionType;
                        XRProperties.Instance.RaiseOnChanged();
                    }


                    interactivityDropDown.DataStore = new object[] { CurrentInteractionType };
                    interactivityDropDown.SelectedValue = CurrentInteractionType;

                }
            }
        }


        protected DisplayMode? CurrentDisplayMode
        {
            get => currentDisplayMode;
            set
            {
                if (currentDisplayMode != value)
                {
                    currentDisplayMode = value;

                    if (XRProperties.Instance.ObjectDisplay != currentDisplayMode)
                    {
                        // A null mode is stored as the enum's default value.
                        XRProperties.Instance.ObjectDisplay = currentDisplayMode.GetValueOrDefault();
                        XRProperties.Instance.RaiseOnChanged();
                    }


                    displayModeDropDown.DataStore = new object[] { CurrentDisplayMode?.ToString() };
                    displayModeDropDown.SelectedValue = CurrentDisplayMode?.ToString();

                }
            }
        }

        protected XRProperties.FeatureFlags? UserDisplayMode
        {
            get => userDisplayMode;
            set
            {
                // Unlike the other setters, this one has no equality guard, so it always refreshes
                // the drop-down. It also redraws the active document's views whenever the flags
                // change.
                userDisplayMode = value;

                if (XRProperties.Instance.UserDisplay != userDisplayMode)
                {
                    XRProperties.Instance.UserDisplay = userDisplayMode.GetValueOrDefault();
                    XRProperties.Instance.RaiseOnChanged();

                    Rhino.RhinoDoc.ActiveDoc?.Views.Redraw();
                }

                userDisplayDropDown.DataStore = new object[] { UserDisplayMode?.ToString() };
                userDisplayDropDown.SelectedValue = UserDisplayMode?.ToString();
            }
        }

        /// <summary>
        /// Each item in the flag menus toggles one bit with |= or &amp;= ~. The display mode and
        /// scale menus instead set a single value on any check change.
        /// </summary>
        void InitializeComponent()
        {
            var labelFont = new Label().Font;
            var bodyFont = new Font(labelFont.Family, labelFont.Size, FontStyle.Bold);
            var headerFont = new Font(labelFont.Family, labelFont.Size + 1, FontStyle.None);

            configLabel = Styled<Label>(itm =>
            {
                itm.Font = headerFont;
            });

            configLabel.Text = "Document Properties";

            interactivityDropDown = new DropDown()
            {
                DataStore = new object[] { CurrentInteractionType },
                SelectedValue = CurrentInteractionType,
            };
            interactivityDropDown.MouseDown += (obj, arg) =>
            {
                var menu = new ContextMenu(
                    Enum.GetValues(typeof(InteractionType))
                    .Cast<InteractionType>()
                    .Where(x => x != InteractionType.None && x != InteractionType.Move)
                    .Select(x =>
                    {
                        var itm = new CheckMenuItem()
                        {
                            Checked = CurrentInteractionType.HasFlag(x),
                            Text = x.ToString()
                        };

                        itm.CheckedChanged += (_, e) =>
                        {
                            if(itm.Checked)
                                CurrentInteractionType |= x;
                            else
                                CurrentInteractionType &= ~x;
                        };
                        return itm;
                    }
                    ));

                menu.Show(interactivityDropDown, new PointF(0, interactivityDropDown.Height));

            };


            userDisplayDropDown = new DropDown()
            {
                DataStore = new object[] { UserDisplayMode?.ToString() },
                SelectedValue = UserDisplayMode?.ToString(),
            };
            userDisplayDropDown.MouseDown += (obj, arg) =>
            {
                var current = UserDisplayMode ?? XRProperties.FeatureFlags.None;

                var menu = new ContextMenu(
                    Enum.GetValues(typeof(XRProperties.FeatureFlags))
                    .Cast<XRProperties.FeatureFlags>()
                    .Where(x => x != XRProperties.FeatureFlags.None)
                    .Select(x =>
                    {
                        var itm = new CheckMenuItem()
                        {
                            Checked = current.HasFlag(x),
                            Text = x.ToString()
                        };

                        itm.CheckedChanged += (_, e) =>
                        {
                            if (itm.Checked)
                                UserDisplayMode = UserDisplayMode | x;
                            else
                                UserDisplayMode = UserDisplayMode & ~x;
                        };
                        return itm;
                    }
                    ));

                menu.Show(userDisplayDropDown, new PointF(0, userDisplayDropDown.Height));

            };
            
            displayModeDropDown = new DropDown()
            {
                DataStore = new object[] { CurrentDisplayMode?.ToString() },
                SelectedValue = CurrentDisplayMode?.ToString(),
            };
            displayModeDropDown.MouseDown += (obj, arg) =>
            {
                var current = CurrentDisplayMode ?? DisplayMode.Rendered;
                var menu = new ContextMenu(
                    Enum.GetValues(typeof(DisplayMode))
                    .Cast<DisplayMode>()
                    .Select(x =>
                    {
                        var itm = new CheckMenuItem() { 
                            Text = x.ToString(),
                            Checked = current == x
                        };

                        itm.CheckedChanged += (sender, e) => {
                                CurrentDisplayMode = x;
                            };

                        return itm;
                    }
                    ));

                menu.Show(displayModeDropDown, new PointF(0, displayModeDropDown.Height));

            };
            

            scaleDropDown = new DropDown()
            {
                DataStore = new object[] { FormatScale(CurrentScale) },
                SelectedValue = FormatScale(CurrentScale),
            };

            scaleDropDown.MouseDown += (obj, arg) =>
            {
                var menu = new ContextMenu(
                    scaleOptions
                    .Select(x =>
                    {
                        var itm = new CheckMenuItem()
                        {
                            Text = FormatScale(x),
                            Checked = CurrentScale == x
                        };

                        itm.CheckedChanged += (sender, e) =>
                        {
                            CurrentScale = x;
                        };


                        return itm;
                    }));

                menu.Show(scaleDropDown, new PointF(0, scaleDropDown.Height));


            };

            var layout = new DynamicLayout()
            {
                Rows =
                {
                    new Panel() { Padding = new Padding(0, 0, 0, 5), Content = configLabel },
                    new TableLayout()
                    {
                        Rows =
                        {
                            new TableRow()
                            {
                                Cells =
                                {
                                    new Label() { Width = 80, Text ="Scale" },
                                    scaleDropDown
                                }
                            },
                            new TableRow()
                            {
                                Cells =
                                {
                                    "Visualization",
                                    userDisplayDropDown
                                }
                            },
                            new TableRow()
                            {
                                Cells =
                                {
                                    "Interactivity",
                                    interactivityDropDown
                                }
                            },
                            new TableRow()
                            {
                                Cells =
                                {
                                    "Display Mode",
                                    displayModeDropDown
                                }
                            }

                        }
                    }
                }
            };

            Content = layout;
        }

        /// <summary>
        /// Preset scales offered by the scale menu, from 1 : 1000 up to 1000 : 1. An item is
        /// checked only when CurrentScale equals it exactly.
        /// </summary>
        readonly List<float> scaleOptions = new List<float>() { 0.001f, 0.002f, 0.005f, 0.01f, 0.02f, 0.04f, 0.1f, 0.2f, 1f, 5f, 10f, 25f, 50f, 100f, 200f, 500f, 1000f };

        T Styled<T>(Action<T> style)
            where T : Eto.Widget, new()
        {
            var itm = new T();

            style(itm);

            // Registers the same action under a unique numeric style name, so Eto can reapply it
            // through its style system.
            itm.Style = (currentId++).ToString();
            Eto.Style.Add(itm.Style, new Eto.StyleWidgetHandler<T>(style));

            return itm;
        }

        /// <summary>
        /// Loads an image from an embedded resource.
        /// </summary>
        public static Bitmap LoadBitmap(string resource)
        {
            // The resource name is prefixed with EmbeddedResources' full type name, so "icon.png"
            // becomes that name followed by ".icon.png".
            return Bitmap.FromResource(
                $"{typeof(EmbeddedResources).FullName}.{resource}",
                typeof(EmbeddedResources));
        }

        /// <summary>
        /// Formats the scale as a ratio with up to two decimals: 5 gives "5 : 1", and 0.04 gives 1
        /// / 0.04 = 25, so "1 : 25".
        /// </summary>
        static string FormatScale(float scale)
        {
            if (scale == 1)
                return "1 : 1";

            if (scale > 1)
                return $"{scale:0.##} : 1";

            return $"1 : {1 / scale:0.##}";
        }
    }
}
