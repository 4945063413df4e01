/*
 * Lists the kinds of interactor, marking several as obsolete.
 */
using System;

namespace Callaro.Schema
{
    /// <summary>
    /// Values are implicit, so Generic is 0 and ControllerRay 7; inserting members shifts later
    /// numbers.
    /// </summary>
    public enum InteractorType
    {
        [Obsolete("Be more specific where possible.")]
        Generic,
        HandRay,
        [Obsolete("Grab interactors are not currently used.")]
        Grab,
        [Obsolete("Poke interactors are not currently used.")]
        Poke,
        Gaze,
        TouchRay,
        [Obsolete("Use Gaze instead.")]
        EyeGaze,
        ControllerRay,
    }
}
