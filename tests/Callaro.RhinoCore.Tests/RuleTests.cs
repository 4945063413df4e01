/*
 * Checks the conversion rules: transform round trips through the schema's Y-up space, and the
 * narrowest index and position encodings that still meet the tolerance. Remote scene edits are
 * checked too: a remote delete is ignored and a remote hide unlocks the object. The test also
 * covers XR feature flags derived from event subscriptions, and versioned settings files that fall
 * back to defaults.
 */
using System;
using System.IO;
using System.Linq;
using Callaro.Schema;
using Rhino;
using Rhino.Geometry;
using Rhino.Runtime;
using Xunit;
using Schema = Callaro.Schema;
using Transform = Rhino.Geometry.Transform;

namespace Callaro.RhinoCore.Tests
{
    public class RuleTests
    {
        [Fact]
        public void TransformSurvivesSchemaYUpRoundTrip()
        {
            // Translation is the leftmost factor, so it is applied after scale and rotation and
            // stays (1, 2, 3). The schema receives it as (1, 3, 2) because Y and Z are swapped.
            var xfm = Transform.Translation(new Vector3d(1, 2, 3)) * Transform.Rotation(0.7, new Vector3d(1, 2, 0.5), Point3d.Origin) * Transform.Scale(Point3d.Origin, 2);
            var sent = xfm.ExtractTransform(1.0);
            Assert.Equal(new Schema.Vector3 { X = 1, Y = 3, Z = 2 }, sent.Translation);
            Assert.True(sent.ParseTransform().EpsilonEquals(xfm, 1e-5));
        }

        [Theory]
        [InlineData(255, ComponentType.UnsignedByte)]
        [InlineData(300, ComponentType.UnsignedShort)]
        [InlineData(70000, ComponentType.UnsignedInteger)]
        public void IndexWidthFollowsLargestIndex(int largest, ComponentType expected)
        {
            // The largest index decides the width: 255 fits a byte, 300 needs 16 bits and 70000
            // needs 32. Dequantizing must return the exact indices.
            var indices = new[] { 0, 7, largest };
            var q = indices.Quantize();
            Assert.Equal(expected, q.ComponentType);
            Assert.Equal(indices, Compression.DequantizeIndices(q));
        }

        [Fact]
        public void PositionsPickNarrowestTypeWithinTolerance()
        {
            // Two points spanning extent in X and extent/3 in Y. At 0.01 tolerance a span of 2 is
            // expected to fit a byte and a span of 10 to need 16 bits. A span of a million falls
            // back to Float32 and comes back unchanged.
            Point3f[] Span(float extent) => new[] { new Point3f(0, 0, 0), new Point3f(extent, extent / 3, 1) };
            Assert.Equal(ComponentType.UnsignedByte, Span(2).Quantize(0.01f).ComponentType);
            Assert.Equal(ComponentType.UnsignedShort, Span(10).Quantize(0.01f).ComponentType);
            var raw = Span(1e6f);
            var q = raw.Quantize(0.01f);
            Assert.Equal(ComponentType.Float32, q.ComponentType);
            Assert.Equal(raw, Compression.DequantizePositions(q));
        }

        [Fact]
        public void RemoteNodeDeletionIsIgnoredAndRemoteHideUnlocks()
        {
            var doc = StandInHost.NewDocument(UnitSystem.Meters);
            var obj = doc.Objects.FindId(doc.Objects.Add(Wait.Quad(), null));
            doc.Objects.Lock(obj, true);
            using var session = new Session("ws://127.0.0.1:9/signal");
            var watcher = new DocumentWatcher(session);
            try
            {
                var key = obj.XRId();
                // broadcast: false applies the change locally as a remote edit without sending it
                // on. A null node is a deletion, and the Rhino object must survive it.
                watcher.DocManager.SetNode(key, null, broadcast: false);
                Assert.False(obj.IsDeleted);
                // The object was locked above, yet a remote Visible = false leaves it in Hidden
                // mode rather than Locked.
                watcher.DocManager.SetNode(key, new GeometryNode { Visible = false }, broadcast: false);
                Assert.Equal(Rhino.DocObjects.ObjectMode.Hidden, obj.Attributes.Mode);
            }
            finally
            {
                watcher.Dispose();
            }
        }

        [Fact]
        public void RequiredFeaturesFollowSubscriptions()
        {
            EventHandler<XREvent.XRHandEventArgs> hand = (s, e) => { };
            EventHandler<XREvent.XRDeviceEventArgs> device = (s, e) => { };
            Assert.Equal(XRProperties.FeatureFlags.None, XREvent.RequiredFeatures);
            XREvent.HandUpdated += hand;
            XREvent.DeviceUpdated += device;
            // Removing the hand handler first shows that the device subscription alone still
            // requires Users. Dropping the last handler returns the flags to None.
            XREvent.HandUpdated -= hand;
            Assert.Equal(XRProperties.FeatureFlags.Users, XREvent.RequiredFeatures);
            XREvent.DeviceUpdated -= device;
            Assert.Equal(XRProperties.FeatureFlags.None, XREvent.RequiredFeatures);
        }

        class Versioned : Settings { public string Value = "default"; }

        [Fact]
        public void OlderSettingsFileIsReplacedByDefaults()
        {
            var path = Path.Combine(Path.GetTempPath(), "callaro-settings-" + Guid.NewGuid().ToString("N") + ".json");
            try
            {
                // A file saved as version 1 loads when version 1 is expected. Asking for version 2
                // instead returns defaults, and TryLoad then shows that the file on disk was
                // rewritten as version 2 with the default value.
                Settings.Save(new Versioned { SettingsVersion = 1, Value = "kept" }, path);
                Assert.Equal("kept", Settings.Load<Versioned>(path, 1).Value);
                Assert.Equal("default", Settings.Load<Versioned>(path, 2).Value);
                Assert.True(Settings.TryLoad<Versioned>(path, out var saved));
                Assert.Equal((2, "default"), (saved.SettingsVersion, saved.Value));
            }
            finally
            {
                File.Delete(path);
            }
        }
    }
}
