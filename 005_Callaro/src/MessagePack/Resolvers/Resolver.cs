/*
 * Maps Callaro.Schema types to MessagePack formatters, and defines formatters that store several
 * of those types as positional MessagePack arrays. A caller asks GeneratedResolver.Instance for a
 * formatter of T. The per-type cache asks the helper once, and the helper looks up the exact Type
 * in a table of integer keys, builds a formatter for keys that have a case, and returns null
 * otherwise. The object formatters write each instance as an array with fixed element positions
 * per type and read it back by position, skipping extra elements. Nested members are resolved
 * again through options.Resolver, so the resolver chain in the options supplies them.
 */
#pragma warning disable 105
using System;
using System.Collections.Generic;
using MessagePack;
using Callaro.Schema;

/// <summary>
/// Attribute with no members or state; any meaning it has comes only from where it is applied.
/// </summary>
internal class PreserveAttribute : global::System.Attribute
{
    public PreserveAttribute()
    {
    }
}

namespace MessagePack.Resolvers
{
    using System;
    using MessagePack;

    /// <summary>A generated IFormatterResolver.</summary>
	public class GeneratedResolver : global::MessagePack.IFormatterResolver
    {
        /// <summary>
        /// Single shared instance; the constructor is private, so every caller uses this object,
        /// and the formatter caching below is static and shared in any case.
        /// </summary>
        public static readonly global::MessagePack.IFormatterResolver Instance = new GeneratedResolver();

		private GeneratedResolver()
        {
		}

        /// <summary>
        /// Returns the cached formatter for T, which is null when the helper knows no formatter for
        /// T. The first call for a given T runs FormatterCache&lt;T&gt;'s static constructor, and
        /// later calls only read the field.
        /// </summary>
        public global::MessagePack.Formatters.IMessagePackFormatter<T> GetFormatter<T>()
        {
            return GeneratedResolver.FormatterCache<T>.Formatter;
        }

        /// <summary>
        /// Each T gets its own closed class, so the runtime runs the static constructor once per
        /// type and finishes it before Formatter is read, even with several threads. The helper's
        /// lookup therefore happens once per T, not once per call.
        /// </summary>
        private static class FormatterCache<T>
        {
            /// <summary>
            /// Stays null when the helper returns null, because the constructor returns early
            /// before assigning it.
            /// </summary>
            internal static readonly global::MessagePack.Formatters.IMessagePackFormatter<T> Formatter;

            static FormatterCache()
            {
                // Passes the runtime Type because the helper's table is keyed by Type and returns
                // object; for example, typeof(Button) maps to key 45 and yields a ButtonFormatter.
                var f = GeneratedResolverGetFormatterHelper.GetFormatter(typeof(T));
                if (f == null)
                {
                    return;
                }

                // The cast relies on the key's case building a formatter for exactly T:
                // typeof(Nullable<Vector3>) gives key 12 and a NullableFormatter<Vector3>, which
                // is an IMessagePackFormatter<Vector3?>.
                Formatter = (global::MessagePack.Formatters.IMessagePackFormatter<T>)f;
            }
        }
    }

    /// <summary>
    /// Static two-step lookup, from an exact Type to a small integer and from that integer to a new
    /// formatter instance; every FormatterCache&lt;T&gt; shares it.
    /// </summary>
    internal static class GeneratedResolverGetFormatterHelper
    {
		/// <summary>
		/// Keys run from 0 to 84 without gaps; each key is only a switch selector, and its number
		/// means nothing outside GetFormatter.
		/// </summary>
		static readonly global::System.Collections.Generic.Dictionary<global::System.Type, int> lookup;

		static GeneratedResolverGetFormatterHelper()
        {
            // Capacity 85 equals the number of entries, so filling the table never grows it.
            // Adding a type needs both a new entry here and a matching case in GetFormatter.
            lookup = new global::System.Collections.Generic.Dictionary<global::System.Type, int>(85)
            {
                {typeof(global::System.Nullable<global::Callaro.Schema.Color>), 0 },
                {typeof(global::System.Nullable<global::Callaro.Schema.ControllerType>), 1 },
                {typeof(global::System.Nullable<global::Callaro.Schema.DisplayMode>), 2 },
                {typeof(global::System.Nullable<global::Callaro.Schema.DocumentType>), 3 },
                {typeof(global::System.Nullable<global::Callaro.Schema.FeatureFlags>), 4 },
                {typeof(global::System.Nullable<global::Callaro.Schema.Handedness>), 5 },
                {typeof(global::System.Nullable<global::Callaro.Schema.HandType>), 6 },
                {typeof(global::Callaro.Schema.IDocumentAction[]), 7 },
                {typeof(global::System.Nullable<global::Callaro.Schema.InteractionType>), 8 },
                {typeof(global::System.Nullable<global::Callaro.Schema.InteractorType>), 9 },
                {typeof(global::System.Nullable<global::Callaro.Schema.TextJustification>), 10 },
                {typeof(global::System.Nullable<global::Callaro.Schema.TrackableType>), 11 },
                {typeof(global::System.Nullable<global::Callaro.Schema.Vector3>), 12 },
                {typeof(global::Callaro.Schema.Vector3[]), 13 },
                {typeof(global::System.Nullable<global::Callaro.Schema.Vector4>), 14 },
                {typeof(global::System.Collections.Generic.Dictionary<string, global::Callaro.Schema.Controller>), 15 },
                {typeof(global::System.Collections.Generic.Dictionary<string, global::Callaro.Schema.Document>), 16 },
                {typeof(global::System.Collections.Generic.Dictionary<string, global::Callaro.Schema.Hand>), 17 },
                {typeof(global::System.Collections.Generic.Dictionary<string, global::Callaro.Schema.IGeometry>), 18 },
                {typeof(global::System.Collections.Generic.Dictionary<string, global::Callaro.Schema.IMaterial>), 19 },
                {typeof(global::System.Collections.Generic.Dictionary<string, global::Callaro.Schema.INode>), 20 },
                {typeof(global::System.Collections.Generic.Dictionary<string, global::Callaro.Schema.Interactor>), 21 },
                {typeof(global::System.Collections.Generic.Dictionary<string, global::Callaro.Schema.IParameter>), 22 },
                {typeof(global::System.Collections.Generic.Dictionary<string, global::Callaro.Schema.ITexture>), 23 },
                {typeof(global::System.Collections.Generic.Dictionary<string, global::Callaro.Schema.Transform>), 24 },
                {typeof(global::Callaro.Schema.ComponentType), 25 },
                {typeof(global::Callaro.Schema.ControllerType), 26 },
                {typeof(global::Callaro.Schema.DisplayMode), 27 },
                {typeof(global::Callaro.Schema.DocumentType), 28 },
                {typeof(global::Callaro.Schema.FeatureFlags), 29 },
                {typeof(global::Callaro.Schema.Handedness), 30 },
                {typeof(global::Callaro.Schema.HandType), 31 },
                {typeof(global::Callaro.Schema.InteractionType), 32 },
                {typeof(global::Callaro.Schema.InteractorType), 33 },
                {typeof(global::Callaro.Schema.TextJustification), 34 },
                {typeof(global::Callaro.Schema.TrackableType), 35 },
                {typeof(global::Callaro.Schema.IControlMessage), 36 },
                {typeof(global::Callaro.Schema.IDocumentAction), 37 },
                {typeof(global::Callaro.Schema.IGeometry), 38 },
                {typeof(global::Callaro.Schema.IMaterial), 39 },
                {typeof(global::Callaro.Schema.IMessage), 40 },
                {typeof(global::Callaro.Schema.INode), 41 },
                {typeof(global::Callaro.Schema.IParameter), 42 },
                {typeof(global::Callaro.Schema.ITexture), 43 },
                {typeof(global::Callaro.Schema.AnchorNode), 44 },
                {typeof(global::Callaro.Schema.Button), 45 },
                {typeof(global::Callaro.Schema.Color), 46 },
                {typeof(global::Callaro.Schema.Controller), 47 },
                {typeof(global::Callaro.Schema.ControlMessage), 48 },
                {typeof(global::Callaro.Schema.Document), 49 },
                {typeof(global::Callaro.Schema.DocumentActionsMessage), 50 },
                {typeof(global::Callaro.Schema.DocumentProperties), 51 },
                {typeof(global::Callaro.Schema.FileBinaryContent), 52 },
                {typeof(global::Callaro.Schema.GeometryNode), 53 },
                {typeof(global::Callaro.Schema.Hand), 54 },
                {typeof(global::Callaro.Schema.InstanceReferenceNode), 55 },
                {typeof(global::Callaro.Schema.Interactor), 56 },
                {typeof(global::Callaro.Schema.JpgTexture), 57 },
                {typeof(global::Callaro.Schema.LayerNode), 58 },
                {typeof(global::Callaro.Schema.Light), 59 },
                {typeof(global::Callaro.Schema.Mesh), 60 },
                {typeof(global::Callaro.Schema.PbrMetallicRoughness), 61 },
                {typeof(global::Callaro.Schema.PngTexture), 62 },
                {typeof(global::Callaro.Schema.Points), 63 },
                {typeof(global::Callaro.Schema.Polyline), 64 },
                {typeof(global::Callaro.Schema.QuantizedArray), 65 },
                {typeof(global::Callaro.Schema.Select), 66 },
                {typeof(global::Callaro.Schema.SetDocumentAction), 67 },
                {typeof(global::Callaro.Schema.SetGeometryAction), 68 },
                {typeof(global::Callaro.Schema.SetMaterialAction), 69 },
                {typeof(global::Callaro.Schema.SetNodeAction), 70 },
                {typeof(global::Callaro.Schema.SetParameterAction), 71 },
                {typeof(global::Callaro.Schema.SetPropertiesAction), 72 },
                {typeof(global::Callaro.Schema.SetTextureAction), 73 },
                {typeof(global::Callaro.Schema.Slider), 74 },
                {typeof(global::Callaro.Schema.Text), 75 },
                {typeof(global::Callaro.Schema.Toggle), 76 },
                {typeof(global::Callaro.Schema.TrackableNode), 77 },
                {typeof(global::Callaro.Schema.Transform), 78 },
                {typeof(global::Callaro.Schema.UserProperties), 79 },
                {typeof(global::Callaro.Schema.UserState), 80 },
                {typeof(global::Callaro.Schema.UserStateMessage), 81 },
                {typeof(global::Callaro.Schema.Vector2), 82 },
                {typeof(global::Callaro.Schema.Vector3), 83 },
                {typeof(global::Callaro.Schema.Vector4), 84 },
            };
        }
        
        /// <summary>
        /// Returns a new formatter, typed as object, for a known type, or null. It is called once
        /// per type through FormatterCache&lt;T&gt;, so the new instance is not repeated for each
        /// serialization.
        /// </summary>
        internal static object GetFormatter(Type t)
        {
            int key;
            // Lookup is by exact Type equality, so a subclass of a listed class, an implementation
            // of a listed interface, or a List<Vector3> in place of Vector3[] finds no key.
            if (!lookup.TryGetValue(t, out key))
            {
                // The cache treats null here the same as null from the switch default: its
                // Formatter field stays null.
                return null;
            }

            // Keys whose generated formatter is not in the tree reach default and return null,
            // so the StandardResolver after this one in the composite serves those types.
            switch (key)
            {
                // A nullable formatter writes nil for a null value and otherwise hands the inner
                // value to the formatter the options resolver gives for the underlying type, such
                // as ColorFormatter for Color?.
                case 0: return new global::MessagePack.Formatters.NullableFormatter<global::Callaro.Schema.Color>();
                case 1: return new global::MessagePack.Formatters.NullableFormatter<global::Callaro.Schema.ControllerType>();
                case 2: return new global::MessagePack.Formatters.NullableFormatter<global::Callaro.Schema.DisplayMode>();
                case 3: return new global::MessagePack.Formatters.NullableFormatter<global::Callaro.Schema.DocumentType>();
                case 4: return new global::MessagePack.Formatters.NullableFormatter<global::Callaro.Schema.FeatureFlags>();
                case 5: return new global::MessagePack.Formatters.NullableFormatter<global::Callaro.Schema.Handedness>();
                case 6: return new global::MessagePack.Formatters.NullableFormatter<global::Callaro.Schema.HandType>();
                // IDocumentAction[] is written as an array, and each element goes through the
                // IDocumentAction formatter from key 37; DocumentActionsMessage.Actions uses this
                // pair.
                case 7: return new global::MessagePack.Formatters.ArrayFormatter<global::Callaro.Schema.IDocumentAction>();
                case 8: return new global::MessagePack.Formatters.NullableFormatter<global::Callaro.Schema.InteractionType>();
                case 9: return new global::MessagePack.Formatters.NullableFormatter<global::Callaro.Schema.InteractorType>();
                case 10: return new global::MessagePack.Formatters.NullableFormatter<global::Callaro.Schema.TextJustification>();
                case 11: return new global::MessagePack.Formatters.NullableFormatter<global::Callaro.Schema.TrackableType>();
                case 12: return new global::MessagePack.Formatters.NullableFormatter<global::Callaro.Schema.Vector3>();
                // Vector3[] elements go through the Vector3 formatter from key 83, so a Vector3[]
                // is written as an array of arrays.
                case 13: return new global::MessagePack.Formatters.ArrayFormatter<global::Callaro.Schema.Vector3>();
                case 14: return new global::MessagePack.Formatters.NullableFormatter<global::Callaro.Schema.Vector4>();
                // Dictionaries keyed by string use the library's map formatter, and both keys and
                // values are resolved through the options resolver, so Controller values reach
                // ControllerFormatter from key 47.
                case 15: return new global::MessagePack.Formatters.DictionaryFormatter<string, global::Callaro.Schema.Controller>();
                case 16: return new global::MessagePack.Formatters.DictionaryFormatter<string, global::Callaro.Schema.Document>();
                case 17: return new global::MessagePack.Formatters.DictionaryFormatter<string, global::Callaro.Schema.Hand>();
                case 18: return new global::MessagePack.Formatters.DictionaryFormatter<string, global::Callaro.Schema.IGeometry>();
                case 19: return new global::MessagePack.Formatters.DictionaryFormatter<string, global::Callaro.Schema.IMaterial>();
                case 20: return new global::MessagePack.Formatters.DictionaryFormatter<string, global::Callaro.Schema.INode>();
                case 21: return new global::MessagePack.Formatters.DictionaryFormatter<string, global::Callaro.Schema.Interactor>();
                case 22: return new global::MessagePack.Formatters.DictionaryFormatter<string, global::Callaro.Schema.IParameter>();
                case 23: return new global::MessagePack.Formatters.DictionaryFormatter<string, global::Callaro.Schema.ITexture>();
                case 24: return new global::MessagePack.Formatters.DictionaryFormatter<string, global::Callaro.Schema.Transform>();
                // From here on, cases create the formatters declared in the Callaro.Schema
                // formatter namespace below; keys 32 to 35, 38 to 43 and 55 to 82 have no case of
                // their own.
                case 25: return new global::MessagePack.Formatters.Callaro.Schema.ComponentTypeFormatter();
                case 26: return new global::MessagePack.Formatters.Callaro.Schema.ControllerTypeFormatter();
                case 27: return new global::MessagePack.Formatters.Callaro.Schema.DisplayModeFormatter();
                case 28: return new global::MessagePack.Formatters.Callaro.Schema.DocumentTypeFormatter();
                case 29: return new global::MessagePack.Formatters.Callaro.Schema.FeatureFlagsFormatter();
                case 30: return new global::MessagePack.Formatters.Callaro.Schema.HandednessFormatter();
                case 31: return new global::MessagePack.Formatters.Callaro.Schema.HandTypeFormatter();
                // Interface types get their own formatters here, so a member typed as
                // IControlMessage or IDocumentAction resolves to these, not to a concrete class
                // formatter.
                case 36: return new global::MessagePack.Formatters.Callaro.Schema.IControlMessageFormatter();
                case 37: return new global::MessagePack.Formatters.Callaro.Schema.IDocumentActionFormatter();
                case 44: return new global::MessagePack.Formatters.Callaro.Schema.AnchorNodeFormatter();
                case 45: return new global::MessagePack.Formatters.Callaro.Schema.ButtonFormatter();
                case 46: return new global::MessagePack.Formatters.Callaro.Schema.ColorFormatter();
                case 47: return new global::MessagePack.Formatters.Callaro.Schema.ControllerFormatter();
                case 48: return new global::MessagePack.Formatters.Callaro.Schema.ControlMessageFormatter();
                case 49: return new global::MessagePack.Formatters.Callaro.Schema.DocumentFormatter();
                case 50: return new global::MessagePack.Formatters.Callaro.Schema.DocumentActionsMessageFormatter();
                case 51: return new global::MessagePack.Formatters.Callaro.Schema.DocumentPropertiesFormatter();
                case 52: return new global::MessagePack.Formatters.Callaro.Schema.FileBinaryContentFormatter();
                case 53: return new global::MessagePack.Formatters.Callaro.Schema.GeometryNodeFormatter();
                case 54: return new global::MessagePack.Formatters.Callaro.Schema.HandFormatter();
                case 83: return new global::MessagePack.Formatters.Callaro.Schema.Vector3Formatter();
                case 84: return new global::MessagePack.Formatters.Callaro.Schema.Vector4Formatter();
                default: return null;
            }
        }
    }
}

#pragma warning disable 168, 219, 414


namespace MessagePack.Formatters.Callaro.Schema
{
    using System;
    using MessagePack;


    /// <summary>
    /// Stores an AnchorNode as a six-element array: Transform, Visible, Locked, ParentId, Color and
    /// Label, in that order. Position is the only link between a stored element and a property, so
    /// reordering the Serialize calls or the cases breaks reading of existing data. New properties
    /// go at the end.
    /// </summary>
    public sealed class AnchorNodeFormatter : global::MessagePack.Formatters.IMessagePackFormatter<global::Callaro.Schema.AnchorNode>
    {

        public void Serialize(ref MessagePackWriter writer, global::Callaro.Schema.AnchorNode value, MessagePackSerializerOptions options)
        {
            // A null node becomes nil, which Deserialize turns back into null before it touches
            // the depth counter.
            if (value == null)
            {
                writer.WriteNil();
                return;
            }

            // Read once per call; every nested member formatter comes from this resolver, not from
            // GeneratedResolver directly.
            var formatterResolver = options.Resolver;
            // The header count must match the number of Serialize calls that follow, six here, or
            // the element boundaries in the stream fall out of step.
            writer.WriteArrayHeader(6);
            formatterResolver.GetFormatterWithVerify<global::Callaro.Schema.Transform>().Serialize(ref writer, value.Transform, options);
            // Nullable<bool> writes nil when unset, so an absent Visible still fills its slot and
            // keeps later positions fixed.
            formatterResolver.GetFormatterWithVerify<global::System.Nullable<bool>>().Serialize(ref writer, value.Visible, options);
            formatterResolver.GetFormatterWithVerify<global::System.Nullable<bool>>().Serialize(ref writer, value.Locked, options);
            formatterResolver.GetFormatterWithVerify<string>().Serialize(ref writer, value.ParentId, options);
            formatterResolver.GetFormatterWithVerify<global::System.Nullable<global::Callaro.Schema.Color>>().Serialize(ref writer, value.Color, options);
            formatterResolver.GetFormatterWithVerify<string>().Serialize(ref writer, value.Label, options);
        }

        /// <summary>
        /// Reads the array Serialize wrote, by position. For a stored array of 8 elements, indices
        /// 0 to 5 fill properties and 6 and 7 are skipped. For 2 elements, only Transform and
        /// Visible are set and the rest keep their values from new AnchorNode().
        /// </summary>
        public global::Callaro.Schema.AnchorNode Deserialize(ref MessagePackReader reader, MessagePackSerializerOptions options)
        {
            if (reader.TryReadNil())
            {
                return null;
            }

            // Counts one nesting level against the options' security settings, which stop
            // deserialization with an exception past their maximum depth; the Depth-- before
            // return undoes this step.
            options.Security.DepthStep(ref reader);
            var formatterResolver = options.Resolver;
            // Expects an array header here; a stored value of another MessagePack type makes the
            // reader fail at this point.
            var length = reader.ReadArrayHeader();
            // The object is created first and filled in element order, so properties missing from
            // a short array stay at their defaults.
            var ____result = new global::Callaro.Schema.AnchorNode();

            // The loop runs over the stored count, not the six known fields, so old and new
            // layouts with fewer or more elements both read without error.
            for (int i = 0; i < length; i++)
            {
                switch (i)
                {
                    case 0:
                        ____result.Transform = formatterResolver.GetFormatterWithVerify<global::Callaro.Schema.Transform>().Deserialize(ref reader, options);
                        continue;
                    case 1:
                        ____result.Visible = formatterResolver.GetFormatterWithVerify<global::System.Nullable<bool>>().Deserialize(ref reader, options);
                        continue;
                    case 2:
                        ____result.Locked = formatterResolver.GetFormatterWithVerify<global::System.Nullable<bool>>().Deserialize(ref reader, options);
                        continue;
                    case 3:
                        ____result.ParentId = formatterResolver.GetFormatterWithVerify<string>().Deserialize(ref reader, options);
                        continue;
                    case 4:
                        ____result.Color = formatterResolver.GetFormatterWithVerify<global::System.Nullable<global::Callaro.Schema.Color>>().Deserialize(ref reader, options);
                        continue;
                    case 5:
                        ____result.Label = formatterResolver.GetFormatterWithVerify<string>().Deserialize(ref reader, options);
                        continue;
                    // Elements beyond the known six are read past and discarded, so data with
                    // extra trailing fields still loads.
                    default:
                        reader.Skip();
                        continue;
                }
            }

            // Restores the level that DepthStep added; this is reached only when every element was
            // read without an exception.
            reader.Depth--;
            return ____result;
        }
    }

    /// <summary>
    /// Three-element array of Name, Sort and Count, following the same positional rules as
    /// AnchorNodeFormatter: order is the format, missing trailing elements leave defaults, and
    /// extra ones are skipped.
    /// </summary>
    public sealed class ButtonFormatter : global::MessagePack.Formatters.IMessagePackFormatter<global::Callaro.Schema.Button>
    {

        public void Serialize(ref MessagePackWriter writer, global::Callaro.Schema.Button value, MessagePackSerializerOptions options)
        {
            if (value == null)
            {
                writer.WriteNil();
                return;
            }

            var formatterResolver = options.Resolver;
            writer.WriteArrayHeader(3);
            formatterResolver.GetFormatterWithVerify<string>().Serialize(ref writer, value.Name, options);
            // Sort is a nullable float and Count a nullable int; each writes nil when unset, so
            // Count stays at index 2.
            formatterResolver.GetFormatterWithVerify<global::System.Nullable<float>>().Serialize(ref writer, value.Sort, options);
            formatterResolver.GetFormatterWithVerify<global::System.Nullable<int>>().Serialize(ref writer, value.Count, options);
        }

        public global::Callaro.Schema.Button Deserialize(ref MessagePackReader reader, MessagePackSerializerOptions options)
        {
            if (reader.TryReadNil())
            {
                return null;
            }

            // Same depth bookkeeping as AnchorNodeFormatter, undone by the Depth-- before return.
            options.Security.DepthStep(ref reader);
            var formatterResolver = options.Resolver;
            var length = reader.ReadArrayHeader();
            var ____result = new global::Callaro.Schema.Button();

            // For a stored array of a name and 1.5, Name and Sort are set and Count keeps its
            // value from new Button().
            for (int i = 0; i < length; i++)
            {
                switch (i)
                {
                    case 0:
                        ____result.Name = formatterResolver.GetFormatterWithVerify<string>().Deserialize(ref reader, options);
                        continue;
                    case 1:
                        ____result.Sort = formatterResolver.GetFormatterWithVerify<global::System.Nullable<float>>().Deserialize(ref reader, options);
                        continue;
                    case 2:
                        ____result.Count = formatterResolver.GetFormatterWithVerify<global::System.Nullable<int>>().Deserialize(ref reader, options);
                        continue;
                    default:
                        reader.Skip();
                        continue;
                }
            }

            reader.Depth--;
            return ____result;
        }
    }

    /// <summary>
    /// Color is treated as a value type with four elements, R, G, B and A, and no nil form, so
    /// Serialize has no null check and Deserialize rejects nil.
    /// </summary>
    public sealed class ColorFormatter : global::MessagePack.Formatters.IMessagePackFormatter<global::Callaro.Schema.Color>
    {

        public void Serialize(ref MessagePackWriter writer, global::Callaro.Schema.Color value, MessagePackSerializerOptions options)
        {
            // The components are written directly with the writer rather than through the
            // resolver, so each uses the writer's own integer encoding.
            writer.WriteArrayHeader(4);
            writer.Write(value.R);
            writer.Write(value.G);
            writer.Write(value.B);
            writer.Write(value.A);
        }

        public global::Callaro.Schema.Color Deserialize(ref MessagePackReader reader, MessagePackSerializerOptions options)
        {
            if (reader.TryReadNil())
            {
                // A struct cannot be null, so nil in the stream ends deserialization with this
                // exception; a nil Color? is handled by the nullable formatter from key 0 and
                // never reaches here.
                throw new InvalidOperationException("typecode is null, struct not supported");
            }

            options.Security.DepthStep(ref reader);
            var length = reader.ReadArrayHeader();
            var ____result = new global::Callaro.Schema.Color();

            // Each element is read as a byte. A stored array of 255, 0 and 0 sets R, G and B,
            // while A keeps whatever new Color() gives.
            for (int i = 0; i < length; i++)
            {
                switch (i)
                {
                    case 0:
                        ____result.R = reader.ReadByte();
                        // break leaves only the switch, so the loop goes on exactly as with
                        // continue in the other formatters.
                        break;
                    case 1:
                        ____result.G = reader.ReadByte();
                        break;
                    case 2:
                        ____result.B = reader.ReadByte();
                        break;
                    case 3:
                        ____result.A = reader.ReadByte();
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

    /// <summary>
    /// Stores the enum as its numeric value in one MessagePack integer; no member names are
    /// written.
    /// </summary>
    public sealed class ComponentTypeFormatter : global::MessagePack.Formatters.IMessagePackFormatter<global::Callaro.Schema.ComponentType>
    {

        public void Serialize(ref MessagePackWriter writer, global::Callaro.Schema.ComponentType value, MessagePackSerializerOptions options)
        {
            // Cast to Byte before writing, so the value goes out as a byte-sized integer; for
            // example, 3 becomes the single byte 0x03, a positive fixint.
            writer.Write((Byte)value);
            return;
        }

        public global::Callaro.Schema.ComponentType Deserialize(ref MessagePackReader reader, MessagePackSerializerOptions options)
        {
            // Reads back the byte-sized integer and casts it to the enum without checking that the
            // number is a defined member.
            return (global::Callaro.Schema.ComponentType)reader.ReadByte();
        }
    }

    /// <summary>
    /// Three-element array of Type, Pose and Handedness; Type and Handedness are nullable enums
    /// whose nullable formatters, keys 1 and 5, write nil or the enum value.
    /// </summary>
    public sealed class ControllerFormatter : global::MessagePack.Formatters.IMessagePackFormatter<global::Callaro.Schema.Controller>
    {

        public void Serialize(ref MessagePackWriter writer, global::Callaro.Schema.Controller value, MessagePackSerializerOptions options)
        {
            if (value == null)
            {
                writer.WriteNil();
                return;
            }

            var formatterResolver = options.Resolver;
            writer.WriteArrayHeader(3);
            // ControllerType? goes to the nullable formatter from key 1, which for a present value
            // asks the resolver for the ControllerType formatter from key 26 and writes an Int32.
            formatterResolver.GetFormatterWithVerify<global::System.Nullable<global::Callaro.Schema.ControllerType>>().Serialize(ref writer, value.Type, options);
            formatterResolver.GetFormatterWithVerify<global::Callaro.Schema.Transform>().Serialize(ref writer, value.Pose, options);
            formatterResolver.GetFormatterWithVerify<global::System.Nullable<global::Callaro.Schema.Handedness>>().Serialize(ref writer, value.Handedness, options);
        }

        public global::Callaro.Schema.Controller Deserialize(ref MessagePackReader reader, MessagePackSerializerOptions options)
        {
            if (reader.TryReadNil())
            {
                return null;
            }

            options.Security.DepthStep(ref reader);
            var formatterResolver = options.Resolver;
            var length = reader.ReadArrayHeader();
            var ____result = new global::Callaro.Schema.Controller();

            for (int i = 0; i < length; i++)
            {
                switch (i)
                {
                    case 0:
                        ____result.Type = formatterResolver.GetFormatterWithVerify<global::System.Nullable<global::Callaro.Schema.ControllerType>>().Deserialize(ref reader, options);
                        continue;
                    case 1:
                        // Pose is read with the Transform formatter that options.Resolver
                        // supplies, the same one Serialize used for Pose.
                        ____result.Pose = formatterResolver.GetFormatterWithVerify<global::Callaro.Schema.Transform>().Deserialize(ref reader, options);
                        continue;
                    case 2:
                        ____result.Handedness = formatterResolver.GetFormatterWithVerify<global::System.Nullable<global::Callaro.Schema.Handedness>>().Deserialize(ref reader, options);
                        continue;
                    default:
                        reader.Skip();
                        continue;
                }
            }

            reader.Depth--;
            return ____result;
        }
    }

    /// <summary>
    /// Stores the enum as an Int32, and writer.Write picks the shortest MessagePack integer form,
    /// so 2 becomes 0x02 and -1 becomes 0xff.
    /// </summary>
    public sealed class ControllerTypeFormatter : global::MessagePack.Formatters.IMessagePackFormatter<global::Callaro.Schema.ControllerType>
    {

        public void Serialize(ref MessagePackWriter writer, global::Callaro.Schema.ControllerType value, MessagePackSerializerOptions options)
        {
            writer.Write((Int32)value);
            return;
        }

        public global::Callaro.Schema.ControllerType Deserialize(ref MessagePackReader reader, MessagePackSerializerOptions options)
        {
            // The cast does not check that the number is a defined member, so unknown values pass
            // through as plain numbers.
            return (global::Callaro.Schema.ControllerType)reader.ReadInt32();
        }
    }

    /// <summary>
    /// One-element array wrapping Data, an IControlMessage; the IControlMessage formatter from key
    /// 36 writes and reads whatever Data holds.
    /// </summary>
    public sealed class ControlMessageFormatter : global::MessagePack.Formatters.IMessagePackFormatter<global::Callaro.Schema.ControlMessage>
    {

        public void Serialize(ref MessagePackWriter writer, global::Callaro.Schema.ControlMessage value, MessagePackSerializerOptions options)
        {
            if (value == null)
            {
                writer.WriteNil();
                return;
            }

            var formatterResolver = options.Resolver;
            writer.WriteArrayHeader(1);
            // Even a null Data takes one slot, as whatever the IControlMessage formatter writes
            // for null, so the array always has one element.
            formatterResolver.GetFormatterWithVerify<global::Callaro.Schema.IControlMessage>().Serialize(ref writer, value.Data, options);
        }

        public global::Callaro.Schema.ControlMessage Deserialize(ref MessagePackReader reader, MessagePackSerializerOptions options)
        {
            if (reader.TryReadNil())
            {
                return null;
            }

            options.Security.DepthStep(ref reader);
            var formatterResolver = options.Resolver;
            var length = reader.ReadArrayHeader();
            var ____result = new global::Callaro.Schema.ControlMessage();

            for (int i = 0; i < length; i++)
            {
                switch (i)
                {
                    case 0:
                        // An empty stored array leaves Data at its value from new
                        // ControlMessage().
                        ____result.Data = formatterResolver.GetFormatterWithVerify<global::Callaro.Schema.IControlMessage>().Deserialize(ref reader, options);
                        continue;
                    default:
                        reader.Skip();
                        continue;
                }
            }

            reader.Depth--;
            return ____result;
        }
    }

    /// <summary>
    /// Same Int32 encoding as ControllerTypeFormatter, applied to DisplayMode: the numeric value is
    /// written and read back with an unchecked cast.
    /// </summary>
    public sealed class DisplayModeFormatter : global::MessagePack.Formatters.IMessagePackFormatter<global::Callaro.Schema.DisplayMode>
    {

        public void Serialize(ref MessagePackWriter writer, global::Callaro.Schema.DisplayMode value, MessagePackSerializerOptions options)
        {
            writer.Write((Int32)value);
            return;
        }

        public global::Callaro.Schema.DisplayMode Deserialize(ref MessagePackReader reader, MessagePackSerializerOptions options)
        {
            return (global::Callaro.Schema.DisplayMode)reader.ReadInt32();
        }
    }

    /// <summary>
    /// Three-element array of Id, IsRemoteChange and Actions, with the same positional read and
    /// write rules as the other object formatters.
    /// </summary>
    public sealed class DocumentActionsMessageFormatter : global::MessagePack.Formatters.IMessagePackFormatter<global::Callaro.Schema.DocumentActionsMessage>
    {

        public void Serialize(ref MessagePackWriter writer, global::Callaro.Schema.DocumentActionsMessage value, MessagePackSerializerOptions options)
        {
            if (value == null)
            {
                writer.WriteNil();
                return;
            }

            var formatterResolver = options.Resolver;
            writer.WriteArrayHeader(3);
            formatterResolver.GetFormatterWithVerify<string>().Serialize(ref writer, value.Id, options);
            formatterResolver.GetFormatterWithVerify<global::System.Nullable<bool>>().Serialize(ref writer, value.IsRemoteChange, options);
            // Actions goes through ArrayFormatter<IDocumentAction> from key 7, which writes nil
            // for a null array and sends each element through the IDocumentAction formatter from
            // key 37.
            formatterResolver.GetFormatterWithVerify<global::Callaro.Schema.IDocumentAction[]>().Serialize(ref writer, value.Actions, options);
        }

        public global::Callaro.Schema.DocumentActionsMessage Deserialize(ref MessagePackReader reader, MessagePackSerializerOptions options)
        {
            if (reader.TryReadNil())
            {
                return null;
            }

            options.Security.DepthStep(ref reader);
            var formatterResolver = options.Resolver;
            var length = reader.ReadArrayHeader();
            var ____result = new global::Callaro.Schema.DocumentActionsMessage();

            for (int i = 0; i < length; i++)
            {
                switch (i)
                {
                    case 0:
                        ____result.Id = formatterResolver.GetFormatterWithVerify<string>().Deserialize(ref reader, options);
                        continue;
                    case 1:
                        ____result.IsRemoteChange = formatterResolver.GetFormatterWithVerify<global::System.Nullable<bool>>().Deserialize(ref reader, options);
                        continue;
                    case 2:
                        // A nil stored at this position yields a null Actions array rather than an
                        // empty one.
                        ____result.Actions = formatterResolver.GetFormatterWithVerify<global::Callaro.Schema.IDocumentAction[]>().Deserialize(ref reader, options);
                        continue;
                    default:
                        reader.Skip();
                        continue;
                }
            }

            // Depth is restored only after all three positions and any skipped extra elements have
            // been consumed.
            reader.Depth--;
            return ____result;
        }
    }

}

#pragma warning restore 168, 219, 414
#pragma warning restore 162
