/*
 * Lists a session's five states, ending in closed or failed.
 */
namespace Callaro
{
    public enum SessionState
    {
        New,
        Connecting,
        Connected,
        Closed,
        Failed,
    }
}
