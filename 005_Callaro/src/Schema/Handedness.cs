// automatically generated, do not modify

namespace Callaro.Schema
{
    /// <summary>
    /// Unset is the default value for an uninitialized field.
    /// </summary>
    public enum Handedness
    {
        Unset = 0,
        Left = 1,
        Right = 2,
    }
}
