/*
 * Encodes and decodes layer 4 packets: a control byte and an id byte, then a body chosen by the
 * control value. Data and Setup carry raw bytes up to the end of the input, Ack carries one type
 * byte and Reinit carries nothing. The authorization controls carry either an encrypted
 * credentials block, or an access-right byte plus, for a success, a 32-bit function mask. ToBytes
 * and the static Parse overloads mirror each other. Setting the plain password derives its
 * fixed-length encrypted form, while setting the encrypted form clears the plain one.
 */
using System;
using System.IO;
using System.Security.Cryptography;

using Evrivik.Classes;
using Evrivik.Encryption;

namespace Evrivik.Protocols
{
    /// <summary>
    /// L4
    /// </summary>
    public class PacketL4 : IPacket
    {
        #region ---------- Constants ----------

        //----------------------------------//
        //  Length  Ctrl    Data
        //		bits
        //----------------------------------//
        public const uint CTR_Reinit = 0;   // 00 - Reinit   - Ctrl
        public const uint CTR_Data = 1;     // 01 - Data     - Ctrl, DataId, Data
        public const uint CTR_Ack = 2;      // 10 - Ack      - Ctrl, AckId, Type
        public const uint CTR_Setup = 3;    // 11 - Setup    - Ctrl, SetupId, Setup frame ...
        #region Extended simple authentication
        /// <summary>
        /// Control values 16 to 18 lie outside the 2-bit range of the four basic codes; ToBytes and
        /// Parse carry the whole value as one byte.
        /// </summary>
        public const uint CTR_Authorization = 16;       // Control szam authorizacioval
        public const uint CTR_AuthorizationOK = 17;     // Authorizacio sikeres
        public const uint CTR_AuthorizationError = 18;  // Authorizacio hiba
        #endregion
        /// <summary>
        /// P2 -> P4 Ack
        /// </summary>
        public const uint ACK_Ok = 0;
        /// <summary>
        /// P2 -> P4 Nak
        /// </summary>
        public const uint ACK_Error = 1;

        /// <summary>
        /// EncryptPassword returns exactly MaxPasswordLength characters. Parse reads a credentials
        /// block of MaxCredentialsLength bytes: a 4-byte nonce, a 4-byte user number and the
        /// password bytes.
        /// </summary>
        public const int MaxPasswordLength = 8;
        public const int MaxCredentialsLength = 16;

        #endregion
        #region ---------- Fields ----------

        /// <summary>
        /// ToBytes writes only the low 8 bits.
        /// </summary>
        uint control;               // Ctrl

        byte[] data;

        // Data part
        uint id;                    // DataId, AckId
        uint type;                  // Type

        // Authorization
        private string username;
        /// <summary>
        /// password and encryptedPassword are kept linked by the Password and EncryptedPassword
        /// setters.
        /// </summary>
        private string password;
        private string encryptedPassword;
        private AccessRight accessright;
        // Authorization response
        uint functions;

        // BVUpdate program

        DateTime timestamp = DateTime.Now;
        /// <summary>
        /// Holds Environment.TickCount at construction; Parse does not set it, so a parsed packet
        /// carries the time it was created.
        /// </summary>
        long ticks = Environment.TickCount;

        #endregion
        #region ---------- Properties ----------

        /// <summary>
        /// Control bits
        /// </summary>
        public uint Control
        {
            get { return control; }
            set { control = value; }
        }

        /// <summary>
        /// Used for Data or Ack
        /// </summary>
        public uint Id
        {
            get { return id; }
            set { id = value; }
        }

        /// <summary>
        /// Used for Ack, Setup
        /// </summary>
        public uint Type
        {
            get { return type; }
            set { type = value; }
        }

        /// <summary>
        /// Contains Data if Ctrl = 1 (Data) or Ctrl = 11 (Setup)
        /// </summary>
        public byte[] Data
        {
            get { return data; }
            set { data = value; }
        }

        public int DataLength
        {
            get
            {
                if (data != null) return data.Length;
                else return 0;
            }
        }

        /// <summary>          
        /// LOG or debug purpose : the time the packet pass through the EZF network (EvrivikDiag3)
        /// </summary>
        public DateTime TimeStamp
        {
            get { return timestamp; }
            set { timestamp = value; }
        }

        /// <summary>
        /// Used by BVUpdate
        /// </summary>
        public long Ticks
        {
            get { return ticks; }
            set { ticks = value; }
        }

        public string UserName
        {
            get { return username; }
            set { username = value; }
        }

        /// <summary>
        /// Setting it also replaces EncryptedPassword with EncryptPassword(value), and null is
        /// encrypted as the empty string.
        /// </summary>
        public string Password
        {
            get { return password; }
            set 
            { 
                password = value;
                encryptedPassword = EncryptPassword(password);
            }
        }


        /// <summary>
        /// Setting the encrypted form directly clears Password; Parse uses this setter, so parsed
        /// packets have a null Password.
        /// </summary>
        public string EncryptedPassword
        {
            get { return encryptedPassword; }
            set 
            { 
                encryptedPassword = value;
                password = null;
            }
        }
        public AccessRight AccessRight
        {
            get { return accessright; }
            set { accessright = value; }
        }
        public uint Functions
        {
            get { return functions; }
            set { functions = value; }
        }
        #endregion
        #region ---------- Constructors ----------
        /// <summary>
        /// New packets default to Data.
        /// </summary>
        public PacketL4()
        {
            control = CTR_Data;
        }

        #endregion

        #region ---------- Methods ----------
        #region IPacket Members

        /// <summary>
        /// Writes Control and Id as single bytes, then the body for that control. A Data or Setup
        /// packet with no data, an Authorization packet with a null UserName, or a control value
        /// not handled below gets only those two bytes.
        /// </summary>
        public byte[] ToBytes()
        {
            MemoryStream mem = new MemoryStream();
            BinaryWriter writer = new BinaryWriter(mem);
            try
            {
                writer.Write((byte)(Control & 0xFF));
                writer.Write((byte)(Id & 0xFF));

                if (((Control == CTR_Data) || (Control == CTR_Setup)) && (DataLength > 0))
                {
                    writer.Write(data, 0, data.Length);
                }
                else if (Control == CTR_Ack)
                {
                    writer.Write((byte)(Type & 0xFF));
                }
                #region Egyszerű hitelesítés
                else if (Control == CTR_Authorization)
                {
                    if (UserName != null)
                    {
                        uint user;
                        // A UserName that is not a decimal uint is sent as user 0.
                        if (!uint.TryParse(username, out user))
                        {
                            user = 0;
                        }
                        using (BinaryWriter cw = new BinaryWriter(new MemoryStream()))
                        {
                            // A 4-byte random nonce from the shared RandomNumberGenerator leads
                            // the block; Parse reads it and throws it away.
                            byte[] nonce = new byte[sizeof(int)];
                            random.GetBytes(nonce);
                            cw.Write(nonce);
                            cw.Write(user);
                            // When Encoding.Default gives one byte per character, an 8-character
                            // encrypted password makes the block 4 + 4 + 8 = 16 bytes, the
                            // MaxCredentialsLength that Parse reads.
                            cw.Write(System.Text.Encoding.Default.GetBytes(this.EncryptedPassword));
                            byte[] cb = (cw.BaseStream as MemoryStream).ToArray();
                            // The whole block, nonce included, is passed to Bawit.Encrypt before
                            // being written.
                            Bawit.Encrypt(cb);
                            writer.Write(cb);
                        }
                    }
                }
                else if ((Control == CTR_AuthorizationOK) || (Control == CTR_AuthorizationError))
                {
                    // Only the low byte of the AccessRight value is sent; Parse maps it back
                    // through GetAccessRight rather than casting.
                    byte right = (byte)((byte)accessright & 0xFF);
                    writer.Write(right);
                    if (Control == CTR_AuthorizationOK)
                    {
                        // The success reply adds Functions as a 4-byte little-endian uint.
                        writer.Write(functions);
                    }
                }
                #endregion

                return mem.ToArray();
            }
            finally
            {
                writer.Close();
            }
        }

        #region ---------- Parse Methods ----------

        public static PacketL4 Parse(byte[] data)
        {
            if (data == null) return null;
            else return Parse(data, 0, data.Length);
        }

        /// <summary>
        /// As in PacketL2, the MemoryStream covers only the slice, so the stream's Length equals
        /// count, which the Data branch of Parse relies on.
        /// </summary>
        public static PacketL4 Parse(byte[] data, int offset, int count)
        {
            if (data == null) return null;

            MemoryStream memory = new MemoryStream(data, offset, count);
            BinaryReader reader = new BinaryReader(memory);
            try
            {
                memory.Position = 0;
                return Parse(reader);
            }
            finally
            {
                reader.Close();
            }
        }

        #region ---------- Authorization ----------

        /// <summary>
        /// Shared by every instance to produce the authorization nonce.
        /// </summary>
        private static readonly RandomNumberGenerator random = RandomNumberGenerator.Create();

        /// <summary>
        /// Returns null for an unknown control value or when any read fails, for example a
        /// truncated Ack or authorization reply. Reinit packets are accepted with no body.
        /// </summary>
        public static PacketL4 Parse(BinaryReader reader)
        {
            if (reader == null) return null;
            try
            {
                uint control = reader.ReadByte();
                uint id = reader.ReadByte();
                uint type = 0;
                byte[] data = null;
                string username = null;
                string password = null;
                int right = 0;
                uint functions = 0;
                if ((control == CTR_Data) || (control == CTR_Setup))
                {
                    if (reader.BaseStream.CanSeek)
                    {
                        // For a seekable stream, the data size is its Length minus the 2 bytes
                        // already read, which assumes the packet starts at position 0; for
                        // example, a 10-byte slice gives 8 data bytes.
                        data = new byte[reader.BaseStream.Length - 2];
                        reader.Read(data, 0, data.Length);
                    }
                    else
                    {
                        // Otherwise bytes are copied one at a time until ReadByte returns -1 at
                        // the end of the stream.
                        MemoryStream ms = new MemoryStream();
                        try
                        {
                            int c = reader.BaseStream.ReadByte();
                            while (c >= 0)
                            {
                                ms.WriteByte((byte)(c & 0xFF));
                                c = reader.BaseStream.ReadByte();
                            }
                            data = ms.ToArray();
                        }
                        finally
                        {
                            ms.Close();
                        }
                    }
                }
                else if (control == CTR_Ack)
                {
                    type = reader.ReadByte();
                }
                #region Egyszerű hitelesítés
                else if(control == CTR_Authorization)
                {
                    // Exactly 16 bytes are requested and passed to Bawit.Decrypt; if fewer are
                    // available, Read returns short and the rest of cb stays zero.
                    byte[] cb = new byte[MaxCredentialsLength];
                    reader.Read(cb, 0, cb.Length);
                    Bawit.Decrypt(cb);
                    using (BinaryReader cr = new BinaryReader(new MemoryStream(cb)))
                    {
                        // Skips the 4-byte nonce.
                        cr.ReadInt32();
                        uint user = cr.ReadUInt32();
                        byte[] cp = new byte[MaxPasswordLength];
                        cr.Read(cp, 0, cp.Length);
                        username = user.ToString();
                        password = System.Text.Encoding.Default.GetString(cp);
                        // Cutting at the first '\0' drops the padding that EncryptPassword adds.
                        int terminator = password.IndexOf('\0');
                        if (terminator >= 0)
                        {
                            password = password.Substring(0,terminator);
                        }
                    }
                }
                else if ((control == CTR_AuthorizationOK) || (control == CTR_AuthorizationError))
                {
                    right = reader.ReadByte();
                    if (control == CTR_AuthorizationOK)
                    {
                        functions = reader.ReadUInt32();
                    }
                }
                else if (control != CTR_Reinit)
                {
                    return null;
                }
                #endregion

                // The recovered password is stored through EncryptedPassword, which leaves
                // Password null. Non-authorization packets keep right 0 and so get
                // AccessRight.None.
                return new PacketL4
                {
                    Control = control,
                    Id = id,
                    Type = type,
                    Data = data,
                    TimeStamp = DateTime.Now,
                    UserName = username,
                    EncryptedPassword = password,
                    AccessRight = GetAccessRight(right),
                    Functions = functions
                };
            }
            catch (Exception)
            {
            }
            return null;
        }

        /// <summary>
        /// Maps the received byte to flags by range: 0 gives None, 1 to 3 Read | Write, 4 and 5
        /// Read | Force, and 6 or more all three. For example, 4 gives Read | Force.
        /// </summary>
        private static AccessRight GetAccessRight(int right)
        {
            if (right == 0x00)
            {
                return AccessRight.None;
            }
            if (right <= 3)
            {
                return (AccessRight.Read | AccessRight.Write);
            }
            else if (right <= 5)
            {
                return (AccessRight.Read | AccessRight.Force);
            }
            else
            {
                return (AccessRight.Read | AccessRight.Write | AccessRight.Force);
            }
        }

        /// <summary>
        /// Runs UkiHash.Encrypt on the password (the empty string for null) and forces the result
        /// to exactly 8 characters. Longer results are truncated and shorter ones padded with '\0',
        /// so a 5-character result gets three '\0' appended.
        /// </summary>
        public static string EncryptPassword(string password)
        {
            string result = UkiHash.Encrypt(password == null ? String.Empty : password, MaxPasswordLength);
            if (result.Length > MaxPasswordLength)
            {
                result = result.Substring(0, MaxPasswordLength);
            }
            else if (result.Length < MaxPasswordLength)
            {
                result += new String('\0', MaxPasswordLength - result.Length);
            }
            return result;
        }
        #endregion
        #endregion
        #endregion
        #endregion
    }
}
