namespace Evrivik.Encryption
{
    /// <summary>
    /// One-way hash of a password into printable text of a fixed length (letters and digits,
    /// one byte each in any encoding), so it fits the fixed password field of a packet. Written from its
    /// callers: a real device's hash is not known, so a login works only against stubs/DeviceStub.
    /// </summary>
    public static class UkiHash
    {
        private const string Alphabet = "ABCDEFGHIJKLMNOPQRSTUVWXYZabcdefghijklmnopqrstuvwxyz0123456789";

        /// <summary>
        /// The same password always gives the same maxLength characters.
        /// </summary>
        public static string Encrypt(string password, int maxLength)
        {
            // FNV-1a over the UTF-8 bytes of the password...
            ulong state = 14695981039346656037UL;
            foreach (byte b in System.Text.Encoding.UTF8.GetBytes(password ?? string.Empty))
            {
                state ^= b;
                state *= 1099511628211UL;
            }
            // ...then each character is drawn from the mixed state (64-bit LCG step).
            char[] result = new char[maxLength];
            for (int i = 0; i < maxLength; i++)
            {
                state = state * 6364136223846793005UL + 1442695040888963407UL;
                result[i] = Alphabet[(int)((state >> 33) % (ulong)Alphabet.Length)];
            }
            return new string(result);
        }
    }
}
