// automatically generated, do not modify

namespace Callaro.Schema
{
    /// <summary>
    /// Explicit values are fixed by the schema.
    /// </summary>
    public enum DocumentType
    {
        Scene = 0,
        Environment = 1,
    }
}
