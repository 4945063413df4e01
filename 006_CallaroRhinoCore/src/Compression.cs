/*
 * Converts mesh attribute lists (positions, normals, texture coordinates, colors and face indices)
 * into QuantizedArray byte buffers and back again. The Quantize extension methods pick the
 * narrowest component type that fits: from a tolerance and the bounding box for coordinates, from
 * the largest value for indices, and fixed bytes for normals and colors. They write components
 * with BinaryWriter and store per-axis Min and Max wherever values were rescaled. Each Dequantize
 * method reads the same layout with BinaryReader. It works out the element count from the buffer
 * length and rescales with the stored bounds, so component order and per-element count must match
 * exactly between each writer and its reader.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;

using Callaro.Schema;

using Rhino.Geometry;
using Color = System.Drawing.Color;

namespace Callaro.RhinoCore
{
    /// <summary>
    /// Holds only static methods and no fields, so nothing is shared between calls and they can run
    /// in any order; the Quantize overloads are extension methods chosen by the list's element
    /// type.
    /// </summary>
    static class Compression
    {
        /// <summary>
        /// Starts from the first argument and folds the rest in with Math.Max, so at least one
        /// value must be passed or values[0] throws. The position quantizers pass float extents,
        /// which are widened to double here.
        /// </summary>
        static double Max(params double[] values)
        {
            var max = values[0];

            for (var i = 1; i < values.Length; i++)
            {
                max = Math.Max(max, values[i]);
            }

            return max;
        }

        /// <summary>
        /// Same fold over an index list; Quantize on indices calls it first, so an empty index list
        /// throws at values[0] before any buffer is built.
        /// </summary>
        static int Max(IList<int> values)
        {
            var max = values[0];

            for (var i = 1; i < values.Count; i++)
            {
                max = Math.Max(max, values[i]);
            }

            return max;
        }

        /// <summary>
        /// Maps value linearly from [srcMin, srcMax] onto [dstMin, dstMax] without clamping.
        /// Example: 5 in [0, 10] onto [0, 255] gives 0.5 * 255 + 0 = 127.5, which the byte callers
        /// then truncate to 127.
        /// </summary>
        static float Remap(float value, float srcMin, float srcMax, float dstMin, float dstMax)
        {
            return ((value - srcMin) / (srcMax - srcMin)) * (dstMax - dstMin) + dstMin;
        }

        /// <summary>
        /// Double version, used by the Point3d quantizer so the rescaling runs in double before the
        /// cast to byte or ushort.
        /// </summary>
        static double Remap(double value, double srcMin, double srcMax, double dstMin, double dstMax)
        {
            return ((value - srcMin) / (srcMax - srcMin)) * (dstMax - dstMin) + dstMin;
        }

        /// <summary>
        /// Builds a componentwise bounding box. Min is seeded with float.MaxValue and max with
        /// float.MinValue so the first point replaces both; an empty list returns the seeds
        /// unchanged, with min above max.
        /// </summary>
        static (Point3f Min, Point3f Max) GetBounds(IList<Point3f> points)
        {
            var min = new Point3f(float.MaxValue, float.MaxValue, float.MaxValue);
            var max = new Point3f(float.MinValue, float.MinValue, float.MinValue);

            foreach (var point in points)
            {
                min.X = Math.Min(min.X, point.X);
                min.Y = Math.Min(min.Y, point.Y);
                min.Z = Math.Min(min.Z, point.Z);

                max.X = Math.Max(max.X, point.X);
                max.Y = Math.Max(max.Y, point.Y);
                max.Z = Math.Max(max.Z, point.Z);
            }

            return (min, max);
        }

        /// <summary>
        /// Same componentwise fold as the Point3f overload, over Vector3f values.
        /// </summary>
        static (Vector3f Min, Vector3f Max) GetBounds(IList<Vector3f> points)
        {
            var min = new Vector3f(float.MaxValue, float.MaxValue, float.MaxValue);
            var max = new Vector3f(float.MinValue, float.MinValue, float.MinValue);

            foreach (var point in points)
            {
                min.X = Math.Min(min.X, point.X);
                min.Y = Math.Min(min.Y, point.Y);
                min.Z = Math.Min(min.Z, point.Z);

                max.X = Math.Max(max.X, point.X);
                max.Y = Math.Max(max.Y, point.Y);
                max.Z = Math.Max(max.Z, point.Z);
            }

            return (min, max);
        }

        /// <summary>
        /// Two-axis version, used by the texture-coordinate quantizer.
        /// </summary>
        static (Point2f Min, Point2f Max) GetBounds(IList<Point2f> points)
        {
            var min = new Point2f(float.MaxValue, float.MaxValue);
            var max = new Point2f(float.MinValue, float.MinValue);

            foreach (var point in points)
            {
                min.X = Math.Min(min.X, point.X);
                min.Y = Math.Min(min.Y, point.Y);

                max.X = Math.Max(max.X, point.X);
                max.Y = Math.Max(max.Y, point.Y);
            }

            return (min, max);
        }

        /// <summary>
        /// Double-precision version for Point3d lists; its seeds are the float limits converted to
        /// double.
        /// </summary>
        static (Point3d Min, Point3d Max) GetBounds(IList<Point3d> points)
        {
            var min = new Point3d(float.MaxValue, float.MaxValue, float.MaxValue);
            var max = new Point3d(float.MinValue, float.MinValue, float.MinValue);

            foreach (var point in points)
            {
                min.X = Math.Min(min.X, point.X);
                min.Y = Math.Min(min.Y, point.Y);
                min.Z = Math.Min(min.Z, point.Z);

                max.X = Math.Max(max.X, point.X);
                max.Y = Math.Max(max.Y, point.Y);
                max.Z = Math.Max(max.Z, point.Z);
            }

            return (min, max);
        }

        /// <summary>
        /// Reverses the Point3f and Point3d Quantize overloads. The element count is the buffer
        /// length divided by the component size and by 3, and each element reads X, Y, Z in the
        /// order the quantizers write them. Example: a 12-byte UnsignedShort buffer gives 12 / 2 /
        /// 3 = 2 points.
        /// </summary>
        public static Point3f[] DequantizePositions(QuantizedArray quant)
        {
            // BinaryReader reads little-endian values, matching the BinaryWriter used in the
            // Quantize methods.
            using var stream = new MemoryStream(quant.Buffer);
            using var reader = new BinaryReader(stream);

            switch (quant.ComponentType)
            {
                case ComponentType.UnsignedByte:
                    {
                        // Each byte is scaled back from 0..255 to the axis range held at the same
                        // index of Min and Max. With Min 0 and Max 10, a stored 127 returns 127 /
                        // 255 * 10, about 4.98, not the original 5.
                        var result = new Point3f[quant.Buffer.Length / 1 / 3];
                        for (int i = 0; i < result.Length; i++)
                        {
                            result[i] = new Point3f(
                                Remap((float)reader.ReadByte(), 0.0f, 255.0f, quant.Min[0], quant.Max[0]),
                                Remap((float)reader.ReadByte(), 0.0f, 255.0f, quant.Min[1], quant.Max[1]),
                                Remap((float)reader.ReadByte(), 0.0f, 255.0f, quant.Min[2], quant.Max[2]));
                        }
                        return result;
                    }

                // Same as the byte case but with 0..65535 as the source range, two bytes per
                // component and six per point.
                case ComponentType.UnsignedShort:
                    {
                        var result = new Point3f[quant.Buffer.Length / 2 / 3];
                        for (int i = 0; i < result.Length; i++)
                        {
                            result[i] = new Point3f(
                                Remap((float)reader.ReadUInt16(), 0.0f, 65535.0f, quant.Min[0], quant.Max[0]),
                                Remap((float)reader.ReadUInt16(), 0.0f, 65535.0f, quant.Min[1], quant.Max[1]),
                                Remap((float)reader.ReadUInt16(), 0.0f, 65535.0f, quant.Min[2], quant.Max[2]));
                        }
                        return result;
                    }

                // Float32 buffers hold raw coordinates, so Min and Max are not read; the
                // quantizers do not set them on this path.
                case ComponentType.Float32:
                    {
                        var result = new Point3f[quant.Buffer.Length / 4 / 3];
                        for (int i = 0; i < result.Length; i++)
                        {
                            result[i] = new Point3f(
                                reader.ReadSingle(),
                                reader.ReadSingle(),
                                reader.ReadSingle());
                        }
                        return result;
                    }
            }

            // Any other component type, including UnsignedInteger, falls out of the switch to this
            // exception.
            throw new NotSupportedException($"Dequantizing from {quant.ComponentType} to {nameof(Point3f)} is not supported.");
        }

        /// <summary>
        /// Mirrors DequantizePositions for Vector3f. With the Min -1 and Max 1 that
        /// Quantize(normals) stores, byte 255 returns 1, byte 0 returns -1, and byte 127 returns
        /// 127 / 255 * 2 - 1, about -0.004, so a zero component comes back slightly negative.
        /// Results are not rescaled to unit length.
        /// </summary>
        public static Vector3f[] DequantizeNormals(QuantizedArray quant)
        {
            using var stream = new MemoryStream(quant.Buffer);
            using var reader = new BinaryReader(stream);

            switch (quant.ComponentType)
            {
                case ComponentType.UnsignedByte:
                    {
                        var result = new Vector3f[quant.Buffer.Length / 1 / 3];
                        for (int i = 0; i < result.Length; i++)
                        {
                            result[i] = new Vector3f(
                                Remap((float)reader.ReadByte(), 0.0f, 255.0f, quant.Min[0], quant.Max[0]),
                                Remap((float)reader.ReadByte(), 0.0f, 255.0f, quant.Min[1], quant.Max[1]),
                                Remap((float)reader.ReadByte(), 0.0f, 255.0f, quant.Min[2], quant.Max[2]));
                        }
                        return result;
                    }

                // Two bytes per component; this layout is never written by Quantize(normals),
                // which always uses bytes.
                case ComponentType.UnsignedShort:
                    {
                        var result = new Vector3f[quant.Buffer.Length / 2 / 3];
                        for (int i = 0; i < result.Length; i++)
                        {
                            result[i] = new Vector3f(
                                Remap((float)reader.ReadUInt16(), 0.0f, 65535.0f, quant.Min[0], quant.Max[0]),
                                Remap((float)reader.ReadUInt16(), 0.0f, 65535.0f, quant.Min[1], quant.Max[1]),
                                Remap((float)reader.ReadUInt16(), 0.0f, 65535.0f, quant.Min[2], quant.Max[2]));
                        }
                        return result;
                    }

                case ComponentType.Float32:
                    {
                        var result = new Vector3f[quant.Buffer.Length / 4 / 3];
                        for (int i = 0; i < result.Length; i++)
                        {
                            result[i] = new Vector3f(
                                reader.ReadSingle(),
                                reader.ReadSingle(),
                                reader.ReadSingle());
                        }
                        return result;
                    }
            }

            throw new NotSupportedException($"Dequantizing from {quant.ComponentType} to {nameof(Vector3f)} is not supported.");
        }

        /// <summary>
        /// Two components per element, so the count is the buffer length over the component size
        /// over 2, read as X then Y; the bounds used are Min[0..1] and Max[0..1].
        /// </summary>
        public static Point2f[] DequantizeTextureCoordinates(QuantizedArray quant)
        {
            using var stream = new MemoryStream(quant.Buffer);
            using var reader = new BinaryReader(stream);

            switch (quant.ComponentType)
            {
                case ComponentType.UnsignedByte:
                    {
                        var result = new Point2f[quant.Buffer.Length / 1 / 2];
                        for (int i = 0; i < result.Length; i++)
                        {
                            result[i] = new Point2f(
                                Remap((float)reader.ReadByte(), 0.0f, 255.0f, quant.Min[0], quant.Max[0]),
                                Remap((float)reader.ReadByte(), 0.0f, 255.0f, quant.Min[1], quant.Max[1]));
                        }
                        return result;
                    }

                case ComponentType.UnsignedShort:
                    {
                        var result = new Point2f[quant.Buffer.Length / 2 / 2];
                        for (int i = 0; i < result.Length; i++)
                        {
                            result[i] = new Point2f(
                                Remap((float)reader.ReadUInt16(), 0.0f, 65535.0f, quant.Min[0], quant.Max[0]),
                                Remap((float)reader.ReadUInt16(), 0.0f, 65535.0f, quant.Min[1], quant.Max[1]));
                        }
                        return result;
                    }

                case ComponentType.Float32:
                    {
                        var result = new Point2f[quant.Buffer.Length / 4 / 2];
                        for (int i = 0; i < result.Length; i++)
                        {
                            result[i] = new Point2f(
                                reader.ReadSingle(),
                                reader.ReadSingle());
                        }
                        return result;
                    }
            }

            throw new NotSupportedException($"Dequantizing from {quant.ComponentType} to {nameof(Point2f)} is not supported.");
        }

        /// <summary>
        /// Only UnsignedByte is accepted, with four bytes per color read as alpha, red, green,
        /// blue, the order Quantize(colors) writes them. A 20-byte buffer yields 5 colors.
        /// </summary>
        public static Color[] DequantizeColors(QuantizedArray quant)
        {
            using var stream = new MemoryStream(quant.Buffer);
            using var reader = new BinaryReader(stream);

            switch (quant.ComponentType)
            {
                case ComponentType.UnsignedByte:
                    {
                        var result = new Color[quant.Buffer.Length / 1 / 4];
                        for (int i = 0; i < result.Length; i++)
                        {
                            result[i] = Color.FromArgb(
                                reader.ReadByte(),
                                reader.ReadByte(),
                                reader.ReadByte(),
                                reader.ReadByte());
                        }
                        return result;
                    }
            }

            throw new NotSupportedException($"Dequantizing from {quant.ComponentType} to {nameof(Color)} is not supported.");
        }

        /// <summary>
        /// Picks the width from the largest index alone: one byte each up to 255, two up to 65535,
        /// otherwise four. Example: indices {0, 1, 300} have maximum 300, so they are written as
        /// three UInt16 values, 6 bytes. No Min or Max is set, since DequantizeIndices reads the
        /// values directly.
        /// </summary>
        public static QuantizedArray Quantize(this IList<int> indices)
        {
            var maxFaceIndex = Max(indices);

            // The checks run from narrowest upward, so the first width that holds the maximum
            // wins.
            if (maxFaceIndex <= 255)
            {
                // The capacity argument only presizes the stream; ToArray returns exactly the
                // bytes written.
                using (var stream = new MemoryStream(indices.Count))
                using (var writer = new BinaryWriter(stream))
                {
                    for (int i = 0; i < indices.Count; i++)
                    {
                        writer.Write((byte)indices[i]);
                    }
                    return new QuantizedArray
                    {
                        ComponentType = ComponentType.UnsignedByte,
                        Buffer = stream.ToArray(),
                    };
                }
            }
    
            if (maxFaceIndex <= 65535)
            {
                using (var stream = new MemoryStream(2 * indices.Count))
                using (var writer = new BinaryWriter(stream))
                {
                    for (int i = 0; i < indices.Count; i++)
                    {
                        writer.Write((UInt16)indices[i]);
                    }
                    return new QuantizedArray
                    {
                        ComponentType = ComponentType.UnsignedShort,
                        Buffer = stream.ToArray(),
                    };
                }
            }
    
            // Reached only when the maximum exceeds 65535; each index takes four bytes.
            using (var stream = new MemoryStream(4 * indices.Count))
            using (var writer = new BinaryWriter(stream))
            {
                for (int i = 0; i < indices.Count; i++)
                {
                    writer.Write((UInt32)indices[i]);
                }
                return new QuantizedArray
                {
                    ComponentType = ComponentType.UnsignedInteger,
                    Buffer = stream.ToArray(),
                };
            }
        }

        /// <summary>
        /// Reads one unsigned value of the stored width per element and widens it to int. Unlike
        /// the coordinate decoders it accepts UnsignedInteger, and it rejects Float32.
        /// </summary>
        public static int[] DequantizeIndices(QuantizedArray quant)
        {
            using var stream = new MemoryStream(quant.Buffer);
            using var reader = new BinaryReader(stream);

            switch (quant.ComponentType)
            {
                case ComponentType.UnsignedByte:
                    {
                        var result = new int[quant.Buffer.Length / 1];
                        for (int i = 0; i < result.Length; i++)
                        {
                            result[i] = reader.ReadByte();
                        }
                        return result;
                    }

                case ComponentType.UnsignedShort:
                    {
                        var result = new int[quant.Buffer.Length / 2];
                        for (int i = 0; i < result.Length; i++)
                        {
                            result[i] = reader.ReadUInt16();
                        }
                        return result;
                    }

                case ComponentType.UnsignedInteger:
                    {
                        var result = new int[quant.Buffer.Length / 4];
                        for (int i = 0; i < result.Length; i++)
                        {
                            // The UInt32 is cast back to int, undoing the (UInt32) cast in
                            // Quantize.
                            result[i] = (int)reader.ReadUInt32();
                        }
                        return result;
                    }
            }

            throw new NotSupportedException($"Dequantizing from {quant.ComponentType} to {nameof(Int32)} is not supported.");
        }

        /// <summary>
        /// The tolerance sets the allowed step. The longest bounding-box side divided by tolerance
        /// gives the number of steps needed, and the narrowest type whose maximum covers it is
        /// chosen. Example: extents 10, 4 and 2 with tolerance 0.1 give range 100, so bytes; with
        /// tolerance 0.01 the range is 1000, so ushort; above 65535 steps the raw floats are kept.
        /// </summary>
        public static QuantizedArray Quantize(this IList<Point3f> positions, float tolerance)
        {
            var (min, max) = GetBounds(positions);

            // A tolerance of zero makes range infinite, or NaN when every extent is zero; both
            // comparisons then fail and the raw-float branch is taken.
            var maxAxisLength = Max(max.X - min.X, max.Y - min.Y, max.Z - min.Z);
            var range = maxAxisLength / tolerance;

            // Passing this test means maxAxisLength / 255 is no larger than tolerance, so
            // truncation stays within one tolerance step. Each axis is remapped over its own min
            // and max, so shorter axes get finer steps than the longest one.
            if (range <= byte.MaxValue)
            {
                using (var stream = new MemoryStream(3 * positions.Count))
                using (var writer = new BinaryWriter(stream))
                {
                    for (int i = 0; i < positions.Count; i++)
                    {
                        var point = positions[i];
                        writer.Write((byte)Remap(point.X, min.X, max.X, 0, byte.MaxValue));
                        writer.Write((byte)Remap(point.Y, min.Y, max.Y, 0, byte.MaxValue));
                        writer.Write((byte)Remap(point.Z, min.Z, max.Z, 0, byte.MaxValue));
                    }
                    // Min and Max are stored per axis in X, Y, Z order so DequantizePositions can
                    // undo the remap at matching indices.
                    return new QuantizedArray
                    {
                        ComponentType = ComponentType.UnsignedByte,
                        Buffer = stream.ToArray(),
                        Min = new[] { min.X, min.Y, min.Z },
                        Max = new[] { max.X, max.Y, max.Z },
                    };
                }
            }
            else if (range <= ushort.MaxValue)
            {
                using (var stream = new MemoryStream(6 * positions.Count))
                using (var writer = new BinaryWriter(stream))
                {
                    for (int i = 0; i < positions.Count; i++)
                    {
                        var point = positions[i];
                        writer.Write((ushort)Remap(point.X, min.X, max.X, 0, ushort.MaxValue));
                        writer.Write((ushort)Remap(point.Y, min.Y, max.Y, 0, ushort.MaxValue));
                        writer.Write((ushort)Remap(point.Z, min.Z, max.Z, 0, ushort.MaxValue));
                    }
                    return new QuantizedArray
                    {
                        ComponentType = ComponentType.UnsignedShort,
                        Buffer = stream.ToArray(),
                        Min = new[] { min.X,  min.Y , min.Z  },
                        Max = new[] { max.X, max.Y, max.Z },
                    };
                }
            }
            else
            {
                // Fallback writes the raw floats, 12 bytes per point, with no bounds stored.
                using (var stream = new MemoryStream(12 * positions.Count))
                using (var writer = new BinaryWriter(stream))
                {
                    for (int i = 0; i < positions.Count; i++)
                    {
                        var point = positions[i];
                        writer.Write(point.X);
                        writer.Write(point.Y);
                        writer.Write(point.Z);
                    }
                    return new QuantizedArray
                    {
                        ComponentType = ComponentType.Float32,
                        Buffer = stream.ToArray(),
                    };
                }
            }
        }

        /// <summary>
        /// Ignores precision settings: each component always takes one byte, with the fixed bounds
        /// -1 and 1. Each normal is unitized first so its components fall inside those bounds.
        /// </summary>
        public static QuantizedArray Quantize(this IList<Vector3f> normals)
        {
            using (var stream = new MemoryStream(3 * normals.Count))
            using (var writer = new BinaryWriter(stream))
            {
                for (int i = 0; i < normals.Count; i++)
                {
                    var normal = normals[i];

                    // normal is a copy of the list element, since Vector3f is a struct, so Unitize
                    // does not change the caller's list.
                    normal.Unitize();

                    // Each component is mapped as 255 * ((n + 1) / 2), matching the -1 to 1 bounds
                    // below. So n = -1 gives 0, n = 1 gives 255, and n = 0 gives 127 after truncation.
                    writer.Write((byte)(byte.MaxValue * ((normal.X + 1) / 2.0f)));
                    writer.Write((byte)(byte.MaxValue * ((normal.Y + 1) / 2.0f)));
                    writer.Write((byte)(byte.MaxValue * ((normal.Z + 1) / 2.0f)));
                }
                return new QuantizedArray
                {
                    ComponentType = ComponentType.UnsignedByte,
                    Buffer = stream.ToArray(),
                    Min = new[] { -1.0f, -1.0f, -1.0f },
                    Max = new[] { 1.0f, 1.0f, 1.0f },
                };
            }
        }

        /// <summary>
        /// Same tolerance scheme as the Point3f overload, computed in double. The stored bounds and
        /// the Float32 fallback are narrowed to float, so DequantizePositions returns Point3f, not
        /// Point3d.
        /// </summary>
        public static QuantizedArray Quantize(this IList<Point3d> positions, float tolerance)
        {
            var (min, max) = GetBounds(positions);

            var maxAxisLength = Max(max.X - min.X, max.Y - min.Y, max.Z - min.Z);
            var range = maxAxisLength / tolerance;

            if (range <= byte.MaxValue)
            {
                using (var stream = new MemoryStream(3 * positions.Count))
                using (var writer = new BinaryWriter(stream))
                {
                    for (int i = 0; i < positions.Count; i++)
                    {
                        var point = positions[i];
                        // Remap runs in double and the cast truncates, as in the float overload;
                        // Min and Max below are narrowed to float only for storage.
                        writer.Write((byte)Remap(point.X, min.X, max.X, 0, byte.MaxValue));
                        writer.Write((byte)Remap(point.Y, min.Y, max.Y, 0, byte.MaxValue));
                        writer.Write((byte)Remap(point.Z, min.Z, max.Z, 0, byte.MaxValue));
                    }
                    return new QuantizedArray
                    {
                        ComponentType = ComponentType.UnsignedByte,
                        Buffer = stream.ToArray(),
                        Min = new[] { (float)min.X, (float)min.Y, (float)min.Z },
                        Max = new[] { (float)max.X, (float)max.Y, (float)max.Z },
                    };
                }
            }
            else if (range <= ushort.MaxValue)
            {
                using (var stream = new MemoryStream(6 * positions.Count))
                using (var writer = new BinaryWriter(stream))
                {
                    for (int i = 0; i < positions.Count; i++)
                    {
                        var point = positions[i];
                        writer.Write((ushort)Remap(point.X, min.X, max.X, 0, ushort.MaxValue));
                        writer.Write((ushort)Remap(point.Y, min.Y, max.Y, 0, ushort.MaxValue));
                        writer.Write((ushort)Remap(point.Z, min.Z, max.Z, 0, ushort.MaxValue));
                    }
                    return new QuantizedArray
                    {
                        ComponentType = ComponentType.UnsignedShort,
                        Buffer = stream.ToArray(),
                        Min = new[] { (float)min.X, (float)min.Y, (float)min.Z },
                        Max = new[] { (float)max.X, (float)max.Y, (float)max.Z },
                    };
                }
            }
            else
            {
                using (var stream = new MemoryStream(6 * positions.Count))
                using (var writer = new BinaryWriter(stream))
                {
                    for (int i = 0; i < positions.Count; i++)
                    {
                        var point = positions[i];
                        // Each coordinate is narrowed to float, so precision beyond float is lost
                        // on this path.
                        writer.Write((float)point.X);
                        writer.Write((float)point.Y);
                        writer.Write((float)point.Z);
                    }
                    return new QuantizedArray
                    {
                        ComponentType = ComponentType.Float32,
                        Buffer = stream.ToArray(),
                    };
                }
            }
        }

        /// <summary>
        /// Two-axis version of the same tolerance scheme, decoded by DequantizeTextureCoordinates.
        /// Example: UV extents 1 and 1 with tolerance 0.001 give range 1000, so two bytes per
        /// component and four per point.
        /// </summary>
        public static QuantizedArray Quantize(this IList<Point2f> positions, float tolerance)
        {
            var (min, max) = GetBounds(positions);

            var maxAxisLength = Max(max.X - min.X, max.Y - min.Y);
            var range = maxAxisLength / tolerance;

            if (range <= byte.MaxValue)
            {
                using (var stream = new MemoryStream(2 * positions.Count))
                using (var writer = new BinaryWriter(stream))
                {
                    for (int i = 0; i < positions.Count; i++)
                    {
                        var point = positions[i];
                        // Each axis is remapped over its own bounds; X goes first, matching the
                        // order the decoder reads.
                        writer.Write((byte)Remap(point.X, min.X, max.X, 0, byte.MaxValue));
                        writer.Write((byte)Remap(point.Y, min.Y, max.Y, 0, byte.MaxValue));
                    }
                    return new QuantizedArray
                    {
                        ComponentType = ComponentType.UnsignedByte,
                        Buffer = stream.ToArray(),
                        Min = new[] { min.X, min.Y },
                        Max = new[] { max.X, max.Y },
                    };
                }
            }
            else if (range <= ushort.MaxValue)
            {
                using (var stream = new MemoryStream(4 * positions.Count))
                using (var writer = new BinaryWriter(stream))
                {
                    for (int i = 0; i < positions.Count; i++)
                    {
                        var point = positions[i];
                        writer.Write((ushort)Remap(point.X, min.X, max.X, 0, ushort.MaxValue));
                        writer.Write((ushort)Remap(point.Y, min.Y, max.Y, 0, ushort.MaxValue));
                    }
                    return new QuantizedArray
                    {
                        ComponentType = ComponentType.UnsignedShort,
                        Buffer = stream.ToArray(),
                        Min = new[] { min.X, min.Y },
                        Max = new[] { max.X, max.Y },
                    };
                }
            }
            else
            {
                using (var stream = new MemoryStream(4 * positions.Count))
                using (var writer = new BinaryWriter(stream))
                {
                    for (int i = 0; i < positions.Count; i++)
                    {
                        var point = positions[i];
                        writer.Write(point.X);
                        writer.Write(point.Y);
                    }
                    return new QuantizedArray
                    {
                        ComponentType = ComponentType.Float32,
                        Buffer = stream.ToArray(),
                    };
                }
            }
        }

        /// <summary>
        /// Stores each color as four bytes, alpha, red, green, blue, with no bounds. Color channels
        /// are already bytes, so nothing is rescaled and no precision is lost.
        /// </summary>
        public static QuantizedArray Quantize(this IList<Color> colors)
        {
            using (var stream = new MemoryStream(4 * colors.Count))
            using (var writer = new BinaryWriter(stream))
            {
                for (int i = 0; i < colors.Count; i++)
                {
                    var color = colors[i];
                    // This byte order must match the FromArgb argument order in DequantizeColors.
                    writer.Write(color.A);
                    writer.Write(color.R);
                    writer.Write(color.G);
                    writer.Write(color.B);
                }
                return new QuantizedArray
                {
                    ComponentType = ComponentType.UnsignedByte,
                    Buffer = stream.ToArray(),
                };
            }
        }
    }
}
