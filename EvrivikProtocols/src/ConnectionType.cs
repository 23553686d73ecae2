/*
 * Enumerates the kinds of connection, including TCP client, server and server-side client.
 */
namespace Evrivik.Protocols {
    public enum ConnectionType {
        None,
        Terminal,
        RS232,
        RFi,
        Tcp,
        TcpServer,
        TcpServer_Client,
    }
}
