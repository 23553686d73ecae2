using System;

namespace Evrivik.Protocols
{
    public class ConnectionEventArgs : EventArgs
    {
        public ConnectionEventArgs(Connection connection)
        {
            Connection = connection;
        }

        public Connection Connection { get; private set; }
    }

    /// <summary>
    /// Credentials asked for or confirmed by layer 4. A CredentialsNeeded handler fills in
    /// UserName and Password, or sets Cancel; layer 4 reads them back.
    /// </summary>
    public class ConnectionCredentialsEventArgs : EventArgs
    {
        public ConnectionCredentialsEventArgs(object connection, string userName, string password)
        {
            Connection = connection as Connection;
            UserName = userName;
            Password = password;
        }

        public Connection Connection { get; set; }
        public string UserName { get; set; }
        public string Password { get; set; }
        public bool Cancel { get; set; }
        /// <summary>
        /// The layer 4 packet that asked for the credentials (an authorization error), or null.
        /// </summary>
        public PacketL4 Packet { get; set; }
    }

    public class ConnectionErrorEventArgs : EventArgs
    {
        public ConnectionErrorEventArgs(Connection connection, string message)
        {
            Connection = connection;
            Message = message;
        }

        public ConnectionErrorEventArgs(Connection connection, Exception exception)
            : this(connection, exception != null ? exception.Message : null)
        {
            Exception = exception;
        }

        public Connection Connection { get; private set; }
        public string Message { get; private set; }
        public Exception Exception { get; private set; }
    }

    public class ConnectionInformationEventArgs : EventArgs
    {
        public ConnectionInformationEventArgs(Connection connection, string information)
        {
            Connection = connection;
            Information = information;
        }

        public Connection Connection { get; private set; }
        public string Information { get; private set; }
    }

    /// <summary>
    /// A layer 7 packet offered to a handler, which may fill it in, replace it or cancel it.
    /// </summary>
    public class ConnectionPacketEventArgs : EventArgs
    {
        public ConnectionPacketEventArgs(Connection connection, PacketL7 packet)
        {
            Connection = connection;
            Packet = packet;
        }

        public Connection Connection { get; private set; }
        public IPacket Packet { get; set; }
        public bool Cancel { get; set; }
    }
}
