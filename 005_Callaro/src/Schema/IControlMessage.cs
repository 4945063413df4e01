using MessagePack;

namespace Callaro.Schema
{
    /// <summary>
    /// Data of a control message. Keys match the IControlMessageFormatter map.
    /// </summary>
    [Union(0, typeof(UserProperties))]
    public interface IControlMessage
    {
    }
}
