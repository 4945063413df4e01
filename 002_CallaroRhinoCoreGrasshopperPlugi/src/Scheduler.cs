using Grasshopper.Kernel;

namespace Callaro.RhinoCore.GrasshopperPlugin
{
    /// <summary>
    /// Helpers that synchronously expire objects downstream of a component or parameter.
    /// </summary>
    internal static class Scheduler
    {
        /// <summary>
        /// Expire components and IO that receive inputs from the component given.
        /// </summary>
        /// <param name="component">Component whose immediate downstream objects will be expired.</param>
        public static void ExpireDownstreamObjects(IGH_Component component)
        {
            foreach (var param in component.Params.Output)
            {
                ExpireDownstreamObjects(param);
            }
        }

        /// <summary>
        /// Expire components that receive inputs from the parameter or IO given.
        /// </summary>
        /// <param name="param">Source parameter whose immediate downstream components will be expired.</param>
        public static void ExpireDownstreamObjects(IGH_Param param)
        {
            foreach (var down in param.Recipients)
            {
                // Blank-phase recipients are already expired, so they are skipped rather than
                // expired again.
                if (down.Phase == GH_SolutionPhase.Blank) { continue; }
                // false expires without requesting a new solution, so no solution is triggered
                // from here.
                down.ExpireSolution(false);

                var attributes = down.Attributes;
                if (attributes == null) { continue; }

                // Expire the component that owns this input.
                if (down.Kind == GH_ParamKind.input)
                {
                    // For an input parameter the top-level object is its owning component. A
                    // standalone parameter is its own top level and was already handled, so it
                    // goes on to the next recipient.
                    var leaf = attributes.GetTopLevel.DocObject;
                    if (ReferenceEquals(leaf, down)) { continue; }
                    if (!(leaf is IGH_ActiveObject act)) { continue; }
                    act.ExpireSolution(false);
                }
            }
        }
    }
}
