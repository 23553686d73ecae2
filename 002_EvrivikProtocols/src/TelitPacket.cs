namespace Evrivik.Protocols {
    #region Delegates

    /// <summary>
    /// Invoked when Telit packet is received
    /// </summary>
    public delegate void TelitPacketEventHandler(object sender, TelitPacket packet);
    #endregion

    #region Enums
    /// <summary>
    /// Preamble length of a Telit radio packet.
    /// </summary>
    public enum TelitPacketPreambleType {
        /// <summary>
        /// None means no preamble type has been chosen.
        /// </summary>
        None,
        Short,
        Long,
    }
    #endregion

}
