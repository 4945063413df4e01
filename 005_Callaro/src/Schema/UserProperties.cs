using MessagePack;

namespace Callaro.Schema
{
    /// <summary>
    /// Session treats a null IncomingFeatures as no features, so that client gets no user or
    /// document frames.
    /// </summary>
    [MessagePackObject(false)]
    public class UserProperties : IControlMessage
    {
        /// <summary>
        /// Properties read by the local peer.
        /// </summary>
        [Key(0)]
        public FeatureFlags? OutgoingFeatures { get; set; }

        /// <summary>
        /// Properties read by the remote peer.
        /// </summary>
        [Key(1)]
        public FeatureFlags? IncomingFeatures { get; set; }
    }
}
