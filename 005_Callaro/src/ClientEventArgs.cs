/*
 * Event data that carries the Client an event concerns, set once at construction.
 */
using System;

namespace Callaro
{
    public class ClientEventArgs : EventArgs
    {
        public readonly Client Client;

        public ClientEventArgs(Client client)
        {
            Client = client;
        }
    }
}
