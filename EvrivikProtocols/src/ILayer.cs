/*
 * Describes one layer of a protocol stack, linked to its neighbours through ParentLayer and
 * ChildLayer. In XModem, the Append methods deliver received bytes and the Send methods transmit.
 * MaxDataSegmentLength caps one data segment.
 */
namespace Evrivik.Protocols {
    public interface ILayer {
        ILayer ParentLayer { get; set; }
        ILayer ChildLayer { get; set; }

        int MaxDataSegmentLength { get; }

        void AppendPacket(IPacket packet, PacketSettings settings);
        void AppendBytes(byte[] data, PacketSettings settings);
        void AppendBytes(byte[] data, int offset, int count, PacketSettings settings);
        void SendPacket(IPacket packet, PacketSettings settings);
        void SendBytes(byte[] data, PacketSettings settings);
        void SendBytes(byte[] data, int offset, int count, PacketSettings settings);
        void Reinitialize(bool value, PacketSettings settings);
    }
}
