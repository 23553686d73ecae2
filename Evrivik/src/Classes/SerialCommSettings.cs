/*
 * Three settings types for serial links, each a subclass whose fields go through the inherited
 * Set, so any change renews ModificationStamp, and whose fields the inherited Clone copies with
 * the rest. SerialCommSettings holds the port parameters and turns them into a SerialPort.
 * RFiCommSettings and RFiTelitCommSettings both derive from it directly, not from each other, so a
 * Telit settings object is not an RFiCommSettings, and a type test for one won't match the other
 * even where their address properties share names.
 */
using System.IO.Ports;

namespace Evrivik.Classes
{
    /// <summary>
    /// Connection over a serial port.
    /// </summary>
    public class SerialCommSettings : SSPCommSettings
    {
        private string portName = "COM1";
        private int baudRate = 9600;
        private int dataBits = 8;
        private Parity parity = Parity.None;
        private StopBits stopBits = StopBits.One;
        private Handshake handshake = Handshake.None;
        /// <summary>
        /// DTR and RTS start off and reach the port only when GetSerialPort opens it.
        /// </summary>
        private bool dtr;
        private bool rts;
        private bool useAsTerminal;

        /// <summary>
        /// Assigning the current value again keeps ModificationStamp; Set compares enums such as
        /// Parity by value.
        /// </summary>
        public string PortName { get { return portName; } set { Set(ref portName, value); } }
        public int BaudRate { get { return baudRate; } set { Set(ref baudRate, value); } }
        public int DataBits { get { return dataBits; } set { Set(ref dataBits, value); } }
        public Parity Parity { get { return parity; } set { Set(ref parity, value); } }
        public StopBits StopBits { get { return stopBits; } set { Set(ref stopBits, value); } }
        public Handshake Handshake { get { return handshake; } set { Set(ref handshake, value); } }
        public bool DTR { get { return dtr; } set { Set(ref dtr, value); } }
        public bool RTS { get { return rts; } set { Set(ref rts, value); } }
        /// <summary>
        /// The port is used as a plain terminal: no protocol frames are sent.
        /// </summary>
        public bool UseAsTerminal { get { return useAsTerminal; } set { Set(ref useAsTerminal, value); } }

        /// <summary>
        /// A port with these settings; opened (and DTR/RTS applied) when open is true.
        /// </summary>
        public SerialPort GetSerialPort(bool open)
        {
            // Arguments follow the SerialPort constructor's order: name, baud rate, parity, data
            // bits, stop bits.
            SerialPort port = new SerialPort(PortName, BaudRate, Parity, DataBits, StopBits);
            // Set before Open, like the constructor values, so the port opens with them.
            port.Handshake = Handshake;
            if (open)
            {
                // Open throws if the port can't be opened, for example when it doesn't exist or
                // another process holds it, and then no port is returned.
                port.Open();
                // With open false the caller gets the port with SerialPort's default DTR and RTS
                // and must apply DTR and RTS itself after opening.
                port.DtrEnable = DTR;
                port.RtsEnable = RTS;
            }
            // The caller owns the returned port and must close or dispose it.
            return port;
        }
    }

    /// <summary>
    /// Connection through an RFi radio modem on a serial port.
    /// </summary>
    public class RFiCommSettings : SerialCommSettings
    {
        private uint physicalAddress;
        private uint logicalAddress;
        private uint destinationPhysicalAddress;
        private uint destinationLogicalAddress;
        private int channel;
        private bool powerAmplifierOn;
        private int powerLevel;
        /// <summary>
        /// Speed is the only field of this class with a non-zero default.
        /// </summary>
        private int speed = 4;
        private bool promiscuousMode;

        public uint PhysicalAddress { get { return physicalAddress; } set { Set(ref physicalAddress, value); } }
        public uint LogicalAddress { get { return logicalAddress; } set { Set(ref logicalAddress, value); } }
        public uint DestinationPhysicalAddress { get { return destinationPhysicalAddress; } set { Set(ref destinationPhysicalAddress, value); } }
        public uint DestinationLogicalAddress { get { return destinationLogicalAddress; } set { Set(ref destinationLogicalAddress, value); } }
        /// <summary>
        /// Starts at 0 here but at 1 in RFiTelitCommSettings.
        /// </summary>
        public int Channel { get { return channel; } set { Set(ref channel, value); } }
        public bool PowerAmplifierOn { get { return powerAmplifierOn; } set { Set(ref powerAmplifierOn, value); } }
        public int PowerLevel { get { return powerLevel; } set { Set(ref powerLevel, value); } }
        public int Speed { get { return speed; } set { Set(ref speed, value); } }
        public bool PromiscuousMode { get { return promiscuousMode; } set { Set(ref promiscuousMode, value); } }
    }

    /// <summary>
    /// Connection through a Telit radio module on a serial port, set up by AT commands (S
    /// registers) when the port opens.
    /// </summary>
    public class RFiTelitCommSettings : SerialCommSettings
    {
        private uint physicalAddress;
        private uint logicalAddress;
        private uint destinationPhysicalAddress;
        private uint destinationLogicalAddress;
        /// <summary>
        /// Most radio fields start non-zero; the four addresses, txLBT, txRndTime and
        /// promiscuousMode start at their type's default.
        /// </summary>
        private int mode = 9;
        private int subband = 10;
        private int channel = 1;
        private int rfSpeed = 3;
        private int rfPower = 7;
        /// <summary>
        /// 245 is 0xF5, so by default the 0x80 bit is set and received frames carry the RSSI byte.
        /// </summary>
        private int rfFlags = 245;
        private string aesKey = "0000000000000000";
        private int lpMode = 5;
        private int worPeriod = 1000;
        private int worDuration = 10;
        private int worTimeout = 2000;
        private int plLong = 5000;
        private int plShort = 8;
        private int worTxDelay = 10;
        private int txNumRetries = 2;
        private int txLBT;
        private int txRndTime;
        private int txTimeout = 5;
        /// <summary>
        /// Separate from the inherited BaudRate, which is the speed GetSerialPort gives the serial
        /// port.
        /// </summary>
        private int rfBaudrate = 9600;
        private bool promiscuousMode;

        public uint PhysicalAddress { get { return physicalAddress; } set { Set(ref physicalAddress, value); } }
        public uint LogicalAddress { get { return logicalAddress; } set { Set(ref logicalAddress, value); } }
        public uint DestinationPhysicalAddress { get { return destinationPhysicalAddress; } set { Set(ref destinationPhysicalAddress, value); } }
        public uint DestinationLogicalAddress { get { return destinationLogicalAddress; } set { Set(ref destinationLogicalAddress, value); } }
        /// <summary>
        /// These radio values are stored as given; no setter checks a range.
        /// </summary>
        public int Mode { get { return mode; } set { Set(ref mode, value); } }
        public int Subband { get { return subband; } set { Set(ref subband, value); } }
        public int Channel { get { return channel; } set { Set(ref channel, value); } }
        public int RFSpeed { get { return rfSpeed; } set { Set(ref rfSpeed, value); } }
        public int RFPower { get { return rfPower; } set { Set(ref rfPower, value); } }
        /// <summary>
        /// 0x80: the module appends the RSSI byte to each received frame.
        /// </summary>
        public int RFFlags { get { return rfFlags; } set { Set(ref rfFlags, value); } }
        public string AESKey { get { return aesKey; } set { Set(ref aesKey, value); } }
        public int LPMode { get { return lpMode; } set { Set(ref lpMode, value); } }
        public int WORPeriod { get { return worPeriod; } set { Set(ref worPeriod, value); } }
        public int WORDuration { get { return worDuration; } set { Set(ref worDuration, value); } }
        public int WORTimeout { get { return worTimeout; } set { Set(ref worTimeout, value); } }
        public int PLLong { get { return plLong; } set { Set(ref plLong, value); } }
        public int PLShort { get { return plShort; } set { Set(ref plShort, value); } }
        public int WORTxDelay { get { return worTxDelay; } set { Set(ref worTxDelay, value); } }
        public int TXNumRetries { get { return txNumRetries; } set { Set(ref txNumRetries, value); } }
        public int TXLBT { get { return txLBT; } set { Set(ref txLBT, value); } }
        public int TXRndTime { get { return txRndTime; } set { Set(ref txRndTime, value); } }
        public int TXTimeout { get { return txTimeout; } set { Set(ref txTimeout, value); } }
        /// <summary>
        /// Radio bit rate; a divisor, must not be 0.
        /// </summary>
        public int RFBaudrate { get { return rfBaudrate; } set { Set(ref rfBaudrate, value); } }
        /// <summary>
        /// Also declared in RFiCommSettings; the two are independent properties, not one inherited
        /// member.
        /// </summary>
        public bool PromiscuousMode { get { return promiscuousMode; } set { Set(ref promiscuousMode, value); } }
    }
}
