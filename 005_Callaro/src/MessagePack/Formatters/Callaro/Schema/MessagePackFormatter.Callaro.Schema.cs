/*
 * Converts a set of schema types to and from MessagePack arrays whose field order is fixed by
 * position. Each object formatter writes a fixed-length array, and on reading it fills a new
 * instance by array index, so older or newer data with fewer or more elements still loads. Enum
 * formatters store the value as a plain integer. The two interface formatters write a two-element
 * array holding an integer key and the concrete object, and they use that key on reading to choose
 * the concrete formatter. Every nested value is handled by a formatter looked up from the options'
 * resolver, and each object or union read raises the reader's depth on entry and lowers it again
 * on exit.
 */
#pragma warning disable 618
#pragma warning disable 612
#pragma warning disable 414
#pragma warning disable 219
#pragma warning disable 168

namespace MessagePack.Formatters.Callaro.Schema
{
    using System;
    using MessagePack;

    
    /// <summary>
    /// Stores a Document as a six-element array with Properties first and then five id-keyed
    /// dictionaries for Nodes, Geometry, Materials, Textures and Parameters.
    /// </summary>
    public sealed class DocumentFormatter : global::MessagePack.Formatters.IMessagePackFormatter<global::Callaro.Schema.Document>
    {

        /// <summary>
        /// A null document is written as a single nil and nothing else. Any other document becomes
        /// an array whose slots follow the order that Deserialize reads them in.
        /// </summary>
        public void Serialize(ref global::MessagePack.MessagePackWriter writer, global::Callaro.Schema.Document value, global::MessagePack.MessagePackSerializerOptions options)
        {
            if (value == null)
            {
                writer.WriteNil();
                return;
            }

            // The resolver is read once per call and asked for each member's formatter.
            // GetFormatterWithVerify throws if the resolver has no formatter for the requested
            // type.
            var formatterResolver = options.Resolver;
            // The header count must equal the number of values written after it, or the array is
            // malformed for every reader; adding a member means raising this number and adding a
            // matching case in Deserialize.
            writer.WriteArrayHeader(6);
            // Slot 0 holds Properties; the position of each write is the member's key, so
            // reordering these lines would make existing data load into the wrong members.
            formatterResolver.GetFormatterWithVerify<global::Callaro.Schema.DocumentProperties>().Serialize(ref writer, value.Properties, options);
            // Null dictionaries are passed on to the dictionary formatter as they are, so how null
            // is encoded is decided there.
            formatterResolver.GetFormatterWithVerify<global::System.Collections.Generic.Dictionary<string, global::Callaro.Schema.INode>>().Serialize(ref writer, value.Nodes, options);
            formatterResolver.GetFormatterWithVerify<global::System.Collections.Generic.Dictionary<string, global::Callaro.Schema.IGeometry>>().Serialize(ref writer, value.Geometry, options);
            formatterResolver.GetFormatterWithVerify<global::System.Collections.Generic.Dictionary<string, global::Callaro.Schema.IMaterial>>().Serialize(ref writer, value.Materials, options);
            formatterResolver.GetFormatterWithVerify<global::System.Collections.Generic.Dictionary<string, global::Callaro.Schema.ITexture>>().Serialize(ref writer, value.Textures, options);
            formatterResolver.GetFormatterWithVerify<global::System.Collections.Generic.Dictionary<string, global::Callaro.Schema.IParameter>>().Serialize(ref writer, value.Parameters, options);
        }

        /// <summary>
        /// Reads the array back slot by slot and tolerates arrays that are shorter or longer than
        /// six.
        /// </summary>
        public global::Callaro.Schema.Document Deserialize(ref global::MessagePack.MessagePackReader reader, global::MessagePack.MessagePackSerializerOptions options)
        {
            // Nil is consumed and turned into null before any depth is counted, so this early
            // return needs no matching depth decrement.
            if (reader.TryReadNil())
            {
                return null;
            }

            // DepthStep raises reader.Depth and throws once the security settings' maximum depth
            // is passed, which bounds recursion through nested documents; the decrement before the
            // return undoes it.
            options.Security.DepthStep(ref reader);
            var formatterResolver = options.Resolver;
            // The length comes from the data rather than from the six written above, so the loop
            // is driven by what the writer actually produced.
            var length = reader.ReadArrayHeader();
            // The instance is created first, so any slot missing from the data keeps whatever the
            // parameterless constructor gave that member.
            var ____result = new global::Callaro.Schema.Document();

            // For example, a length of 2 fills only Properties and Nodes, and a length of 8 fills
            // all six members and then skips two values.
            for (int i = 0; i < length; i++)
            {
                switch (i)
                {
                    case 0:
                        ____result.Properties = formatterResolver.GetFormatterWithVerify<global::Callaro.Schema.DocumentProperties>().Deserialize(ref reader, options);
                        break;
                    case 1:
                        ____result.Nodes = formatterResolver.GetFormatterWithVerify<global::System.Collections.Generic.Dictionary<string, global::Callaro.Schema.INode>>().Deserialize(ref reader, options);
                        break;
                    case 2:
                        ____result.Geometry = formatterResolver.GetFormatterWithVerify<global::System.Collections.Generic.Dictionary<string, global::Callaro.Schema.IGeometry>>().Deserialize(ref reader, options);
                        break;
                    case 3:
                        ____result.Materials = formatterResolver.GetFormatterWithVerify<global::System.Collections.Generic.Dictionary<string, global::Callaro.Schema.IMaterial>>().Deserialize(ref reader, options);
                        break;
                    case 4:
                        ____result.Textures = formatterResolver.GetFormatterWithVerify<global::System.Collections.Generic.Dictionary<string, global::Callaro.Schema.ITexture>>().Deserialize(ref reader, options);
                        break;
                    case 5:
                        ____result.Parameters = formatterResolver.GetFormatterWithVerify<global::System.Collections.Generic.Dictionary<string, global::Callaro.Schema.IParameter>>().Deserialize(ref reader, options);
                        break;
                    // Slots beyond the known ones are skipped whole, so that the reader lands on
                    // the next value and later data is not misread.
                    default:
                        reader.Skip();
                        break;
                }
            }

            // Restores the depth raised by DepthStep; if a nested read throws, this line is never
            // reached.
            reader.Depth--;
            return ____result;
        }
    }

    
    /// <summary>
    /// Stores DocumentProperties as a seven-element array of optional values, in the order Type,
    /// Name, ActiveLayerId, Scale, EnforceZUp, IsPrimary, FarClipDistance.
    /// </summary>
    public sealed class DocumentPropertiesFormatter : global::MessagePack.Formatters.IMessagePackFormatter<global::Callaro.Schema.DocumentProperties>
    {

        public void Serialize(ref global::MessagePack.MessagePackWriter writer, global::Callaro.Schema.DocumentProperties value, global::MessagePack.MessagePackSerializerOptions options)
        {
            if (value == null)
            {
                writer.WriteNil();
                return;
            }

            var formatterResolver = options.Resolver;
            // Seven matches the seven writes below; the count and the case numbers in Deserialize
            // must change together.
            writer.WriteArrayHeader(7);
            // Type is nullable, so an absent value is kept distinct from any enum value rather
            // than being written as a zero.
            formatterResolver.GetFormatterWithVerify<global::Callaro.Schema.DocumentType?>().Serialize(ref writer, value.Type, options);
            formatterResolver.GetFormatterWithVerify<string>().Serialize(ref writer, value.Name, options);
            formatterResolver.GetFormatterWithVerify<string>().Serialize(ref writer, value.ActiveLayerId, options);
            // Scale and FarClipDistance are nullable floats, so each is written either as nil or
            // as a float.
            formatterResolver.GetFormatterWithVerify<global::System.Nullable<float>>().Serialize(ref writer, value.Scale, options);
            formatterResolver.GetFormatterWithVerify<global::System.Nullable<bool>>().Serialize(ref writer, value.EnforceZUp, options);
            formatterResolver.GetFormatterWithVerify<global::System.Nullable<bool>>().Serialize(ref writer, value.IsPrimary, options);
            formatterResolver.GetFormatterWithVerify<global::System.Nullable<float>>().Serialize(ref writer, value.FarClipDistance, options);
        }

        public global::Callaro.Schema.DocumentProperties Deserialize(ref global::MessagePack.MessagePackReader reader, global::MessagePack.MessagePackSerializerOptions options)
        {
            if (reader.TryReadNil())
            {
                return null;
            }

            options.Security.DepthStep(ref reader);
            var formatterResolver = options.Resolver;
            // For example, a length of 4 sets Type, Name, ActiveLayerId and Scale and leaves the
            // last three members as the constructor set them.
            var length = reader.ReadArrayHeader();
            var ____result = new global::Callaro.Schema.DocumentProperties();

            // The loop index is the member key: case N has to read what Serialize wrote in its Nth
            // position.
            for (int i = 0; i < length; i++)
            {
                switch (i)
                {
                    case 0:
                        ____result.Type = formatterResolver.GetFormatterWithVerify<global::Callaro.Schema.DocumentType?>().Deserialize(ref reader, options);
                        break;
                    case 1:
                        ____result.Name = formatterResolver.GetFormatterWithVerify<string>().Deserialize(ref reader, options);
                        break;
                    case 2:
                        ____result.ActiveLayerId = formatterResolver.GetFormatterWithVerify<string>().Deserialize(ref reader, options);
                        break;
                    case 3:
                        ____result.Scale = formatterResolver.GetFormatterWithVerify<global::System.Nullable<float>>().Deserialize(ref reader, options);
                        break;
                    case 4:
                        ____result.EnforceZUp = formatterResolver.GetFormatterWithVerify<global::System.Nullable<bool>>().Deserialize(ref reader, options);
                        break;
                    case 5:
                        ____result.IsPrimary = formatterResolver.GetFormatterWithVerify<global::System.Nullable<bool>>().Deserialize(ref reader, options);
                        break;
                    case 6:
                        ____result.FarClipDistance = formatterResolver.GetFormatterWithVerify<global::System.Nullable<float>>().Deserialize(ref reader, options);
                        break;
                    // Values past slot 6 are skipped so that the stream stays aligned for the
                    // enclosing reader.
                    default:
                        reader.Skip();
                        break;
                }
            }

            // Undoes the DepthStep above before the result is handed back.
            reader.Depth--;
            return ____result;
        }
    }

    
    /// <summary>
    /// Writes DocumentType as its underlying integer with no array wrapper and no nil, because an
    /// enum value can never be null.
    /// </summary>
    public sealed class DocumentTypeFormatter : global::MessagePack.Formatters.IMessagePackFormatter<global::Callaro.Schema.DocumentType>
    {
        public void Serialize(ref global::MessagePack.MessagePackWriter writer, global::Callaro.Schema.DocumentType value, global::MessagePack.MessagePackSerializerOptions options)
        {
            // Write(int) picks the shortest MessagePack integer form, so small values take a
            // single byte.
            writer.Write((Int32)value);
        }

        public global::Callaro.Schema.DocumentType Deserialize(ref global::MessagePack.MessagePackReader reader, global::MessagePack.MessagePackSerializerOptions options)
        {
            // The cast does not check the integer against the declared members, so an unknown
            // number read from data comes back as an enum value with no name.
            return (global::Callaro.Schema.DocumentType)reader.ReadInt32();
        }
    }

    
    /// <summary>
    /// Stores FeatureFlags as a plain integer, so any combination of bits is written and read back
    /// unchanged.
    /// </summary>
    public sealed class FeatureFlagsFormatter : global::MessagePack.Formatters.IMessagePackFormatter<global::Callaro.Schema.FeatureFlags>
    {
        public void Serialize(ref global::MessagePack.MessagePackWriter writer, global::Callaro.Schema.FeatureFlags value, global::MessagePack.MessagePackSerializerOptions options)
        {
            writer.Write((Int32)value);
        }

        public global::Callaro.Schema.FeatureFlags Deserialize(ref global::MessagePack.MessagePackReader reader, global::MessagePack.MessagePackSerializerOptions options)
        {
            // The integer is cast straight back with no check against the defined values.
            return (global::Callaro.Schema.FeatureFlags)reader.ReadInt32();
        }
    }

    
    /// <summary>
    /// Wraps a dictionary of documents, keyed by string, in a one-element array, so that more
    /// members can be added later in new slots.
    /// </summary>
    public sealed class FileBinaryContentFormatter : global::MessagePack.Formatters.IMessagePackFormatter<global::Callaro.Schema.FileBinaryContent>
    {

        public void Serialize(ref global::MessagePack.MessagePackWriter writer, global::Callaro.Schema.FileBinaryContent value, global::MessagePack.MessagePackSerializerOptions options)
        {
            if (value == null)
            {
                writer.WriteNil();
                return;
            }

            var formatterResolver = options.Resolver;
            // A single slot; a new member would need a second slot here and a case 1 in
            // Deserialize.
            writer.WriteArrayHeader(1);
            // Each Document value in the dictionary is written by the resolver's Document
            // formatter, which in turn recurses into the nested dictionaries.
            formatterResolver.GetFormatterWithVerify<global::System.Collections.Generic.Dictionary<string, global::Callaro.Schema.Document>>().Serialize(ref writer, value.Documents, options);
        }

        public global::Callaro.Schema.FileBinaryContent Deserialize(ref global::MessagePack.MessagePackReader reader, global::MessagePack.MessagePackSerializerOptions options)
        {
            if (reader.TryReadNil())
            {
                return null;
            }

            // The depth counted here adds to the depth counted for each nested document, so the
            // security limit covers the whole tree.
            options.Security.DepthStep(ref reader);
            var formatterResolver = options.Resolver;
            var length = reader.ReadArrayHeader();
            var ____result = new global::Callaro.Schema.FileBinaryContent();

            for (int i = 0; i < length; i++)
            {
                switch (i)
                {
                    case 0:
                        ____result.Documents = formatterResolver.GetFormatterWithVerify<global::System.Collections.Generic.Dictionary<string, global::Callaro.Schema.Document>>().Deserialize(ref reader, options);
                        break;
                    // Data from a writer with more members still loads, because the extra values
                    // are skipped.
                    default:
                        reader.Skip();
                        break;
                }
            }

            reader.Depth--;
            return ____result;
        }
    }

    
    /// <summary>
    /// Stores a GeometryNode as a ten-element array covering its transform, flags, references to
    /// other items by id, and display settings.
    /// </summary>
    public sealed class GeometryNodeFormatter : global::MessagePack.Formatters.IMessagePackFormatter<global::Callaro.Schema.GeometryNode>
    {

        public void Serialize(ref global::MessagePack.MessagePackWriter writer, global::Callaro.Schema.GeometryNode value, global::MessagePack.MessagePackSerializerOptions options)
        {
            if (value == null)
            {
                writer.WriteNil();
                return;
            }

            var formatterResolver = options.Resolver;
            // Ten must match the writes below, which run from slot 0 (Transform) to slot 9
            // (InstanceDefinitionId).
            writer.WriteArrayHeader(10);
            formatterResolver.GetFormatterWithVerify<global::Callaro.Schema.Transform>().Serialize(ref writer, value.Transform, options);
            formatterResolver.GetFormatterWithVerify<global::System.Nullable<bool>>().Serialize(ref writer, value.Visible, options);
            formatterResolver.GetFormatterWithVerify<global::System.Nullable<bool>>().Serialize(ref writer, value.Locked, options);
            // ParentId, MaterialId, GeometryId and InstanceDefinitionId are stored as plain
            // strings; nothing here checks that they refer to entries that exist.
            formatterResolver.GetFormatterWithVerify<string>().Serialize(ref writer, value.ParentId, options);
            // Color, DisplayMode and Interactions are nullable, so their absence is stored as nil
            // rather than as a default value.
            formatterResolver.GetFormatterWithVerify<global::Callaro.Schema.Color?>().Serialize(ref writer, value.Color, options);
            formatterResolver.GetFormatterWithVerify<string>().Serialize(ref writer, value.MaterialId, options);
            formatterResolver.GetFormatterWithVerify<string>().Serialize(ref writer, value.GeometryId, options);
            formatterResolver.GetFormatterWithVerify<global::Callaro.Schema.DisplayMode?>().Serialize(ref writer, value.DisplayMode, options);
            formatterResolver.GetFormatterWithVerify<global::Callaro.Schema.InteractionType?>().Serialize(ref writer, value.Interactions, options);
            formatterResolver.GetFormatterWithVerify<string>().Serialize(ref writer, value.InstanceDefinitionId, options);
        }

        public global::Callaro.Schema.GeometryNode Deserialize(ref global::MessagePack.MessagePackReader reader, global::MessagePack.MessagePackSerializerOptions options)
        {
            if (reader.TryReadNil())
            {
                return null;
            }

            options.Security.DepthStep(ref reader);
            var formatterResolver = options.Resolver;
            // A node written with fewer slots, such as 7, sets Transform up to GeometryId and
            // leaves DisplayMode, Interactions and InstanceDefinitionId at their constructor
            // values.
            var length = reader.ReadArrayHeader();
            var ____result = new global::Callaro.Schema.GeometryNode();

            for (int i = 0; i < length; i++)
            {
                switch (i)
                {
                    case 0:
                        ____result.Transform = formatterResolver.GetFormatterWithVerify<global::Callaro.Schema.Transform>().Deserialize(ref reader, options);
                        break;
                    case 1:
                        ____result.Visible = formatterResolver.GetFormatterWithVerify<global::System.Nullable<bool>>().Deserialize(ref reader, options);
                        break;
                    case 2:
                        ____result.Locked = formatterResolver.GetFormatterWithVerify<global::System.Nullable<bool>>().Deserialize(ref reader, options);
                        break;
                    case 3:
                        ____result.ParentId = formatterResolver.GetFormatterWithVerify<string>().Deserialize(ref reader, options);
                        break;
                    case 4:
                        ____result.Color = formatterResolver.GetFormatterWithVerify<global::Callaro.Schema.Color?>().Deserialize(ref reader, options);
                        break;
                    case 5:
                        ____result.MaterialId = formatterResolver.GetFormatterWithVerify<string>().Deserialize(ref reader, options);
                        break;
                    case 6:
                        ____result.GeometryId = formatterResolver.GetFormatterWithVerify<string>().Deserialize(ref reader, options);
                        break;
                    case 7:
                        ____result.DisplayMode = formatterResolver.GetFormatterWithVerify<global::Callaro.Schema.DisplayMode?>().Deserialize(ref reader, options);
                        break;
                    case 8:
                        ____result.Interactions = formatterResolver.GetFormatterWithVerify<global::Callaro.Schema.InteractionType?>().Deserialize(ref reader, options);
                        break;
                    case 9:
                        ____result.InstanceDefinitionId = formatterResolver.GetFormatterWithVerify<string>().Deserialize(ref reader, options);
                        break;
                    // Any slot beyond 9 is skipped.
                    default:
                        reader.Skip();
                        break;
                }
            }

            // Undoes the DepthStep from the start of this method.
            reader.Depth--;
            return ____result;
        }
    }

    
    /// <summary>
    /// Writes Handedness as its underlying integer, in the same way as the other enum formatters.
    /// </summary>
    public sealed class HandednessFormatter : global::MessagePack.Formatters.IMessagePackFormatter<global::Callaro.Schema.Handedness>
    {
        public void Serialize(ref global::MessagePack.MessagePackWriter writer, global::Callaro.Schema.Handedness value, global::MessagePack.MessagePackSerializerOptions options)
        {
            writer.Write((Int32)value);
        }

        public global::Callaro.Schema.Handedness Deserialize(ref global::MessagePack.MessagePackReader reader, global::MessagePack.MessagePackSerializerOptions options)
        {
            // Integers without a matching member are still cast and returned.
            return (global::Callaro.Schema.Handedness)reader.ReadInt32();
        }
    }

    
    /// <summary>
    /// Stores a Hand as a three-element array of Type, Handedness and Joints.
    /// </summary>
    public sealed class HandFormatter : global::MessagePack.Formatters.IMessagePackFormatter<global::Callaro.Schema.Hand>
    {

        public void Serialize(ref global::MessagePack.MessagePackWriter writer, global::Callaro.Schema.Hand value, global::MessagePack.MessagePackSerializerOptions options)
        {
            if (value == null)
            {
                writer.WriteNil();
                return;
            }

            var formatterResolver = options.Resolver;
            // Three slots, in the same order as the cases in Deserialize.
            writer.WriteArrayHeader(3);
            formatterResolver.GetFormatterWithVerify<global::Callaro.Schema.HandType?>().Serialize(ref writer, value.Type, options);
            formatterResolver.GetFormatterWithVerify<global::Callaro.Schema.Handedness?>().Serialize(ref writer, value.Handedness, options);
            // Joints is an array of Vector3 handed whole to the resolver's array formatter, which
            // sets its length and decides how null is written.
            formatterResolver.GetFormatterWithVerify<global::Callaro.Schema.Vector3[]>().Serialize(ref writer, value.Joints, options);
        }

        public global::Callaro.Schema.Hand Deserialize(ref global::MessagePack.MessagePackReader reader, global::MessagePack.MessagePackSerializerOptions options)
        {
            if (reader.TryReadNil())
            {
                return null;
            }

            options.Security.DepthStep(ref reader);
            var formatterResolver = options.Resolver;
            // For example, a length of 2 leaves Joints as the constructor set it.
            var length = reader.ReadArrayHeader();
            var ____result = new global::Callaro.Schema.Hand();

            for (int i = 0; i < length; i++)
            {
                switch (i)
                {
                    case 0:
                        ____result.Type = formatterResolver.GetFormatterWithVerify<global::Callaro.Schema.HandType?>().Deserialize(ref reader, options);
                        break;
                    case 1:
                        ____result.Handedness = formatterResolver.GetFormatterWithVerify<global::Callaro.Schema.Handedness?>().Deserialize(ref reader, options);
                        break;
                    case 2:
                        ____result.Joints = formatterResolver.GetFormatterWithVerify<global::Callaro.Schema.Vector3[]>().Deserialize(ref reader, options);
                        break;
                    default:
                        reader.Skip();
                        break;
                }
            }

            // Restores the reader depth raised on entry.
            reader.Depth--;
            return ____result;
        }
    }

    
    /// <summary>
    /// Stores HandType as its underlying integer.
    /// </summary>
    public sealed class HandTypeFormatter : global::MessagePack.Formatters.IMessagePackFormatter<global::Callaro.Schema.HandType>
    {
        public void Serialize(ref global::MessagePack.MessagePackWriter writer, global::Callaro.Schema.HandType value, global::MessagePack.MessagePackSerializerOptions options)
        {
            writer.Write((Int32)value);
        }

        public global::Callaro.Schema.HandType Deserialize(ref global::MessagePack.MessagePackReader reader, global::MessagePack.MessagePackSerializerOptions options)
        {
            // As with the other enums, the integer read is not checked against the defined
            // members.
            return (global::Callaro.Schema.HandType)reader.ReadInt32();
        }
    }

    
    /// <summary>
    /// Handles IControlMessage as a union in which UserProperties is the only concrete type,
    /// written under key 0.
    /// </summary>
    public sealed class IControlMessageFormatter : global::MessagePack.Formatters.IMessagePackFormatter<global::Callaro.Schema.IControlMessage>
    {
        /// <summary>
        /// Maps a concrete runtime type to its pair of wire key and switch case; the lookup needs
        /// an exact type match.
        /// </summary>
        private readonly global::System.Collections.Generic.Dictionary<global::System.RuntimeTypeHandle, global::System.Collections.Generic.KeyValuePair<int, int>> typeToKeyAndJumpMap;
        /// <summary>
        /// Maps a wire key read from data to the switch case that reads its body; the key and the
        /// case number are both 0 here.
        /// </summary>
        private readonly global::System.Collections.Generic.Dictionary<int, int> keyToJumpMap;

        public IControlMessageFormatter()
        {
            // Both maps are filled once per formatter instance and only read afterwards; a new
            // member needs an entry in both maps and a case in each switch.
            this.typeToKeyAndJumpMap = new global::System.Collections.Generic.Dictionary<global::System.RuntimeTypeHandle, global::System.Collections.Generic.KeyValuePair<int, int>>(1, global::MessagePack.Internal.RuntimeTypeHandleEqualityComparer.Default)
            {
                { typeof(global::Callaro.Schema.UserProperties).TypeHandle, new global::System.Collections.Generic.KeyValuePair<int, int>(0, 0) },
            };
            this.keyToJumpMap = new global::System.Collections.Generic.Dictionary<int, int>(1)
            {
                { 0, 0 },
            };
        }

        /// <summary>
        /// Writes [key, body] for a registered type. A null value, or any type not in the map, is
        /// written as a single nil.
        /// </summary>
        public void Serialize(ref global::MessagePack.MessagePackWriter writer, global::Callaro.Schema.IControlMessage value, global::MessagePack.MessagePackSerializerOptions options)
        {
            global::System.Collections.Generic.KeyValuePair<int, int> keyValuePair;
            // GetType() returns the exact runtime type, so an instance of a type derived from
            // UserProperties misses the lookup and is written as nil.
            if (value != null && this.typeToKeyAndJumpMap.TryGetValue(value.GetType().TypeHandle, out keyValuePair))
            {
                // The two-element shape is what Deserialize checks before it reads anything else.
                writer.WriteArrayHeader(2);
                // WriteInt32 always uses the fixed-width int32 form instead of the shortest
                // encoding.
                writer.WriteInt32(keyValuePair.Key);

                // The jump value picks the concrete formatter, and the cast to that type succeeds
                // because the map lookup matched the exact type.
                switch (keyValuePair.Value)
                {
                    case 0:
                        options.Resolver.GetFormatterWithVerify<global::Callaro.Schema.UserProperties>().Serialize(ref writer, ((global::Callaro.Schema.UserProperties)value), options);
                        break;
                    default:
                        break;
                }
            }
            else
            {
                // Reading this nil back gives null, so an unregistered value is lost without any
                // error being raised.
                writer.WriteNil();
            }
        }

        /// <summary>
        /// Reads a [key, body] array and returns the concrete object, or null when the data holds
        /// nil or an unknown key.
        /// </summary>
        public global::Callaro.Schema.IControlMessage Deserialize(ref global::MessagePack.MessagePackReader reader, global::MessagePack.MessagePackSerializerOptions options)
        {
            if (reader.TryReadNil())
            {
                return null;
            }

            // Any array length other than 2 throws at once; this happens before DepthStep, so no
            // depth is left raised.
            if (reader.ReadArrayHeader() != 2)
            {
                throw new global::System.InvalidOperationException("Invalid Union data was detected. Type:global::Callaro.Schema.IControlMessage");
            }

            // Depth is counted only once the union shape has passed the check, and the decrement
            // at the end balances it.
            options.Security.DepthStep(ref reader);
            var key = reader.ReadInt32();
            int jumpTableKey;
            if (!this.keyToJumpMap.TryGetValue(key, out jumpTableKey))
            {
                // A key with no entry maps to -1, which matches no case and falls through to the
                // skip.
                jumpTableKey = -1;
            }

            // The result stays null unless a known key matched.
            global::Callaro.Schema.IControlMessage result = default;
            switch (jumpTableKey)
            {
                case 0:
                    result = options.Resolver.GetFormatterWithVerify<global::Callaro.Schema.UserProperties>().Deserialize(ref reader, options);
                    break;
                default:
                    // The body of an unknown key is skipped so that the reader ends past it. For
                    // example, key 5 skips its body and returns null.
                    reader.Skip();
                    break;
            }

            // Balances the DepthStep above on both the known and the unknown key path.
            reader.Depth--;
            return result;
        }


    }

    
    /// <summary>
    /// Handles IDocumentAction as a union of seven action types, keyed 0 to 6, with the same [key,
    /// body] wire shape as IControlMessage.
    /// </summary>
    public sealed class IDocumentActionFormatter : global::MessagePack.Formatters.IMessagePackFormatter<global::Callaro.Schema.IDocumentAction>
    {
        private readonly global::System.Collections.Generic.Dictionary<global::System.RuntimeTypeHandle, global::System.Collections.Generic.KeyValuePair<int, int>> typeToKeyAndJumpMap;
        private readonly global::System.Collections.Generic.Dictionary<int, int> keyToJumpMap;

        public IDocumentActionFormatter()
        {
            // Capacity 7 matches the seven entries. Each type's wire key and switch case are
            // equal; for example, SetNodeAction maps to (4, 4).
            this.typeToKeyAndJumpMap = new global::System.Collections.Generic.Dictionary<global::System.RuntimeTypeHandle, global::System.Collections.Generic.KeyValuePair<int, int>>(7, global::MessagePack.Internal.RuntimeTypeHandleEqualityComparer.Default)
            {
                { typeof(global::Callaro.Schema.SetDocumentAction).TypeHandle, new global::System.Collections.Generic.KeyValuePair<int, int>(0, 0) },
                { typeof(global::Callaro.Schema.SetMaterialAction).TypeHandle, new global::System.Collections.Generic.KeyValuePair<int, int>(1, 1) },
                { typeof(global::Callaro.Schema.SetTextureAction).TypeHandle, new global::System.Collections.Generic.KeyValuePair<int, int>(2, 2) },
                { typeof(global::Callaro.Schema.SetParameterAction).TypeHandle, new global::System.Collections.Generic.KeyValuePair<int, int>(3, 3) },
                { typeof(global::Callaro.Schema.SetNodeAction).TypeHandle, new global::System.Collections.Generic.KeyValuePair<int, int>(4, 4) },
                { typeof(global::Callaro.Schema.SetGeometryAction).TypeHandle, new global::System.Collections.Generic.KeyValuePair<int, int>(5, 5) },
                { typeof(global::Callaro.Schema.SetPropertiesAction).TypeHandle, new global::System.Collections.Generic.KeyValuePair<int, int>(6, 6) },
            };
            // The reverse map covers keys 0 to 6; a key stored in data must never be reused for a
            // different action type, or old data would load as the wrong class.
            this.keyToJumpMap = new global::System.Collections.Generic.Dictionary<int, int>(7)
            {
                { 0, 0 },
                { 1, 1 },
                { 2, 2 },
                { 3, 3 },
                { 4, 4 },
                { 5, 5 },
                { 6, 6 },
            };
        }

        /// <summary>
        /// Writes null, and any type not listed in the map, as nil; listed types become [key,
        /// body].
        /// </summary>
        public void Serialize(ref global::MessagePack.MessagePackWriter writer, global::Callaro.Schema.IDocumentAction value, global::MessagePack.MessagePackSerializerOptions options)
        {
            global::System.Collections.Generic.KeyValuePair<int, int> keyValuePair;
            // The map lookup uses the exact runtime type, so subclasses of the listed actions are
            // not matched.
            if (value != null && this.typeToKeyAndJumpMap.TryGetValue(value.GetType().TypeHandle, out keyValuePair))
            {
                writer.WriteArrayHeader(2);
                // The key is written before the body so that Deserialize can choose a formatter
                // before it reads the body.
                writer.WriteInt32(keyValuePair.Key);

                // For example, a SetTextureAction finds (2, 2), writes key 2 and then reaches case
                // 2, which casts the value and writes it with the SetTextureAction formatter.
                switch (keyValuePair.Value)
                {
                    case 0:
                        options.Resolver.GetFormatterWithVerify<global::Callaro.Schema.SetDocumentAction>().Serialize(ref writer, ((global::Callaro.Schema.SetDocumentAction)value), options);
                        break;
                    case 1:
                        options.Resolver.GetFormatterWithVerify<global::Callaro.Schema.SetMaterialAction>().Serialize(ref writer, ((global::Callaro.Schema.SetMaterialAction)value), options);
                        break;
                    case 2:
                        options.Resolver.GetFormatterWithVerify<global::Callaro.Schema.SetTextureAction>().Serialize(ref writer, ((global::Callaro.Schema.SetTextureAction)value), options);
                        break;
                    case 3:
                        options.Resolver.GetFormatterWithVerify<global::Callaro.Schema.SetParameterAction>().Serialize(ref writer, ((global::Callaro.Schema.SetParameterAction)value), options);
                        break;
                    case 4:
                        options.Resolver.GetFormatterWithVerify<global::Callaro.Schema.SetNodeAction>().Serialize(ref writer, ((global::Callaro.Schema.SetNodeAction)value), options);
                        break;
                    case 5:
                        options.Resolver.GetFormatterWithVerify<global::Callaro.Schema.SetGeometryAction>().Serialize(ref writer, ((global::Callaro.Schema.SetGeometryAction)value), options);
                        break;
                    case 6:
                        options.Resolver.GetFormatterWithVerify<global::Callaro.Schema.SetPropertiesAction>().Serialize(ref writer, ((global::Callaro.Schema.SetPropertiesAction)value), options);
                        break;
                    default:
                        break;
                }
            }
            else
            {
                // A nil written here reads back as a null action.
                writer.WriteNil();
            }
        }

        /// <summary>
        /// Checks the array shape, maps the key to a case and reads the body with that action
        /// type's formatter.
        /// </summary>
        public global::Callaro.Schema.IDocumentAction Deserialize(ref global::MessagePack.MessagePackReader reader, global::MessagePack.MessagePackSerializerOptions options)
        {
            if (reader.TryReadNil())
            {
                return null;
            }

            // A length other than two, such as a bare action object, throws before any depth is
            // counted.
            if (reader.ReadArrayHeader() != 2)
            {
                throw new global::System.InvalidOperationException("Invalid Union data was detected. Type:global::Callaro.Schema.IDocumentAction");
            }

            options.Security.DepthStep(ref reader);
            // The key is read as an int; for example, key 9 is not in keyToJumpMap, so the case
            // becomes -1 and the body is skipped.
            var key = reader.ReadInt32();
            int jumpTableKey;
            if (!this.keyToJumpMap.TryGetValue(key, out jumpTableKey))
            {
                jumpTableKey = -1;
            }

            // Null is the result for any key that has no case.
            global::Callaro.Schema.IDocumentAction result = default;
            switch (jumpTableKey)
            {
                case 0:
                    result = options.Resolver.GetFormatterWithVerify<global::Callaro.Schema.SetDocumentAction>().Deserialize(ref reader, options);
                    break;
                case 1:
                    result = options.Resolver.GetFormatterWithVerify<global::Callaro.Schema.SetMaterialAction>().Deserialize(ref reader, options);
                    break;
                case 2:
                    result = options.Resolver.GetFormatterWithVerify<global::Callaro.Schema.SetTextureAction>().Deserialize(ref reader, options);
                    break;
                case 3:
                    result = options.Resolver.GetFormatterWithVerify<global::Callaro.Schema.SetParameterAction>().Deserialize(ref reader, options);
                    break;
                case 4:
                    result = options.Resolver.GetFormatterWithVerify<global::Callaro.Schema.SetNodeAction>().Deserialize(ref reader, options);
                    break;
                case 5:
                    result = options.Resolver.GetFormatterWithVerify<global::Callaro.Schema.SetGeometryAction>().Deserialize(ref reader, options);
                    break;
                case 6:
                    result = options.Resolver.GetFormatterWithVerify<global::Callaro.Schema.SetPropertiesAction>().Deserialize(ref reader, options);
                    break;
                default:
                    // Skipping keeps the stream aligned when the data holds an action type this
                    // formatter does not know.
                    reader.Skip();
                    break;
            }

            // Restores the depth counted at DepthStep before the action is returned.
            reader.Depth--;
            return result;
        }


    }

}
