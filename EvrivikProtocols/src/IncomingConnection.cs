namespace Evrivik.Protocols {

    #region Delegates
    // incoming connection comunication events
    public delegate void IncomingConnectionStateChangedEventHandler(object sender, IncomingConnectionStateChangedEventArgs e);
    // incoming connection events
    public delegate void IncomingConnectionEventHandler(object sender, IncomingConnectionEventArgs e);
    #endregion

    #region Enums
    /// <summary>
    /// Incoming connection state
    /// </summary>
    public enum IncomingConnectionState {
        /// <summary>
        /// None means no accept or reject decision has been made yet.
        /// </summary>
        None,
        Accepted,
        Rejected,
        /// <summary>
        /// Rejection reasons are kept separate so they can be reported: the client limit was
        /// reached, or the IP address was refused.
        /// </summary>
        Rejected_MaxClients,
        Rejected_IPAddress,
        Disconnected,
    }
    #endregion

}
