/*
 * Exercises the Rhino-side core. It checks that per-object and document-wide XR display and
 * interaction settings reach the mirrored scene nodes and survive a write/read through an
 * ArchivableDictionary. It also checks that meshes survive conversion to the schema and back
 * within the settings tolerances, and that Grasshopper goo referencing document objects keeps its
 * geometry through duplicate, morph and archive. Finally it checks that the logger writes to a
 * file and the console. Shared singletons such as XRProperties, the settings store, the console
 * and the log factories are restored in finally blocks so later tests start from defaults.
 */
using System;
using System.Drawing;
using System.IO;
using System.Linq;
using Callaro.Schema;
using Microsoft.Extensions.Logging;
using Rhino;
using Rhino.Collections;
using Rhino.DocObjects;
using Rhino.DocObjects.Custom;
using Rhino.FileIO;
using Rhino.Geometry;
using Rhino.Runtime;
using GH_IO.Serialization;
using Grasshopper.Kernel.Types;
using Xunit;
using Schema = Callaro.Schema;
using Transform = Rhino.Geometry.Transform;
using Mesh = Rhino.Geometry.Mesh;
using Color = System.Drawing.Color;

namespace Callaro.RhinoCore.Tests
{
    /// <summary>Per-object XR properties as a plug-in attaches them.</summary>
    public class Overrides : UserData, IXRObjectProperties
    {
        /// <summary>
        /// A value set here takes precedence over the XRProperties document default: object a keeps
        /// Wireframe after the default changes to Occluded, while b follows it.
        /// </summary>
        public DisplayMode? DisplayMode { get; set; }
        public InteractionType? Interactivity { get; set; }
    }

    public class CoreTests
    {
        [Fact]
        public void PropertiesArchiveAndPerObjectOverridesReachNodes()
        {
            // Two identical quads; only a gets overrides, so b shows what the document default
            // alone produces.
            var doc = StandInHost.NewDocument(UnitSystem.Meters);
            var a = doc.Objects.FindId(doc.Objects.Add(Wait.Quad(), null));
            var b = doc.Objects.FindId(doc.Objects.Add(Wait.Quad(), null));
            // The session is never connected here; it only gives the DocumentWatcher a DocManager
            // whose document mirrors the Rhino objects as nodes.
            using var session = new Session("ws://127.0.0.1:9/signal");
            var watcher = new DocumentWatcher(session);
            try
            {
                // The type argument picks the UserData class that stores the override on the
                // object.
                a.XRSetDisplayMode<Overrides>(DisplayMode.Wireframe, watcher.DocManager);
                a.XRSetInteractivity<Overrides>(InteractionType.Move | InteractionType.Rotate, watcher.DocManager);
                // Nodes are keyed by the object's XRId; the cast holds because a quad mesh is
                // mirrored as a GeometryNode.
                GeometryNode Node(RhinoObject o) => (GeometryNode)watcher.DocManager.Document.Nodes[o.XRId()];
                Assert.Equal((Schema.DisplayMode.Wireframe, Schema.InteractionType.Move | Schema.InteractionType.Rotate), (Node(a).DisplayMode, Node(a).Interactions));

                // the document default changes every node except the one with its own override
                XRProperties.Instance.ObjectDisplay = DisplayMode.Occluded;
                XRProperties.Instance.Scale = 2;
                // The new defaults are pushed through RaiseOnChanged; the assertions after it
                // check that nodes and document properties were updated.
                XRProperties.Instance.RaiseOnChanged();
                Assert.Equal((Schema.DisplayMode.Wireframe, Schema.DisplayMode.Occluded), (Node(a).DisplayMode, Node(b).DisplayMode));
                Assert.Equal(2f, watcher.DocManager.Document.Properties.Scale);

                var archive = new ArchivableDictionary();
                // Writing, resetting and reading back checks the document round trip: after Reset
                // the display is back to Rendered, and the read restores Occluded and scale 2.
                XRProperties.OnWriteRhinoDocument(doc, archive, new FileWriteOptions());
                XRProperties.Reset();
                Assert.Equal(DisplayMode.Rendered, XRProperties.Instance.ObjectDisplay);
                XRProperties.OnReadRhinoDocument(doc, archive, new FileReadOptions());
                Assert.Equal((DisplayMode.Occluded, 2f), (XRProperties.Instance.ObjectDisplay, XRProperties.Instance.Scale));
            }
            finally
            {
                watcher.Dispose();
                // Reset runs even when an assertion fails, so the singleton's Occluded and scale 2
                // do not leak into other tests.
                XRProperties.Reset();
            }
        }

        [Fact]
        public void MeshRoundTripsWithinSettingsTolerances()
        {
            var settings = Wait.Settings;
            // The settings store persists between tests, so IncludeNormals is switched off again
            // in the finally block.
            settings.SetBool("IncludeNormals", true);
            try
            {
                var mesh = Wait.Quad();
                // A fifth vertex and the triangle 2-4-3 give a mesh with both a quad and a
                // triangle face. Colours are alpha 200 with channels from the position: vertex (2,
                // 1, 0.5) gets (200, 200, 80, 7).
                mesh.Vertices.Add(1, 3, 1);
                mesh.Faces.AddFace(2, 4, 3);
                mesh.Normals.ComputeNormals();
                foreach (var v in mesh.Vertices) mesh.TextureCoordinates.Add(new Point2f(v.X / 2, v.Y / 3));
                foreach (var v in mesh.Vertices) mesh.VertexColors.Add(Color.FromArgb(200, (int)(v.X * 100), (int)(v.Y * 80), 7));

                var sent = (Schema.Mesh)Conversion.ExtractGeometry(mesh, Conversion.FlipYZ);
                var back = Conversion.ParseMesh(sent);

                // ToIntArray(true) compares faces as triangles, and colours must come back
                // exactly.
                Assert.Equal(mesh.Faces.ToIntArray(true), back.Faces.ToIntArray(true));
                Assert.Equal(mesh.VertexColors.ToArray(), back.VertexColors.ToArray());
                for (int i = 0; i < mesh.Vertices.Count; i++)
                {
                    Point3f p = mesh.Vertices[i], q = back.Vertices[i];
                    Vector3f n = mesh.Normals[i], m = back.Normals[i];
                    Point2f u = mesh.TextureCoordinates[i], w = back.TextureCoordinates[i];
                    // Positions and UVs must match within the XRSettings tolerances and normals
                    // within 2/255 per component, so the round trip may be lossy but bounded.
                    Assert.True(new[] { p.X - q.X, p.Y - q.Y, p.Z - q.Z }.All(d => Math.Abs(d) <= XRSettings.PositionTolerance), "position " + i);
                    Assert.True(new[] { u.X - w.X, u.Y - w.Y }.All(d => Math.Abs(d) <= XRSettings.TextureCoordinateTolerance), "uv " + i);
                    Assert.True(new[] { n.X - m.X, n.Y - m.Y, n.Z - m.Z }.All(d => Math.Abs(d) <= 2.0 / 255), "normal " + i);
                }
            }
            finally
            {
                settings.SetBool("IncludeNormals", false);
            }
        }

        /// <summary>
        /// Moves every point 1 along X, so a morphed bounding box starts at X = 2 instead of 1.
        /// </summary>
        class Shift : SpaceMorph { public override Point3d MorphPoint(Point3d p) => p + new Vector3d(1, 0, 0); }

        [Fact]
        public void ReferencedGooCopiesAndMorphsKeepTheirGeometry()
        {
            var doc = StandInHost.NewDocument(UnitSystem.Meters);
            var archive = new GH_Archive();
            var at = new Point3d(1, 2, 3);
            foreach (var (goo, geometry) in new (IGH_GeometricGoo, GeometryBase)[]
            {
                (new GH_PointCloud(), new PointCloud(new[] { at })),
                (new GH_TextDot(), new TextDot("dot", at)),
                (new GH_TextEntity(), TextEntity.Create("text", new Plane(at, Vector3d.XAxis, Vector3d.YAxis), null, false, 0, 0)),
            })
            {
                // A duplicate taken before ReferenceID is set has no geometry, and its script
                // variable is null.
                Assert.Null(goo.Duplicate().ScriptVariable());      // an empty goo
                goo.ReferenceID = doc.Objects.Add(geometry, null);
                // LoadGeometry resolves the ReferenceID against the document.
                Assert.True(goo.LoadGeometry(doc));

                var copy = (IGH_GeometricGoo)goo.Duplicate();
                Assert.Equal(1, copy.Boundingbox.Min.X);
                // The morph is applied to the copy only. The final assertion checks that the
                // archived copy reads back at X = 2 while the referenced document object stays at
                // 1.
                copy.Morph(new Shift());
                // One archive is reused for all three goo types, with the distinct TypeName as
                // each entry's key.
                archive.AppendObject(copy, goo.TypeName);
                var read = (IGH_GeometricGoo)Activator.CreateInstance(goo.GetType());
                archive.ExtractObject(read, goo.TypeName);
                Assert.Equal((2.0, 1.0), (read.Boundingbox.Min.X, doc.Objects.FindId(goo.ReferenceID).Geometry.GetBoundingBox(true).Min.X));
            }
        }

        [Fact]
        public void LoggerWritesLogFileAndCommandLine()
        {
            var console = Console.Out;
            var captured = new StringWriter();
            // A unique temp folder set as XDG_CONFIG_HOME is where the test expects PrimaryLogPath
            // to land, as asserted below.
            var root = Path.Combine(Path.GetTempPath(), "callaro-tests-" + Guid.NewGuid().ToString("N"));
            Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", root);
            Console.SetOut(captured);
            try
            {
                Logger.InitializeLogger();
                LogFactory.CreateLogger("Test").LogInformation("written {N}", 42);
                // The log file is read only after Shutdown.
                Logger.Shutdown();
            }
            finally
            {
                Console.SetOut(console);
                // Both factories are reset to the null logger so later tests do not log to the
                // redirected console or to the deleted folder.
                LogFactory.Set(Microsoft.Extensions.Logging.Abstractions.NullLoggerFactory.Instance);
                LogFactory.SetInnerLogFactory(Microsoft.Extensions.Logging.Abstractions.NullLoggerFactory.Instance);
            }
            Assert.StartsWith(root, Logger.PrimaryLogPath);
            // The console copy carries a [Callaro] prefix, and the {N} placeholder is filled with
            // 42.
            Assert.Contains("[Callaro] written 42", captured.ToString());
            Assert.Contains("written 42", File.ReadAllText(Logger.PrimaryLogPath));
            Directory.Delete(root, true);
        }
    }
}
