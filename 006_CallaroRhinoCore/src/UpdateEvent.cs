/*
 * Bit flags for the events that can trigger an update; each member owns one bit, so Tap | Press
 * equals 12.
 */
namespace Callaro.RhinoCore
{
	using System;

	[Flags]
	public enum UpdateEvent : int
	{
		None        = 0,
		Manual      = 1 << 0,
		Update      = 1 << 1,
		Tap         = 1 << 2,
		Press       = 1 << 3,
		Release     = 1 << 4,
		DragStart   = 1 << 5,
		Drag        = 1 << 6,
		DragStop    = 1 << 7,
		HoverStart  = 1 << 8,
		HoverStop   = 1 << 9,
		HoldStart   = 1 << 10,
		HoldStop    = 1 << 11,
	}
}
