/*
 * Wraps a Rhino TextEntity as Grasshopper geometric data that either holds its own entity or
 * points at a document text object by id. A goo made from an id has no Value until LoadGeometry
 * fills it from the document. Write always stores the id, and stores the serialized entity only
 * for local data; Read restores both. Transform and Morph edit Value in place and clear the id, so
 * the changed entity is saved as local data. Copies are rebuilt through DuplicateEntity, which
 * applies a fresh override style built by CreateOverrides.
 */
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

namespace Callaro.RhinoCore
{
    public class GH_TextEntity : GH_GeometricGoo<TextEntity>, IGH_PreviewData, IGH_BakeAwareData
    {
        #region constructors

        public GH_TextEntity()
        {
            Value = null;
        }

        /// <summary>
        /// Creates a new GH_TextEntity from the supplie Rhino.Geometry.TextEntity
        /// </summary>
        public GH_TextEntity(TextEntity entity)
        {
            Value = entity;
        }



        /// <summary>
        /// Builds an unwrapped, unrotated entity on the given plane. If a document is active, its
        /// current dimension style becomes the parent. The caller's height and alignments go in as
        /// overrides, with orientation fixed to InPlane and scale to 1.0.
        /// </summary>
        public GH_TextEntity(string text, Plane plane, double height, TextHorizontalAlignment horizontal, TextVerticalAlignment vertical)
        {

            // A fresh default DimensionStyle is passed here so the entity has a style even when no
            // document is open and the parent assignment below is skipped.
            Value = TextEntity.Create(text, plane, new DimensionStyle(), false, 0, 0);

            var style = RhinoDoc.ActiveDoc?.DimStyles.Current;
            if (style is not null)
            {
                Value.ParentDimensionStyle = style;
            }

            // Applied after the parent is set, so height and alignments come from the arguments
            // and not from the document style.
            Value.SetOverrideDimStyle(CreateOverrides(height, horizontal, vertical, TextOrientation.InPlane, 1.0));
        }

        /// <summary>
        /// Each SetFieldOverride call flags a field so that the value assigned below is used
        /// instead of the parent style's value. Without the flags, the assignments would not take
        /// precedence over the parent style.
        /// </summary>
        private static DimensionStyle CreateOverrides(double height, TextHorizontalAlignment horizontal, TextVerticalAlignment vertical, TextOrientation orientation, double dimensionScale)
        {
            var overrides = new DimensionStyle();
            overrides.SetFieldOverride(DimensionStyle.Field.TextHeight);
            overrides.SetFieldOverride(DimensionStyle.Field.TextHorizontalAlignment);
            overrides.SetFieldOverride(DimensionStyle.Field.TextVerticalAlignment);
            overrides.SetFieldOverride(DimensionStyle.Field.TextOrientation);
            overrides.SetFieldOverride(DimensionStyle.Field.DimensionScale);
            overrides.SetFieldOverride(DimensionStyle.Field.TextAlignmentForAnnotationOrientation);

            overrides.DimensionScale = dimensionScale;
            overrides.TextHeight = height;
            overrides.TextHorizontalAlignment = horizontal;
            overrides.TextVerticalAlignment = vertical;
            overrides.TextOrientation = orientation;
            overrides.DrawForward = false;
            return overrides;
        }

        /// <summary>
        /// Rebuilds a separate entity rather than cloning it. Because it uses PlainText, any
        /// rich-text formatting of the source is not carried over. Plane, style, wrapping, format
        /// width and rotation come from te. Height, alignments, orientation and scale are reapplied
        /// as overrides; for example, a source with TextHeight 2.5 and DimensionScale 10 gives a
        /// copy overriding those two values to 2.5 and 10. A null input gives null.
        /// </summary>
        public static TextEntity DuplicateEntity(TextEntity te)
        {
            if (te is null) return null;

            var text = TextEntity.Create(te.PlainText, te.Plane, te.DimensionStyle, te.TextIsWrapped, te.FormatWidth, te.TextRotationRadians);

            // The parent is the active document's current style, not te's parent. With no active
            // document, the copy keeps the style passed to Create.
            var parent = RhinoDoc.ActiveDoc?.DimStyles.Current;
            if (parent is not null)
            {
                text.ParentDimensionStyle = parent;
            }

            text.SetOverrideDimStyle(CreateOverrides(te.TextHeight, te.TextHorizontalAlignment, te.TextVerticalAlignment, te.TextOrientation,te.DimensionScale));
            return text;
        }

        /// <summary>
        /// Creates a new GH_TextEntity that references the native Rhino TextEntity with the given id.
        /// Geometry will not be loaded until LoadGeometry is called.
        /// </summary>
        public GH_TextEntity(Guid id)
        {
            ReferenceID = id;
        }

        /// <summary>
        /// Duplicates the GH_TextEntity.  If the GH_TextEntity stores a reference to a native Rhino TextEntity
        /// then the reference id is copied.
        /// </summary>
        /// <param name="other"></param>
        public GH_TextEntity(GH_TextEntity other)
        {
            // copy reference
            if (other.IsReferencedGeometry)
            {
                // A referenced goo copies only the id. Value stays null until LoadGeometry is
                // called on the copy.
                ReferenceID = other.ReferenceID;
                return;
            }

            // Local data is rebuilt, so the copy and the source do not share an entity; a null
            // source Value gives a null copy.
            Value = DuplicateEntity(other.Value);
        }

        #endregion

        #region Geometry GetSet

        /// <summary>
        /// Attempts to load the reference TextEntity from the Rhino document.  Call this function to load the geometry information.
        /// </summary>
        /// <param name="doc">Rhino document containing the original TextEntity definition</param>
        /// <returns></returns>
        public override bool LoadGeometry(RhinoDoc doc)
        {
            // An unknown id, or an object that is not a text object, becomes null through the
            // as-cast. False is then returned and Value is left as it was.
            var obj = doc.Objects.Find(ReferenceID) as TextObject;
            if (obj is TextObject)
            {
                Value = obj.TextGeometry;
                return true;
            }
            return false; ;
        }

        /// <summary>
        /// Read/Write Data functions
        /// </summary>

        public override bool Write(GH_IWriter writer)
        {
            // The id is written even when it is Guid.Empty, so Read can always restore it and tell
            // referenced data from local data.
            writer.SetGuid("RefID", ReferenceID);
            // only write text data if this is not a reference to the Rhino document objects
            if (ReferenceID == Guid.Empty && Value != null)
            {
                // If conversion gives null, no ON_Data item is written, and Read then leaves Value
                // null.
                var bytes = Grasshopper.Kernel.GH_Convert.CommonObjectToByteArray(Value);
                if (bytes != null)
                    writer.SetByteArray("ON_Data", bytes);
            }
            return true;
        }

        public override bool Read(GH_IReader reader)
        {
            // State is cleared first so that a reused goo does not keep an earlier entity or id
            // when the stored item has no ON_Data.
            ClearCaches();
            ReferenceID = Guid.Empty;
            Value = null;
            ClearCaches();

            // attempt to load the reference ID string
            ReferenceID = reader.GetGuid("RefID");

            // ON_Data exists only for local data; a referenced goo comes back with Value null and
            // needs LoadGeometry.
            if (reader.ItemExists("ON_Data"))
            {
                var bytes = reader.GetByteArray("ON_Data");
                Value = Grasshopper.Kernel.GH_Convert.ByteArrayToCommonObject<TextEntity>(bytes);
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
                // The false argument asks for the fast, non-accurate box. An empty goo gives
                // BoundingBox.Unset.
                if (Value is TextEntity c)
                    return c.GetBoundingBox(false);
                return BoundingBox.Unset;
            }
        }

        public override string TypeName => "TextEntity";

        public override string TypeDescription => "Contains a collection of text entities";

        /// <summary>
        /// Preview clipping uses the same fast box as Boundingbox.
        /// </summary>
        public BoundingBox ClippingBox => Boundingbox;
        #endregion

        #region Overloads

        /// <summary>
        /// Duplicate the Goo.  If the goo is the same, create a new destinct copy
        /// </summary>
        /// <returns></returns>
        public override IGH_GeometricGoo DuplicateGeometry()
        {
            // Unlike the copy constructor, this copies both the rebuilt entity and the id. A
            // referenced goo whose geometry is loaded therefore keeps its Value in the copy.
            return new GH_TextEntity(DuplicateEntity(Value))
            {
                ReferenceID = ReferenceID
            };
        }


        public override object ScriptVariable()
        {
            // Scripts get a rebuilt entity, so changes they make do not reach Value; an empty goo
            // gives null.
            return DuplicateEntity(Value);
        }

        public override IGH_Goo Duplicate()
        {
            return DuplicateGeometry();
        }

        public override BoundingBox GetBoundingBox(Transform xform)
        {
            if (Value is TextEntity c)
                return Value.GetBoundingBox(xform);
            return BoundingBox.Unset;
        }

        /// <summary>
        /// Only the entity's plane is morphed. The text is moved and reoriented with the plane, and
        /// the glyphs themselves are not bent.
        /// </summary>
        public override IGH_GeometricGoo Morph(SpaceMorph xmorph)
        {
            // With no Value nothing is morphed, but the id below is still cleared.
            if (Value is not null)
            {
                var plane = Value.Plane;
                xmorph.Morph(ref plane);
                Value.Plane = plane;
            }
            // Like a transform, a morph makes the goo local data, so Write stores the entity.
            ReferenceID = Guid.Empty;
            return this;
        }

        public override string ToString()
        {
            return Value?.PlainText ?? "null";
        }

        public override IGH_GeometricGoo Transform(Transform xform)
        {
            // Transforms this instance in place and returns it, not a copy. The id is cleared even
            // when Value is null.
            Value?.Transform(xform);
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
            if (Value is null) { return; }

            // The text transform is built from the entity's own scale and style so the preview
            // matches its annotation settings.
            args.Pipeline.DrawText(Value, args.Color, Value.GetTextTransform(Value.DimensionScale, Value.DimensionStyle));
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
        /// The string, point and plane casts read Value directly, so they throw when it is null.
        /// </summary>
        public override bool CastTo<Q>(ref Q target)
        {
            var type = typeof(Q);
            if (type == typeof(TextEntity))
            {
                // When Value is null, the target is set to null and true is still returned.
                target = (Q)(object)Value;
                return true;
            }

            if (type == typeof(GH_TextEntity))
            {
                // Returns this instance, not a copy.
                target = (Q)(object)this;
                return true;
            }

            if (type == typeof(Grasshopper.Kernel.Types.GH_TextEntity))
            {
                // The built-in goo wraps the same entity instance and keeps the id.
                target = (Q)(object)new Grasshopper.Kernel.Types.GH_TextEntity(Value) { ReferenceID = ReferenceID };
                return true;
            }

            // text, location and plane of the entity
            if (type == typeof(string))
            {
                target = (Q)(object)Value.PlainText;
                return true;
            }

            if (type == typeof(Grasshopper.Kernel.Types.GH_String))
            {
                target = (Q)(object)new Grasshopper.Kernel.Types.GH_String(Value.PlainText);
                return true;
            }

            if (type == typeof(Point3d))
            {
                // The location of the entity is taken as its plane origin.
                target = (Q)(object)Value.Plane.Origin;
                return true;
            }

            if (type == typeof(Grasshopper.Kernel.Types.GH_Point))
            {
                target = (Q)(object)new Grasshopper.Kernel.Types.GH_Point(Value.Plane.Origin);
                return true;
            }

            if (type == typeof(Plane))
            {
                target = (Q)(object)Value.Plane;
                return true;
            }

            if (type == typeof(Grasshopper.Kernel.Types.GH_Plane))
            {
                target = (Q)(object)new Grasshopper.Kernel.Types.GH_Plane(Value.Plane);
                return true;
            }

            // Types not listed above fall back to the base conversions.
            return base.CastTo(ref target);
        }

        public override bool CastFrom(object source)
        {
            // TextEntity
            if (source is TextEntity c)
            {
                // The source entity is stored without copying. ReferenceID keeps whatever it held
                // before.
                Value = c;
                return true;
            }

            // GH_TextEntity
            if (source is GH_TextEntity f)
            {
                // The source goo's entity instance and id are both shared, not copied.
                Value = f.Value;
                ReferenceID = f.ReferenceID;
                return true;
            }

            // Grasshopper.Kernel.Types.GH_TextEntity
            if (source is Grasshopper.Kernel.Types.GH_TextEntity g)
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
