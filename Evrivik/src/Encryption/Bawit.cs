namespace Evrivik.Encryption
{
    /// <summary>
    /// Reversible in-place cipher of short blocks such as the 16-byte credentials block of the
    /// layer 4 authorization packet. Each byte is mixed with a key byte, rotated and added to the
    /// previous cipher byte, so a change in an early byte (the block starts with a random nonce)
    /// changes every byte after it. Decrypt undoes Encrypt. Written from its callers: a real device's
    /// cipher is not known, so a login works only against stubs/DeviceStub, which uses this class.
    /// </summary>
    public static class Bawit
    {
        private static readonly byte[] key =
        {
            0x5A, 0xC3, 0x17, 0x8E, 0x2D, 0xF4, 0x61, 0xB9,
            0x04, 0x7B, 0xE6, 0x39, 0x92, 0x4F, 0xD0, 0x28
        };

        private const byte Seed = 0xA7;

        public static void Encrypt(byte[] data)
        {
            if (data == null)
                return;
            byte previous = Seed;
            for (int i = 0; i < data.Length; i++)
            {
                int b = data[i] ^ key[i % key.Length];
                b = ((b << 3) | (b >> 5)) & 0xFF;
                data[i] = (byte)(b + previous);
                previous = data[i];
            }
        }

        public static void Decrypt(byte[] data)
        {
            if (data == null)
                return;
            byte previous = Seed;
            for (int i = 0; i < data.Length; i++)
            {
                byte c = data[i];
                int b = (byte)(c - previous);
                b = ((b >> 3) | (b << 5)) & 0xFF;
                data[i] = (byte)(b ^ key[i % key.Length]);
                previous = c;
            }
        }
    }
}
