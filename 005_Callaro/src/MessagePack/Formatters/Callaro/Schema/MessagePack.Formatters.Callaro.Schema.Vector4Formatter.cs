/*
 * Writes a Callaro.Schema.Vector4 to MessagePack as a four-element array of floats, X, Y, Z, W in
 * order, and reads it back by array position, the same layout as Vector3Formatter with one more
 * element.
 */
using System;
using MessagePack;

#pragma warning disable SA1129
#pragma warning disable SA1309
#pragma warning disable SA1409

namespace MessagePack.Formatters.Callaro.Schema
{
    public sealed class Vector4Formatter : IMessagePackFormatter<global::Callaro.Schema.Vector4>
    {
        public void Serialize(ref MessagePackWriter writer, global::Callaro.Schema.Vector4 value, MessagePackSerializerOptions options)
        {
            writer.WriteArrayHeader(4);
            writer.Write(value.X);
            writer.Write(value.Y);
            writer.Write(value.Z);
            writer.Write(value.W);
        }

        public global::Callaro.Schema.Vector4 Deserialize(ref MessagePackReader reader, MessagePackSerializerOptions options)
        {
            if (reader.TryReadNil())
            {
                // A nil has no struct value to map to, so it throws rather than returning zeros.
                throw new InvalidOperationException("typecode is null, struct not supported");
            }

            // DepthStep raises the reader's nesting depth against the security limit; the
            // decrement before returning restores it.
            options.Security.DepthStep(ref reader);
            var length = reader.ReadArrayHeader();
            var ____result = default(global::Callaro.Schema.Vector4);

            // Elements map by index: [1, 2, 3, 4, 5] gives X=1, Y=2, Z=3, W=4 with the 5 skipped,
            // and a three-element array leaves W at 0.
            for (int i = 0; i < length; i++)
            {
                switch (i)
                {
                    case 0:
                        ____result.X = reader.ReadSingle();
                        break;
                    case 1:
                        ____result.Y = reader.ReadSingle();
                        break;
                    case 2:
                        ____result.Z = reader.ReadSingle();
                        break;
                    case 3:
                        ____result.W = reader.ReadSingle();
                        break;
                    default:
                        reader.Skip();
                        break;
                }
            }

            reader.Depth--;
            return ____result;
        }
    }
}

#pragma warning restore SA1129
#pragma warning restore SA1309
#pragma warning restore SA1409
