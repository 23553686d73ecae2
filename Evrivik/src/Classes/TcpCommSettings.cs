using System;
using System.Net.Sockets;

namespace Evrivik.Classes
{
    /// <summary>
    /// Connection to a device over TCP.
    /// </summary>
    public class TcpCommSettings : SSPCommSettings
    {
        private AddressFamily addressFamily = AddressFamily.InterNetwork;
        private string address = string.Empty;
        private int port;

        public AddressFamily AddressFamily { get { return addressFamily; } set { Set(ref addressFamily, value); } }
        public string Address { get { return address; } set { Set(ref address, value); } }
        public int Port { get { return port; } set { Set(ref port, value); } }

        public override string ToString()
        {
            return string.Format("{0}:{1}", Address, Port);
        }
    }

    /// <summary>
    /// Connection to a device over UDP.
    /// </summary>
    public class UdpCommSettings : TcpCommSettings
    {
    }

    /// <summary>
    /// A TCP server that accepts devices dialling in. Address, when set, is the only client
    /// address let in; MaxClients limits the clients served at once.
    /// </summary>
    public class TcpServerCommSettings : SSPCommSettings
    {
        private string address = string.Empty;
        private int port;
        private int maxClients = 10;
        private Guid subGuid = Guid.NewGuid();

        public string Address { get { return address; } set { Set(ref address, value); } }
        public int Port { get { return port; } set { Set(ref port, value); } }
        public int MaxClients { get { return maxClients; } set { Set(ref maxClients, value); } }
        /// <summary>
        /// Guid shared by the connections of the accepted clients.
        /// </summary>
        public Guid SubGuid { get { return subGuid; } set { Set(ref subGuid, value); } }

        public override string ToString()
        {
            return string.Format("{0}:{1}", string.IsNullOrEmpty(Address) ? "*" : Address, Port);
        }
    }

    /// <summary>
    /// A client accepted by a TCP server: its connected socket and the server's settings, which
    /// give the layer settings of the client's connection.
    /// </summary>
    public class TcpServerClientCommSettings : SSPCommSettings
    {
        public TcpServerClientCommSettings(TcpServerCommSettings serverSettings, Socket clientSocket)
        {
            ServerSettings = serverSettings;
            ClientSocket = clientSocket;
        }

        public TcpServerCommSettings ServerSettings { get; private set; }

        public Socket ClientSocket { get; private set; }
    }
}
