using Callaro.Schema;
using Microsoft.Extensions.Logging;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Runtime;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;

namespace Callaro
{
    /// <summary>
    /// Splits serialized messages into packets of at most MAX_FRAGMENT_SIZE bytes, each with a
    /// one-byte PackageType header. It also rebuilds received packets into messages, which it
    /// raises through MessageReady in arrival order. Assemble keeps partial messages in fields
    /// without locking, so it expects one packet at a time, in send order.
    /// </summary>
    internal class Packager
    {
        /// <summary>
        /// The maximum allowable size of a fragment before it becomes too large.
        /// 
        /// The maximum message size for WebRTC is 262,144 bytes. Empirically,
        /// a value of 15,000 was effective. If received values seem incomplete,
        /// try reducing this value one at a time.
        /// </summary>
        const int MAX_FRAGMENT_SIZE = 15_000;

        /// <summary>
        /// The maximum allowable size allocation for the packet type.
        /// </summary>
        const int HEADER_SIZE = 1;

        /// <summary>
        /// This is the value of packet[0], and sender and receiver must agree on the numbers.
        /// Assemble drops any packet whose first byte is not defined here.
        /// </summary>
        public enum PackageType : byte
        {
            /// <summary>
            /// The packet represents a complete message.
            /// </summary>
            Complete = 0,
            /// <summary>
            /// The packet represents a fragment of a message. Not the last fragment.
            /// </summary>
            OrderedFragment = 1,
            /// <summary>
            /// The packet represents a fragment of a message. It is the last fragment
            /// in the message.
            /// </summary>
            LastOrderedFragment = 2,

            /// <summary>
            /// The packet represents a complete message that is GZip compressed.
            /// </summary>
            CompleteGZip = 3,
            /// <summary>
            /// The packet represents a fragment of a message. Not the last fragment.
            /// The message is GZip compressed.
            /// </summary>
            OrderedFragmentGZip = 4,
            /// <summary>
            /// The packet represents a fragment of a message. It is the last fragment
            /// in the message. The message is GZip compressed.
            /// </summary>
            LastOrderedFragmentGZip = 5,
        }

        private static readonly ILogger Log = LogFactory.CreateLogger<Packager>();

        /// <summary>
        /// Holds ReadOnlyMemory&lt;byte&gt;, byte[] or Stream items. Any other item is logged as an
        /// error by the worker.
        /// </summary>
        readonly ConcurrentQueue<object> messageQueue = new ConcurrentQueue<object>();

        /// <summary>
        /// This event is raised whenever a message has been deserialized. Note that the event is raised
        /// from an arbitrary thread context.
        /// </summary>
        public event EventHandler<IMessage> MessageReady;

        /// <summary>
        /// The current task run by the Packager, which services a queue of messages
        /// and raises the MessageReady event as new messages arrive.
        /// </summary>
        private Task currentTask;

        /// <summary>
        /// Raises the MessageReady event asynchronously. Although it returns quickly,
        /// doesn't immediately assemble the packages contained in 'packets'.
        /// </summary>
        /// <param name="msg"></param>
        public void RaiseMessageReadyAsync(object msg)
        {
            messageQueue.Enqueue(msg);

            // The worker finds the queue empty and clears the task under the same lock, so a
            // message queued meanwhile either is taken by it or starts a new one.
            lock (messageQueue)
            if (currentTask == null || currentTask.IsCompleted)
            {
                // At most one worker runs at a time. Handlers therefore run on a pool thread, one
                // message after another in enqueue order, and a throwing handler is logged without
                // stopping the loop.
                currentTask = Task.Factory.StartNew(() => {
                    while (true)
                    {
                        object queued;
                        lock (messageQueue)
                        {
                            // Mark as complete if we hit a gap.
                            if (!messageQueue.TryDequeue(out queued)) { currentTask = null; return; }
                        }
                        try
                        {
                            switch (queued)
                            {
                                case ReadOnlyMemory<byte> bytes:
                                    MessageReady?.Invoke(this, Serialization.Deserialize(bytes));
                                    break;
                                case byte[] bytes:
                                    MessageReady?.Invoke(this, Serialization.Deserialize(bytes));
                                    break;
                                // The worker owns queued streams. Assemble drops its own reference
                                // after enqueueing, so disposing here cannot affect a message
                                // still being assembled.
                                case Stream stream:
                                    MessageReady?.Invoke(this, Serialization.Deserialize(stream));
                                    // Always dispose this type of stream upon completion, because it
                                    // is "stand alone." We do this to free memory in a timely fashion.
                                    stream.Dispose();
                                    break;
                                default:
                                    throw new ArgumentException($"Expected a stream or byte array, got {queued?.GetType()}");
                            }
                        }
                        catch (Exception e)
                        {
                            Log.LogError($"An exception occurred while executing the {nameof(MessageReady)} event: {e}", e);
                        }
                    }
                });
            }
        }

        /// <summary>
        /// Payloads up to 14,999 bytes, measured after compression when gzip is on, become one
        /// Complete packet. Larger ones are cut into chunks of 14,999 bytes. For example, 40,000
        /// bytes gives packets carrying 14,999, 14,999 and 10,002 bytes, and only the last is
        /// marked Last. An empty payload gives one 1-byte packet.
        /// </summary>
        public static byte[][] Fragment(IMessage message, bool gzip = true)
        {
            using (var memStream = new MemoryStream())
            {
                if (gzip)
                {
                    using (var gzipStream = new GZipStream(memStream, System.IO.Compression.CompressionLevel.Fastest, leaveOpen: true))
                    {
                        Serialization.Serialize(gzipStream, message);
                        gzipStream.Flush();
                    }
                }
                else
                {
                    Serialization.Serialize(memStream, message);
                }

                // Length is read only after the using block has disposed the GZipStream, which
                // writes its final block. leaveOpen keeps memStream usable for this.
                var totalBytes = memStream.Length;
                memStream.Position = 0;

                // Allows early exit for small messages.
                if (totalBytes + HEADER_SIZE <= MAX_FRAGMENT_SIZE)
                {
                    var output = new byte[totalBytes + 1];
                    // It's a one well-formed package.
                    output[0] = gzip ? (byte)PackageType.CompleteGZip : (byte)PackageType.Complete;
                    memStream.Read(output, 1, (int)totalBytes);
                    return new byte[1][] { output };
                }

                var fragments = new List<byte[]>();

                for (int i = 0; i < totalBytes;)
                {
                    // If this is big enough for seven balloons and a dog it's too big for Callaro.
                    // Allow reallocating fragment though so the array size does not constantly
                    // go in and out of SOH.
                    int remainingBytes = (int)(totalBytes - i);
                    // One byte of each packet is kept for the header, so no packet exceeds
                    // MAX_FRAGMENT_SIZE.
                    int copyBytes = Math.Min(MAX_FRAGMENT_SIZE - 1, remainingBytes);
                    var fragment = new byte[copyBytes + 1];
                    // Compose the package.
                    if (remainingBytes - copyBytes == 0)
                    {
                        fragment[0] = gzip ? (byte)PackageType.LastOrderedFragmentGZip : (byte)PackageType.LastOrderedFragment;
                    }
                    else
                    {
                        fragment[0] = gzip ? (byte)PackageType.OrderedFragmentGZip : (byte)PackageType.OrderedFragment;
                    }
                    memStream.Read(fragment, 1, copyBytes);
                    i += copyBytes;
                    fragments.Add(fragment);
                }
                return fragments.ToArray();
            }
        }

        /// <summary>
        /// inputStream gathers compressed fragments, and outputStream gathers plain fragments or
        /// the decompressed result. Both are null between messages and are created on demand.
        /// </summary>
        private MemoryStream inputStream;
        private MemoryStream outputStream;

        private void SetupGZipStreams(PackageType type)
        {
            switch (type)
            {
                case PackageType.LastOrderedFragmentGZip:
                case PackageType.OrderedFragmentGZip:
                case PackageType.CompleteGZip:
                    if (inputStream == null)
                    {
                        inputStream = new MemoryStream(MAX_FRAGMENT_SIZE);
                    }

                    if (outputStream == null)
                    {
                        // This could be really big, or not.
                        outputStream = new MemoryStream(MAX_FRAGMENT_SIZE * 4);
                    }
                    break;
            }
        }

        /// <summary>
        /// packet must contain at least the header byte. The payload is everything after it.
        /// </summary>
        public void Assemble(byte[] packet)
        {
            // packet[0] is a byte, which matches the enum's underlying type, as Enum.IsDefined
            // requires.
            if (!Enum.IsDefined(typeof(PackageType), packet[0]))
            {
                Log.LogError("Received a package of an unrecognised type.");
                return;
            }

            PackageType type = (PackageType)packet[0];

            // Handle GZip streams.
            switch (type)
            {
                case PackageType.CompleteGZip:
                case PackageType.LastOrderedFragmentGZip:
                case PackageType.OrderedFragmentGZip:
                    SetupGZipStreams(type);

                    // Gzip packets are fully handled here. The switch below has no gzip cases, so
                    // they fall through it untouched.
                    switch (type)
                    {
                        case (PackageType.OrderedFragmentGZip):
                            // Just append the message to the stream and wait for more.
                            inputStream.Write(packet, 1, packet.Length - 1);
                            return;
                        case PackageType.CompleteGZip:
                        case PackageType.LastOrderedFragmentGZip:
                            inputStream.Write(packet, 1, packet.Length - 1);
                            try
                            {
                                using (var gzip = new GZipStream(inputStream, CompressionMode.Decompress, leaveOpen: true))
                                {
                                    // Writing left the position at the end, and GZipStream reads
                                    // from the current position. It has not read yet, so rewinding
                                    // after construction still works.
                                    inputStream.Position = 0;
                                    gzip.CopyTo(outputStream);
                                    gzip.Close();
                                    // Reset streams.
                                    inputStream.Position = 0;
                                    outputStream.Position = 0;

                                    RaiseMessageReadyAsync(outputStream);
                                }
                            }
                            catch (Exception ex)
                            {
                                Log.LogError($"An exception occurred while decompressing a message: {ex}", ex);
                                outputStream?.Dispose();
                                inputStream?.Dispose();
                            }
                            finally
                            {
                                // The next gzip message always starts with fresh streams. On
                                // success outputStream now belongs to the worker queue.
                                outputStream = null;
                                inputStream = null;
                            }
                            break;
                    }
                    break;
            }

            // Handle complete/fragmented messages.
            switch (type)
            {
                case PackageType.Complete:
                    // This wraps packet without copying, so the caller must not reuse that array
                    // until the worker has deserialized it.
                    var readOnlyMemory = new ReadOnlyMemory<byte>(packet, 1, packet.Length - 1);
                    RaiseMessageReadyAsync(readOnlyMemory);
                    break;

                case PackageType.OrderedFragment:
                    if (outputStream == null)
                    {
                        outputStream = new MemoryStream(MAX_FRAGMENT_SIZE);
                    }

                    outputStream.Write(packet, 1, packet.Length - 1);
                    break;

                case PackageType.LastOrderedFragment:
                    if (outputStream == null)
                    {
                        outputStream = new MemoryStream(MAX_FRAGMENT_SIZE);
                    }

                    outputStream.Write(packet, 1, packet.Length - 1);
                    outputStream.Position = 0;
                    RaiseMessageReadyAsync(outputStream);
                    // Ownership passes to the worker. The next OrderedFragment starts a new
                    // stream.
                    outputStream = null;
                    break;
            }
        }
    }
}
