/*
 * Checks rules behind the plug-in's components through the shared Studio object and the helpers
 * imported from JobTests. The cases cover a flags-enum parameter whose menu toggles options and
 * keeps them through saving, and a manual device getter that solves again and whose headset flag
 * filters out the phone. They also cover a legacy sync component whose outline flag upgrades to a
 * display mode, and an event component that rejects geometry never synchronized.
 */
using System.Linq;
using System.Windows.Forms;
using Grasshopper.Kernel;
using Grasshopper.Kernel.Parameters;
using Grasshopper.Kernel.Types;
using Xunit;
using static Callaro.RhinoCore.GrasshopperPlugin.Tests.JobTests;
using static Callaro.RhinoCore.GrasshopperPlugin.Tests.Studio;

namespace Callaro.RhinoCore.GrasshopperPlugin.Tests
{
    /// <summary>The rules the jobs rest on.</summary>
    [Collection("studio")]
    public class BranchTests
    {
        readonly Studio studio;

        public BranchTests(Studio studio) { this.studio = studio; }

        [Fact]
        public void AFlagsEnumParameterTogglesEachOptionAndKeepsItThroughSaving()
        {
            var doc = studio.Show();
            var param = studio.Add(doc, new Param_InteractionType());
            Assert.Equal(InteractionType.None, param.PersistentValue.Value);
            var menu = new ContextMenuStrip();
            studio.Ui(() => param.AppendMenuItems(menu));
            var options = menu.Items.OfType<ToolStripMenuItem>().Single(i => i.Text == "Set Interactions").DropDownItems.OfType<ToolStripMenuItem>().ToDictionary(i => i.Text);
            Assert.Equal(new[] { "Select", "Move", "Rotate", "Scale" }, options.Keys);
            // The clicks are Select, Move, Rotate, then Move again. Each click toggles its flag,
            // so Move cancels out and Select | Rotate remains, both on the parameter and after
            // Reopen.
            studio.Ui(() => { options["Select"].PerformClick(); options["Move"].PerformClick(); options["Rotate"].PerformClick(); options["Move"].PerformClick(); });
            Assert.Equal(InteractionType.Select | InteractionType.Rotate, param.PersistentValue.Value);
            Assert.Equal(InteractionType.Select | InteractionType.Rotate, Reopen(studio, doc).Objects.OfType<Param_InteractionType>().Single().PersistentValue.Value);
        }

        [Fact]
        public void ManualGetDevicesRebuildsOnSolveAndTheHeadsetFilterLeavesThePhoneOut()
        {
            var doc = studio.Show();
            // The phone state is streamed until the single current user's device is tracked, so
            // the getter has a device to list when it solves.
            studio.Stream(PhoneState(studio), () => XREvent.CurrentUsers().Single().Device?.IsTracked == true, "the phone's device");
            var devices = studio.Add(doc, new GetDevicesComponent());
            var headset = studio.Add(doc, new Param_Boolean());
            studio.Ui(() =>
            {
                ((Param_UpdateEvent)devices.Params.Input[0]).SetPersistentValue(UpdateEvent.Manual);
                headset.SetPersistentData(new GH_Boolean(false));
                devices.Params.Input[1].AddSource(headset);
            });
            studio.Solve(doc);
            Assert.Equal("iOS", ((XRDeviceGoo)Out(devices).Single()).Value.DeviceType.ToString());
            // With the headset input true, the iOS phone listed before must no longer appear, and
            // the output empties.
            studio.Ui(() => { headset.SetPersistentData(new GH_Boolean(true)); headset.ExpireSolution(true); });
            Assert.Empty(Out(devices));
        }

        [Fact]
        public void ALegacySyncObjectWithOnlyItsOutlineUpgradesToRenderedSilhouette()
        {
            var saved = new GH_IO.Serialization.GH_Chunk();
            // A default legacy component is written to a chunk and Outline is set true before the
            // chunk is read into a new one, so only the outline flag differs from the defaults.
            // The upgrade must map it to RenderedSilhouette.
            new Legacy.LegacySyncObjectComponent().Write(saved);
            saved.SetBoolean("Outline", true);
            var legacy = new Legacy.LegacySyncObjectComponent();
            legacy.Read(saved);
            var doc = new GH_Document();
            doc.AddObject(legacy, false);
            var sync = legacy.Upgrade(doc).OfType<SyncGeometryComponent>().Single();
            Assert.Equal(DisplayMode.RenderedSilhouette, ((Param_DisplayMode)sync.Params.Input[sync.InputParamIndexDisplayMode]).PersistentValue.Value);
        }

        [Fact]
        public void EventComponentsRefuseGeometryThatIsNotSynchronized()
        {
            var doc = studio.Show();
            var mesh = studio.Add(doc, new Param_Mesh());
            var tap = studio.Add(doc, new GeometryTapComponent());
            // The quad goes straight from a plain mesh parameter without passing through a sync
            // component, so the tap component must raise one error and output nothing.
            studio.Ui(() => { mesh.SetPersistentData(new GH_Mesh(Quad())); tap.Params.Input[0].AddSource(mesh); });
            studio.Solve(doc);
            Assert.Contains("Try using a \"Sync Geometry\" component first", studio.Ui(() => tap.RuntimeMessages(GH_RuntimeMessageLevel.Error).Single()));
            Assert.Empty(Out(tap));
        }
    }
}
