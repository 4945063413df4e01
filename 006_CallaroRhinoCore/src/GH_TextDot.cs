using System;
using System.Linq;

using GH_IO.Serialization;

using Grasshopper.Kernel;
using Grasshopper.Kernel.Types;

using Rhino;
using Rhino.DocObjects;
using Rhino.Geometry;

using Logging = Microsoft.Extensions.Logging;
using Rhino.Display;
using System.Runtime.InteropServices;
using System.Drawing;

namespace Callaro.RhinoCore
{
    /// <summary>
    /// Wraps a TextDot. It follows the same rules as GH_PointCloud: local geometry when ReferenceID
    /// is empty, a document reference otherwise.
    /// </summary>
    public class GH_TextDot : GH_GeometricGoo<TextDot>, IGH_PreviewData, IGH_BakeAwareData
    {
        #region constructors

        public GH_TextDot()
        {
            Value = null;
        }

        /// <summary>
        /// Creates a new GH_TextDot from the supplie Rhino.Geometry.TextDot
        /// </summary>
        public GH_TextDot(TextDot dot)
        {
            Value = dot;
        }

        public GH_TextDot(string text, Point3d position) : this(new TextDot(text,position))
        {}

        public GH_TextDot(string text, Point3d position, int size) : this(text, position)
        {
            // FontHeight is set after the dot is built, so it overrides the default size.
            Value.FontHeight = size;
        }

        /// <summary>
        /// Creates a new GH_TextDot that references the native Rhino TextDot with the given id.
        /// Geometry will not be loaded until LoadGeometry is called.
        /// </summary>
        public GH_TextDot(Guid id)
        {
            // Only the id is kept; Value stays null until LoadGeometry succeeds.
            ReferenceID = id;
        }

        /// <summary>
        /// Duplicates the GH_TextDot.  If the GH_TextDot stores a reference to a native Rhino TextDot
        /// then the reference id is copied.
        /// </summary>
        /// <param name="other"></param>
        public GH_TextDot(GH_TextDot other)
        {
            // copy reference
            if (other.IsReferencedGeometry)
            {
                // A referenced copy carries no geometry, so LoadGeometry must be called again.
                ReferenceID = other.ReferenceID;
                return;
            }

            Value = (TextDot)other.Value.Duplicate();
        }
        #endregion

        #region Geometry GetSet

        /// <summary>
        /// Attempts to load the reference TextDot from the Rhino document.  Call this function to load the geometry information.
        /// </summary>
        /// <param name="doc">Rhino document containing the original TextDot definition</param>
        /// <returns></returns>
        public override bool LoadGeometry(RhinoDoc doc)
        {
            // A missing object or one of another kind gives null, and the method returns false.
            var obj = doc.Objects.Find(ReferenceID) as TextDotObject;
            if (obj is TextDotObject && obj.Geometry is TextDot dot)
            {
                Value = dot;
                return true;
            }
            return false; ;
        }

        /// <summary>
        /// Read/Write Data functions
        /// </summary>

        public override bool Write(GH_IWriter writer)
        {
            // Written always, so an empty id tells Read the dot was stored locally.
            writer.SetGuid("RefID", ReferenceID);
            // only write text dot data if this is not a reference to the Rhino document objects
            if (ReferenceID == Guid.Empty && Value != null)
            {
                var bytes = Grasshopper.Kernel.GH_Convert.CommonObjectToByteArray(Value);
                if (bytes != null)
                    writer.SetByteArray("ON_Data", bytes);
            }
            return true;
        }

        public override bool Read(GH_IReader reader)
        {
            ClearCaches();
            // Resetting first means a missing "ON_Data" leaves Value null.
            ReferenceID = Guid.Empty;
            Value = null;
            ClearCaches();

            // attempt to load the reference ID string
            ReferenceID = reader.GetGuid("RefID");

            if (reader.ItemExists("ON_Data"))
            {
                var bytes = reader.GetByteArray("ON_Data");
                Value = Grasshopper.Kernel.GH_Convert.ByteArrayToCommonObject<TextDot>(bytes);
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
                if (Value is TextDot c)
                    return c.GetBoundingBox(false);
                return BoundingBox.Unset;
            }
        }

        public override string TypeName => "TextDot";

        public override string TypeDescription => "Contains a collection of text dots";

        public BoundingBox ClippingBox => Boundingbox;
        #endregion

        #region Overloads

        /// <summary>
        /// Duplicate the Goo.  If the goo is the same, create a new destinct copy
        /// </summary>
        /// <returns></returns>
        public override IGH_GeometricGoo DuplicateGeometry()
        {
            // Unlike the copy constructor, this also duplicates the geometry of a referenced goo
            // when it is loaded. A null Value stays null.
            return new GH_TextDot(Value?.Duplicate() as TextDot)
            {
                ReferenceID = ReferenceID
            };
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
            if (Value is TextDot c)
                return Value.GetBoundingBox(xform);
            return BoundingBox.Unset;
        }

        public override IGH_GeometricGoo Morph(SpaceMorph xmorph)
        {
            // Only the anchor point is morphed, in place on the shared TextDot; a null Value
            // throws.
            Value.Point = xmorph.MorphPoint(Value.Point);
            // Like a transform, a morph makes the goo local data, so Write stores the dot.
            ReferenceID = Guid.Empty;
            return this;
        }

        public override string ToString()
        {
            return Value?.Text ?? "null"; 
        }

        public override IGH_GeometricGoo Transform(Transform xform)
        {
            Value?.Transform(xform);
            // A transformed dot no longer matches its document object, so it is treated as local
            // data from here on.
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

            // The same colour fills the dot and draws its border; the text colour is chosen to
            // contrast with the fill.
            args.Pipeline.DrawDot(Value, args.Color, GetTextRenderColor(args.Color), args.Color);
        }

        /// <summary>
        /// Returns white text for dark fill colours and black text for light ones.
        /// </summary>
        public static System.Drawing.Color GetTextRenderColor(System.Drawing.Color fillColor)
        {
            // This is a weighted sum of the channels, ranging from 0 to 255. For example, pure red
            // is 255 × 0.299 ≈ 76, which is below 140 and so gives white text. Pure green is ≈
            // 150, which gives black text.
            var luminance = fillColor.R * 0.299 + fillColor.G * 0.587 + fillColor.B * 0.114;
            if (luminance < 140.0)
                return System.Drawing.Color.White;
            return System.Drawing.Color.Black;
        }
        #endregion

        #region Baking

        public bool BakeGeometry(RhinoDoc doc, ObjectAttributes att, out Guid obj_guid)
        {
            // A rejected object gives an empty id, and the bake fails.
            obj_guid = doc.Objects.Add(Value, att);
            return obj_guid != Guid.Empty;
        }

        #endregion

        #region casting

        /// <summary>
        /// Casts to string or point read Value directly, so they throw when it is null.
        /// </summary>
        public override bool CastTo<Q>(ref Q target)
        {
            var type = typeof(Q);
            if (type == typeof(TextDot))
            {
                target = (Q)(object)Value;
                return true;
            }

            if (type == typeof(GH_TextDot))
            {
                target = (Q)(object)this;
                return true;
            }

            if (type == typeof(Grasshopper.Kernel.Types.GH_TextDot))
            {
                // The Grasshopper dot shares the same TextDot instance.
                target = (Q)(object)new Grasshopper.Kernel.Types.GH_TextDot(Value) { ReferenceID = ReferenceID };
                return true;
            }

            // text of the dot
            if (type == typeof(string))
            {
                target = (Q)(object)Value.Text;
                return true;
            }

            if (type == typeof(Grasshopper.Kernel.Types.GH_String))
            {
                target = (Q)(object)new Grasshopper.Kernel.Types.GH_String(Value.Text);
                return true;
            }

            // location of the dot
            if (type == typeof(Point3d))
            {
                target = (Q)(object)Value.Point;
                return true;
            }

            if (type == typeof(Grasshopper.Kernel.Types.GH_Point))
            {
                target = (Q)(object)new Grasshopper.Kernel.Types.GH_Point(Value.Point);
                return true;
            }

            return base.CastTo(ref target);
        }

        public override bool CastFrom(object source)
        {
            // TextDot
            if (source is TextDot c)
            {
                // Casting from a bare dot leaves any earlier ReferenceID in place.
                Value = c;
                return true;
            }

            // GH_TextDot
            if (source is GH_TextDot f)
            {
                Value = f.Value;
                ReferenceID = f.ReferenceID;
                return true;
            }

            // Grasshopper.Kernel.Types.GH_TextDot
            if (source is Grasshopper.Kernel.Types.GH_TextDot g)
            {
                Value = g.Value;
                ReferenceID = g.ReferenceID;
                return true;
            }

            return base.CastFrom(source);
        }
        #endregion
    }
}
