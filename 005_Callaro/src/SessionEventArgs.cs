/*
 * Event data that carries the Session an event concerns.
 */
using System;

namespace Callaro
{
    public class SessionEventArgs : EventArgs
    {
        public readonly Session Session;

        public SessionEventArgs(Session session)
        {
            Session = session;
        }
    }
}
