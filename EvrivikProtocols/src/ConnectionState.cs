/*
 * Lists a connection's states, with transitional Connecting and Disconnecting between the steady
 * ones.
 */
namespace Evrivik.Protocols {
    public enum ConnectionState {
        Disconnected,
        Connecting,
        Connected,
        Disconnecting,
    }
}
