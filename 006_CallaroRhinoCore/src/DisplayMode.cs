/*
 * Lists the display modes an object can take, numbered from zero.
 */
namespace Callaro.RhinoCore
{
	public enum DisplayMode : int
	{
		Rendered,
		Shaded,
		Wireframe,
		Occluded,
		RenderedWireframe,
		OccludedWireframe,
		OccludedSilhouette,
		RenderedSilhouette,
	}
}
