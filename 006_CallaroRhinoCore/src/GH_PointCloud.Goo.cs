using System;

using GH_IO.Serialization;

using Grasshopper.Kernel;
using Grasshopper.Kernel.Types;

using Logging = Microsoft.Extensions.Logging;

using Rhino;
using Rhino.DocObjects;
using Rhino.Geometry;

namespace Callaro.RhinoCore
{
    /// <summary>
    /// Wraps a PointCloud as Grasshopper data; it either holds the geometry itself or refers to a
    /// Rhino document object by ReferenceID, where an empty id means the cloud is held locally.
    /// </summary>
    public class GH_PointCloud : GH_GeometricGoo<PointCloud>, IGH_PreviewData, IGH_BakeAwareData
    {
        #region constructors

        public GH_PointCloud()
        {
            Value = null;
        }

        /// <summary>
        /// Creates a new GH_PointCloud from the supplie Rhino.Geometry.PointCloud
        /// </summary>
        public GH_PointCloud(PointCloud cloud)
        {
            Value = cloud;
        }

        /// <summary>
        /// Creates a new GH_PointCloud that references the native Rhino PointCloud with the given id.
        /// Geometry will not be loaded until LoadGeometry is called.
        /// </summary>
        public GH_PointCloud(Guid id)
        {
            // Value stays null until LoadGeometry finds the object, so IsGeometryLoaded is false
            // until then.
            ReferenceID = id;
        }

        /// <summary>
        /// Duplicates the GH_PointCloud.  If the GH_PointCloud stores a reference to a native Rhino PointCloud
        /// then the reference id is copied, together with the points when they are loaded.
        /// </summary>
        /// <param name="other"></param>
        public GH_PointCloud(GH_PointCloud other)
        {
            // copy reference
            if (other.IsReferencedGeometry)
            {
                ReferenceID = other.ReferenceID;
            }

            // Deep copy, so transforming or morphing the copy leaves the source cloud untouched.
            // An empty or unloaded goo gives an empty copy.
            Value = (PointCloud)other.Value?.Duplicate();
        }
        #endregion

        #region Geometry GetSet

        /// <summary>
        /// Attempts to load the reference PointCloud from the Rhino document.  Call this function to load the geometry information.
        /// </summary>
        /// <param name="doc">Rhino document containing the original PointCloud definition</param>
        /// <returns></returns>
        public override bool LoadGeometry(RhinoDoc doc)
        {
            // The as cast yields null when the id is missing or belongs to another object kind,
            // and both cases return false.
            var obj = doc.Objects.Find(ReferenceID) as PointCloudObject;
            if (obj is PointCloudObject && obj.Geometry is PointCloud cloud)
            {
                // This keeps the document object's own geometry rather than a copy.
                Value = cloud;
                return true;
            }
            return false; ;
        }

        /// <summary>
        /// Read/Write Data functions
        /// </summary>

        public override bool Write(GH_IWriter writer)
        {
            // The id is always written, even when empty, so Read can always get it back.
            writer.SetGuid("RefID", ReferenceID);
            // only write point cloud data if this is not a reference to the Rhino document objects
            if (ReferenceID == Guid.Empty && Value != null)
            {
                // Referenced clouds store only their id; the points are written only for local
                // data.
                var bytes = Grasshopper.Kernel.GH_Convert.CommonObjectToByteArray(Value);
                if (bytes != null)
                    writer.SetByteArray("ON_Data", bytes);
            }
            return true;
        }

        public override bool Read(GH_IReader reader)
        {
            // Both fields are reset before reading, so a reader without "ON_Data" leaves Value
            // null rather than keeping stale geometry.
            ClearCaches();
            ReferenceID = Guid.Empty;
            Value = null;
            ClearCaches();

            // attempt to load the reference ID string
            ReferenceID = reader.GetGuid("RefID");

            if (reader.ItemExists("ON_Data"))
            {
                var bytes = reader.GetByteArray("ON_Data");
                // If both keys are present, the read object can hold an id and geometry at once.
                Value = Grasshopper.Kernel.GH_Convert.ByteArrayToCommonObject<PointCloud>(bytes);
            }
            return true;
        }

        /// <summary>
        /// Geometry Interface Implementation
        /// </summary>
        
        public override bool IsGeometryLoaded => Value != null;

        public override Guid ReferenceID { get; set; }

        public override bool IsReferencedGeometry => !ReferenceID.Equals(Guid.Empty);

        public override BoundingBox Boundingbox
        {
            get
            {
                if (Value is PointCloud c)
                    return c.GetBoundingBox(false);
                return BoundingBox.Unset;
            }
        }

        public override string TypeName => "PointCloud";

        public override string TypeDescription => "Contains a collection of point clouds";

        public BoundingBox ClippingBox => Boundingbox;
        #endregion

        #region Overloads

        /// <summary>
        /// Duplicate the Goo.  If the goo is the same, create a new destinct copy
        /// </summary>
        /// <returns></returns>
        public override IGH_GeometricGoo DuplicateGeometry()
        {
            return new GH_PointCloud(this);
        }


        public override object ScriptVariable()
        {
            // An empty or unloaded goo gives null.
            return Value?.DuplicateShallow();
        }

        public override IGH_Goo Duplicate()
        {
            return DuplicateGeometry();
        }

        public override BoundingBox GetBoundingBox(Transform xform)
        {
            if (Value is PointCloud c)
                return Value.GetBoundingBox(xform);
            return BoundingBox.Unset;
        }

        /// <summary>
        /// This edits each point in place on the shared cloud and does not copy it, so every holder
        /// of this Value sees the morph. It throws when Value is null.
        /// </summary>
        public override IGH_GeometricGoo Morph(SpaceMorph xmorph)
        {
            for (int i = 0; i < Value.Count; i++)
            {
                var item = Value[i];
                item.Location = xmorph.MorphPoint(item.Location);
            }
            // Like a transform, a morph makes the goo local data, so Write stores the points.
            ReferenceID = Guid.Empty;
            return this;
        }

        public override string ToString()
        {
            if (Value is PointCloud c)
                return $"PointCloud ({c.Count})";
            return "null"; 
        }

        public override IGH_GeometricGoo Transform(Transform xform)
        {
            Value?.Transform(xform);
            // After a transform the geometry no longer matches the document object, so the goo
            // becomes local data and Write will store the points.
            ReferenceID = Guid.Empty;
            return this;
        }

        #endregion

        #region rendering GetSet
        /// <summary>
        /// PreviewData Interface Implementation
        /// </summary>
        public void DrawViewportMeshes(GH_PreviewMeshArgs args)
        {
        }

        public void DrawViewportWires(GH_PreviewWireArgs args)
        {
            if (Value == null) return;

            // Per-point colours are used when present; otherwise the whole cloud takes the preview
            // colour.
            if (Value.ContainsColors)
                args.Pipeline.DrawPointCloud(Value, args.Thickness);
            else
                args.Pipeline.DrawPointCloud(Value, args.Thickness, args.Color);
        }
        #endregion

        #region Baking

        public bool BakeGeometry(RhinoDoc doc, ObjectAttributes att, out Guid obj_guid)
        {
            // If Value is null or unloaded, Add gives an empty id and the bake fails.
            obj_guid = doc.Objects.Add(Value, att);
            return obj_guid != Guid.Empty;
        }

        #endregion

        #region casting

        /// <summary>
        /// Overrides the base CastTo; TryCastByReflection also reaches it.
        /// </summary>
        public override bool CastTo<Q>(ref Q target)
        {
            var type = typeof(Q);
            if (type == typeof(PointCloud))
            {
                target = (Q)(object)Value;
                return true;
            }

            if (type == typeof(GH_PointCloud))
            {
                target = (Q)(object)this;
                return true;
            }

            if (type == typeof(Grasshopper.Kernel.Types.GH_PointCloud))
            {
                // The Grasshopper type shares the same PointCloud instance and carries the
                // reference id with it.
                target = (Q)(object)new Grasshopper.Kernel.Types.GH_PointCloud(Value) { ReferenceID = ReferenceID };
                return true;
            }

            return base.CastTo(ref target);
        }

        public override bool CastFrom(object source)
        {
            // PointCloud
            if (source is PointCloud c)
            {
                // Casting from a bare cloud stores it by reference and leaves any earlier
                // ReferenceID in place.
                Value = c;
                return true;
            }

            // GH_PointCloud
            if (source is GH_PointCloud f)
            {
                Value = f.Value;
                ReferenceID = f.ReferenceID;
                return true;
            }

            // Grasshopper.Kernel.Types.GH_PointCloud
            if (source is Grasshopper.Kernel.Types.GH_PointCloud g)
            {
                Value = g.Value;
                ReferenceID = g.ReferenceID;
                return true;
            }

            // XRHand
            if (source is XRHandGoo xrHandGoo)
            {
                // A hand with null Joints becomes an empty cloud instead of a failed cast.
                Value = new PointCloud(xrHandGoo.Value.Joints ?? new Point3d[0]);
                return true;
            }

            if (source is XRHand xrHand)
            {
                Value = new PointCloud(xrHand.Joints ?? new Point3d[0]);
                return true;
            }

            // Reflection: any IGH_Goo with a CastTo<PointCloud> we can invoke generically
            if (TryCastByReflection(source))
                return true;

            return base.CastFrom(source);
        }

        /// <summary>
        /// Invokes the source's own CastTo&lt;PointCloud&gt;(ref T) so any Goo type that knows
        /// how to convert itself to PointCloud works without an explicit case here.
        /// </summary>
        private bool TryCastByReflection(object source)
        {
            // Only goo types are searched; any other object falls through to the base cast.
            if (!(source is IGH_Goo)) return false;

            var type = source.GetType();
            foreach (var method in type.GetMethods())
            {
                if (method.Name != "CastTo") continue;
                var parameters = method.GetParameters();
                // Skip the base `CastTo<T>(out T target)` overload.
                if (parameters[0].IsOut) continue;

                // Generic method: invoke as CastTo<PointCloud>(ref PointCloud)
                var generic = method.MakeGenericMethod(typeof(PointCloud));
                // The seed cloud is passed by ref; the callee's result comes back through args[0].
                var args = new object[] { new PointCloud() };
                if ((bool)generic.Invoke(source, args))
                {
                    Value = args[0] as PointCloud;
                    return true;
                }
                return false;
            }
            return false;
        }
        #endregion
    }
}
