/*
 * A hidden, non-interactive Grasshopper object stored in a document that records which input
 * objects (buttons, sliders, toggles, value lists) are mirrored to a DocumentManager, and keeps
 * them in sync in both directions. Toggle adds or removes an id. Synchronize converts an object's
 * current state to a schema parameter and sends it with SetParameter, while Desynchronize sends
 * null for it. OnParameterSet receives changes back, maps the parameter id to a document object
 * and schedules a solution that applies the value. Write and Read persist only the set of ids; the
 * int kept per id is used by buttons alone.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using Callaro.RhinoCore.GrasshopperPlugin.Components.Deprecated_Callaro2.LegacyUpgrades;
using Callaro.Schema;
using Grasshopper.GUI.Base;
using Grasshopper.GUI.Canvas;
using Grasshopper.Kernel;
using Grasshopper.Kernel.Special;
using Microsoft.Extensions.Logging;

namespace Callaro.RhinoCore.GrasshopperPlugin
{
    /// <summary>
    /// Lives in the document as a normal object so its Write/Read runs with the document's own save
    /// and load.
    /// </summary>
    public class SerializableAugmentedDocument : GH_DocumentObject
    {
        private static readonly ILogger Log = LogFactory.CreateLogger<SerializableAugmentedDocument>();
        private DocumentManager xrDoc;

        /// <summary>
        /// Key is an object's InstanceGuid; value is the last button press count seen, -1 until a
        /// count arrives. Only keys are saved, so values restart at -1 after a load.
        /// </summary>
        private readonly Dictionary<Guid, int> checkedComponents = new Dictionary<Guid, int>();

        public SerializableAugmentedDocument() : base("Augmented Document", "AugDoc", "Internal use only", "Callaro", "Types")
        {
        }

        public override bool Write(GH_IO.Serialization.GH_IWriter writer)
        {
            // Layout is a count followed by one indexed key per id: two ids give
            // num_augmented_triggers=2, augmented_trigger_0_key and augmented_trigger_1_key.
            writer.SetInt32("num_augmented_triggers", checkedComponents.Count);

            var i = 0;
            foreach (Guid id in checkedComponents.Keys)
            {
                writer.SetGuid($"augmented_trigger_{i}_key", id);
                i++;
            }
            return base.Write(writer);
        }
        public override bool Read(GH_IO.Serialization.GH_IReader reader)
        {
            var numItems = 0;
            // If the count is missing, numItems stays 0 and nothing is read.
            reader.TryGetInt32("num_augmented_triggers", ref numItems);
            for (var i = 0; i < numItems; i++)
            {
                var id = Guid.Empty;
                // An entry that also has a _value item is kept only when
                // LegacyAugmentedTriggerData reports it checked; an entry with just a key is
                // always kept.
                if (reader.TryGetGuid($"augmented_trigger_{i}_key", ref id))
                {
                    if (reader.ItemExists($"augmented_trigger_{i}_value"))
                    {
                        if (LegacyAugmentedTriggerData.IsChecked(reader.GetByteArray($"augmented_trigger_{i}_value")))
                        {
                            checkedComponents.Add(id, -1);
                        }
                    }
                    else
                    {
                        checkedComponents.Add(id, -1);
                    }
                }
            }
            return base.Read(reader);
        }
        public override GH_Exposure Exposure => GH_Exposure.hidden;
        public override Guid ComponentGuid => new Guid("36e168e9-f8ee-4c20-934a-2a51d3573c6b");

        public override void CreateAttributes()
        {
            // Replaces the default attributes with the invisible ones below, so the object cannot
            // be seen, picked or selected on the canvas.
            Attributes = new InvisibleAttributes(this);
        }
        public bool IsChecked(Guid id)
        {
            return checkedComponents.ContainsKey(id);
        }

        public int Count => checkedComponents.Count;

        /// <summary>
        /// When the document is still in PreProcess (being loaded), each stored id is pushed once
        /// at the end of the first solution, after objects exist. The local handler removes itself
        /// so it runs only once.
        /// </summary>
        public override void AddedToDocument(GH_Document document)
        {
            xrDoc = XRDocumentManager.GetDocument(document);
            if (document.SolutionState == GH_ProcessStep.PreProcess)
            {
                document.SolutionEnd += instance;
                // Synchronize switch instances to the plugin once before accepting new updates to the UI
                void instance(object s, EventArgs e)
                {
                    document.SolutionEnd -= instance;
                    foreach (var id in checkedComponents.Keys)
                    {
                        Synchronize(id);
                    }
                }
            }
            // Paired with the removal in RemovedFromDocument, so a removed object stops reacting
            // to parameter changes.
            xrDoc.ParameterSet += OnParameterSet;
            base.AddedToDocument(document);
        }

        public override void RemovedFromDocument(GH_Document document)
        {
            if (xrDoc != null)
            {
                xrDoc.ParameterSet -= OnParameterSet;
            }
            base.RemovedFromDocument(document);
        }

        public void Toggle(Guid id)
        {
            // Remove returns true only if the id was present, so one call both tests membership
            // and unchecks it.
            if (checkedComponents.Remove(id))
            {
                Desynchronize(id);
            } else
            {
                checkedComponents.Add(id, -1);
                Synchronize(id);
            }
        }
        private void Desynchronize(Guid id)
        {
            xrDoc.SetParameter(ObjectIdShortener.XRId(id), null, true);
        }
        public void Synchronize(Guid id)
        {
            // If the id is not found, the object passed on is null; it falls to the default branch
            // and is only logged.
            Synchronize(OnPingDocument().FindObject(id, true));
        }
        public void Synchronize(IGH_DocumentObject obj)
        {
            // A locked object is sent as null, the same as a desynchronized one.
            if (obj is IGH_ActiveObject active && active.Locked)
            {
                xrDoc.SetParameter(ObjectIdShortener.XRId(obj), null, true);
            }
            else switch (obj)
            {
                case GH_ButtonObject button:
                    xrDoc.SetParameter(ObjectIdShortener.XRId(button), ToCallaro(button), true);
                    break;

                case GH_NumberSlider slider:
                    xrDoc.SetParameter(ObjectIdShortener.XRId(slider), ToCallaro(slider), true);
                    break;

                case GH_BooleanToggle toggle:
                    xrDoc.SetParameter(ObjectIdShortener.XRId(toggle), ToCallaro(toggle), true);
                    break;

                case GH_ValueList valueList:
                    xrDoc.SetParameter(ObjectIdShortener.XRId(valueList), ToCallaro(valueList), true);
                    break;

                default:
                    Log.LogDebug("Can not synchronize object of type " + (obj?.GetType().Name ?? "null"));
                    break;
            }
        }

        /// <summary>
        /// Parameter ids are XRId strings; only those that parse back to a Guid found in the
        /// current document are applied.
        /// </summary>
        private void OnParameterSet(object sender, ParameterEventArgs e)
        {
            // If the parameter corresponds to a component...
            if (ObjectIdShortener.TryParseXRId(e.ObjectId, out var id) && OnPingDocument()?.FindObject(id, true) is IGH_DocumentObject obj)
            {
                switch (obj)
                {
                    case GH_NumberSlider slider:
                        if (e.Object is Slider fSlider)
                        {
                            UpdateSlider(slider, fSlider);
                        } else Log.LogError($"Parameter type {e.Object?.GetType()} does not match component type {slider.GetType()}");
                        break;

                    case GH_ButtonObject button:
                        if (e.Object is Button fButton)
                        {
                            UpdateButton(button, fButton);
                        } else Log.LogError($"Parameter type {e.Object?.GetType()} does not match component type {button.GetType()}");
                        break;

                    case GH_BooleanToggle toggle:
                        if (e.Object is Toggle fToggle)
                        {
                            UpdateToggle(toggle, fToggle);
                        } else Log.LogError($"Parameter type {e.Object?.GetType()} does not match component type {toggle.GetType()}");
                        break;

                    case GH_ValueList valueList:
                        if (e.Object is Select fSelect)
                        {
                            UpdateValueList(valueList, fSelect);
                        } else Log.LogError($"Parameter type {e.Object?.GetType()} does not match component type {valueList.GetType()}");
                        break;

                    default:
                        Log.LogError($"Can not update component of type {obj}");
                        break;
                }
            } else Log.LogDebug($"A parameter was changed but it was not associated with a component");
        }
        public void UpdateSlider(GH_NumberSlider slider, Slider param)
        {
            // Compared as float; the slider is updated only when the incoming value is present and
            // differs, which keeps an echo of our own push from rescheduling a solution.
            if (param.Value.HasValue && param.Value != (float)slider.Slider.Value)
            {
                // Changes are applied inside a scheduled solution (5 ms delay) rather than
                // directly from the event.
                slider.OnPingDocument()?.ScheduleSolution(5, doc =>
                {
                    slider.SetSliderValue((decimal)param.Value.Value);
                });
            }
        }
        public void UpdateButton(GH_ButtonObject button, Button param)
        {
            // Count is a running press total. Any difference from the stored value triggers
            // exactly one simulated press: stored -1 and incoming 3 gives one press, then 3 is
            // stored.
            var numTimesPressed = checkedComponents[button.InstanceGuid];
            if (numTimesPressed != param.Count)
            {
                if (param.Count != null)
                {
                    checkedComponents[button.InstanceGuid] = param.Count.Value;

                    button.OnPingDocument()?.ScheduleSolution(5, d1 =>
                    {
                        // Pressing expires the solution with the button down; the release happens
                        // in a second scheduled solution once this one ends.
                        button.ButtonDown = true;
                        button.ExpireSolution(false);
                        Log.LogTrace("Simulating button press (down)");

                        // This requires two solutions - one to "press the button"
                        // and one to "release" (un-press) it.
                        void instance(object sender, EventArgs args)
                        {
                            d1.SolutionEnd -= instance;

                            // Schedule release of button after the current pending solution is complete
                            // to give the button smart counter component chance to add the ghost object
                            if (button.ButtonDown)
                            {
                                d1.ScheduleSolution(5, d2 =>
                                {
                                    // Checked again inside the scheduled solution because the
                                    // button may have been released in the meantime.
                                    if (button.ButtonDown)
                                    {
                                        button.ButtonDown = false;
                                        button.ExpireSolution(false);
                                    }
                                });
                            } 
                        }

                        d1.SolutionEnd += instance;
                    });
                }
            }
        }
        public void UpdateToggle(GH_BooleanToggle toggle, Toggle param)
        {
            if (param.State != null && param.State != toggle.Value)
            {
                toggle.OnPingDocument()?.ScheduleSolution(5, doc =>
                {
                    toggle.Value = param.State.Value;
                    toggle.ExpireSolution(false);
                });
            }
        }
        public void UpdateValueList(GH_ValueList valueList, Select param)
        {
            if (param.Index != null)
            {
                valueList.OnPingDocument()?.ScheduleSolution(5, doc =>
                {
                    for (var i = 0; i < valueList.ListItems.Count; i++)
                    {
                        // Selects only the item at the incoming index; an index outside the list
                        // leaves no item selected.
                        valueList.ListItems[i].Selected = i == param.Index.Value;
                    }
                    valueList.ExpireSolution(false);
                });
            }
        }

        public static Button ToCallaro(GH_ButtonObject button)
        {
            // Sort is the canvas pivot Y cut to an integer (123.7 becomes 123), so objects placed
            // higher on the canvas sort first.
            return new Button
            {
                Name = string.IsNullOrEmpty(button.NickName) ? null : button.NickName,
                Sort = (float)(int)button.Attributes.Pivot.Y
            };
        }
        public static Slider ToCallaro(GH_NumberSlider slider)
        {
            return new Slider
            {
                Name = string.IsNullOrEmpty(slider.NickName) ? slider.ImpliedNickName : slider.NickName,
                Sort = (float)(int)slider.Attributes.Pivot.Y,
                Max = (float)slider.Slider.Maximum,
                Min = (float)slider.Slider.Minimum,
                Value = (float)slider.Slider.Value,
                Step = slider.Slider.Type == GH_SliderAccuracy.Integer ? 1 : (float)(1 / Math.Pow(10, slider.Slider.DecimalPlaces))
            };
        }
        public static Toggle ToCallaro(GH_BooleanToggle toggle)
        {
            return new Toggle
            {
                Name = string.IsNullOrEmpty(toggle.NickName) ? null : toggle.NickName,
                Sort = (float)(int)toggle.Attributes.Pivot.Y,
                State = toggle.Value
            };
        }

        public static Select ToCallaro(GH_ValueList valueList)
        {
            var items = valueList.ListItems;
            // An empty list yields null, which SetParameter receives the same way as a
            // desynchronized object.
            if (items.Count <= 0) return null;

            // With nothing selected the first item is reported, so Index is 0.
            var selected = valueList.FirstSelectedItem ?? items[0];
            return new Select
            {
                Name = string.IsNullOrEmpty(valueList.NickName) ? null : valueList.NickName,
                Sort = (float)(int)valueList.Attributes.Pivot.Y,
                Values = valueList.ListItems.Select(x => x.Name).ToArray(),
                Index = items.IndexOf(selected)
            };
        }

        /// <summary>
        /// Reports no pick, menu or tooltip regions, is never selected, has a 1x1 bound and draws
        /// nothing, so users cannot see or interact with the object.
        /// </summary>
        private class InvisibleAttributes : GH_Attributes<SerializableAugmentedDocument>
        {
            public InvisibleAttributes(SerializableAugmentedDocument owner) : base(owner) { }

            public override bool Selected => false;

            public override bool IsPickRegion(PointF point)
            {
                return false;
            }

            public override bool IsMenuRegion(PointF point)
            {
                return false;
            }

            public override bool IsPickRegion(RectangleF box, GH_PickBox method)
            {
                return false;
            }

            public override bool IsTooltipRegion(PointF point)
            {
                return false;
            }

            public override RectangleF Bounds => new RectangleF(0, 0, 1, 1);

            protected override void Render(GH_Canvas canvas, Graphics graphics, GH_CanvasChannel channel) { }
        }
    }
}
