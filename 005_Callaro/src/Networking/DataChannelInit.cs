namespace Callaro.Networking
{
    /// <summary>
    /// A simple structure to hold the configuration for a data channel
    /// </summary>
    internal struct DataChannelInit
    {
        /// <summary>
        /// Create a data channel initialization structure
        /// </summary>
        /// <param name="label">The user defined label</param>
        /// <param name="ordered">Specify whether messages should be guaranteed to be delivered in order</param>
        /// <param name="negotiated">Specify whether the other peer will explicitly create a corresponding channel</param>
        /// <param name="maxRetransmits">Specify a limit on the number of retransmits</param>
        /// <param name="maxPacketLifetime">Specify a limit on the time during which the DataChannel will attempt retransmissions</param>
        /// <param name="id">Specify the channel id</param>
        public DataChannelInit(string label, bool ordered = true, bool negotiated = false, ushort? maxRetransmits = null, ushort? maxPacketLifetime = null, ushort? id = null)
        {
            // The constructor always sets Ordered and Negotiated, so they are never null when
            // built this way. A default struct has them null and Label null.
            Label = label;
            Ordered = ordered;
            Negotiated = negotiated;
            // Null means no limit. The values are ushort, so each limit is at most 65535.
            MaxPacketLifetime = maxPacketLifetime;
            MaxRetransmits = maxRetransmits;
            // Null leaves the channel id unset.
            Id = id;
        }

        /// <summary>
        /// Specify a limit on the time during which the DataChannel will attempt retransmissions
        /// </summary>
        public ushort? MaxPacketLifetime { get; private set; }

        /// <summary>
        /// Specify a limit on the number of retransmits
        /// </summary>
        public ushort? MaxRetransmits { get; private set; }

        /// <summary>
        /// The user defined label
        /// </summary>
        public string Label { get; private set; }

        /// <summary>
        /// Specify whether the channel is created by the peer or whether the other peer will explicitly create the corresponding channel
        /// </summary>
        public bool? Negotiated { get; private set; }

        /// <summary>
        /// Specify the channel id
        /// </summary>
        public ushort? Id { get; private set; }

        /// <summary>
        /// Specify whether messages sent over this channel should be guaranteed to be delivered in order
        /// </summary>
        public bool? Ordered { get; private set; }
    }
}
