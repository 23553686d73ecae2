/*
 * A disposable byte-stream device that is opened, read or written, then closed. DataReceived
 * signals incoming data, and BytesToRead reports how many bytes are waiting.
 */
using System;
using Evrivik.Protocols;

namespace Evrivik.Protocols {

    public interface IPhysicalDevice : IDisposable {
        bool IsOpen { get; }
        int BytesToRead { get; }

        int ReadByte();
        int Read(byte[] buffer, int offset, int count);
        void WriteByte(byte b);
        void Write(byte[] buffer, int offset, int count);

        void Open();
        void Close();

        event PhysicalDeviceDataReceivedEventHandler DataReceived;
    }

    #region Event Handlers
    public delegate void PhysicalDeviceDataReceivedEventHandler(object sender, EventArgs e);
    #endregion
}
