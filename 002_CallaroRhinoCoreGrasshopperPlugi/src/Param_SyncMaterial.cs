/*
 * A Grasshopper parameter for SyncMaterialGoo items that synchronizes each material with the XR
 * document manager when data is collected, and desynchronizes everything it holds when its data is
 * cleared. There is no recycling: materials are torn down on clear and set up again on the next
 * collection.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using Grasshopper.Kernel;
using Grasshopper.Kernel.Data;
using Microsoft.Extensions.Logging;

namespace Callaro.RhinoCore.GrasshopperPlugin
{
    public class Param_SyncMaterial : GH_Param<SyncMaterialGoo>
    {
        private DocumentManager XRDocument => XRDocumentManager.GetDocument(OnPingDocument());
        private Grasshopper.Kernel.Data.GH_Structure<SyncMaterialGoo> Data => (VolatileData as Grasshopper.Kernel.Data.GH_Structure<SyncMaterialGoo>);
        /// <summary>
        /// Skips null entries but, unlike a validity filter, keeps invalid items.
        /// </summary>
        private IEnumerable<SyncMaterialGoo> AllData => Data.AllData(true).Select(x => x as SyncMaterialGoo);
        private static readonly ILogger Log = Callaro.LogFactory.CreateLogger(nameof(Param_SyncMaterial));
        public Param_SyncMaterial() : base(new Grasshopper.Kernel.GH_InstanceDescription("Synchronized Material", "M", "Material synchronized with Callaro", "Callaro", "Types"))
        {
        }

        public override Guid ComponentGuid => new Guid("D839A94E-865F-45C7-8CD2-4BAEADF59E58");

        public override Grasshopper.Kernel.GH_Exposure Exposure => Grasshopper.Kernel.GH_Exposure.primary;

        protected override Bitmap Icon => Resources.Material_parameter;

        protected override SyncMaterialGoo InstantiateT()
        {
            return new SyncMaterialGoo();
        }

        public override void ClearData()
        {
            // Every held item is desynchronized, including ones that arrived from an upstream
            // parameter, before base.ClearData drops them.
            foreach (var goo in AllData) goo.DesynchronizeMaterial();

            base.ClearData();
        }

        protected override void OnVolatileDataCollected()
        {
            var manager = XRDocument;

            // Without a manager the items are left as they are, neither claimed nor synchronized.
            if (manager != null)
            {
                foreach (var path in Data.Paths)
                {
                    var branch = Data.get_DataList(path);
                    for (int i = 0; i < branch.Count; i++)
                    {
                        var goo = branch[i];
                        if (goo != null)
                        {
                            // There is no check of Kind here, so input parameters also replace
                            // items owned by another parameter with a copy made through
                            // CreateFromOther.
                            if (goo.Source is null) goo.Source = this;
                            else if (goo.Source != this)
                            {
                            // New instance per component send it comes from
                                goo = branch[i] = new SyncMaterialGoo().CreateFromOther(goo);
                                goo.Source = this;
                            }

                            goo.SynchronizeMaterial(manager);
                        }
                    }
                }
            }
        }
    }
}
