/*
 * Defines the MessagePack union contract for the four parameter kinds.
 */
using MessagePack;

namespace Callaro.Schema
{
    [Union(0, typeof(Button))]
    [Union(1, typeof(Toggle))]
    [Union(2, typeof(Slider))]
    [Union(3, typeof(Select))]
    public interface IParameter
    {
        string Name { get; set; }

        float? Sort { get; set; }
    }
}
