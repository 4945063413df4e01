// automatically generated, do not modify

namespace Callaro.Schema
{
    /// <summary>
    /// Serialized by name in ClientInfo, so names matter more than numbers.
    /// </summary>
    public enum DeviceType
    {
        Unknown = 0,
        HoloLens2 = 1,
        Android = 2,
        iOS = 3,
        Unity = 4,
        Rhino = 5,
        Quest = 6,
    }
}
