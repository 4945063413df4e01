// Stands in for Grasshopper's goo base types (Grasshopper.Kernel.Types): IGH_Goo, GH_Goo<T>, IGH_GeometricGoo,
// GH_GeometricGoo<T>, and GH_GeometryGoo<T>, the shared base of the goo types that hold a Rhino GeometryBase.
using System;
using System.Globalization;
using GH_IO;
using GH_IO.Serialization;
using Rhino;
using Rhino.Geometry;

namespace Grasshopper.Kernel.Types
{
    public interface IGH_Goo : GH_ISerializable
    {
        bool IsValid { get; }
        string IsValidWhyNot { get; }
        string TypeName { get; }
        string TypeDescription { get; }
        IGH_Goo Duplicate();
        bool CastFrom(object source);
        bool CastTo<Q>(ref Q target);
        object ScriptVariable();
    }

    public abstract class GH_Goo<T> : IGH_Goo
    {
        public T m_value;

        protected GH_Goo() { }
        protected GH_Goo(T value) { m_value = value; }

        public virtual T Value
        {
            get => m_value;
            set => m_value = value;
        }

        public virtual bool IsValid => Value != null;
        public virtual string IsValidWhyNot => IsValid ? "" : "No value";
        public abstract string TypeName { get; }
        public abstract string TypeDescription { get; }
        public abstract IGH_Goo Duplicate();

        /// <summary>Takes a T as is, unwraps other goo, and converts plain numbers, text and booleans.</summary>
        public virtual bool CastFrom(object source)
        {
            switch (source)
            {
                case null: return false;
                case T value: m_value = value; return true;
                case IGH_Goo goo:
                    var raw = goo.ScriptVariable();
                    return raw != null && !(raw is IGH_Goo) && CastFrom(raw);
            }
            if (source is IConvertible && typeof(IConvertible).IsAssignableFrom(typeof(T)) && !typeof(T).IsEnum)
            {
                try
                {
                    m_value = (T)Convert.ChangeType(source, typeof(T), CultureInfo.InvariantCulture);
                    return true;
                }
                catch (Exception e) when (e is InvalidCastException || e is FormatException || e is OverflowException) { }
            }
            return false;
        }

        /// <summary>Hands out the value (or this goo) when it is of the asked type.</summary>
        public virtual bool CastTo<Q>(ref Q target)
        {
            if (Value is Q value) { target = value; return true; }
            if (this is Q self) { target = self; return true; }
            return false;
        }

        public virtual object ScriptVariable() => Value;

        public virtual bool Write(GH_IWriter writer) => true;
        public virtual bool Read(GH_IReader reader) => true;

        public override string ToString() => m_value == null ? "Null " + TypeName : Convert.ToString(m_value, CultureInfo.InvariantCulture);
    }

    public interface IGH_GeometricGoo : IGH_Goo
    {
        BoundingBox Boundingbox { get; }
        Guid ReferenceID { get; set; }
        bool IsReferencedGeometry { get; }
        bool IsGeometryLoaded { get; }
        IGH_GeometricGoo DuplicateGeometry();
        BoundingBox GetBoundingBox(Transform xform);
        IGH_GeometricGoo Transform(Transform xform);
        IGH_GeometricGoo Morph(SpaceMorph xmorph);
        bool LoadGeometry(RhinoDoc doc);
    }

    public abstract class GH_GeometricGoo<T> : GH_Goo<T>, IGH_GeometricGoo
    {
        protected GH_GeometricGoo() { }
        protected GH_GeometricGoo(T value) : base(value) { }

        public abstract BoundingBox Boundingbox { get; }
        public virtual Guid ReferenceID { get; set; }
        public virtual bool IsReferencedGeometry => ReferenceID != Guid.Empty;
        public virtual bool IsGeometryLoaded => m_value != null;
        public abstract IGH_GeometricGoo DuplicateGeometry();
        public abstract BoundingBox GetBoundingBox(Transform xform);
        public abstract IGH_GeometricGoo Transform(Transform xform);
        public abstract IGH_GeometricGoo Morph(SpaceMorph xmorph);

        /// <summary>Geometry goo that only refers to a document object has nothing to load by default.</summary>
        public virtual bool LoadGeometry(RhinoDoc doc) => IsGeometryLoaded;

        /// <summary>Drops anything derived from the value (this base keeps no caches).</summary>
        public virtual void ClearCaches() { }

        public override IGH_Goo Duplicate() => DuplicateGeometry();

        /// <summary>The out-parameter form of CastTo; it asks the ref form of this goo.</summary>
        public virtual bool CastTo<Q>(out Q target)
        {
            target = default;
            return CastTo(ref target);
        }
    }

    /// <summary>Goo holding one Rhino geometry object, stored in archives as bytes.</summary>
    public abstract class GH_GeometryGoo<T> : GH_GeometricGoo<T> where T : GeometryBase
    {
        protected GH_GeometryGoo() { }
        protected GH_GeometryGoo(T value) : base(value) { }

        public override string TypeName => typeof(T).Name;
        public override string TypeDescription => "Contains a " + typeof(T).Name;
        public override BoundingBox Boundingbox => m_value?.GetBoundingBox(true) ?? BoundingBox.Unset;
        public override BoundingBox GetBoundingBox(Transform xform) => m_value?.GetBoundingBox(xform) ?? BoundingBox.Unset;

        public override bool LoadGeometry(RhinoDoc doc)
        {
            if (doc?.Objects.Find(ReferenceID)?.Geometry is T geometry) m_value = geometry;
            return IsGeometryLoaded;
        }

        public override IGH_GeometricGoo DuplicateGeometry()
        {
            var dup = (GH_GeometryGoo<T>)MemberwiseClone();
            dup.m_value = (T)m_value?.Duplicate();
            return dup;
        }

        /// <summary>A transformed copy, no longer tied to a document object.</summary>
        public override IGH_GeometricGoo Transform(Transform xform)
        {
            var dup = (GH_GeometryGoo<T>)DuplicateGeometry();
            dup.m_value?.Transform(xform);
            dup.ReferenceID = Guid.Empty;
            return dup;
        }

        /// <summary>Arbitrary geometry is not morphed by this stand-in.</summary>
        public override IGH_GeometricGoo Morph(SpaceMorph xmorph) => null;

        public override bool Write(GH_IWriter writer)
        {
            writer.SetGuid("RefID", ReferenceID);
            if (m_value != null) writer.SetByteArray("ON_Data", GH_Convert.CommonObjectToByteArray(m_value));
            return true;
        }

        public override bool Read(GH_IReader reader)
        {
            ReferenceID = reader.GetGuid("RefID");
            m_value = reader.ItemExists("ON_Data") ? GH_Convert.ByteArrayToCommonObject<T>(reader.GetByteArray("ON_Data")) : null;
            return true;
        }

        public override string ToString() => m_value == null ? "Null " + TypeName : TypeName;
    }
}

namespace Grasshopper.Kernel.Types.Transforms
{
    // Callers import this namespace; none of its types are used, so it only holds this marker.
    internal static class NamespaceMarker { }
}
