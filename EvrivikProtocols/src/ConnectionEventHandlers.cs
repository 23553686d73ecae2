/*
 * Declares the delegates for connection events. Each takes an object sender and a dedicated
 * event-arguments class for credentials, errors, information, packets or state changes.
 */
namespace Evrivik.Protocols {
    #region Delegates
    public delegate void ConnectionCredentialsEventHandler(object sender, ConnectionCredentialsEventArgs e);
    public delegate void ConnectionErrorEventHandler(object sender, ConnectionErrorEventArgs e);
    public delegate void ConnectionInformationEventHandler(object sender, ConnectionInformationEventArgs e);
    public delegate void ConnectionPacketEventHandler(object sender, ConnectionPacketEventArgs e);
    public delegate void ConnectionStateChangedEventHandler(object sender, ConnectionEventArgs e);
    #endregion
}
