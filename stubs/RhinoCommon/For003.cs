// Stand-in for RhinoCommon members that only the Rhino plug-in's code paths call (003, and the settings file of
// XRSettings that its XRSettings command resets): the defaults registered with PersistentSettings.SetDefault.
namespace Rhino
{
    public partial class PersistentSettings
    {
        public bool TryGetDefault(string key, out bool value) => TryGetDefault<bool>(key, out value);
        public bool TryGetDefault(string key, out double value) => TryGetDefault<double>(key, out value);
        public bool TryGetDefault(string key, out string value) => TryGetDefault<string>(key, out value);

        bool TryGetDefault<T>(string key, out T value)
        {
            var found = defaults.TryGetValue(key, out var v) && v is T;
            value = found ? (T)v : default;
            return found;
        }
    }
}
