// automatically generated, do not modify

namespace Callaro.Schema
{
    /// <summary>
    /// Explicit values are fixed by the schema.
    /// </summary>
    public enum ControllerType
    {
        Generic = 0,
        Handheld = 1,
        Hand = 2,
        Gaze = 3,
    }
}
