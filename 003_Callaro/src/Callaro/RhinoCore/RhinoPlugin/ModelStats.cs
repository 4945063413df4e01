/*
 * Gathers counts of documents, nodes, geometry, parameters, materials and textures across a
 * session and serializes them as JSON. GetStats walks each document whose Source is null and adds
 * to one ModelStats instance. Serialize then writes the result under the snake_case keys given by
 * the JsonProperty attributes. Geometry sizes come from the quantized buffers via
 * GetQuantizedArrayCount.
 */
using System;
using Newtonsoft.Json;
using Callaro.Schema;

namespace Callaro.RhinoCore.RhinoPlugin
{
    /// <summary>
    /// Every field starts at 0 and is raised by GetStats.
    /// </summary>
    class ModelStats
    {
        [JsonProperty("document_count")] public int DocumentCount = 0;
        [JsonProperty("node_count")] public int NodeCount = 0;
        [JsonProperty("instance_node_count")] public int InstanceNodeCount = 0;
        [JsonProperty("layer_node_count")] public int LayerNodeCount = 0;
        [JsonProperty("anchor_node_count")] public int AnchorNodeCount = 0;
        [JsonProperty("geometry_node_count")] public int GeometryNodeCount = 0;
        [JsonProperty("material_count")] public int MaterialCount = 0;
        [JsonProperty("texture_count")] public int TextureCount = 0;
        [JsonProperty("mesh_count")] public int MeshCount = 0;
        [JsonProperty("vertex_count")] public int VertexCount = 0;
        [JsonProperty("triangle_count")] public int TriangleCount = 0;
        [JsonProperty("polyline_count")] public int PolylineCount = 0;
        [JsonProperty("point_cloud_count")] public int PointCloudCount = 0;
        [JsonProperty("text_count")] public int TextCount = 0;
        [JsonProperty("slider_count")] public int SliderCount = 0;
        [JsonProperty("button_count")] public int ButtonCount = 0;
        [JsonProperty("toggle_count")] public int ToggleCount = 0;
        [JsonProperty("select_count")] public int SelectCount = 0;
        [JsonProperty("raw_byte_count")] public int RawByteCount = 0;

        /// <summary>
        /// Number of scalar components, from buffer bytes over component size. For example, 36
        /// bytes of Float32 give 9 values, which is 3 vertices. Unknown component types count as 0.
        /// </summary>
        static int GetQuantizedArrayCount(QuantizedArray arr)
        {
            switch (arr.ComponentType)
            {
                case ComponentType.UnsignedByte: return arr.Buffer.Length / 1;
                case ComponentType.UnsignedShort: return arr.Buffer.Length / 2;
                case ComponentType.UnsignedInteger: return arr.Buffer.Length / 4;
                case ComponentType.Float32: return arr.Buffer.Length / 4;
            }
            return 0;
        }

        /// <summary>
        /// Serializes the public fields under their JsonProperty names, for example
        /// {"document_count":1,...}.
        /// </summary>
        public string Serialize()
        {
            return JsonConvert.SerializeObject(this);
        }

        /// <summary>
        /// Documents with a non-null Source are skipped entirely, so they add to no counter,
        /// DocumentCount included.
        /// </summary>
        public static ModelStats GetStats(Callaro.Session session)
        {
            ModelStats stats = new ModelStats();

            foreach (var documentManager in session.GetDocuments())
            {
                if (documentManager.Source != null)
                {
                    continue;
                }
                stats.DocumentCount += 1;

                foreach (var node in documentManager.Document.Nodes.Values)
                {
                    stats.NodeCount += 1;
                    // The else-if chain credits each node to at most one category; node types not
                    // listed count only toward NodeCount.
                    if (node is LayerNode)
                    {
                        stats.LayerNodeCount += 1;
                    }
                    else if (node is GeometryNode)
                    {
                        stats.GeometryNodeCount += 1;
                    }
                    else if (node is AnchorNode)
                    {
                        stats.AnchorNodeCount += 1;
                    }
                    else if (node is InstanceReferenceNode)
                    {
                        stats.InstanceNodeCount += 1;
                    }                    
                }

                foreach (var geom in documentManager.Document.Geometry.Values)
                {
                    switch (geom)
                    {
                        case Mesh _:
                            var mesh = geom as Mesh;
                            stats.MeshCount += 1;
                            // Vertices are stored as three components each and triangles as three
                            // indices each; for example, 24 bytes of UnsignedShort indices give 12
                            // components, which is 4 triangles.
                            stats.VertexCount += GetQuantizedArrayCount(mesh.Vertices) / 3;
                            stats.TriangleCount += GetQuantizedArrayCount(mesh.Triangles) / 3;
                            // RawByteCount sums buffer lengths as stored, so it reflects quantized
                            // bytes rather than component counts.
                            stats.RawByteCount += mesh.Vertices.Buffer.Length;
                            stats.RawByteCount += mesh.Triangles.Buffer.Length;
                            // Optional buffers add 0 when absent.
                            stats.RawByteCount += mesh.Normals?.Buffer.Length ?? 0;
                            stats.RawByteCount += mesh.TextureCoordinates?.Buffer.Length ?? 0;
                            stats.RawByteCount += mesh.Colors?.Buffer.Length ?? 0;
                            break;
                        case Polyline _:
                            var polyline = geom as Polyline;
                            // Polyline segments are counted as triangles, one per consecutive
                            // vertex pair: 5 vertices add 5 to VertexCount and 4 to TriangleCount.
                            var pl_count = GetQuantizedArrayCount(polyline.Vertices) / 3;
                            stats.PolylineCount += 1;
                            stats.VertexCount += pl_count;
                            stats.TriangleCount += (pl_count - 1);
                            stats.RawByteCount += polyline.Vertices.Buffer.Length;
                            break;
                        case Points _:
                            var points = geom as Points;
                            stats.PointCloudCount += 1;
                            // Points have no triangles; only their vertices, normals and colors
                            // are measured.
                            stats.VertexCount += GetQuantizedArrayCount(points.Vertices) / 3;
                            stats.RawByteCount += points.Vertices.Buffer.Length;
                            stats.RawByteCount += points.Normals?.Buffer.Length ?? 0;
                            stats.RawByteCount += points.Colors?.Buffer.Length ?? 0;
                            break;
                        // Text only adds to its own counter; geometry of any type not matched here
                        // is not counted at all.
                        case Text _:
                            stats.TextCount += 1;
                            break;
                    }
                }

                foreach (var param in documentManager.Document.Parameters.Values)
                {
                    // Only these four parameter kinds are counted; others are ignored.
                    switch (param)
                    {
                        case Button _:
                            stats.ButtonCount += 1;
                            break;
                        case Slider _:
                            stats.SliderCount += 1;
                            break;
                        case Toggle _:
                            stats.ToggleCount += 1;
                            break;
                        case Select _:
                            stats.SelectCount += 1;
                            break;
                    }
                }

                // Each material adds one; materials contribute no bytes.
                foreach (var mat in documentManager.Document.Materials.Values)
                {
                    stats.MaterialCount += 1;
                }

                foreach (var tex in documentManager.Document.Textures.Values)
                {
                    stats.TextureCount += 1;
                    // Every texture adds to TextureCount, but only PNG and JPG textures add their
                    // encoded Data length to RawByteCount.
                    switch (tex)
                    {
                        case PngTexture _:
                            var pngtex = tex as PngTexture;
                            stats.RawByteCount += pngtex.Data.Length;
                            break;
                        case JpgTexture _:
                            var jpgtex = tex as JpgTexture;
                            stats.RawByteCount += jpgtex.Data.Length;
                            break;
                    }
                }
            }

            return stats;
        }
    }
}
