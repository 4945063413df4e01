/*
 * Wraps a Rhino DisplayMaterial so it can be sent to a Callaro DocumentManager as a PBR material,
 * plus a texture when the material has an enabled bitmap. Instances made with CreateFromMaterial,
 * including those made by CastFrom, are sources and are the only ones that upload. Copies made by
 * CreateFromOther or Duplicate share the source's material id and DisplayMaterial reference but
 * never upload or remove anything. SynchronizeMaterial sends the records once, and
 * DesynchronizeMaterial removes them from the same document.
 */
using System;
using Grasshopper.Kernel;
using Grasshopper.Kernel.Types;
using Microsoft.Extensions.Logging;
using Rhino.DocObjects;
using Rhino.Display;
using ESchema = Callaro.Schema;

namespace Callaro.RhinoCore.GrasshopperPlugin
{
    public class SyncMaterialGoo : GH_Goo<DisplayMaterial>
    {
        /// <summary>
        /// A shared DisplayMaterial built with the parameterless constructor.
        /// </summary>
        public static readonly DisplayMaterial Default = new DisplayMaterial();

        private static readonly ILogger Log = LogFactory.CreateLogger<SyncMaterialGoo>();
        public override string TypeName => "Synchronized Material";

        public override string TypeDescription => "A material synchronized with Callaro";

        public override string ToString()
        {
            return "Synchronized material (" + m_materialId + ")";
        }

        public string MaterialId => m_materialId;

        public bool IsMaterialSource { get; private set; }

        public DisplayMaterial Material => m_value;

        public IGH_Param Source { get; set; }

        private string m_materialId;

        /// <summary>
        /// Set to the material id when a texture has been uploaded, and null otherwise.
        /// DesynchronizeMaterial uses it to decide whether a texture must be removed too.
        /// </summary>
        private string m_textureId;

        /// <summary>
        /// Prevents uploading twice, and marks that there are records for DesynchronizeMaterial to
        /// remove.
        /// </summary>
        private bool m_materialSynchronized;

        private DocumentManager m_xrDoc;

        public override bool IsValid => m_value != null;

        public SyncMaterialGoo()
        {
        }

        public SyncMaterialGoo CreateFromOther(SyncMaterialGoo other)
        {
            m_materialId = other.m_materialId;
            // The DisplayMaterial reference is copied, not cloned, and the copy does not take over
            // the source flag or the sync state.
            m_value = other.m_value;
            m_textureId= other.m_textureId;
            return this;
        }

        public SyncMaterialGoo CreateFromMaterial(DisplayMaterial material)
        {
            IsMaterialSource = true;
            m_materialId = ObjectIdShortener.XRId();
            m_value = material;
            return this;
        }

        /// <summary>
        /// Finding the flag still set at collection time means the material was never
        /// desynchronized.
        /// </summary>
        ~SyncMaterialGoo()
        {
            if (m_materialSynchronized)
            {
                Log.LogWarning("GC Cleaned up a SyncMaterialGoo that was no longer referenced.");
            }
        }
        public void SynchronizeMaterial(DocumentManager owner)
        {
            if (!IsValid)
            {
                return;
            }
            if (!m_materialSynchronized && IsMaterialSource)
            {
                m_materialSynchronized = true;
                m_xrDoc = owner;
                // Only the diffuse bitmap texture is checked. A disabled texture, or one that
                // fails to convert, leaves the material untextured.
                Rhino.DocObjects.Texture bitmapTexture = Material.GetBitmapTexture(true);
                if (bitmapTexture != null && bitmapTexture.Enabled)
                {
                    ESchema.ITexture iTexture = Conversion.ExtractTexture(bitmapTexture);
                    if (iTexture != null)
                    {
                        // The texture is stored under the material's own id, so the pair can later
                        // be removed using that single id.
                        owner.SetTexture(m_materialId, iTexture, broadcast: true);
                        m_textureId = m_materialId;
                    }
                    else
                    {
                        m_textureId = null;
                    }
                }
                else
                {
                    m_textureId = null;
                }
                ESchema.PbrMetallicRoughness pbrMetallicRoughness = Conversion.ExtractMaterial(Material);
                // Links the material to the uploaded texture, or sets null when there is none.
                pbrMetallicRoughness.DiffuseTextureId = m_textureId;
                owner.SetMaterial(m_materialId, pbrMetallicRoughness, broadcast: true);
            }
        }

        internal void DesynchronizeMaterial()
        {
            if (!IsValid)
            {
                return;
            }
            if (m_materialSynchronized)
            {
                m_materialSynchronized = false;
                m_xrDoc.SetMaterial(m_materialId, null, broadcast: true);
                if (m_textureId != null)
                {
                    // The texture is removed only if one was recorded during synchronization.
                    m_xrDoc.SetTexture(m_textureId, null, broadcast: true);
                }
                m_xrDoc = null;
            }
        }

        public override IGH_Goo Duplicate()
        {
            return new SyncMaterialGoo().CreateFromOther(this);
        }

        public override bool CastFrom(object source)
        {
            if (source is GH_Colour gH_Colour)
            {
                // Alpha is turned into transparency. A=255 gives 0, and A=128 gives about 0.498.
                // The new material gets an id from ObjectIdShortener.XRId and becomes a source.
                CreateFromMaterial(new DisplayMaterial(gH_Colour.Value, 1f - gH_Colour.Value.A / 255f));
                return true;
            }
            if (source is GH_Material gH_Material)
            {
                CreateFromMaterial(new DisplayMaterial(gH_Material.Value));
                return true;
            }
            return base.CastFrom(source);
        }
    }
}
