/*
 * Reads the material assigned to a referenced Rhino object and outputs it as a Grasshopper display
 * material. SolveInstance checks in order that the input is geometry, that the geometry is
 * referenced, and that its Id is found in the active Rhino document; it warns and stops at the
 * first failure. It then takes the object's front material, falling back to a new default
 * Material, wraps it, copies its bitmap and transparency textures onto the front side, and outputs
 * one item.
 */
using System;
using System.Drawing;
using Grasshopper.Kernel;
using Grasshopper.Kernel.Parameters;
using Grasshopper.Kernel.Types;
using Rhino;
using Rhino.Display;
using Rhino.DocObjects;
using Material = Rhino.DocObjects.Material;
using Resources = Callaro.GrasshopperUtils.Properties.Resources;

namespace Callaro.GrasshopperUtils
{
    public class LegacyGetRhinoMaterialComponent : GH_Component
    {
        public LegacyGetRhinoMaterialComponent()
            : base("Get Rhino Material", "Get Material", "Extracts materials from Rhino document geometry.", "Callaro", "Utilities") { }

        /// <summary>
        /// Obsolete with hidden exposure, so it is not offered on the toolbar, but files that
        /// reference its ComponentGuid still load it.
        /// </summary>
        public override bool Obsolete => true;

        public override GH_Exposure Exposure => GH_Exposure.hidden;

        protected override Bitmap Icon => Resources.GetRhinoMaterial;

        /// <summary>
        /// Existing files resolve the component by this Guid, so it must stay unchanged.
        /// </summary>
        public override Guid ComponentGuid => new("dac8eab2-48a9-4e38-859a-bb06569b8048");

        protected override void RegisterInputParams(GH_InputParamManager pManager)
        {
            pManager.AddGeometryParameter(
                "Geometry",
                "G",
                "The referenced geometry from the document",
                GH_ParamAccess.item
            );
        }

        protected override void RegisterOutputParams(GH_OutputParamManager pManager)
        {
            pManager.AddParameter(
                new Param_OGLShader(),
                "Material",
                "M",
                "The materials",
                GH_ParamAccess.item
            );
        }

        protected override void SolveInstance(IGH_DataAccess DA)
        {
            IGH_GeometricGoo geom = null;
            // Fails when the input is empty or cannot be converted to geometry.
            if (!DA.GetData(0, ref geom))
            {
                AddRuntimeMessage(
                    GH_RuntimeMessageLevel.Warning,
                    "Geometry is not a geometry type"
                );
                return;
            }

            // Only referenced geometry carries a ReferenceID that points at a Rhino object.
            if (!geom.IsReferencedGeometry)
            {
                AddRuntimeMessage(
                    GH_RuntimeMessageLevel.Warning,
                    "Geometry is not reference geometry"
                );
                return;
            }

            RhinoObject obj = RhinoDoc.ActiveDoc.Objects.Find(geom.ReferenceID);
            if (obj == null)
            {
                AddRuntimeMessage(
                    GH_RuntimeMessageLevel.Warning,
                    "Could not find rhino object"
                );
                return;
            }

            // true requests the front material, which matches the front-side texture calls below.
            Material mat = obj.GetMaterial(true);
            if (mat == null)
            {
                // A null material becomes a default Material, so a found object always yields an
                // output.
                mat = new Material();
            }

            GH_Material material = new(new DisplayMaterial(mat));

            Texture bitmapTexture = mat.GetBitmapTexture();
            if (bitmapTexture != null)
            {
                // The texture is applied to the front side of the display material.
                material.Value.SetBitmapTexture(bitmapTexture, true);
            }

            Texture transparencyTexture = mat.GetTransparencyTexture();
            if (transparencyTexture != null)
            {
                material.Value.SetTransparencyTexture(transparencyTexture, true);
            }

            DA.SetData(0, material);
        }
    }
}
