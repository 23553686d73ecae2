namespace Evrivik.Classes
{
    /// <summary>
    /// Device serial identifier; its text is the grouped form of Utils.SUIDToString.
    /// </summary>
    public class SUID
    {
        private readonly byte[] data;

        public SUID(byte[] data)
        {
            this.data = data;
        }

        public override string ToString()
        {
            return Utils.SUIDToString(this.data);
        }
    }
}
