// Stands in for Grasshopper's built-in goo types (Grasshopper.Kernel.Types): numbers, integers, booleans,
// text, colours, points, vectors, planes, lines, rectangles, transforms, materials, wrapped objects and
// Rhino geometry (curves, meshes, point clouds, text dots, text entities).
using System;
using System.Drawing;
using System.Globalization;
using GH_IO.Serialization;
using Rhino.Display;
using Rhino.Geometry;
using Rhino.Render;

namespace Grasshopper.Kernel.Types
{
    public class GH_Number : GH_Goo<double>
    {
        public GH_Number() { }
        public GH_Number(double value) : base(value) { }
        public override string TypeName => "Number";
        public override string TypeDescription => "A double precision number";
        public override IGH_Goo Duplicate() => new GH_Number(m_value);
        public override bool Write(GH_IWriter writer) { writer.SetDouble("number", m_value); return true; }
        public override bool Read(GH_IReader reader) { m_value = reader.GetDouble("number"); return true; }
    }

    public class GH_Integer : GH_Goo<int>
    {
        public GH_Integer() { }
        public GH_Integer(int value) : base(value) { }
        public override string TypeName => "Integer";
        public override string TypeDescription => "A 32-bit integer";
        public override IGH_Goo Duplicate() => new GH_Integer(m_value);

        /// <summary>Numbers are rounded to the nearest integer.</summary>
        public override bool CastFrom(object source)
        {
            if (source is double d && !double.IsNaN(d)) { m_value = (int)Math.Round(d); return true; }
            return base.CastFrom(source);
        }

        public override bool Write(GH_IWriter writer) { writer.SetInt32("number", m_value); return true; }
        public override bool Read(GH_IReader reader) { m_value = reader.GetInt32("number"); return true; }
    }

    public class GH_Boolean : GH_Goo<bool>
    {
        public GH_Boolean() { }
        public GH_Boolean(bool value) : base(value) { }
        public override string TypeName => "Boolean";
        public override string TypeDescription => "A true or false value";
        public override IGH_Goo Duplicate() => new GH_Boolean(m_value);
        public override bool Write(GH_IWriter writer) { writer.SetBoolean("boolean", m_value); return true; }
        public override bool Read(GH_IReader reader) { m_value = reader.GetBoolean("boolean"); return true; }
    }

    public class GH_String : GH_Goo<string>
    {
        public GH_String() { }
        public GH_String(string value) : base(value) { }
        public override string TypeName => "Text";
        public override string TypeDescription => "A string of characters";
        public override IGH_Goo Duplicate() => new GH_String(m_value);

        /// <summary>Anything can become text: goo and values give their display text.</summary>
        public override bool CastFrom(object source)
        {
            if (source == null) return false;
            m_value = source is IFormattable f ? f.ToString(null, CultureInfo.InvariantCulture) : source.ToString();
            return true;
        }

        public override bool Write(GH_IWriter writer) { writer.SetString("string", m_value); return true; }
        public override bool Read(GH_IReader reader) { m_value = reader.GetString("string"); return true; }
    }

    public class GH_Colour : GH_Goo<Color>
    {
        public GH_Colour() { }
        public GH_Colour(Color value) : base(value) { }
        public override bool IsValid => true;
        public override string TypeName => "Colour";
        public override string TypeDescription => "An ARGB colour";
        public override IGH_Goo Duplicate() => new GH_Colour(m_value);

        /// <summary>Takes colours and colour names such as "Red".</summary>
        public override bool CastFrom(object source)
        {
            // A trimmed name that Color.FromName knows, such as " Red ", is accepted. Any other
            // text falls to the base cast, which rejects strings because Color is not
            // IConvertible. So "255,0,0" fails here, while Grasshopper reads comma-separated
            // channels like these as a colour.
            if (source is string name && Color.FromName(name.Trim()) is var c && c.IsKnownColor) { m_value = c; return true; }
            return base.CastFrom(source);
        }

        public override bool Write(GH_IWriter writer) { writer.SetDrawingColor("color", m_value); return true; }
        public override bool Read(GH_IReader reader) => reader.TryGetDrawingColor("color", ref m_value);
        public override string ToString() => $"{m_value.A},{m_value.R},{m_value.G},{m_value.B}";
    }

    public class GH_ObjectWrapper : GH_Goo<object>
    {
        public GH_ObjectWrapper() { }
        public GH_ObjectWrapper(object value) : base(value) { }
        public override string TypeName => m_value?.GetType().Name ?? "Null";
        public override string TypeDescription => "A wrapped object";
        public override IGH_Goo Duplicate() => new GH_ObjectWrapper(m_value);
    }

    public class GH_Vector : GH_Goo<Vector3d>
    {
        public GH_Vector() { }
        public GH_Vector(Vector3d value) : base(value) { }
        public override string TypeName => "Vector";
        public override string TypeDescription => "A 3D vector";
        public override IGH_Goo Duplicate() => new GH_Vector(m_value);
        public override string ToString() => "{" + m_value + "}";

        public override bool Write(GH_IWriter writer)
        {
            writer.SetDouble("X", m_value.X); writer.SetDouble("Y", m_value.Y); writer.SetDouble("Z", m_value.Z);
            return true;
        }

        public override bool Read(GH_IReader reader)
        {
            m_value = new Vector3d(reader.GetDouble("X"), reader.GetDouble("Y"), reader.GetDouble("Z"));
            return true;
        }
    }

    /// <summary>
    /// This stub builds the line goo on GH_Goo rather than on GH_GeometricGoo as Grasshopper does.
    /// A GH_Line here is therefore not an IGH_GeometricGoo and has no bounding box, transform or
    /// morph.
    /// </summary>
    public class GH_Line : GH_Goo<Line>
    {
        public GH_Line() { }
        public GH_Line(Line value) : base(value) { }
        public override string TypeName => "Line";
        public override string TypeDescription => "A line segment";
        public override IGH_Goo Duplicate() => new GH_Line(m_value);
    }

    /// <summary>
    /// As with GH_Line, this rectangle goo is plain GH_Goo here, while Grasshopper makes it
    /// geometric goo with bounds and transforms.
    /// </summary>
    public class GH_Rectangle : GH_Goo<Rectangle3d>
    {
        public GH_Rectangle() { }
        public GH_Rectangle(Rectangle3d value) : base(value) { }
        public override string TypeName => "Rectangle";
        public override string TypeDescription => "A rectangle";
        public override IGH_Goo Duplicate() => new GH_Rectangle(m_value);
        public override string ToString() => "Rectangle " + m_value.BoundingBox;
    }

    public class GH_Transform : GH_Goo<Transform>
    {
        public GH_Transform() { m_value = Rhino.Geometry.Transform.Identity; }
        public GH_Transform(Transform value) : base(value) { }
        public override bool IsValid => true;
        public override string TypeName => "Transform";
        public override string TypeDescription => "A 4x4 transformation matrix";
        public override IGH_Goo Duplicate() => new GH_Transform(m_value);
    }

    public class GH_Material : GH_Goo<DisplayMaterial>
    {
        public GH_Material() { }
        public GH_Material(DisplayMaterial value) : base(value) { }
        public GH_Material(RenderMaterial material) : base(new DisplayMaterial(material.SimulatedMaterial(RenderTexture.TextureGeneration.Allow))) { }
        public override string TypeName => "Material";
        public override string TypeDescription => "A display material";
        public override IGH_Goo Duplicate() => new GH_Material(m_value);

        public static DisplayMaterial CreateStandardMaterial(Color colour) => new DisplayMaterial(colour);

        public override string ToString() => m_value == null ? "Null Material" : "Material " + m_value.Diffuse.Name;
    }

    public class GH_Point : GH_GeometricGoo<Point3d>
    {
        public GH_Point() { }
        public GH_Point(Point3d value) : base(value) { }
        public override bool IsValid => m_value.IsValid;
        public override string TypeName => "Point";
        public override string TypeDescription => "A 3D point";
        public override BoundingBox Boundingbox => new BoundingBox(m_value, m_value);
        public override BoundingBox GetBoundingBox(Transform xform) { var p = m_value; p.Transform(xform); return new BoundingBox(p, p); }
        public override IGH_GeometricGoo DuplicateGeometry() => new GH_Point(m_value) { ReferenceID = ReferenceID };
        public override IGH_GeometricGoo Transform(Transform xform) { var p = m_value; p.Transform(xform); return new GH_Point(p); }
        public override IGH_GeometricGoo Morph(SpaceMorph xmorph) => new GH_Point(xmorph.MorphPoint(m_value));
        public override string ToString() => "{" + m_value + "}";

        public override bool CastFrom(object source)
        {
            if (source is Rhino.Geometry.Point pt) { m_value = pt.Location; return true; }
            return base.CastFrom(source);
        }

        public override bool Write(GH_IWriter writer)
        {
            writer.SetDouble("X", m_value.X); writer.SetDouble("Y", m_value.Y); writer.SetDouble("Z", m_value.Z);
            return true;
        }

        public override bool Read(GH_IReader reader)
        {
            m_value = new Point3d(reader.GetDouble("X"), reader.GetDouble("Y"), reader.GetDouble("Z"));
            return true;
        }
    }

    public class GH_Plane : GH_GeometricGoo<Plane>
    {
        public GH_Plane() { m_value = Plane.WorldXY; }
        public GH_Plane(Plane value) : base(value) { }
        public override bool IsValid => m_value.Origin.IsValid;
        public override string TypeName => "Plane";
        public override string TypeDescription => "A 3D frame";
        public override BoundingBox Boundingbox => new BoundingBox(m_value.Origin, m_value.Origin);
        public override BoundingBox GetBoundingBox(Transform xform) { var p = m_value.Origin; p.Transform(xform); return new BoundingBox(p, p); }
        public override IGH_GeometricGoo DuplicateGeometry() => new GH_Plane(m_value);
        public override IGH_GeometricGoo Transform(Transform xform) { var p = m_value; p.Transform(xform); return new GH_Plane(p); }
        public override IGH_GeometricGoo Morph(SpaceMorph xmorph) { var p = m_value; xmorph.Morph(ref p); return new GH_Plane(p); }
        public override string ToString() => $"O({m_value.Origin}) Z({m_value.ZAxis})";
    }

    /// <summary>
    /// Morph comes from the shared geometry base and returns null here, while Grasshopper's curve
    /// goo returns a morphed copy of the curve.
    /// </summary>
    public class GH_Curve : GH_GeometryGoo<Curve>
    {
        public GH_Curve() { }
        public GH_Curve(Curve value) : base(value) { }
    }

    /// <summary>
    /// Likewise, Morph returns null for meshes in this stub, whereas Grasshopper returns a morphed
    /// copy of the mesh.
    /// </summary>
    public class GH_Mesh : GH_GeometryGoo<Mesh>
    {
        public GH_Mesh() { }
        public GH_Mesh(Mesh value) : base(value) { }
    }

    public class GH_PointCloud : GH_GeometryGoo<PointCloud>
    {
        public GH_PointCloud() { }
        public GH_PointCloud(PointCloud value) : base(value) { }
    }

    public class GH_TextDot : GH_GeometryGoo<TextDot>
    {
        public GH_TextDot() { }
        public GH_TextDot(TextDot value) : base(value) { }
    }

    public class GH_TextEntity : GH_GeometryGoo<TextEntity>
    {
        public GH_TextEntity() { }
        public GH_TextEntity(TextEntity value) : base(value) { }
    }
}
