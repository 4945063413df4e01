/*
 * Checks behaviour the utility components depend on, each case on a new GH_Document built with the
 * Add, Input, Out, WaitFor, Canvas and Reopen helpers from UtilityJobTests. The cases cover icon
 * sizes, linking by dragging from a state gate's output, the gate's remark for a target on both
 * outputs, its warning for wired outputs, and its resistance to re-solving endlessly. They also
 * cover a global variable reaching a getter inside a cluster document, the getter's reset button
 * once the value changes, the closest-point range check, and a chosen material that survives
 * saving and turns magenta when the Rhino document lacks it.
 */
using System.Drawing;
using System.Linq;
using Grasshopper.Kernel;
using Grasshopper.Kernel.Parameters;
using Rhino.DocObjects;
using Rhino.Geometry;
using Rhino.Runtime;
using Xunit;
using static Callaro.GrasshopperUtils.Tests.UtilityJobTests;

namespace Callaro.GrasshopperUtils.Tests
{
    /// <summary>The rules the jobs rest on. Same collection as the job tests: the global store and Rhino's active document are shared.</summary>
    [Collection("utilities")]
    public class BranchTests
    {
        [Fact]
        public void EveryComponentHasA24PixelIcon()
        {
            // Each of the eight objects is cast to GH_DocumentObject to read Icon_24x24, and every
            // bitmap must measure exactly 24 by 24.
            var icons = new IGH_DocumentObject[] { new CounterComponent(), new SetGlobalVariableComponent(), new GetGlobalVariableComponent(), new StateGateComponent(), new CloudClosestPoint(), new GetRhinoMaterialParameter(), new DecimateComponent(), new LegacyGetRhinoMaterialComponent() }
                .Select(o => ((GH_DocumentObject)o).Icon_24x24).ToArray();
            Assert.All(icons, i => Assert.Equal(new Size(24, 24), i.Size));
        }

        [Fact]
        public void DraggingFromAStateGateOutputLinksTheComponentDroppedOn()
        {
            var doc = new GH_Document();
            var gate = Add(doc, new StateGateComponent());
            // The gate's state input is "False", so once the dropped-on counter is linked to
            // output 0 and the gate solves again, the counter ends up locked, which is what the
            // final wait looks for.
            Input<Param_String>(doc, gate.Params.Input[0], "False");
            var target = Add(doc, new CounterComponent());
            doc.NewSolution(false);
            var canvas = new Canvas { Document = doc };
            var grip = gate.Params.Output[0].Attributes.OutputGrip;
            // The press lands two pixels right of output 0's grip and the release lands five
            // pixels inside the counter's bounds; this drag is what links the counter to that
            // output.
            canvas.Down(new PointF(grip.X + 2, grip.Y));
            canvas.Up(new PointF(target.Attributes.Bounds.X + 5, target.Attributes.Bounds.Y + 5));
            // Solving the gate again applies the new link; the lock may arrive after
            // ExpireSolution returns, hence the poll.
            gate.ExpireSolution(true);
            WaitFor(() => target.Locked);
        }

        [Fact]
        public void StateGateLeavesATargetBothActivatedAndDeactivatedOpen()
        {
            var doc = new GH_Document();
            var gate = Add(doc, new StateGateComponent());
            Input<Param_String>(doc, gate.Params.Input[0], "True");
            var target = Add(doc, new CounterComponent());
            // One counter hangs on both outputs. With "True" one output would open it and the
            // other close it, so the gate must give a single remark and leave the counter
            // unlocked.
            gate.AddLink(gate.Params.Output[0], target);
            gate.AddLink(gate.Params.Output[1], target);
            doc.NewSolution(false);
            WaitFor(() => gate.RuntimeMessages(GH_RuntimeMessageLevel.Remark).Count == 1);
            Assert.Equal("1 component is being activated and deactivated at the same time. ", gate.RuntimeMessages(GH_RuntimeMessageLevel.Remark).Single());
            Assert.False(target.Locked);
        }

        [Fact]
        public void StateGateWarnsWhenItsOutputsAreWired()
        {
            var doc = new GH_Document();
            var gate = Add(doc, new StateGateComponent());
            // Any recipient on output 1 is enough to raise the warning; the generic parameter only
            // consumes the output.
            Add(doc, new Param_GenericObject()).AddSource(gate.Params.Output[1]);
            doc.NewSolution(false);
            Assert.Contains("Do not connect anything to the output parameters.", gate.RuntimeMessages(GH_RuntimeMessageLevel.Warning));
        }

        /// <summary>
        /// A minimal document owner whose OwnerDocument returns Outer, letting the inner document
        /// below sit inside doc as a cluster's document does.
        /// </summary>
        class Cluster : IGH_DocumentOwner
        {
            public GH_Document Outer;
            public GH_Document OwnerDocument() => Outer;
        }

        [Fact]
        public void AGetterInsideAClusterFollowsTheSetterOutsideIt()
        {
            var doc = new GH_Document();
            var setter = Add(doc, new SetGlobalVariableComponent());
            setter.Params.Input[0].NickName = "cluster";
            var source = Input<Param_Integer>(doc, setter.Params.Input[0], 1);
            // The inner document reaches doc only through its Owner, yet the getter inside it must
            // pick up the value the outer setter publishes under the "cluster" name.
            var inner = new GH_Document { Owner = new Cluster { Outer = doc } };
            var getter = Add(inner, new GetGlobalVariableComponent());
            getter.Params.Output[0].NickName = "cluster";
            // Dynamic update lets the getter refresh by itself: after the value becomes 2, only
            // doc is solved, never inner.
            getter.IsDynamicUpdate = true;
            doc.NewSolution(false);
            inner.NewSolution(false);
            source.SetPersistentData(2);
            doc.NewSolution(false);
            WaitFor(() => Out(getter.Params.Output[0]).SequenceEqual(new object[] { 2 }));
        }

        [Fact]
        public void TheGetterShowsItsResetButtonOnceTheValueChanged()
        {
            var doc = new GH_Document();
            var setter = Add(doc, new SetGlobalVariableComponent());
            setter.Params.Input[0].NickName = "reset";
            var source = Input<Param_Integer>(doc, setter.Params.Input[0], 1);
            var getter = Add(doc, new GetGlobalVariableComponent());
            getter.Params.Output[0].NickName = "reset";
            // The pivot is fixed at 100,100 so the button lands at a known spot on the 300 by 200
            // bitmap that Canvas.Paint produces.
            getter.Attributes.Pivot = new PointF(100, 100);
            doc.NewSolution(false);
            var canvas = new Canvas { Document = doc };
            // The button's right half lies on the component, whose capsule is drawn first.
            int Red()
            {
                // Counts strongly red pixels (R above 150, G below 60) in the 7 by 14 block from x
                // 100 to 106 and y 103 to 116. None are expected before the change and more than
                // 50 after it.
                using (var bitmap = canvas.Paint())
                    return Enumerable.Range(100, 7).Sum(x => Enumerable.Range(103, 14).Count(y => bitmap.GetPixel(x, y).R > 150 && bitmap.GetPixel(x, y).G < 60));
            }
            Assert.Equal(0, Red());
            source.SetPersistentData(2);
            doc.NewSolution(false);
            Assert.True(Red() > 50);
        }

        [Fact]
        public void AStateGateLinkedToAnObjectUpstreamOfItDoesNotSolveOverAndOver()
        {
            var doc = new GH_Document();
            var gate = Add(doc, new StateGateComponent());
            var states = Input<Param_String>(doc, gate.Params.Input[0], "True");
            // Output 0 is linked back to the string parameter that feeds the gate, so opening it
            // could expire the gate again. Over half a second, the document must still record only
            // one or two solutions.
            gate.AddLink(gate.Params.Output[0], states);
            var solutions = 0;
            doc.SolutionEnd += (s, e) => solutions++;
            doc.NewSolution(false);
            System.Threading.Thread.Sleep(500);
            Assert.InRange(solutions, 1, 2);
        }

        [Fact]
        public void CloudClosestPointRejectsARangeOfZero()
        {
            var doc = new GH_Document();
            var ccp = Add(doc, new CloudClosestPoint());
            Input<Param_Point>(doc, ccp.Params.Input[0], new Point3d(0, 0, 0));
            Input<Param_Geometry>(doc, ccp.Params.Input[1], new PointCloud(new[] { new Point3d(0, 0, 0) }));
            // A range of 0 must raise the warning and leave output 0 empty, even though the query
            // point lies exactly on the cloud's only point.
            Input<Param_Number>(doc, ccp.Params.Input[2], 0.0);
            doc.NewSolution(false);
            Assert.Contains("Search range must be greater than zero.", ccp.RuntimeMessages(GH_RuntimeMessageLevel.Warning));
            Assert.True(ccp.Params.Output[0].VolatileData.IsEmpty);
        }

        [Fact]
        public void ChosenMaterialIsKeptBySavingAndMagentaWhenItIsGone()
        {
            var rhino = StandInHost.NewDocument();
            rhino.Materials.Add(new Material { Name = "Red", DiffuseColor = Color.Red });
            rhino.Materials.Add(new Material { Name = "Blue", DiffuseColor = Color.Blue });
            var doc = new GH_Document();
            // RenderMaterials[1] is the second material added, Blue, and the reopened copy must
            // still report that name.
            Add(doc, new GetRhinoMaterialParameter()).SetMaterial(rhino.RenderMaterials[1]);

            var copy = (GetRhinoMaterialParameter)Reopen(doc).Objects.Single();
            Assert.Equal("Blue", copy.MaterialName);

            // A new Rhino document without the saved material: the reopened parameter must flag
            // MaterialMissing and output a display material whose diffuse colour is magenta.
            StandInHost.NewDocument();
            var missing = (GetRhinoMaterialParameter)Reopen(doc).Objects.Single();
            missing.ExpireSolution(true);
            Assert.True(missing.MaterialMissing);
            Assert.Equal(Color.Magenta.ToArgb(), ((Rhino.Display.DisplayMaterial)Out(missing).Single()).Diffuse.ToArgb());
        }
    }
}
