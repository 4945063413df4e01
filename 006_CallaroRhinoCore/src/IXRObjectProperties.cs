/*
 * Holds an object's display mode and interaction flags, both nullable, so either can be left
 * empty.
 */
namespace Callaro.RhinoCore
{
	public interface IXRObjectProperties
	{
		public DisplayMode? DisplayMode { get; set; }
		public InteractionType? Interactivity { get; set; }
	}
}
