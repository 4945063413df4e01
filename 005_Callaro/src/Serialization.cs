using Callaro.Schema;
using MessagePack;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading.Tasks;

namespace Callaro
{
    /// <summary>
    /// The static constructor runs before any member here is used. It sets DefaultOptions for the
    /// whole process: generated formatters are tried first, with the standard resolver as fallback.
    /// </summary>
    public static class Serialization
    {
        static Serialization()
        {
            MessagePack.Resolvers.StaticCompositeResolver.Instance.Register(
                new IFormatterResolver[]
                {
                    MessagePack.Resolvers.GeneratedResolver.Instance, 
                    MessagePack.Resolvers.StandardResolver.Instance
                });

            MessagePackSerializer.DefaultOptions = MessagePackSerializerOptions
                .Standard.WithResolver(MessagePack.Resolvers.StaticCompositeResolver.Instance);
        }

        /// <summary>
        /// Header layout: 8-byte magic, 4-byte binary version, 4-byte header version, and a 4-byte
        /// count of extra bytes. BitConverter writes them in machine byte order.
        /// </summary>
        const UInt64 FGX_MAGIC = 0x6F6C6F66U;
        public const uint FGX_BINARY_VERSION = 1U;
        public const uint FGX_HEADER_VERSION = 1U;

        internal static IMessage Deserialize(ReadOnlyMemory<byte> data)
        {
            return MessagePackSerializer.Deserialize<IMessage>(data);
        }

        internal static IMessage Deserialize(byte[] data)
        {
            return MessagePackSerializer.Deserialize<IMessage>(data);
        }

        internal static IMessage Deserialize(Stream data)
        {
            return MessagePackSerializer.Deserialize<IMessage>(data);
        }

        internal static void Serialize(Stream stream, IMessage message)
        {
            MessagePackSerializer.Serialize(stream, message);
        }

        /// <summary>
        /// Produces the FGX header.
        /// </summary>
        static void WriteHead(Stream stream)
        {
            // 8 + 4 + 4 + 4 gives 20 bytes in total.
            stream.Write(BitConverter.GetBytes((UInt64)FGX_MAGIC), 0, 8);
            stream.Write(BitConverter.GetBytes(FGX_BINARY_VERSION), 0, 4);
            stream.Write(BitConverter.GetBytes(FGX_HEADER_VERSION), 0, 4);
            // The last field is the extra-byte count. Zero means ParseHead skips nothing after the
            // header.
            stream.Write(BitConverter.GetBytes(0U), 0, 4); // Added to fill out data.
        }

        /// <summary>
        /// On return the stream sits at the start of the MessagePack body. Skipping sets Position,
        /// so the stream must be seekable.
        /// </summary>
        static void ParseHead(Stream stream)
        {
            // 8 bytes: Magic. 4 bytes file version. 4 bytes header version. 4 bytes extra. 20 bytes total.
            byte[] buffer = new byte[8];
            stream.Read(buffer, 0, 8);
            
            if (BitConverter.ToUInt64(buffer, 0) != FGX_MAGIC)
            {
                throw new ArgumentException("Invalid file. Magic was not as expected.");
            }

            stream.Read(buffer, 0, 4);

            stream.Read(buffer, 0, 4);
            UInt32 headerVersion = BitConverter.ToUInt32(buffer, 0);

            stream.Read(buffer, 0, 4);
            UInt32 extraBytes = BitConverter.ToUInt32(buffer, 0);

            if (headerVersion > 1)
            {
                throw new ArgumentOutOfRangeException($"This file was produced by a newer version of Callaro. Found version {headerVersion} when the maximum supported is {FGX_HEADER_VERSION}.");
            }

            // Skip the zeroes used to pad out the header section.
            stream.Position += extraBytes;
        }

        /// <summary>
        /// Only Scene documents are saved, and a document with null Properties counts as Scene. If
        /// none qualify it throws before anything is written to the stream.
        /// </summary>
        public static async Task Save(this Session session, Stream stream)
        {
            var content = new FileBinaryContent()
            {
                Documents = session.Documents.Where((x) => (x.Value.Document.Properties?.Type ?? DocumentType.Scene) == DocumentType.Scene)
                .ToDictionary(kvp => kvp.Key, kvp => kvp.Value.Document)
            };

            if (content.Documents.Count == 0)
            {
                throw new ArgumentException("Can not save, no documents in session.");
            }

            WriteHead(stream);
            await MessagePackSerializer.SerializeAsync(stream, content);
        }

        /// <summary>
        /// Parses the FGX binary format.
        /// </summary>
        /// <param name="fgx">A stream that is initialized to the beginning of the data. For example,
        /// position should be zero for memory streams, etc.</param>
        /// <param name="documents">Dictionary of prepared documents. Each one of these is prepared to become
        /// part of a session.</param>
        /// <returns>True if the load succeeded.</returns>
        public static bool Load(Stream fgx, out Dictionary<string, DocumentManager> documents)
        {
            // The shown paths only return true. A bad header or body surfaces as an exception
            // instead.
            documents = new Dictionary<string, DocumentManager>();

            ParseHead(fgx);
            var unpacked = MessagePackSerializer.Deserialize<FileBinaryContent>(fgx);

            // These must be added at head so that we only reuse the ids one time -- since
            // server instances use a different counter from clients.
            foreach (var kvp in unpacked.Documents)
            {
                documents.Add(kvp.Key, new DocumentManager(kvp.Key, kvp.Value, null));
            }

            return true;
        }

    }
}
