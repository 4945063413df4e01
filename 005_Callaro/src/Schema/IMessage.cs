using MessagePack;

namespace Callaro.Schema
{
    /// <summary>
    /// A message sent on a data channel. Union keys pick the concrete type on the wire; keep them stable.
    /// </summary>
    [Union(0, typeof(DocumentActionsMessage))]
    [Union(1, typeof(UserStateMessage))]
    [Union(2, typeof(ControlMessage))]
    public interface IMessage
    {
    }
}
