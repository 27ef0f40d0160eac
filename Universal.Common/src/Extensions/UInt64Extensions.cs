using System.Linq;

namespace Universal.Common.Extensions
{
    /// <summary>
    /// Provides instance extension methods for UInt64.
    /// </summary>
    public static class UInt64Extensions
    {
        /// <summary>
        /// Reverses the byte significance (endianness).
        /// </summary>
        public static ulong ReverseEndianness(this ulong @ulong)
        {
            // Three swaps of halving width reverse all eight bytes: 0x0102030405060708 becomes
            // 0x0506070801020304, then 0x0708050603040102, then 0x0807060504030201.
            @ulong = (@ulong >> 32) | (@ulong << 32);
            @ulong = ((@ulong & 0xFFFF0000FFFF0000) >> 16) | ((@ulong & 0x0000FFFF0000FFFF) << 16);
            return ((@ulong & 0xFF00FF00FF00FF00) >> 8) | ((@ulong & 0x00FF00FF00FF00FF) << 8);
        }

        /// <summary>
        /// Converts the UInt64 to a BitSequence, starting with the least significant byte (byte length = 8).
        /// </summary>
        public static BitSequence ToBitSequence(this ulong @ulong)
        {
            var bytes = System.BitConverter.GetBytes(@ulong);

            var result = new BitSequence();
            // Counting down on little-endian hosts makes both branches add the most significant
            // byte first, matching machine-independent output.
            if (System.BitConverter.IsLittleEndian)
            {
                for (int i = bytes.Length - 1; i >= 0; i--)
                {
                    result.Add(bytes[i].ToBitSequence());
                }
            }
            else // big endian
            {
                for (int i = 0; i < bytes.Length; i++)
                {
                    result.Add(bytes[i].ToBitSequence());
                }
            }
            return result;
        }

        /// <summary>
        /// Converts the UInt64 to a BitSequence, starting with the least significant byte (custom length).
        /// </summary>
        public static BitSequence ToBitSequence(this ulong @ulong, int length)
        {
            var bitSequence = @ulong.ToBitSequence();

            if (length == bitSequence.Count)
            {
                return bitSequence;
            }

            if (length > bitSequence.Count)
            {
                var numberOfFalse = length - bitSequence.Count;
                return new BitSequence(numberOfFalse) { bitSequence };
            }

            // Skip drops the first Count minus length entries; zero or negative length leaves
            // nothing.
            return new BitSequence(bitSequence.Skip(bitSequence.Count - length).ToBitSequence());
        }

        /// <summary>
        /// Converts the UInt64 to a byte array in big endian (most significant bytes first).
        /// </summary>
        public static byte[] ToByteArrayBigEndian(this ulong @ulong)
        {
            // On little-endian hosts the swap makes GetBytes emit the most significant byte at
            // index 0.
            if (System.BitConverter.IsLittleEndian)
            {
                @ulong = @ulong.ReverseEndianness();
            }
            return System.BitConverter.GetBytes(@ulong);
        }

        /// <summary>
        /// Converts the UInt64 to a byte array in little endian (least significant bytes first).
        /// </summary>
        public static byte[] ToByteArrayLittleEndian(this ulong @ulong)
        {
            if (!System.BitConverter.IsLittleEndian)
            {
                @ulong = @ulong.ReverseEndianness();
            }
            return System.BitConverter.GetBytes(@ulong);
        }
    }
}
