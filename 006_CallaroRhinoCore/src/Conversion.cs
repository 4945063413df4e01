/*
 * Converts between Rhino geometry, transforms, materials, textures and layers and the Callaro
 * schema types. Outgoing data is flattened (breps, surfaces and SubDs become meshes; curves become
 * polylines), transformed, and handed to Compression for quantizing, while ParseMesh and
 * ParsePoints dequantize incoming data and rebuild Rhino objects. Throughout, Rhino's Z-up axes
 * become the schema's Y-up axes by swapping Y and Z, through FlipYZ or through the Vector3 and
 * Vector4 helpers. Model lengths become meters using the document's unit scale. Textures pass
 * through EncodeImage, which resizes them (by default to powers of two within a maximum dimension)
 * and picks JPG or PNG depending on whether the image has transparency.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using Callaro.RhinoCore;
using Callaro.Schema;
using Grasshopper.Kernel.Types;
using Microsoft.Extensions.Logging;
using Rhino;
using Rhino.Geometry;
using Rhino.Render;
using Rhino.Runtime;
using Rhino.UI;
using Color = System.Drawing.Color;
using Mesh = Rhino.Geometry.Mesh;
using ObjectMaterialSource = Rhino.DocObjects.ObjectMaterialSource;
using Polyline = Rhino.Geometry.Polyline;
using Transform = Rhino.Geometry.Transform;

namespace Callaro.RhinoCore
{
    /// <summary>
    /// Stateless extension and helper methods; the only shared state is the logger, and the active
    /// Rhino document is read wherever a unit scale is needed.
    /// </summary>
    internal static class Conversion
    {
        /// <summary>
        /// Shared logger for the decode and encode failures that the methods below catch and report
        /// instead of throwing.
        /// </summary>
        private static readonly ILogger Log = LogFactory.CreateLogger(nameof(Conversion));

        /// <summary>
        /// True when the object is one of the kinds the ExtractGeometry chain can turn into a
        /// schema mesh, polyline, point set or text, or when it is a block instance.
        /// </summary>
        public static bool IsXRCompatible(this Rhino.DocObjects.RhinoObject obj)
        {
            return obj.IsXRMeshCompatible() 
                || obj.IsXRCurveCompatible()
                || obj.IsXRPointCloudCompatible()
                || obj.IsXRTextCompatible()
                || obj.IsXRInstanceCompatible();
        }

        /// <summary>
        /// Geometry-level counterpart of the object checks, used when only a GeometryBase is
        /// available, for example Grasshopper output.
        /// </summary>
        public static bool IsXRCompatible(GeometryBase g)
        {
            return g is TextEntity or TextDot or Surface or Brep or Mesh or PointCloud or Curve or SubD;
        }

        public static bool IsXRTextCompatible(this Rhino.DocObjects.RhinoObject obj)
        {
            return obj is Rhino.DocObjects.TextDotObject or Rhino.DocObjects.TextObject;
        }

        public static bool IsXRPointCloudCompatible(this Rhino.DocObjects.RhinoObject obj)
        {
            return obj is Rhino.DocObjects.PointCloudObject;
        }

        public static bool IsXRCurveCompatible(this Rhino.DocObjects.RhinoObject obj)
        {
            return obj is Rhino.DocObjects.CurveObject;
        }

        public static bool IsXRMeshCompatible(this Rhino.DocObjects.RhinoObject obj)
        {
            // These object kinds all end up tessellated by ExtractMesh, which is why they share
            // one check.
            return obj is Rhino.DocObjects.SurfaceObject
                or Rhino.DocObjects.BrepObject
                or Rhino.DocObjects.ExtrusionObject
                or Rhino.DocObjects.SubDObject
                or Rhino.DocObjects.MeshObject;
        }

        public static bool IsXRInstanceCompatible(this Rhino.DocObjects.RhinoObject obj)
        {
            return obj is Rhino.DocObjects.InstanceObject;
        }

        /// <summary>
        /// Swaps the Y and Z rows, so (x, y, z) maps to (x, z, y). It is its own inverse and has
        /// determinant -1, so it mirrors geometry and reverses triangle winding.
        /// </summary>
        public static Transform FlipYZ = new Transform
        {
            M00 = 1, M01 = 0, M02 = 0, M03 = 0,
            M10 = 0, M11 = 0, M12 = 1, M13 = 0,
            M20 = 0, M21 = 1, M22 = 0, M23 = 0,
            M30 = 0, M31 = 0, M32 = 0, M33 = 1,
        };

        /// <summary>
        /// The product applies the unit scale first and the axis swap second. In a millimeter
        /// document the point (1000, 2000, 3000) becomes (1, 3, 2) in meters, Y-up.
        /// </summary>
        public static Transform TransformToCallaro(RhinoDoc doc)
        {
            return FlipYZ * Transform.Scale(Point3d.Origin,
                RhinoMath.UnitScale(doc.ModelUnitSystem, UnitSystem.Meters));
        }

        public static Transform TransformToRhino(RhinoDoc doc)
        {
            // Falls back to identity when the forward transform cannot be inverted, for example
            // when the unit scale is zero.
            if (!TransformToCallaro(doc).TryGetInverse(out var result)) return Transform.Identity;

            return result;
        }

        // converts an XYZ vector to the schema vector structure, swapping Y and Z.
        public static Vector3 ExtractVector3(Vector3d vec)
        {
            return new Vector3
            {
                X = (float)vec.X,
                Y = (float)vec.Z,
                Z = (float)vec.Y
            };
        }

        /// <summary>
        /// Same Y/Z swap as the vector overload, applied to a point.
        /// </summary>
        public static Vector3 ExtractVector3(this Point3d pt)
        {
            return new Vector3 { X = (float)pt.X, Y = (float)pt.Z, Z = (float)pt.Y };
        }

        /// <summary>
        /// Moves the quaternion's scalar part A into W with its sign flipped and swaps the C and D
        /// parts into Z and Y. Together with the vector-part negation in GetRotation, all four
        /// components end up negated, and q and -q describe the same rotation.
        /// </summary>
        public static Vector4 ExtractVector4(Quaternion q)
        {
            return new Vector4
            {
                W = (float)-q.A,
                X = (float)q.B,
                Y = (float)q.D,
                Z = (float)q.C
            };
        }

        /// <summary>
        /// Splits an affine Rhino transform into schema scale, rotation and translation. Only the
        /// translation is multiplied by scaleFactor, so a unit conversion such as millimeters to
        /// meters (0.001) moves positions but leaves scale and rotation untouched.
        /// </summary>
        public static Schema.Transform ExtractTransform(this Rhino.Geometry.Transform compound, double scaleFactor)
        {
            var t = new Schema.Transform
            {
                Scale = ExtractVector3(compound.GetScale()),
                Rotation = ExtractVector4(compound.GetRotation()),
                Translation = ExtractVector3(GetTranslation(compound) * scaleFactor)
            };

            return t;
        }

        /// <summary>
        /// Reads the fourth column, which holds the translation of an affine transform.
        /// </summary>
        private static Vector3d GetTranslation(Rhino.Geometry.Transform mx)
        {
            return new Vector3d(mx.M03, mx.M13, mx.M23);
        }

        /// <summary>
        /// Each column's length is the scale along that axis: Transform.Scale(2) gives (2, 2, 2). A
        /// determinant below a small negative tolerance means the transform mirrors, so all three
        /// components are negated. A mirror across one plane therefore gives (-1, -1, -1).
        /// </summary>
        public static Vector3d GetScale(this Rhino.Geometry.Transform transform)
        {
            var scale = new Vector3d(transform.GetColumn(0).Length, transform.GetColumn(1).Length, transform.GetColumn(2).Length);

            if (transform.Determinant < -0.0001)
                scale *= -1.0;

            return scale;
        }

        /// <summary>
        /// Returns the column as a vector. Indices outside 0 to 3 throw ArgumentException instead
        /// of returning a default.
        /// </summary>
        public static Vector3d GetColumn(this Rhino.Geometry.Transform xfm, int column)
        {
            switch (column)
            {
                case 0: return new Vector3d(xfm.M00, xfm.M10, xfm.M20);
                case 1: return new Vector3d(xfm.M01, xfm.M11, xfm.M21);
                case 2: return new Vector3d(xfm.M02, xfm.M12, xfm.M22);
                case 3: return new Vector3d(xfm.M03, xfm.M13, xfm.M23);
                default:
                    throw new ArgumentException(string.Format("Matrix does not have column {0}", column));
            }
        }

        /// <summary>
        /// Removes translation and divides each of the first three columns by its scale so that
        /// only the rotation remains. For mirrored transforms the negative scale from GetScale
        /// flips the columns back into a proper rotation.
        /// </summary>
        private static Quaternion GetRotation(this Rhino.Geometry.Transform matrix)
        {
            var scale = GetScale(matrix);
            matrix.M03 = 0;
            matrix.M13 = 0;
            matrix.M23 = 0;

            for (var i = 0; i < 3; i++)
            {
                matrix[i, 0] /= scale[0];
                matrix[i, 1] /= scale[1];
                matrix[i, 2] /= scale[2];
            }

            // CreateFromRotationMatrix takes its off-diagonal differences in row-vector order.
            // Negating the vector part conjugates the quaternion, which turns that into the
            // rotation in Rhino's column-vector sense.
            var rot = CreateFromRotationMatrix(matrix);
            rot.B *= -1f;
            rot.C *= -1f;
            rot.D *= -1f;

            return rot;
        }

        /// <summary>
        /// Standard trace-based matrix-to-quaternion conversion. The branch is chosen so that the
        /// square root is taken of the largest of the trace or a diagonal-dominant sum, which keeps
        /// the divisor away from zero. For the identity matrix the trace is 3, so sqrt(4) = 2, A =
        /// 1 and B = C = D = 0.
        /// </summary>
        public static Quaternion CreateFromRotationMatrix(Rhino.Geometry.Transform matrix)
        {
            float sqrt;
            float half;
            var scale = matrix.M00 + matrix.M11 + matrix.M22;

            var result = new Quaternion();
            // A positive trace means the rotation angle is below 180 degrees, and A is the
            // dominant component.
            if (scale > 0.0f)
            {
                sqrt = (float)Math.Sqrt(scale + 1.0f);
                result.A = sqrt * 0.5f;
                sqrt = 0.5f / sqrt;

                result.B = (matrix.M12 - matrix.M21) * sqrt;
                result.C = (matrix.M20 - matrix.M02) * sqrt;
                result.D = (matrix.M01 - matrix.M10) * sqrt;
            }
            else if ((matrix.M00 >= matrix.M11) && (matrix.M00 >= matrix.M22))
            {
                sqrt = (float)Math.Sqrt(1.0f + matrix.M00 - matrix.M11 - matrix.M22);
                half = 0.5f / sqrt;

                result.B = 0.5f * sqrt;
                result.C = (matrix.M01 + matrix.M10) * half;
                result.D = (matrix.M02 + matrix.M20) * half;
                result.A = (matrix.M12 - matrix.M21) * half;
            }
            else if (matrix.M11 > matrix.M22)
            {
                sqrt = (float)Math.Sqrt(1.0f + matrix.M11 - matrix.M00 - matrix.M22);
                half = 0.5f / sqrt;

                result.B = (matrix.M10 + matrix.M01) * half;
                result.C = 0.5f * sqrt;
                result.D = (matrix.M21 + matrix.M12) * half;
                result.A = (matrix.M20 - matrix.M02) * half;
            }
            else
            {
                sqrt = (float)Math.Sqrt(1.0f + matrix.M22 - matrix.M00 - matrix.M11);
                half = 0.5f / sqrt;

                result.B = (matrix.M20 + matrix.M02) * half;
                result.C = (matrix.M21 + matrix.M12) * half;
                result.D = 0.5f * sqrt;
                result.A = (matrix.M01 - matrix.M10) * half;
            }

            return result;
        }

        /// <summary>
        /// Rebuilds a Rhino transform from a schema transform by left-multiplying, so the parts
        /// apply as scale, then rotation, then translation. A part that is null is skipped, so a
        /// transform with all three parts null gives identity. Y and Z are swapped back on every
        /// part.
        /// </summary>
        public static Rhino.Geometry.Transform ParseTransform(this Schema.Transform transform)
        {
            var res = Rhino.Geometry.Transform.Identity;
            if (transform.Scale != null)
            {
                // The schema's Y scale goes to Rhino's Z axis, and its Z scale goes to Rhino's Y
                // axis.
                res = Rhino.Geometry.Transform.Scale(new Plane(Point3d.Origin, Vector3d.XAxis, Vector3d.YAxis),
                           transform.Scale.Value.X, transform.Scale.Value.Z, transform.Scale.Value.Y) * res;
            }

            if (transform.Rotation != null)
            {
                // Reads the quaternion back in the layout ExtractVector4 writes: negated W as A, X
                // as B, Z as C and Y as D.
                var q = new Quaternion(-transform.Rotation.Value.W, transform.Rotation.Value.X,
                    transform.Rotation.Value.Z, transform.Rotation.Value.Y);

                var gotRotation = q.GetRotation(out var angle, out var axis);
                // When the quaternion yields no angle and axis, the rotation step is skipped and
                // the rest of the transform is still applied.
                if (gotRotation) res = Rhino.Geometry.Transform.Rotation(angle, axis, Point3d.Origin) * res;
            }

            if (transform.Translation != null)
            {
                res = Rhino.Geometry.Transform.Translation(new Vector3d(
                    transform.Translation.Value.X, transform.Translation.Value.Z,
                    transform.Translation.Value.Y)) * res;
            }

            return res;
        }

        /// <summary>
        /// Scales only the translation column. A translation of (1, 2, 3) with scale 1000 becomes
        /// (1000, 2000, 3000), while rotation and scale entries stay as they are.
        /// </summary>
        public static Rhino.Geometry.Transform ScalePosition(this Rhino.Geometry.Transform xfm, double scale)
        {
            xfm[0, 3] *= scale;
            xfm[1, 3] *= scale;
            xfm[2, 3] *= scale;
            return xfm;
        }

        /// <summary>
        /// Decodes a quantized schema mesh into a Rhino mesh in Rhino's axes. Any failure is logged
        /// and null is returned instead of throwing.
        /// </summary>
        public static Mesh ParseMesh(Schema.Mesh mesh)
        {
            try
            {
                var res = new Mesh();
                res.Vertices.AddVertices(Compression.DequantizePositions(mesh.Vertices));
                var tris = Compression.DequantizeIndices(mesh.Triangles);
                for (var i = 0; i < tris.Length; i += 3)
                {
                    // The indices are added in reverse order so that the winding flip caused by
                    // the FlipYZ mirror below is undone and faces keep their facing.
                    res.Faces.AddFace(tris[i + 2], tris[i + 1], tris[i]);
                }

                if (mesh.Normals != null)
                {
                    res.Normals.AddRange(Compression.DequantizeNormals(mesh.Normals));
                }

                if (mesh.Colors != null)
                {
                    res.VertexColors.SetColors(Compression.DequantizeColors(mesh.Colors));
                }

                if (mesh.TextureCoordinates != null)
                {
                    res.TextureCoordinates.SetTextureCoordinates(Compression.DequantizeTextureCoordinates(mesh.TextureCoordinates));
                }

                // Runs after normals and texture coordinates are attached, so positions and
                // normals are swapped together.
                res.Transform(FlipYZ);

                // Normals are recomputed when they were absent or their count does not match the
                // vertices, so the result always has one normal per vertex.
                if (res.Normals.Count != res.Vertices.Count)
                    res.Normals.ComputeNormals();

                return res;
            }
            catch (Exception ex)
            {
                Log.LogError("Exception while decoding quantized mesh: {ex}", ex);
            }

            return null;
        }

        /// <summary>
        /// Decodes a quantized schema point set into a Rhino point cloud. Errors are logged and
        /// produce null.
        /// </summary>
        public static PointCloud ParsePoints(Schema.Points points)
        {
            try
            {
                var res = new PointCloud();
                var verts = Compression.DequantizePositions(points.Vertices);
                var colors = points.Colors == null ? null : Compression.DequantizeColors(points.Colors);
                var norms = points.Normals == null ? null : Compression.DequantizeNormals(points.Normals);

                // Colors and normals are used only when their counts exactly match the vertices.
                // The -1 fallback can never equal a length, so a null array always counts as
                // absent.
                var hasColor = (colors?.Length ?? -1) == verts.Length;
                var hasNorm = (norms?.Length ?? -1) == verts.Length;

                for (var i = 0; i < verts.Length; i++)
                {
                    if (hasColor && hasNorm)
                    {
                        res.Add(verts[i], norms[i], colors[i]);
                    }
                    else if (hasColor)
                    {
                        res.Add(verts[i], colors[i]);
                    }
                    else if (hasNorm)
                    {
                        res.Add(verts[i], norms[i]);
                    }
                    else
                    {
                        res.Add(verts[i]);
                    }
                }
                // Swaps Y and Z only after all points are added, so every point and its normal is
                // converted the same way.
                res.Transform(FlipYZ);

                return res;
            }
            catch (Exception ex)
            {
                Log.LogError("Exception while decoding points: {ex}", ex);
            }

            return null;
        }

        /// <summary>
        /// Factor from meters to the active document's units, or 1.0 when no document is open. For
        /// a millimeter document it is 1000.
        /// </summary>
        public static double ScaleToRhino => RhinoDoc.ActiveDoc != null ? RhinoMath.UnitScale(UnitSystem.Meters, RhinoDoc.ActiveDoc.ModelUnitSystem) : 1.0;

        /// <summary>
        /// Inverse of ScaleToRhino: model units to meters, for example 0.001 from millimeters, or
        /// 1.0 without an active document.
        /// </summary>
        public static double ScaleToCallaro => RhinoDoc.ActiveDoc != null ? RhinoMath.UnitScale(RhinoDoc.ActiveDoc.ModelUnitSystem, UnitSystem.Meters) : 1.0;

        public static Schema.Transform IdentityTransform()
        {
            // Zero translation, unit scale and the quaternion with W = 1, which is the no-rotation
            // quaternion.
            return new Schema.Transform
            {
                Translation = new Vector3
                {
                    X = 0,
                    Y = 0,
                    Z = 0
                },
                Rotation = new Schema.Vector4
                {
                    X = 0,
                    Y = 0,
                    Z = 0,
                    W = 1
                },
                Scale = new Vector3
                {
                    X = 1,
                    Y = 1,
                    Z = 1
                }
            };
        }

        /// <summary>
        /// Any negative determinant counts as a mirror here, whereas GetScale only negates below
        /// -0.0001.
        /// </summary>
        internal static bool IsTransformMirrored(this Rhino.Geometry.Transform xfm)
        {
            return xfm.Determinant < 0;
        }

        internal static bool IsOrthogonal(this Rhino.Geometry.Transform xfm)
        {
            // The world XY plane is moved by the transform, and the images of the three unit
            // points are compared against its transformed axes.
            var basePlane = Plane.WorldXY;
            basePlane.Transform(xfm);

            const double epsilon = 1.0E-5;

            // Assume transform is orthogonal, then if it maps back x, y or z axis into not-matching direction
            var pt = new Point3d(1.0, 0.0, 0.0);
            pt.Transform(xfm);
            // Measuring from the transformed origin removes translation. Unitize removes uniform
            // or axis scale before the comparison.
            var dir = pt - basePlane.Origin;
            dir.Unitize();
            if (!dir.EpsilonEquals(basePlane.XAxis, epsilon)) return false;

            pt = new Point3d(0, 1.0, 0);
            pt.Transform(xfm);
            dir = pt - basePlane.Origin;
            dir.Unitize();
            if (!dir.EpsilonEquals(basePlane.YAxis, epsilon)) return false;

            pt = new Point3d(0, 0, 1.0);
            pt.Transform(xfm);
            dir = pt - basePlane.Origin;
            dir.Unitize();
            return dir.EpsilonEquals(basePlane.ZAxis, epsilon);
        }

        /// <summary>
        /// Builds a fresh set of render-mesh parameters on every call. The 1 cm tolerance and 1 mm
        /// minimum edge length are given in meters and scaled to model units, so a millimeter
        /// document gets a tolerance of 10 and a minimum edge of 1.
        /// </summary>
        private static MeshingParameters DefaultMeshingParams
        {
            get
            {
                var mp = MeshingParameters.FastRenderMesh;
                var scale = RhinoMath.UnitScale(UnitSystem.Meters, RhinoDoc.ActiveDoc?.ModelUnitSystem ?? UnitSystem.Meters);
                mp.RelativeTolerance = 0.001;
                mp.RefineGrid = true;
                mp.Tolerance = 0.01 * scale;
                // Converts 25 degrees to the radians that GridAngle expects.
                mp.GridAngle = 25 * (Math.PI / 180.0);
                mp.GridAspectRatio = 0;
                mp.MinimumEdgeLength = 0.001 * scale;
                return mp;
            }
        }

        /// <summary>
        /// Node for a document object: its parent id is the id of its layer, and pure black colors
        /// are turned into white.
        /// </summary>
        internal static GeometryNode ExtractGeometryNode(Rhino.DocObjects.RhinoObject obj)
        {
            return new GeometryNode
            {
                Locked = obj.IsLocked,
                Visible = obj.Visible,
                ParentId = ObjectIdShortener.XRId(obj.Document.Layers[obj.Attributes.LayerIndex]),
                Color = GetObjectColor(obj).GetBlackAsWhite().ToCallaro(),
            };
        }

        internal static IGeometry ExtractGeometry(this Rhino.DocObjects.RhinoObject obj, Rhino.Geometry.Transform transform)
        {
            // Passes the object itself along, so its texture mapping can be applied to the
            // generated mesh.
            return ExtractGeometry(obj.Geometry, transform, obj);
        }

        /// <summary>
        /// Applies the object's texture mapping to a generated mesh, but only when the object's
        /// material has an enabled bitmap texture whose mapping channel is one of the object's
        /// channels. In every other case the mesh keeps whatever coordinates it already has.
        /// </summary>
        internal static void EnsureTextureMapping(Rhino.DocObjects.RhinoObject source, Mesh target)
        {
            var tx = source.GetMaterial(true)?.GetTexture(Rhino.DocObjects.TextureType.Bitmap);
            if (tx == null || !tx.Enabled) return;
            var chans = source.GetTextureChannels();

            // no mapping channels, assume already mapped
            if (chans == null || chans.Length == 0) return;

            // no mappings properly specified, assume already mapped
            if (!chans.Contains(tx.MappingChannelId)) return;

            var map = source.GetTextureMapping(tx.MappingChannelId, out var xfm);
            if (map == null) return;

            // The mapping transform returned by GetTextureMapping is passed along, so coordinates
            // follow the object's mapping placement.
            target.SetTextureCoordinates(map, xfm, false);
        }

        internal static Color GetObjectColor(this Rhino.DocObjects.RhinoObject obj)
        {
            // Parent color is treated the same as an explicit object color. Any source not handled
            // below falls back to white.
            switch (obj.Attributes.ColorSource)
            {
                case Rhino.DocObjects.ObjectColorSource.ColorFromObject:
                case Rhino.DocObjects.ObjectColorSource.ColorFromParent:
                    return obj.Attributes.ObjectColor;
                case Rhino.DocObjects.ObjectColorSource.ColorFromLayer:
                    return obj.Document.Layers[obj.Attributes.LayerIndex].Color;
                default:
                    return Color.White;
            }
        }

        /// <summary>
        /// Approximates a Rhino render material as a PBR metallic-roughness material. The base
        /// color is taken from the color or diffuse field, and transparency becomes alpha. Metallic
        /// and roughness come from the first matching branch: a PBR material's own fields, or
        /// values derived from the material kind. All factors are in the 0..1 range and are mapped
        /// to bytes, so 0.5 becomes 127.
        /// </summary>
        internal static IMaterial ExtractMaterial(this RenderMaterial renderMat)
        {
            Color color = Color.White;

            // check for custom materials first
            if (renderMat.Fields.TryGetValue("color", out Color col)
                || renderMat.Fields.TryGetValue("diffuse", out col))
            {
                color = col;
            }

            // apply transparency if available
            if (renderMat.Fields.TryGetValue("transparency", out double trans))
            {
                // Transparency 0.25 gives alpha (int)(0.75 * 255) = 191 while keeping the RGB from
                // above.
                color = Color.FromArgb((int)((1.0 - trans) * 255), color);
            }

            // set default values
            double roughness = 0;
            double metallic = 0;

            // evaluate RenderMaterial properties
            if (renderMat.Fields.TryGetValue("pbr-base-color", out Rhino.Display.Color4f pbrBaseCol)) // PBR workflow
            {
                // The PBR base color replaces any color or transparency taken from the older
                // fields.
                color = pbrBaseCol.AsSystemColor();
                if (renderMat.Fields.TryGetValue("pbr-metallic", out double pbrMetallic))
                    metallic = pbrMetallic;
                if (renderMat.Fields.TryGetValue("pbr-roughness", out double pbrRoughness))
                    roughness = pbrRoughness;
                if (renderMat.Fields.TryGetValue("pbr-opacity", out double pbrOpacity))
                    color = Color.FromArgb((int)(pbrOpacity * 255), color);
            }
            else if (renderMat.SmellsLikePlaster || renderMat.SmellsLikeTexturedPlaster)
            {
                roughness = 1;
                metallic = 0;
            }
            else if ((renderMat.SmellsLikePaint || renderMat.SmellsLikeTexturedPaint)
                && renderMat.Fields.TryGetValue("reflectivity", out double paintPShine))
            {
                roughness = 1;
                metallic = paintPShine;
            }
            else if ((renderMat.SmellsLikePlastic || renderMat.SmellsLikeTexturedPlastic)
                && renderMat.Fields.TryGetValue("reflectivity", out double plasticShine)
                && renderMat.Fields.TryGetValue("polish-amount", out double plasticRoughness))
            {
                metallic = plasticShine;
                roughness = 1 - plasticRoughness;
            }
            else if ((renderMat.SmellsLikeMetal || renderMat.SmellsLikeTexturedMetal)
                && renderMat.Fields.TryGetValue("polish-amount", out double metalPolish))
            {
                // preloaded materials in R8 & R9 don't have reflectivity...surprised they have polish amount though
                roughness = 1 - metalPolish;
                metallic = metalPolish;
            }
            else if ((renderMat.SmellsLikeGlass || renderMat.SmellsLikeTexturedGlass)
                && renderMat.Fields.TryGetValue("clarity-amount", out double glassClarity))
            {
                // Glass and gems get a fixed, nearly transparent alpha of 25 out of 255 and full
                // metallic, whatever the transparency read earlier.
                color = Color.FromArgb(25, color);
                metallic = 1.0;
                roughness = 1 - glassClarity;
            }
            else if (renderMat.SmellsLikeGem || renderMat.SmellsLikeTexturedGem)
            {
                color = Color.FromArgb(25, color);
                metallic = 1.0;
                roughness = 0;
            }
            else
            {
                if (renderMat.Fields.TryGetValue("reflectivity", out double customReflective))
                {
                    metallic = customReflective;
                }

                if (renderMat.Fields.TryGetValue("shine", out double customShine))
                {
                    roughness = 1 - customShine;
                }
            }

            PbrMetallicRoughness pbr = new PbrMetallicRoughness
            {
                DiffuseColor = color.ToCallaro(),
                Roughness = (byte)(roughness * 255),
                Metallic = (byte)(metallic * 255)
            };

            if (renderMat.GetTextureOnFromUsage(RenderMaterial.StandardChildSlots.Diffuse))
            {
                // The texture is referenced by its shortened id; its pixel data is produced
                // separately through ExtractTexture.
                pbr.DiffuseTextureId = ObjectIdShortener.XRId(renderMat.GetTextureFromUsage(RenderMaterial.StandardChildSlots.Diffuse));
            }

            return pbr;
        }

        /// <summary>
        /// Only pure black is replaced, with its alpha kept: (A=128, 0, 0, 0) becomes white at
        /// alpha 128. Any nonzero channel returns the color as is.
        /// </summary>
        public static Color GetBlackAsWhite(this Color c)
        {
            if (c.R > 0 || c.G > 0 || c.B > 0) return c;
            if (c.A == 0xff) return Color.White;
            return Color.FromArgb(c.A, Color.White);
        }

        internal static RenderMaterial GetObjectMaterial(this Rhino.DocObjects.RhinoObject obj)
        {
            // Uses the layer's render material index when the object takes its material from the
            // layer, and the object's own index otherwise.
            var matId = obj.Attributes.MaterialSource == ObjectMaterialSource.MaterialFromLayer
                ? obj.Document.Layers[obj.Attributes.LayerIndex].RenderMaterialIndex
                : obj.Attributes.MaterialIndex;
            // An index of -1 means there is no material, and null is returned.
            return matId == -1 ? null : obj.Document.Materials[matId].RenderMaterial;
        }

        internal static Rhino.DocObjects.Layer GetObjectLayer(this Rhino.DocObjects.RhinoObject obj)
        {
            return obj.Document.Layers[obj.Attributes.LayerIndex];
        }

        internal static RenderTexture GetMaterialTexture(this RenderMaterial mat)
        {
            // Returns null unless the diffuse texture slot is switched on.
            return !mat.GetTextureOnFromUsage(RenderMaterial.StandardChildSlots.Diffuse)
                ? null
                : mat.GetTextureFromUsage(RenderMaterial.StandardChildSlots.Diffuse);
        }

        /// <summary>
        /// Hashes the bytes of the simulated texture's file with SHA-1 and returns 40 uppercase hex
        /// characters, so identical image files give identical hashes.
        /// </summary>
        internal static string GetTextureHash(this RenderTexture rtx)
        {
            var rt = rtx.SimulatedTexture(RenderTexture.TextureGeneration.Disallow);
            var bytes = System.IO.File.ReadAllBytes(rt.Filename);
            using (SHA1CryptoServiceProvider cryptoProvider = new SHA1CryptoServiceProvider())
            {
                return string.Concat(cryptoProvider.ComputeHash(bytes).Select(x => x.ToString("X2")));
            }
        }

        internal static ITexture ExtractTexture(this RenderTexture rtx)
        {
            // Encodes at most MaxTextureDimension per side, forced to powers of two, with JPG
            // quality 50. A failed encode gives null.
            if (!EncodeImage(rtx.SimulatedTexture(RenderTexture.TextureGeneration.Disallow).Filename, XRProperties.Instance.MaxTextureDimension, true, out var mimeType, out var texData, 50)) return null;

            switch (mimeType)
            {
                case TextureFormat.Jpg:
                    return new JpgTexture
                    {
                        Data = texData
                    };
                case TextureFormat.Png:
                    return new PngTexture
                    {
                        Data = texData
                    };
                default:
                    // EncodeImage only returns Jpg or Png, so this branch is reached only if
                    // TextureFormat gains new members.
                    throw new ArgumentException($"Texture format {mimeType} is not supported");
            }
        }

        internal static ITexture ExtractTexture(Rhino.DocObjects.Texture tx)
        {
            // A missing file yields null before any decoding is tried.
            if (!File.Exists(tx.FileReference.FullPath)) return null;
            if (!EncodeImage(tx.FileReference.FullPath, XRProperties.Instance.MaxTextureDimension, true, out var mimeType, out var texData, 50)) return null;

            switch (mimeType)
            {
                case TextureFormat.Jpg:
                    return new JpgTexture
                    {
                        Data = texData
                    };
                case TextureFormat.Png:
                    return new PngTexture
                    {
                        Data = texData
                    };
                default:
                    throw new ArgumentException($"Texture format {mimeType} is not supported");
            }
        }

        /// <summary>
        /// Decides whether every pixel has full alpha. The image flags and pixel format give quick
        /// answers, and a per-pixel scan runs only when the image may carry alpha.
        /// </summary>
        internal static unsafe bool IsOpaque(this Bitmap bitmap)
        {
            // Catch USE-CASES that we know will return false as fast as possible
            if (((ImageFlags)bitmap.Flags).HasFlag(ImageFlags.HasTranslucent))
                return false;
            if (!((ImageFlags)bitmap.Flags).HasFlag(ImageFlags.HasAlpha))
                return true;
            if ((bitmap.PixelFormat & (PixelFormat.PAlpha | PixelFormat.Alpha | PixelFormat.Indexed)) == 0)
                return true;
          
            // Locking as 32bpp ARGB converts any source format to four bytes per pixel, with alpha
            // in the top byte of each uint.
            var data = bitmap.LockBits(
                new Rectangle(0, 0, bitmap.Width, bitmap.Height),
                ImageLockMode.ReadOnly,
                PixelFormat.Format32bppArgb
            );

            try
            {
                var m = (uint*)data.Scan0;
                // Stride is in bytes and may include row padding, so dividing by 4 gives the row
                // pitch in pixels.
                var rowWidthInPx = data.Stride / 4;
                for (var y = 0; y < bitmap.Height; y++)
                {
                    var rowOffset = y * rowWidthInPx;
                    for (var x = 0; x < bitmap.Width; x++)
                    {
                        // Any value below 0xFF000000 has an alpha byte below 255, which makes the
                        // image not opaque.
                        if (m[x + rowOffset] < 0xFF000000)
                            return false;
                    }
                }

                return true;
            }
            finally
            {
                // UnlockBits runs in finally so the bitmap is released even when the scan returns
                // early.
                bitmap.UnlockBits(data);
            }
        }

        /// <summary>
        /// Linear search for the codec whose format id matches; null when none does.
        /// </summary>
        private static ImageCodecInfo GetEncoder(ImageFormat format)
        {
            var codecs = ImageCodecInfo.GetImageDecoders();
            foreach (var codec in codecs)
            {
                if (codec.FormatID == format.Guid)
                {
                    return codec;
                }
            }
            return null;
        }

        /// <summary>
        /// Draws the whole source, stretched, into a new bitmap of the requested size. The caller
        /// owns and must dispose both bitmaps.
        /// </summary>
        private static Bitmap GetResized(this Bitmap original, int width, int height)
        {
            var outputImage = new Bitmap(width, height);
            using (var graphics = Graphics.FromImage(outputImage))
            {
                graphics.InterpolationMode = InterpolationMode.Default;
                graphics.CompositingQuality = CompositingQuality.Default;
                graphics.SmoothingMode = SmoothingMode.AntiAlias;
                graphics.DrawImage(original, 0, 0, outputImage.Width, outputImage.Height);
            }
            return outputImage;
        }

        private static bool IsPowerOfTwo(ulong x)
        {
            // x & (x - 1) clears the lowest set bit, so the result is zero only when a single bit
            // is set: 8 & 7 = 0, while 6 & 5 = 4. Zero is excluded explicitly.
            return x != 0 && (x & (x - 1)) == 0;
        }

        /// <summary>
        /// This returns the power of two nearest val, and ties go to the larger one. With max &gt;
        /// 0 the result is capped at the largest power of two not above max. For example, (600,
        /// 1024) gives 512 and (800, 1024) gives 1024. A val of 1 or less gives 1.
        /// </summary>
        private static int GetClosestPOT(int val, int max = -1)
        {
            // Walks the exponent upward from 2^0, comparing val with the pair 2^pot and 2^(pot+1)
            // until one of the return conditions holds.
            var pot = 0;

            while (true)
            {
                var test = Math.Pow(2, pot);
                var nextTest = Math.Pow(2, pot + 1);

                if (max > 0)
                {
                    if (nextTest > max)
                        return (int)test;
                }

                if (nextTest == val)
                    return val;

                if (test >= val)
                    return (int)test;

                if (test < val && nextTest > val)
                    return Math.Abs(test - val) < Math.Abs(nextTest - val) ? (int)test : (int)nextTest;

                pot++;
            }
        }

        public enum TextureFormat
        {
            /// <summary>
            /// Also called .jpeg
            /// </summary>
            Jpg,
            /// <summary>
            /// Also called .png
            /// </summary>
            Png
        }

        /// <summary>
        /// Encodes a local texture file as PNG or JPG data bytes. Resizes to be at most maxDim in each dimension
        /// </summary>
        /// <param name="fn">The physical texture file name</param>
        /// <param name="mimeType">The MIME type of the encoded data</param>
        /// <param name="data">The encoded texture data that was generated</param>
        /// <param name="jpgQuality">Level of compression to apply when encoding JPGs (0-100)</param>
        /// <returns>True if the call succeeded, false if not</returns>
        internal static bool EncodeImage(string fn, int maxDim, bool forcePowerOfTwo, out TextureFormat mimeType, out byte[] data, int jpgQuality = 70)
        {
            // Loading the file is handled on its own, so an unreadable file returns false with a
            // warning before any resize work.
            Bitmap image = null;

            try
            {
                image = new Bitmap(fn);
            }
            catch
            {
                Log.LogWarning("Unable to read texture file: " + fn);
                data = null;
                mimeType = TextureFormat.Jpg;
                return false;
            }

            var width = image.Width;
            var height = image.Height;

            // but we don't send over data until after the size check
            try
            {
                // In power-of-two mode, images that are too large or not power-of-two sized are
                // scaled into maxDim, and then each side is snapped to the nearest power of two.
                // With maxDim 1024, 2048x1000 scales by 0.5 to 1024x500 and snaps to 1024x512. A
                // 300x200 image keeps scale 1 and becomes 256x256.
                if (forcePowerOfTwo)
                {
                    if (image.Width > maxDim || image.Height > maxDim || !IsPowerOfTwo((ulong)image.Width) || !IsPowerOfTwo((ulong)image.Height))
                    {
                        // The Math.Min with 1.0 means small images are never enlarged before
                        // snapping; only the snap can grow a side.
                        var scale = Math.Min(1.0, Math.Min(maxDim / (double)image.Width, maxDim / (double)image.Height));
                        var squareOut = GetResized(image, GetClosestPOT((int)(image.Width * scale), maxDim), GetClosestPOT((int)(image.Height * scale), maxDim));
                        image.Dispose();
                        image = squareOut;
                    }
                }
                else
                {

                    // but we don't send over data until after the size check
                    if (image.Width > maxDim || image.Height > maxDim)
                    {
                        // Here the aspect ratio is kept and images are only shrunk. With maxDim
                        // 1024, 4000x2000 becomes 1024x512.
                        var scale = Math.Min(maxDim / (double)image.Width, maxDim / (double)image.Height);
                        var resizedImage = GetResized(image, (int)(image.Width * scale), (int)(image.Height * scale));
                        image.Dispose();
                        image = resizedImage;
                    }
                }

                // try to use png to support transparency if possible
                var useJpg = true;
                // Files with a JPG extension always stay JPG. Other formats become JPG only when
                // IsOpaque finds no transparency, and otherwise PNG keeps the alpha.
                var ext = Path.GetExtension(fn).ToLower();
                if (ext == ".jpg" || ext == ".jpeg") useJpg = true; // just output JPG
                else useJpg = image.IsOpaque(); // test for transparency. if no transparency, just output jpg

                using (MemoryStream dataBuffer = new MemoryStream())
                {
                    if (useJpg)
                    {
                        // should be PNG unless we're sure it's opaque
                        mimeType = TextureFormat.Jpg;
                        var jgpCodec = ImageCodecInfo.GetImageEncoders().First(c => c.FormatID == ImageFormat.Jpeg.Guid);
                        var encoderParameters = new EncoderParameters
                        {
                            Param = new[] { new EncoderParameter(System.Drawing.Imaging.Encoder.Quality, (long)jpgQuality) }
                        };
                        image.Save(dataBuffer, jgpCodec, encoderParameters);
                        // Setting image to null after disposing keeps the finally block from
                        // disposing it a second time.
                        image.Dispose();
                        image = null;
                        data = dataBuffer.ToArray();
                        return true;
                    }
                    else
                    {
                        mimeType = TextureFormat.Png;
                        image.Save(dataBuffer, ImageFormat.Png);
                        image.Dispose();
                        image = null;
                        data = dataBuffer.ToArray();
                        return true;
                    }
                }
            }
            catch (Exception ex)
            {
                Log.LogWarning("Failed to encode image: " + fn + ": {ex}", ex);
                // On failure data is null, and mimeType holds Jpg only because out parameters must
                // be assigned; callers check the return value.
                data = null;
                mimeType = TextureFormat.Jpg;
                return false;
            }
            finally
            {
                // Disposes the image on any early exit or exception that happens after it was
                // loaded.
                image?.Dispose();
            }
        }

        /// <summary>
        /// Layer node using the persistent visibility and lock state. Top-level layers get an empty
        /// parent id, and nested ones get the shortened id of their parent layer.
        /// </summary>
        internal static INode ExtractNode(this Rhino.DocObjects.Layer layer, RhinoDoc doc)
        {
            return new LayerNode
            {
                Name = layer.Name, 
                Visible = layer.GetPersistentVisibility(), 
                Locked = layer.GetPersistentLocking(), 
                Sort = layer.SortIndex,
                ParentId = layer.ParentLayerId == Guid.Empty ? "" : ObjectIdShortener.XRId(doc.Layers.FindId(layer.ParentLayerId)),
                Color = layer.Color.GetBlackAsWhite().ToCallaro(),
            };
        }

        internal static PbrMetallicRoughness ExtractMaterial(Rhino.Display.DisplayMaterial displayMat)
        {
            // Alpha is derived from transparency: transparency 0 gives 255.
            Color color = Color.FromArgb((int)((1.0 - displayMat.Transparency) * 255), displayMat.Diffuse);

            PbrMetallicRoughness pbr = new PbrMetallicRoughness
            {
                DiffuseColor = color.ToCallaro(),
                Metallic = (byte)((displayMat.Specular.R + displayMat.Specular.G + displayMat.Specular.B) / 3),
                Roughness = (byte)((1 - displayMat.Shine) * 255)
            };

            return pbr;
        }

        /// <summary>
        /// Color-only material: just the diffuse color is set, and metallic and roughness keep
        /// their defaults.
        /// </summary>
        internal static Schema.PbrMetallicRoughness ExtractMaterial(Color color)
        {
            return new PbrMetallicRoughness
            {
                DiffuseColor = color.ToCallaro()
            };
        }

        /// <summary>
        /// Turns mesh-like geometry into one Rhino mesh. Meshes are duplicated, surfaces and breps
        /// are tessellated with the given or default meshing parameters, and SubDs use subdDensity.
        /// Any other geometry type gives null.
        /// </summary>
        internal static Mesh ExtractMesh(GeometryBase geometry, MeshingParameters meshingParams = null, int subdDensity = 3)
        {
            switch (geometry)
            {
                case Mesh mesh: return mesh.DuplicateShallow() as Mesh;
                case Surface srf: return Rhino.Geometry.Mesh.CreateFromSurface(srf, meshingParams ?? DefaultMeshingParams);
                case SubD sub: return Rhino.Geometry.Mesh.CreateFromSubD(sub, subdDensity);
                case Brep b:
                {
                    // A brep can yield one mesh per face. They are appended into the first, so
                    // callers always get a single mesh, or null when none were produced.
                    var meshes = Rhino.Geometry.Mesh.CreateFromBrep(b, meshingParams ?? DefaultMeshingParams);
                    if (meshes == null) return null;
                    if (meshes.Length > 1)
                    {
                        Mesh m0 = meshes[0];
                        for (var i = 1; i < meshes.Length; i++)
                        {
                            m0.Append(meshes[i]);
                        }
                        return m0;
                    }
                    if (meshes.Length == 0) return null;
                    return meshes[0];
                }
            }

            return null;
        }

        /// <summary>
        /// Returns a curve as a polyline. Curves that already are polylines are taken exactly;
        /// others are sampled through their NURBS form. The linear and minimum-length tolerances
        /// are in meters and scaled to model units. The angular tolerance is in radians: 0.175 is
        /// about 10 degrees. Non-curves, or samples that do not form a polyline, give null.
        /// </summary>
        internal static Polyline ExtractPolyline(GeometryBase geometry, double curveLinearTolerance = 0.01, double curveAngularTolerance = 0.175, double curveMinimumLength = 0.001)
        {
            if (geometry is Curve curve)
            {
                if (curve.TryGetPolyline(out var polyline)) return polyline;
                var scale = RhinoMath.UnitScale(UnitSystem.Meters, RhinoDoc.ActiveDoc?.ModelUnitSystem ?? UnitSystem.Meters);
                var nurbsPoly = curve.ToNurbsCurve();
                var poly = nurbsPoly.ToPolyline(curveLinearTolerance * scale, curveAngularTolerance, curveMinimumLength * scale, 0.0);
                return poly.TryGetPolyline(out polyline) ? polyline : null;
            }

            return null;
        }

        internal static Rhino.Geometry.PointCloud ExtractPointCloud(GeometryBase geometry)
        {
           // Point clouds are duplicated so that the Transform call in ExtractGeometry leaves the
           // source alone.
           return geometry?.DuplicateShallow() as Rhino.Geometry.PointCloud;
        }

        internal static TextEntity ExtractText(GeometryBase geometry)
        {
            // Text entities are copied with Grasshopper's text duplicator; other geometry gives
            // null.
            return geometry is TextEntity te ? GH_TextEntity.DuplicateEntity(te) : null;
        }

        internal static TextDot ExtractTextDot(GeometryBase geometry)
        {
            return geometry?.DuplicateShallow() as TextDot;
        }

        /// <summary>
        /// Converts geometry into one schema geometry by trying, in order: mesh, point cloud,
        /// polyline, text dot and text entity. The first that applies is transformed by the given
        /// transform and quantized, and anything else returns null. Meshes with fewer than 3
        /// vertices skip the mesh branch and, since no later branch accepts a mesh, end up as null.
        /// </summary>
        internal static IGeometry ExtractGeometry(GeometryBase geometry, Rhino.Geometry.Transform transform, Rhino.DocObjects.RhinoObject textureMappingObject = null)
        {
            var mesh = ExtractMesh(geometry);
            if (mesh != null && mesh.Vertices.Count >= 3)
            {
                // Texture mapping is applied before the transform, so the mapping is evaluated in
                // the object's own coordinates.
                if (textureMappingObject != null)
                    EnsureTextureMapping(textureMappingObject, mesh);
                mesh.Transform(transform);
                return new Schema.Mesh
                {
                    Vertices = Compression.Quantize(mesh.Vertices, (float)XRSettings.PositionTolerance),
                    Triangles = Compression.Quantize(mesh.Faces.ToCallaro()),
                    TextureCoordinates = XRSettings.IncludeTextureCoordinates && mesh.TextureCoordinates.Count == mesh.Vertices.Count
                        ? Compression.Quantize(mesh.TextureCoordinates, (float)XRSettings.TextureCoordinateTolerance)
                        : null,
                    Colors = mesh.VertexColors.Count == mesh.Vertices.Count ? Compression.Quantize(mesh.VertexColors) : null,
                    Normals = XRSettings.IncludeNormals && mesh.Normals.Count == mesh.Vertices.Count
                        ? Compression.Quantize(mesh.Normals)
                        : null,
                    IsClosed = mesh.IsClosed
                };
            }

            var points = ExtractPointCloud(geometry);
            if (points != null)
            {
                points.Transform(transform);
                var verts = new Point3d[points.Count];
                // Point normals are not carried over; only positions and, when present, colors
                // are.
                Color[] colors = points.ContainsColors ? new Color[verts.Length] : null;
                for (var i = 0; i < points.Count; i++)
                {
                    PointCloudItem p = points[i];
                    verts[i] = p.Location;
                    if (colors != null) colors[i] = p.Color;
                }

                return new Schema.Points
                {
                    Vertices = Compression.Quantize(verts, (float)XRSettings.PositionTolerance),
                    Colors = colors != null ? Compression.Quantize(colors) : null,
                };
            }


            var poly = ExtractPolyline(geometry);
            if (poly != null)
            {
                poly.Transform(transform);
                return new Schema.Polyline
                {
                    Vertices = Compression.Quantize(poly, (float)XRSettings.PositionTolerance),
                };
            }

            var td = ExtractTextDot(geometry);
            if (td != null)
            {
                td.Transform(transform);
                return new Schema.Text
                {
                    Content = td.Text,
                    Height = td.FontHeight * 0.01f,
                    AutoScale = true,
                    CameraFacing = true,
                    Justification = Schema.TextJustification.MiddleLeft
                };
            }

            var te = ExtractText(geometry);
            if (te != null)
            {
                te.Transform(transform);
                // The transform's X scale multiplies the annotation height. A mirrored transform
                // gives a negative X scale from GetScale and thus a negative height.
                var scale = transform.GetScale();
                return new Schema.Text
                {
                    Content = te.PlainText,
                    Height = (float)(te.TextHeight * te.DimensionScale * scale.X),
                    CameraFacing = false,
                    AutoScale = false,
                    Justification = te.Justification.ToCallaro()
                };
            }

            return null;
        }

        internal static bool GetIsLocked(this Rhino.DocObjects.RhinoObject obj)
        {
            return GetIsLocked(obj.Attributes);
        }

        internal static bool GetIsLocked(Rhino.DocObjects.ObjectAttributes obj)
        {
            // Only Locked mode counts as locked. Hidden, Normal and any other mode return false.
            switch (obj.Mode)
            {
                case Rhino.DocObjects.ObjectMode.Hidden:
                    return false;
                case Rhino.DocObjects.ObjectMode.Locked:
                    return true;
                case Rhino.DocObjects.ObjectMode.Normal:
                    return false;
            }

            return false;
        }

        internal static bool GetIsVisible(this Rhino.DocObjects.RhinoObject obj)
        {
            return GetIsVisible(obj.Attributes);
        }

        internal static bool GetIsVisible(this Rhino.DocObjects.ObjectAttributes obj)
        {
            // Only Hidden mode counts as invisible. Locked objects stay visible, and unlisted
            // modes default to visible.
            return obj.Mode switch
            {
                Rhino.DocObjects.ObjectMode.Hidden => false,
                Rhino.DocObjects.ObjectMode.Locked => true,
                Rhino.DocObjects.ObjectMode.Normal => true,
                _ => true
            };
        }
    }
}
