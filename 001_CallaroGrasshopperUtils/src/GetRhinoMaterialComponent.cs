/*
 * Lets the user pick one render material from the active Rhino document through a dropdown drawn
 * on a canvas capsule, and outputs it as a single GH_Material. The parameter keeps the chosen
 * material's Id, which is saved to the file, and a reference to the resolved RenderMaterial.
 * LoadMaterial resolves that Id against a document's material table when the parameter is added to
 * a document and whenever Rhino reports a material table as loaded. A click on the name box or the
 * arrow box opens a menu built from the active document's table, and picking an entry calls
 * SetMaterial, which expires the solution so CollectVolatileData_Custom emits the new value. The
 * attributes class lays out a nickname label to the left of the name box and arrow box, and draws
 * all three.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using Grasshopper;
using Grasshopper.GUI;
using Grasshopper.GUI.Canvas;
using Grasshopper.Kernel;
using Grasshopper.Kernel.Data;
using Grasshopper.Kernel.Types;
using Rhino;
using Rhino.PlugIns;
using Rhino.Render;
using Resources = Callaro.GrasshopperUtils.Properties.Resources;

namespace Callaro.GrasshopperUtils
{
    public class GetRhinoMaterialParameter : GH_Param<GH_Material>
    {
        /// <summary>
        /// The resolved material; it is null when nothing is chosen or the stored Id was not found.
        /// It drives MaterialName, the output value and the warning palette.
        /// </summary>
        private RenderMaterial renderMaterial;
        /// <summary>
        /// Stays at default until a material is set or read from the file; LoadMaterial treats
        /// default as "take the first material in the table".
        /// </summary>
        private Guid materialId;

        public GetRhinoMaterialParameter()
            : base(new GH_InstanceDescription
            {
                Category = "Callaro",
                SubCategory = "Utilities",
                Name = "Get Rhino Material",
                NickName = "Rhino Material",
                Description = "Select a Rhino material and load it into Grasshopper."
            }) { }

        /// <summary>
        /// True when no Id is stored or the stored Id could not be resolved; Render switches the
        /// capsule to the warning palette on this.
        /// </summary>
        public bool MaterialMissing => materialId == default || renderMaterial is null;

        public Guid MaterialId => materialId;

        /// <summary>
        /// The text shown in the name box; Layout also sizes the box from its width.
        /// </summary>
        public string MaterialName => renderMaterial?.Name ?? "Missing";

        public override GH_Exposure Exposure => GH_Exposure.primary;

        public override Guid ComponentGuid => new("{CC4C69E7-3B7E-4624-A739-417F7F571B6E}");

        protected override Bitmap Icon => Resources.GetRhinoMaterial;

        public override string Description => "Select rhino materials from a list.";

        public override string SubCategory => "Utilities";

        /// <summary>
        /// Hooks the static Rhino event so the selection is re-resolved when a document's materials
        /// load. The handler is removed in RemovedFromDocument, otherwise the static event would
        /// keep this parameter reachable after deletion.
        /// </summary>
        public override void AddedToDocument(GH_Document document)
        {
            RhinoDoc.RenderMaterialsTableEvent += OnRenderMaterialTableEvent;
            LoadMaterial(RhinoDoc.ActiveDoc);
            base.AddedToDocument(document);
        }

        private void OnRenderMaterialTableEvent(object sender, RhinoDoc.RenderContentTableEventArgs e)
        {
            // Only table loads trigger a reload; other table event types are ignored here.
            if (e.EventType == RhinoDoc.RenderContentTableEventType.Loaded)
            {
                LoadMaterial(e.Document);
            }
        }

        public override void RemovedFromDocument(GH_Document document)
        {
            RhinoDoc.RenderMaterialsTableEvent -= OnRenderMaterialTableEvent;
            base.RemovedFromDocument(document);
        }

        /// <summary>
        /// Has three cases. With no Id and a non-empty table, the first material is chosen. With an
        /// Id, the table is searched and the match is set; when there is no match, the reference is
        /// cleared but the Id is kept. With no Id and an empty table, nothing changes.
        /// </summary>
        private void LoadMaterial(RhinoDoc doc)
        {
            RenderMaterialTable renderMaterialTable = doc.RenderMaterials;
            if (materialId == default && renderMaterialTable.Count > 0)
            {
                SetMaterial(renderMaterialTable[0]);
            }
            else if (materialId != default)
            {
                foreach (var material in renderMaterialTable)
                {
                    if (material.Id != materialId)
                    {
                        continue;
                    }

                    SetMaterial(material);

                    return;
                }

                // The Id is kept so that a later Loaded event on another document can still find
                // the material, while MaterialMissing now reports true.
                renderMaterial = null;
                ExpireSolution(true);
            }
        }

        /// <summary>
        /// Adds the selected material's Id to Grasshopper's table of remote Ids for this object;
        /// nothing is added when no material is set.
        /// </summary>
        public override void RegisterRemoteIDs(GH_GuidTable id_list)
        {
            if (materialId != default)
            {
                id_list.Add(materialId, this);
            }

            base.RegisterRemoteIDs(id_list);
        }

        /// <summary>
        /// Always yields exactly one item. When no material is resolved, a magenta standard
        /// material stands in, so downstream previews stay visible rather than empty.
        /// </summary>
        protected override void CollectVolatileData_Custom()
        {
            m_data.Clear();
            m_data.Append(
                renderMaterial is null
                    ? new GH_Material(GH_Material.CreateStandardMaterial(Color.Magenta))
                    : new GH_Material(renderMaterial)
            );
        }

        /// <summary>
        /// Accepts null, which clears both the Id and the reference. Each call expires the solution
        /// so the new value flows downstream.
        /// </summary>
        public void SetMaterial(RenderMaterial material)
        {
            // Resetting to default on null means the next LoadMaterial call would pick the first
            // table entry again.
            materialId = material?.Id ?? default;
            renderMaterial = material;
            ExpireSolution(true);
        }

        protected override GH_Material InstantiateT()
        {
            return new GH_Material();
        }

        public override void CreateAttributes()
        {
            m_attributes = new GetRhinoMaterialParameterAttributes(this);
        }

        /// <summary>
        /// No items are added to the context menu; selection happens only through the canvas
        /// dropdown.
        /// </summary>
        public override bool AppendMenuItems(ToolStripDropDown menu)
        {
            return false;
        }

        public override void AppendAdditionalMenuItems(ToolStripDropDown menu) { }

        /// <summary>
        /// Only the Id is written, never the material itself, and nothing is written without a
        /// selection. After reading, LoadMaterial resolves the Id when the parameter joins a
        /// document.
        /// </summary>
        public override bool Write(GH_IO.Serialization.GH_IWriter writer)
        {
            if (materialId != default)
            {
                writer.SetGuid("material_id", materialId);
            }

            return base.Write(writer);
        }

        public override bool Read(GH_IO.Serialization.GH_IReader reader)
        {
            // TryGetGuid leaves materialId unchanged when the key is absent, as it is in files
            // saved without a selection.
            reader.TryGetGuid("material_id", ref materialId);
            return base.Read(reader);
        }
    }

    public class GetRhinoMaterialParameterAttributes : GH_Attributes<GetRhinoMaterialParameter>
    {
        /// <summary>
        /// Serves as the row height, as the width of the arrow box, and as the padding added to the
        /// material name's width.
        /// </summary>
        public const int ItemHeight = 22;
        /// <summary>
        /// Half-extent in pixels of the dropdown triangle, so the triangle spans 12 by 12 around
        /// the arrow box's center.
        /// </summary>
        private const int ArrowRadius = 6;

        public override bool AllowMessageBalloon => false;
        public override bool HasInputGrip => false;
        public override bool HasOutputGrip => true;

        private RectangleF ItemBounds { get; set; }

        private RectangleF NameBounds { get; set; }

        private RectangleF BoxRight { get; set; }

        public GetRhinoMaterialParameterAttributes(GetRhinoMaterialParameter owner)
            : base(owner) { }

        /// <summary>
        /// A left click on the name box or the arrow box opens a menu of every material in the
        /// active document. Its first line is a disabled heading, and the entry whose Id matches
        /// the current one is checked. Clicks on the nickname label open nothing, and the base
        /// response is returned in all cases.
        /// </summary>
        public override GH_ObjectResponse RespondToMouseDown(GH_Canvas sender, GH_CanvasMouseEvent e)
        {
            if (e.Button == System.Windows.Forms.MouseButtons.Left)
            {
                if (ItemBounds.Contains(e.CanvasLocation) || BoxRight.Contains(e.CanvasLocation))
                {
                    ToolStripDropDownMenu dd = new();

                    RenderMaterialTable renderMaterialTable = RhinoDoc.ActiveDoc.RenderMaterials;

                    dd.Items.Add(
                        new ToolStripMenuItem
                        {
                            Text =
                                renderMaterialTable.Count == 0
                                    ? "No materials found."
                                    : "Select Material",
                            Enabled = false,
                            Checked = false
                        }
                    );
                    if (renderMaterialTable.Count > 0)
                    {
                        dd.Items.Add(new ToolStripSeparator());
                    }

                    foreach (RenderMaterial material in renderMaterialTable)
                    {
                        dd.Items.Add(
                            new ToolStripMenuItem(
                                material.Name,
                                null,
                                (obj, arg) => Owner.SetMaterial(material)
                            )
                            {
                                Checked = material.Id == Owner.MaterialId
                            }
                        );
                    }

                    dd.Show(sender, e.ControlLocation);
                }
            }

            return base.RespondToMouseDown(sender, e);
        }

        /// <summary>
        /// Pivot becomes the left edge of the name box, and the label extends left of it. For
        /// example, a 60 px name and a 70 px nickname give a name box from X to X+82, an arrow box
        /// from X+82 to X+104, a label from X-80 to X, and total bounds 184 by 22.
        /// </summary>
        protected override void Layout()
        {
            // Rounds the pivot to whole pixels so the boxes and the etched line sit on pixel
            // boundaries.
            Pivot = GH_Convert.ToPoint(Pivot);

            Bounds = new RectangleF(
                Pivot.X,
                Pivot.Y,
                GH_FontServer.StringWidth(Owner.MaterialName, GH_FontServer.Standard) + ItemHeight,
                ItemHeight
            );
            ItemBounds = Bounds;
            BoxRight = new RectangleF(ItemBounds.Right, ItemBounds.Y, ItemHeight, ItemBounds.Height);
            int width = GH_FontServer.StringWidth(Owner.NickName, GH_FontServer.Standard) + 10;
            NameBounds = new RectangleF(Bounds.X - width, Bounds.Y, width, Bounds.Height);

            // Bounds starts as the name box alone and is then widened to cover the label and the
            // arrow box, so hit-testing and the capsule include all three.
            Bounds = RectangleF.Union(NameBounds, ItemBounds);
            Bounds = RectangleF.Union(Bounds, BoxRight);
        }

        protected override void Render(
            GH_Canvas canvas,
            Graphics graphics,
            GH_CanvasChannel channel
        )
        {
            // Everything is drawn on the Objects channel; wires and other channels are left to the
            // base behaviour.
            if (channel != GH_CanvasChannel.Objects)
            {
                return;
            }
            GH_Capsule capsule = GH_Capsule.CreateCapsule(
                Bounds,
                Owner.MaterialMissing ? GH_Palette.Warning : GH_Palette.Normal
            );
            capsule.AddOutputGrip(OutputGrip.Y);
            capsule.Render(
                canvas.Graphics,
                Selected,
#pragma warning disable CS0618
                Owner.Locked,
#pragma warning restore CS0618
                false
            );
            capsule.Dispose();
            // This is a fade alpha that drops to zero when zoomed far out; at zero only the
            // capsule and its grip are drawn.
            int num = GH_Canvas.ZoomFadeLow;

            if (num <= 0)
            {
                return;
            }
            canvas.SetSmartTextRenderingHint();
            GH_PaletteStyle implied = GH_CapsuleRenderEngine.GetImpliedStyle(
                GH_Palette.Normal,
                this
            );
            // Text uses the Normal palette's text color even when the capsule shows the warning
            // palette.
            Color color = Color.FromArgb(num, implied.Text);

            if (NameBounds.Width > 0f)
            {
                SolidBrush brush = new(color);
                graphics.DrawString(
                    Owner.NickName,
                    GH_FontServer.StandardAdjusted,
                    brush,
                    NameBounds,
                    GH_TextRenderingConstants.CenterCenter
                );
                brush.Dispose();
                int x = Convert.ToInt32(NameBounds.Right);
                int y = Convert.ToInt32(NameBounds.Top);
                int bottom = Convert.ToInt32(NameBounds.Bottom);
                // Etches a vertical divider at the label's right edge, with its two intensities
                // set at 80% and 30% of the zoom fade alpha.
                GH_GraphicsUtil.EtchFadingVertical(graphics, y, bottom, x, Convert.ToInt32(0.8 * num), Convert.ToInt32(0.3 * num));
            }

            RenderDropDown(canvas, graphics, color);
        }

        /// <summary>
        /// The material name is drawn in solid black, while the arrow uses the faded color passed
        /// in.
        /// </summary>
        private void RenderDropDown(GH_Canvas canvas, Graphics graphics, Color color)
        {
            if (Owner.MaterialName == null)
            {
                return;
            }
            graphics.DrawString(Owner.MaterialName, GH_FontServer.StandardAdjusted, Brushes.Black, ItemBounds, GH_TextRenderingConstants.CenterCenter);
            RenderDownArrow(canvas, graphics, BoxRight, color);
        }

        private static void RenderDownArrow(GH_Canvas canvas, Graphics graphics, RectangleF bounds, Color color)
        {
            int centerX = Convert.ToInt32(bounds.X + 0.5f * bounds.Width);
            int centerY = Convert.ToInt32(bounds.Y + 0.5f * bounds.Height);
            // The points are the bottom tip, then the top right and top left, which gives a
            // downward-pointing triangle.
            PointF[] points = {
                new(centerX, centerY + ArrowRadius),
                new(centerX + ArrowRadius, centerY - ArrowRadius),
                new(centerX - ArrowRadius, centerY - ArrowRadius),
            };
            RenderShape(canvas, graphics, points, color);
        }

        /// <summary>
        /// Computes the points' bounding box, fills the polygon with a vertical gradient from the
        /// color to a shifted shade, and adds a white highlight when zoomed in enough. It then
        /// outlines the polygon with a 1 px pen. For the arrow, a box of 12 by 12 around the center
        /// becomes 14 by 14 after inflating.
        /// </summary>
        private static void RenderShape(GH_Canvas canvas, Graphics graphics, PointF[] points, Color color)
        {
            int num = GH_Canvas.ZoomFadeMedium;
            float minX = points[0].X;
            float maxX = minX;
            float minY = points[0].Y;
            float maxY = minY;

            int index = 1;
            int num2 = points.Length - 1;
            while (index <= num2)
            {
                minX = Math.Min(minX, points[index].X);
                maxX = Math.Max(maxX, points[index].X);
                minY = Math.Min(minY, points[index].Y);
                maxY = Math.Max(maxY, points[index].Y);
                checked { ++index; }
            }
            RectangleF bounds = RectangleF.FromLTRB(minX, minY, maxX, maxY);
            // Inflating keeps the gradient rectangle non-empty even for collinear points, which
            // the LinearGradientBrush constructor requires.
            bounds.Inflate(1f, 1f);
            System.Drawing.Drawing2D.LinearGradientBrush linearGradientBrush = new(bounds, color, GH_GraphicsUtil.OffsetColour(color, 50), System.Drawing.Drawing2D.LinearGradientMode.Vertical)
            {
                WrapMode = System.Drawing.Drawing2D.WrapMode.TileFlipXY,
            };
            graphics.FillPolygon(linearGradientBrush, points);
            linearGradientBrush.Dispose();
            // The highlight runs from half-alpha white at the top to transparent at the bottom.
            // The compound array paints only the first half of the 3 px stroke width.
            if (num > 0)
            {
                Color white = Color.FromArgb(Convert.ToInt32(0.5 * num), Color.White);
                Color color2 = Color.FromArgb(0, Color.White);
                System.Drawing.Drawing2D.LinearGradientBrush linearGradientBrush2 = new(bounds, white, color2, System.Drawing.Drawing2D.LinearGradientMode.Vertical)
                {
                    WrapMode = System.Drawing.Drawing2D.WrapMode.TileFlipXY,
                };
                Pen pen = new(linearGradientBrush2, 3f)
                {
                    LineJoin = System.Drawing.Drawing2D.LineJoin.Round,
                    CompoundArray = new float[2] { 0f, 0.5f }
                };
                graphics.DrawPolygon(pen, points);
                linearGradientBrush2.Dispose();
                pen.Dispose();
            }
            Pen pen2 = new(color, 1f)
            {
                LineJoin = System.Drawing.Drawing2D.LineJoin.Round
            };
            graphics.DrawPolygon(pen2, points);
            pen2.Dispose();
        }
    }
}
