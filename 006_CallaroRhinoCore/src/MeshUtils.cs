/*
 * Loads meshes from 3dm files beside the executing assembly and caches them by their relative
 * path. GetMesh joins the path parts and checks the cache; on a miss, ReadMesh returns the first
 * mesh in the file scaled to metres. A failed read is cached as null, so later calls for that path
 * return null without reading the file again.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;

using Microsoft.Extensions.Logging;

using Rhino;
using Rhino.DocObjects;
using Rhino.FileIO;
using Rhino.Geometry;

using Logging = Microsoft.Extensions.Logging;

namespace Callaro.RhinoCore
{
    internal static class MeshUtils
    {
        static readonly ILogger Log = LogFactory.CreateLogger("MeshUtils");

        static readonly Dictionary<string, Mesh> loadedMeshes = new Dictionary<string, Mesh>();

        internal static Mesh GetMesh(params string[] path)
        {
            var fileName = System.IO.Path.Combine(path);

            if (!loadedMeshes.TryGetValue(fileName, out Mesh mesh))
            {
                // The relative path is resolved against the directory of the executing assembly.
                mesh = ReadMesh(System.IO.Path.Combine(System.IO.Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location), fileName));
                // Null results are cached as well.
                loadedMeshes.Add(fileName, mesh);
            }

            return mesh;
        }

        private static Mesh ReadMesh(string fileName)
        {
            try
            {
                var file3dm = File3dm.Read(fileName);

                if (file3dm is not null)
                {
                    // Unit system of the model stored in the file.
                    var sourceUnitSystem = file3dm.Settings.ModelUnitSystem;

                    // Factor that converts lengths in the file's units to metres.
                    var sourceToMeters = RhinoMath.UnitScale(sourceUnitSystem, UnitSystem.Meters);

                    foreach (var o in file3dm.Objects)
                    {
                        if (o.Geometry is Mesh mesh)
                        {
                            // For example, a file in millimetres gives a factor of 0.001, so a
                            // 1000-unit edge becomes 1 metre. A file already in metres is left
                            // unscaled.
                            if (sourceToMeters != 1.0)
                            {
                                mesh.Scale(sourceToMeters);
                            }
                            // Only the first mesh found is returned; any later objects are
                            // ignored.
                            return mesh;
                        }
                    }
                }
                else
                {
                    Log.LogWarning("Unable to load mesh from file: " + fileName);
                }
            }
            catch
            {
                // Any exception is logged and swallowed, so the caller receives null.
                Log.LogWarning("Exception while loading mesh from file: " + fileName);
            }

            return null;
        }
    }
}
