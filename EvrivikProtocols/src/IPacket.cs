/*
 * A packet carries a timestamp and serializes itself with ToBytes.
 */
using System;

namespace Evrivik.Protocols {
    public interface IPacket {
        DateTime TimeStamp { get; set; }
        byte[] ToBytes();
    }
}
