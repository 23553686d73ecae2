namespace Evrivik.Devices
{
    /// <summary>
    /// What is done with a device action.
    /// </summary>
    public enum DeviceActionMode
    {
        Execute,
    }

    /// <summary>
    /// One of the device's own actions (a name from the connection settings' Actions) and what is
    /// done with it.
    /// </summary>
    public class DeviceAction
    {
        public DeviceAction(DeviceActionMode mode, string name)
        {
            Mode = mode;
            Name = name;
        }

        public DeviceActionMode Mode { get; private set; }

        public string Name { get; private set; }
    }
}
