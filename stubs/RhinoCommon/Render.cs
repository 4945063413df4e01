// Stand-in for Rhino's RhinoCommon (Rhino.Render): render materials backed by the document's
// materials (fields, kind, diffuse texture), render textures, the render material table and the sun.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using Rhino.Display;
using Rhino.DocObjects;
using Rhino.Geometry;

namespace Rhino.Render
{
    /// <summary>Named values of a render material; values not set explicitly come from its material.</summary>
    public class RenderMaterialFields
    {
        readonly Material material;
        internal readonly Dictionary<string, object> values = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);
        internal RenderMaterialFields(Material material) { this.material = material; }

        public void Set(string name, object value) => values[name] = value;

        object Get(string name)
        {
            if (values.TryGetValue(name, out var v)) return v;
            switch (name.ToLowerInvariant())
            {
                case "diffuse": return material.DiffuseColor;
                case "transparency": return material.Transparency;
                case "shine": return material.Shine;
                case "reflectivity": return material.Reflectivity;
                default: return null;
            }
        }

        public bool TryGetValue(string name, out Color value)
        {
            var v = Get(name);
            value = v is Color c ? c : v is Color4f f ? f.AsSystemColor() : Color.Empty;
            return v is Color || v is Color4f;
        }

        public bool TryGetValue(string name, out Color4f value)
        {
            var v = Get(name);
            value = v is Color4f f ? f : v is Color c ? new Color4f(c) : default;
            return v is Color || v is Color4f;
        }

        public bool TryGetValue(string name, out double value)
        {
            var v = Get(name);
            var ok = v is double || v is float || v is int;
            value = ok ? Convert.ToDouble(v) : 0;
            return ok;
        }
    }

    public class RenderMaterial
    {
        public enum StandardChildSlots { None = 0, Diffuse = 1, Transparency = 2, Bump = 3, Environment = 4 }

        readonly Material material;
        internal RenderMaterial(Material material) { this.material = material; Fields = new RenderMaterialFields(material); }

        public Guid Id { get; } = Guid.NewGuid();
        public string Name => material.Name;
        public RenderMaterialFields Fields { get; }
        /// <summary>The kind of material ("Custom", "Plaster", "Paint", "Plastic", "Metal", "Glass", "Gem").</summary>
        public string TypeName { get; set; } = "Custom";

        bool Is(string kind, bool textured) => string.Equals(TypeName, kind, StringComparison.OrdinalIgnoreCase) && GetTextureOnFromUsage(StandardChildSlots.Diffuse) == textured;
        public bool SmellsLikePlaster => Is("Plaster", false);
        public bool SmellsLikeTexturedPlaster => Is("Plaster", true);
        public bool SmellsLikePaint => Is("Paint", false);
        public bool SmellsLikeTexturedPaint => Is("Paint", true);
        public bool SmellsLikePlastic => Is("Plastic", false);
        public bool SmellsLikeTexturedPlastic => Is("Plastic", true);
        public bool SmellsLikeMetal => Is("Metal", false);
        public bool SmellsLikeTexturedMetal => Is("Metal", true);
        public bool SmellsLikeGlass => Is("Glass", false);
        public bool SmellsLikeTexturedGlass => Is("Glass", true);
        public bool SmellsLikeGem => Is("Gem", false);
        public bool SmellsLikeTexturedGem => Is("Gem", true);

        Texture SlotTexture(StandardChildSlots slot)
            => slot == StandardChildSlots.Diffuse ? material.bitmap : slot == StandardChildSlots.Transparency ? material.transparency : null;

        public bool GetTextureOnFromUsage(StandardChildSlots slot) => SlotTexture(slot)?.Enabled ?? false;
        public RenderTexture GetTextureFromUsage(StandardChildSlots slot) => SlotTexture(slot)?.Render;

        /// <summary>The plain material this render material stands for.</summary>
        public Material SimulatedMaterial(RenderTexture.TextureGeneration tg) => material.Copy();
    }

    public class RenderTexture
    {
        public enum TextureGeneration { Allow, Disallow, Skip }

        readonly Texture texture;
        internal RenderTexture(Texture texture) { this.texture = texture; }
        public Guid Id { get; } = Guid.NewGuid();
        /// <summary>
        /// The tg argument is ignored here, and the filename is only the path of the texture's file
        /// reference, or null without one. In Rhino, the TextureGeneration value controls whether a
        /// texture file may be generated.
        /// </summary>
        public SimulatedTexture SimulatedTexture(TextureGeneration tg) => new SimulatedTexture(texture.FileReference?.FullPath);
    }

    public class SimulatedTexture
    {
        internal SimulatedTexture(string filename) { Filename = filename; }
        public string Filename { get; }
    }

    /// <summary>The render materials of a document: one per material in its material table.</summary>
    public class RenderMaterialTable : IEnumerable<RenderMaterial>
    {
        readonly RhinoDoc doc;
        internal RenderMaterialTable(RhinoDoc doc) { this.doc = doc; }
        public int Count => doc.Materials.Count;
        public RenderMaterial this[int index] => doc.Materials[index].RenderMaterial;
        public IEnumerator<RenderMaterial> GetEnumerator() => doc.Materials.Select(m => m.RenderMaterial).GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public class RenderPropertyChangedEvent : EventArgs
    {
        internal RenderPropertyChangedEvent(RhinoDoc doc) { Document = doc; }
        public RhinoDoc Document { get; }
    }

    /// <summary>The document's sun; every change raises <see cref="Changed"/>.</summary>
    public class Sun
    {
        readonly RhinoDoc doc;
        bool enabled; Vector3d vector = new Vector3d(0, 0, -1); double intensity = 1.0;
        internal Sun(RhinoDoc doc) { this.doc = doc; }

        public static event EventHandler<RenderPropertyChangedEvent> Changed;

        internal void Set(bool enabled, Vector3d vector, double intensity) { this.enabled = enabled; this.vector = vector; this.intensity = intensity; }

        public bool Enabled { get => enabled; set { enabled = value; RhinoApp.Fire(Changed, this, new RenderPropertyChangedEvent(doc)); } }
        /// <summary>Direction the sunlight travels.</summary>
        public Vector3d Vector { get => vector; set { vector = value; RhinoApp.Fire(Changed, this, new RenderPropertyChangedEvent(doc)); } }
        public double Intensity { get => intensity; set { intensity = value; RhinoApp.Fire(Changed, this, new RenderPropertyChangedEvent(doc)); } }
    }
}
