using Evrivik.Protocols;

namespace Evrivik.Protocols {
    #region Delegates
    /// <summary>
    /// Invoked each time a layer 2 packet is received
    /// </summary>
    public delegate void PacketL2EventHandler(object sender, PacketL2 packet);

    /// <summary>
    /// Invoked when layer 2 search response on incomming node discovery request received
    /// </summary>
    public delegate void Layer2SearchResponseEventHandler(object sender, Layer2SearchResponseEventArgs e);
    #endregion

    #region Enums
    /// <summary>
    /// Radio link type for layer 2. It selects which packet format is used.
    /// </summary>
    public enum Layer2RFiType {
        None,
        Evrivik,
        Telit,
    }
    #endregion

    /// <summary>
    /// Steps a layer 7 exchange can perform.
    /// </summary>
    public enum Layer7ActionType {
        Reinit,
        Wait,
        Send,
        ReceiveOne,
        ReceiveActivationAck,
        ReceiveActivationCancelled,
        /// <summary>
        /// Waits for a long binary reply, or for a cancellation of the activation.
        /// </summary>
        ReceiveLongBinaryOrActivationCancelled
    }

}
