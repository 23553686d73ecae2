/*
 * Gives device operations a read or write direction and declares the delegate for their events.
 */
using Evrivik.Protocols;

namespace Evrivik.Protocols {
    #region Enums
    public enum DeviceOperationDirection {
        Read,
        Write
    }
    #endregion

    #region Delegates
    public delegate void DeviceOperationEventHandler(object sender, DeviceOperationEventArgs e);
    #endregion
}
