/*
 * Holds one connection's layer settings as private fields behind properties whose setters go
 * through Set, which stores a value only when it differs and then draws a new ModificationStamp.
 * Subclasses add their own fields the same way, so their changes also renew the stamp, and Clone,
 * built on MemberwiseClone, copies those fields as well. Guid is drawn once for each new instance
 * and kept by Clone.
 */
using System;
using System.Collections.Generic;

namespace Evrivik.Classes
{
    /// <summary>
    /// Settings of a connection to a device over the L2/L4/L7 protocol stack. Every change of a
    /// value gives a new ModificationStamp, so a holder can tell whether the object was edited
    /// since it read it; Guid stays the same and names the connection.
    /// </summary>
    public class SSPCommSettings : ICloneable
    {
        private Guid guid = Guid.NewGuid();
        /// <summary>
        /// Read-only from outside; only Set and Clone replace it.
        /// </summary>
        private Guid modificationStamp = Guid.NewGuid();
        private string name = string.Empty;
        /// <summary>
        /// userName and password start null, unlike name, which starts empty.
        /// </summary>
        private string userName;
        private string password;
        private bool doNotUseAuthorization;
        private bool layer2UsePreamble = false;
        private uint layer2PreambleLength = 2;
        private byte layer2PreambleByte = 0x0F;
        private uint layer2MaxLenSize = 1;
        private uint layer4MaxSentPackets = 1;
        private uint layer4MaxReceivedPackets = 1;
        private uint layer4MaxErrorCount = 5;
        private uint layer4RetryCount = 5;
        private uint layer4DestMaxReceivedPackets = 1;
        private long layer4Timeout = 500;
        private long layer4RetryTimeout = 5000;
        private long layer4DestTimeout = 500;
        private bool layer4WaitInitACK = false;
        private uint layer7MaxDataSegmentLength = 200;
        private int layer7IOASize = 2;
        private bool useExtendedIOA;
        /// <summary>
        /// Edits to this list go through no setter, so they leave ModificationStamp unchanged.
        /// </summary>
        private List<string> actions = new List<string>();
        private bool useStandardActions = true;

        /// <summary>
        /// Assigning a different Guid goes through Set too, so it also renews ModificationStamp.
        /// </summary>
        public Guid Guid { get { return guid; } set { Set(ref guid, value); } }
        public Guid ModificationStamp { get { return modificationStamp; } }
        public string Name { get { return name; } set { Set(ref name, value); } }

        public string UserName { get { return userName; } set { Set(ref userName, value); } }
        public string Password { get { return password; } set { Set(ref password, value); } }
        public bool DoNotUseAuthorization { get { return doNotUseAuthorization; } set { Set(ref doNotUseAuthorization, value); } }

        public bool Layer2UsePreamble { get { return layer2UsePreamble; } set { Set(ref layer2UsePreamble, value); } }
        public uint Layer2PreambleLength { get { return layer2PreambleLength; } set { Set(ref layer2PreambleLength, value); } }
        public byte Layer2PreambleByte { get { return layer2PreambleByte; } set { Set(ref layer2PreambleByte, value); } }
        /// <summary>
        /// Size of the layer 2 length field, 1 or 2 bytes.
        /// </summary>
        public uint Layer2MaxLenSize { get { return layer2MaxLenSize; } set { Set(ref layer2MaxLenSize, value); } }

        public uint Layer4MaxSentPackets { get { return layer4MaxSentPackets; } set { Set(ref layer4MaxSentPackets, value); } }
        public uint Layer4MaxReceivedPackets { get { return layer4MaxReceivedPackets; } set { Set(ref layer4MaxReceivedPackets, value); } }
        public uint Layer4MaxErrorCount { get { return layer4MaxErrorCount; } set { Set(ref layer4MaxErrorCount, value); } }
        public uint Layer4RetryCount { get { return layer4RetryCount; } set { Set(ref layer4RetryCount, value); } }
        public uint Layer4DestMaxReceivedPackets { get { return layer4DestMaxReceivedPackets; } set { Set(ref layer4DestMaxReceivedPackets, value); } }
        /// <summary>
        /// Timeouts in ms.
        /// </summary>
        public long Layer4Timeout { get { return layer4Timeout; } set { Set(ref layer4Timeout, value); } }
        public long Layer4RetryTimeout { get { return layer4RetryTimeout; } set { Set(ref layer4RetryTimeout, value); } }
        public long Layer4DestTimeout { get { return layer4DestTimeout; } set { Set(ref layer4DestTimeout, value); } }
        public bool Layer4WaitInitACK { get { return layer4WaitInitACK; } set { Set(ref layer4WaitInitACK, value); } }

        public uint Layer7MaxDataSegmentLength { get { return layer7MaxDataSegmentLength; } set { Set(ref layer7MaxDataSegmentLength, value); } }
        public int Layer7IOASize { get { return layer7IOASize; } set { Set(ref layer7IOASize, value); } }
        public bool UseExtendedIOA { get { return useExtendedIOA; } set { Set(ref useExtendedIOA, value); } }

        /// <summary>
        /// Names of the device's own actions, used when UseStandardActions is off.
        /// </summary>
        public List<string> Actions { get { return actions; } }
        public bool UseStandardActions { get { return useStandardActions; } set { Set(ref useStandardActions, value); } }

        /// <summary>
        /// Static object.Equals compares strings and boxed value types by value and handles null on
        /// either side, so setting Name from "A" to "A" keeps the stamp while "A" to "B" renews it.
        /// </summary>
        protected void Set<T>(ref T field, T value)
        {
            if (!Equals(field, value))
            {
                field = value;
                modificationStamp = Guid.NewGuid();
            }
        }

        /// <summary>
        /// A copy with the same values (and Guid) under a new ModificationStamp.
        /// </summary>
        public virtual object Clone()
        {
            // MemberwiseClone copies every field of the runtime type, subclass fields included,
            // but would leave both objects sharing the actions list.
            SSPCommSettings result = (SSPCommSettings)MemberwiseClone();
            // A fresh list keeps edits to one copy's Actions from reaching the other.
            result.actions = new List<string>(actions);
            // The copy's stamp differs from the source's even though every other value, Guid
            // included, matches.
            result.modificationStamp = Guid.NewGuid();
            return result;
        }
    }
}
