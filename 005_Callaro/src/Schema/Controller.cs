using MessagePack;

namespace Callaro.Schema
{
    /// <summary>
    /// State of a controller used by a device in a session
    /// </summary>
    [MessagePackObject(false)]
    public class Controller
    {
        /// <summary>
        /// The type of controller
        /// </summary>
        [Key(0)]
        public ControllerType? Type { get; set; }

        /// <summary>
        /// Pose in 3d space.
        /// </summary>
        [Key(1)]
        public Transform Pose { get; set; }

        /// <summary>
        /// The hand that this controller corresponds to.
        /// </summary>
        [Key(2)]
        public Handedness? Handedness { get; set; }
    }
}
