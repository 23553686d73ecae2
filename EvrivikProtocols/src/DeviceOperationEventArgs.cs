/*
 * Carries one device data event: the Direction of the text (sent, received, printed or ignored)
 * and the text itself, both fixed at construction and exposed read-only.
 */
using System;

public enum DeviceOperationDirection
{
	Outgoing,
	Incomming,
	Printed,
	Ignored
}

namespace Evrivik.Protocols
{
    public class DeviceOperationEventArgs: EventArgs
    {
        DeviceOperationDirection mDirection;
        String mData;

        public DeviceOperationEventArgs(DeviceOperationDirection direction, String data)
        {
            // Null data is refused, so subscribers can rely on Data never being null.
            if (data == null)
            {
                throw new ArgumentNullException("data");
            }

            mDirection = direction;
            mData = data;
        }

        public DeviceOperationDirection Direction
        {
            get
            {
                return mDirection;
            }
        }
        
        public String Data
        {
            get
            {
                return mData;
            }
        }
    }
}
