/*
 * Upgrades an old synchronized-object component into a SyncGeometryComponent, carrying over its
 * wires and the settings saved with it. Read loads a colour and five flags into fields before
 * base.Read runs, and keeps the field defaults when a key is absent. Upgrade moves the geometry
 * wires, and adds a colour swatch on the material input when the colour is not white. It also
 * turns the flags into persistent interaction and display-mode values on the new component, then
 * removes the old one.
 */
namespace Callaro.RhinoCore.GrasshopperPlugin.Legacy
{
    using Grasshopper.Kernel;
    using Grasshopper.Kernel.Parameters;
    using Grasshopper.Kernel.Special;
    using System;
    using System.Collections.Generic;
    using System.Drawing;

    public class LegacySyncObjectComponent : UpgradeLegacyComponent
    {
        /// <summary>
        /// These defaults mean nothing to carry over: a white colour adds no swatch, and all-false
        /// flags leave interaction and display mode at their defaults.
        /// </summary>
        private Color color = Color.White;
        private bool grabbable = false;
        private bool movable = false;
        private bool clickable = false;
        private bool outline = false;
        private bool occlusion = false;

        public override Guid ComponentGuid => new Guid("{5C1B0F38-B397-47D3-B09B-C8C129AEA365}");

        protected override void RegisterInputParams(GH_InputParamManager pManager)
        {
            pManager.AddParameter(new Param_GenericObject(), "Geometry", "G", "Geometry input", GH_ParamAccess.tree);
        }

        protected override void RegisterOutputParams(GH_OutputParamManager pManager)
        {
            pManager.AddParameter(new Param_GenericObject(), "Synchronized Geometry", "G", "Geometry input", GH_ParamAccess.tree);
        }

        public override bool Read(GH_IO.Serialization.GH_IReader reader)
        {
            reader.TryGetDrawingColor("DefaultMaterialColor", ref color);
            reader.TryGetBoolean("Grabbable", ref grabbable);
            // The saved key "Interactive" fills movable, which Upgrade maps to Move.
            reader.TryGetBoolean("Interactive", ref movable);
            reader.TryGetBoolean("Clickable", ref clickable);
            reader.TryGetBoolean("Outline", ref outline);
            reader.TryGetBoolean("Occlusion", ref occlusion);

            return base.Read(reader);
        }

        public override IEnumerable<IGH_DocumentObject> Upgrade(GH_Document doc)
        {
            var syncGeomComponent = this.AddInPlace(new SyncGeometryComponent());

            // Copy over any input params wired.
            MigrateInputParameters(this, syncGeomComponent, new int[] { 0 }, new int[] { syncGeomComponent.InputParamIndexGeometry });

            // Copy over any output params wired.
            MigrateOutputParameters(this, syncGeomComponent, new int[] { 0 }, new int[] { syncGeomComponent.OutputParamIndexGeometry });

            // Copy over color, if not default
            if (color != Color.White)
            {
                // Layout is performed first so the material input has a position before the swatch
                // is placed at an offset of -128, 0 from it.
                syncGeomComponent.Attributes.PerformLayout();
                var colorSwatch = this.AddInPlace(new GH_ColourSwatch() { SwatchColour = color }, syncGeomComponent.Params.Input[syncGeomComponent.InputParamIndexMaterial], -128, 0);
                syncGeomComponent.Params.Input[syncGeomComponent.InputParamIndexMaterial].AddSource(colorSwatch);

                // The swatch is yielded before the component, and only when a non-white colour was
                // read.
                yield return colorSwatch;
            }

            // Copy over props
            var displayMode = DisplayMode.Rendered;
            // Outline draws the silhouette, over the occluded or the rendered mode.
            if (occlusion && outline)
                displayMode = DisplayMode.OccludedSilhouette;
            else if (occlusion)
                displayMode = DisplayMode.Occluded;
            else if (outline)
                displayMode = DisplayMode.RenderedSilhouette;

            // Flags are OR-combined. Grabbable plus clickable gives Rotate|Move|Select, and
            // movable adds Move, which grabbable already includes.
            var interaction = InteractionType.None;
            // Grabbable implies Movable.
            if (grabbable)
                interaction |= InteractionType.Rotate | InteractionType.Move;
            if (movable)
                interaction |= InteractionType.Move;
            if (clickable)
                interaction |= InteractionType.Select;

            // Only update from default value if needed.
            if (interaction != InteractionType.None)
                (syncGeomComponent.Params.Input[syncGeomComponent.InputParamIndexInteraction] as Param_InteractionType).SetPersistentValue(interaction, recompute: false);

            // Rendered is the starting value, so the display mode is written only when a flag
            // changed it. For example, occlusion without outline sets Occluded. recompute: false
            // keeps these writes from triggering a solve.
            if (displayMode != DisplayMode.Rendered)
                (syncGeomComponent.Params.Input[syncGeomComponent.InputParamIndexDisplayMode] as Param_DisplayMode).SetPersistentValue(displayMode, recompute: false);

            doc.RemoveObject(this, false);
            yield return syncGeomComponent;
        }
    }
}
