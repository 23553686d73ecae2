using System;

namespace Evrivik.Protocols
{
    /// <summary>
    /// Rights of the authenticated user on the device.
    /// </summary>
    [Flags]
    public enum AccessRight
    {
        None = 0,
        ACC_NONE = None,
        Read = 1,
        Write = 2,
        Force = 4,
        Full = Read | Write | Force,
        /// <summary>
        /// The device refused the user.
        /// </summary>
        Denied = 8,
    }
}
