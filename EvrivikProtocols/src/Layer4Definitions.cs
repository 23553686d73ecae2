namespace Evrivik.Protocols {
    #region Delegates
    /// <summary>
    /// Invoked each time we receive any packet
    /// </summary>
    public delegate void PacketL4EventHandler(object sender, PacketL4 packet);
    #endregion

}
