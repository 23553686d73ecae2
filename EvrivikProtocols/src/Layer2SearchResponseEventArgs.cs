using System;

namespace Evrivik.Protocols
{
    /// <summary>
    /// A node's answer to an RFi search or ping: its physical address and the answer's data.
    /// </summary>
    public class Layer2SearchResponseEventArgs : EventArgs
    {
        public Layer2SearchResponseEventArgs(uint sourcePhysicalAddress, byte[] data)
        {
            SourcePhysicalAddress = sourcePhysicalAddress;
            Data = data;
        }

        public uint SourcePhysicalAddress { get; private set; }
        public byte[] Data { get; private set; }
        /// <summary>
        /// The answer came through a Telit module (byte 4 of its data is then the RSSI).
        /// </summary>
        public bool UseTelitFormat { get; set; }
        public DateTime TimeStamp { get; set; }
    }
}
