/*
 * Writes a Callaro.Schema.Vector3 to MessagePack as a three-element array of floats, X, Y, Z in
 * order, and reads it back by array position.
 */
using System;
using MessagePack;

#pragma warning disable SA1129
#pragma warning disable SA1309
#pragma warning disable SA1409

namespace MessagePack.Formatters.Callaro.Schema
{
    public sealed class Vector3Formatter : IMessagePackFormatter<global::Callaro.Schema.Vector3>
    {
        public void Serialize(ref MessagePackWriter writer, global::Callaro.Schema.Vector3 value, MessagePackSerializerOptions options)
        {
            writer.WriteArrayHeader(3);
            writer.Write(value.X);
            writer.Write(value.Y);
            writer.Write(value.Z);
        }

        public global::Callaro.Schema.Vector3 Deserialize(ref MessagePackReader reader, MessagePackSerializerOptions options)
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
            var ____result = default(global::Callaro.Schema.Vector3);

            // Elements map by index: [1, 2, 3, 4] gives X=1, Y=2, Z=3 with the 4 skipped, and a
            // two-element array leaves Z at 0.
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
