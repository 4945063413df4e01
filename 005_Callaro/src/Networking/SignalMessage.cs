/*
 * Defines the JSON messages sent to and from the signaling server and how they are serialized.
 * Every message carries object_type, written as the enum member's name. On reading,
 * SignalConverter looks at object_type first, builds the matching subclass through Create, then
 * fills in its fields. On writing, plain serialization is used, skipping null fields and writing
 * enums as strings. ConnectionRequest is not sent as a message; it is flattened into the URL query
 * string used to open the connection.
 */
#nullable enable

using Newtonsoft.Json;
using Newtonsoft.Json.Converters;
using System;
using System.Collections.Generic;
using System.Linq;

using SIPSorcery.Net;
using Microsoft.Extensions.Logging;
using Newtonsoft.Json.Linq;
using Callaro.Schema;

namespace Callaro.Networking
{
    /// <summary>
    /// Member names are the exact strings that appear in object_type on the wire, so renaming a
    /// member changes the protocol.
    /// </summary>
    [Preserve]
    enum SignalType
    {
        // Server
        ice_credentials, 
        client_list, 

        // Forwarded to peer
        ice_candidate,
        local_description, 

        ping,
    }

    [Preserve]
    public class ClientInfo
    {
        public string? device_name;
        public string? session_id;
        /// <summary>
        /// Written as the member name, for example "HoloLens2", rather than its number.
        /// </summary>
        [JsonConverter(typeof(StringEnumConverter))]
        public DeviceType device_type;
    }

    [Preserve]
    public class ConnectionRequest : ClientInfo
    {
        public string? room_id;
        public string? model_id;

        public string device_id, device_model;
        /// <summary>
        /// Sent with every request unless the caller changes it.
        /// </summary>
        public string request_version = "3";

        public string app_name, app_version, operating_system;
        public string? api_key, iap_product_id;

        /// <summary>
        /// Round-trips through JSON to get a flat dictionary of name-value pairs, including
        /// inherited ClientInfo fields. It drops null entries and percent-escapes values; for
        /// example, device_name "My Phone" becomes device_name=My%20Phone.
        /// </summary>
        public string ToQueryString()
        {
            var dict = JsonConvert.DeserializeObject<Dictionary<string, string>>(JsonConvert.SerializeObject(this))!;
            return string.Join("&", dict.Where(x => x.Value != null).Select(x => x.Key + "=" + System.Uri.EscapeDataString(x.Value)));
        }
    }

    [Preserve]
    public class ServerLinkResponse
    {
        public string? destination;
        public string? type;
        public string? data;
        public string? link_id;
        public long expires_at;
    }

    [Preserve]
    public class ServerAuthResponse
    {
        public string license;
        public string message;
    }

    [Preserve]
    class ClientListMessage : SignalMessage
    {
        public ClientListMessage()
        {
            object_type = SignalType.client_list;
        }

        public ClientInfo[] items;

        public override string ToString()
        {
            // For example, a list of three clients prints as "SignalMessage (client_list) (3)"; a
            // null items array prints "(null)".
            return base.ToString() + " (" + (items?.Length.ToString() ?? "null") + ")";
        }
    }

    [Preserve]
    abstract class SignalPeerMessage : SignalMessage
    {
        /// <summary>
        /// Signaler looks up the receiving Peer by source. destination is the remote session id the
        /// message is addressed to.
        /// </summary>
        public string? source;
        public string? destination;
    }

    [Preserve]
    class IceCredentialsMessage : SignalMessage
    {
        public IceCredentialsMessage()
        {
            object_type = SignalType.ice_credentials;
        }

        public IceCredential[] credentials;
    }

    [Preserve]
    class PingMessage : SignalMessage
    {
        public PingMessage()
        {
            object_type = SignalType.ping;
        }
    }

    /// <summary>
    /// Signaler turns each entry in urls into its own RTCIceServer, each sharing the same username
    /// and credential.
    /// </summary>
    [Preserve]
    class IceCredential // corresponds directly to RTCIceServer
    {
        public string[] urls;
        public string credential;
        public string username;
        public string credentialType;
    }

    [Preserve]
    class IceCandidateMessage : SignalPeerMessage
    {
        public IceCandidateMessage()
        {
            object_type = SignalType.ice_candidate;
        }

        public RTCIceCandidateInit? candidate;
    }

    [Preserve]
    class LocalDescriptionMessage : SignalPeerMessage
    {
        public LocalDescriptionMessage()
        {
            object_type = SignalType.local_description;
        }

        public RTCSessionDescriptionInit? description;
    }

    [Preserve]
    abstract class SignalMessage
    {
        /// <summary>
        /// Used for writing. It omits SignalConverter, which refuses to write.
        /// </summary>
        private static readonly JsonSerializerSettings serializationSettings = new()
        {
            NullValueHandling = NullValueHandling.Ignore,
            Converters = new List<JsonConverter> { new StringEnumConverter() },
        };

        /// <summary>
        /// Used for reading. SignalConverter must be present to pick the concrete subclass for the
        /// abstract SignalMessage.
        /// </summary>
        private static readonly JsonSerializerSettings deSerializationSettings = new()
        {
            NullValueHandling = NullValueHandling.Ignore,
            Converters = new List<JsonConverter> { new SignalConverter(), new StringEnumConverter() },
        };

        class SignalConverter : JsonConverter
        {
            private static readonly ILogger Log = LogFactory.CreateLogger<SignalConverter>();

            public override bool CanWrite => false;
            public override bool CanRead => true;

            /// <summary>
            /// Matches only the abstract base type. When serializer.Populate fills a concrete
            /// subclass, this converter is not applied again, so there is no recursion.
            /// </summary>
            public override bool CanConvert(Type objectType) => objectType == typeof(SignalMessage);

            public override void WriteJson(JsonWriter writer, object value, JsonSerializer serializer)
            {
                throw new InvalidOperationException("Use default serialization.");
            }

            public override object? ReadJson(JsonReader reader, Type? objectType, object? existingValue, JsonSerializer serializer)
            {
                var jo = JObject.Load(reader);
                // A missing object_type key throws here. Enum.TryParse also accepts numeric text,
                // so "2" maps to ice_candidate, while an undefined number such as "99" parses but
                // then makes Create throw.
                if (Enum.TryParse(jo["object_type"]!.Value<string>(), out SignalType type))
                {
                    var item = SignalMessage.Create(type);
                    serializer.Populate(jo.CreateReader(), item);
                    return item;
                }

                Log.LogError("Received an unrecognised message type");
                return null;
            }
        }

        public SignalType object_type;

        /// <summary>
        /// Returns null when object_type names no known SignalType.
        /// </summary>
        internal static SignalMessage Deserialize(string serialized)
        {
            var result = JsonConvert.DeserializeObject<SignalMessage>(serialized, deSerializationSettings);
            return result;
        }

        public static string Serialize(SignalMessage signal)
        {
            var output = JsonConvert.SerializeObject(signal, serializationSettings);
            return output;
        }

        public override string ToString() => $"SignalMessage ({object_type})";

        /// <summary>
        /// Each constructor already sets object_type. Populate then overwrites it, along with the
        /// other fields, from the JSON.
        /// </summary>
        public static SignalMessage Create(SignalType type)
        {
            return type switch
            {
                SignalType.client_list => new ClientListMessage(),
                SignalType.ice_candidate => new IceCandidateMessage(),
                SignalType.ice_credentials => new IceCredentialsMessage(),
                SignalType.local_description => new LocalDescriptionMessage(),
                SignalType.ping => new PingMessage(),
                _ => throw new ArgumentException($"No creator for signal type {type}"),
            };
        }
    }
}
