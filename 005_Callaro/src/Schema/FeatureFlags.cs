// automatically generated, do not modify

using System;

namespace Callaro.Schema
{
    /// <summary>
    /// FeatureFlags are provided by the server on successful connection.
    /// Each flag indicates a feature that is or isn't available, or that a
    /// feature *must* be implemented (e.g. you are required to send user frames).
    /// </summary>
    [Flags]
    public enum FeatureFlags : int
    {
      /// <summary>
      /// Powers of two, so flags combine. For example, SceneDocuments|UserFrames is 5.
      /// </summary>
      Nothing = 0,
      SceneDocuments = 1,
      EnvironmentDocuments = 2,
      UserFrames = 4,
      EnvironmentMeshes = 8,
      EnvironmentPoints = 16,
      EnvironmentTrackables = 32,
    }
}
