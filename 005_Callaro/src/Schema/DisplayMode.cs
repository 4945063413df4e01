// automatically generated, do not modify

namespace Callaro.Schema
{
    /// <summary>
    /// Explicit numbers fix each member's integer value, so reordering members leaves those values
    /// unchanged.
    /// </summary>
    public enum DisplayMode
    {
        Rendered = 0,
        Shaded = 1,
        Wireframe = 2,
        Occluded = 3,
        
        RenderedWireframe = 4,
        OccludedWireframe = 5,
        OccludedSilhouette = 6,
        RenderedSilhouette = 7,
    }
}
