/*
 * Bit flags for allowed manipulations, so Select | Move equals 3.
 */
namespace Callaro.RhinoCore
{
	using System;

	[Flags]
	public enum InteractionType : int
	{
		None    = 0,
		Select  = 1 << 0,
		Move    = 1 << 1,
		Rotate  = 1 << 2,
		Scale   = 1 << 3
	}
}
