using System;
using System.Net;
using Evrivik.Classes;

namespace Evrivik.Protocols
{
    /// <summary>
    /// A client accepted by a TCP server Connection. The subscriber takes the new Connection and
    /// connects it with Settings (Listen does not), or sets Canceled to have it dropped.
    /// </summary>
    public class IncomingConnectionEventArgs : EventArgs
    {
        public IncomingConnectionEventArgs(Connection server, Connection client, TcpServerClientCommSettings settings)
        {
            Server = server;
            Client = client;
            Settings = settings;
        }

        public Connection Server { get; private set; }
        public Connection Client { get; private set; }
        public TcpServerClientCommSettings Settings { get; private set; }
        public bool Canceled { get; set; }
    }

    public class IncomingConnectionStateChangedEventArgs : EventArgs
    {
        public IncomingConnectionStateChangedEventArgs(Connection connection, IPEndPoint endPoint)
        {
            Connection = connection;
            EndPoint = endPoint;
        }

        public Connection Connection { get; private set; }
        public IPEndPoint EndPoint { get; private set; }
        public IncomingConnectionState State { get; set; }
    }
}
