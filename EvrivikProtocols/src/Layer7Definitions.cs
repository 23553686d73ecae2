using System;
using Evrivik.Protocols;

namespace Evrivik.Protocols {
    #region Delegates
    /// <summary>
    /// Raised for each layer 7 packet received.
    /// </summary>
    public delegate void PacketL7EventHandler(object sender, PacketL7 packet);
    #endregion

    #region Enums
    /// <summary>
    /// L7 value type
    /// </summary>
    public enum PacketL7ValueType {
        /// <summary>
        /// None marks a value whose type has not been set.
        /// </summary>
        None,
        /// <summary>
        /// Digital datagram
        /// </summary>
        Digital,
        /// <summary>
        /// Double digital datagram
        /// </summary>
        DoubleDigital,
        /// <summary>
        /// Analog datagram
        /// </summary>
        Analog,
        /// <summary>
        /// Double analogue value
        /// </summary>
        Double,
        /// <summary>
        /// Counter datagram
        /// </summary>
        Counter,
        /// <summary>
        /// Long counter datagram
        /// </summary>
        LongCounter,
        /// <summary>
        /// Short binary format
        /// </summary>
        ShortBinary,
        /// <summary>
        /// Long binary header
        /// </summary>
        LongBinaryHeader,
        /// <summary>
        /// Long binary body fragment
        /// </summary>
        LongBinaryFragment,
        /// <summary>
        /// Integer value
        /// </summary>
        Integer,
        /// <summary>
        /// Datagram, which does not have a value. It is a reply to datagram read request
        /// </summary>
        GetData
    }

    /// <summary>
    /// Value types embedded into long binary datagram
    /// </summary>
    public enum PacketL7DataPointType {
        /// <summary>
        /// Kind of data point carried in a long binary datagram.
        /// </summary>
        Variable,
        Command,
        Parameter,
        Alarm
    }
    #endregion
}
