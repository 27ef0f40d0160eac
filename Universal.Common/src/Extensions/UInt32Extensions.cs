using System.Linq;

namespace Universal.Common.Extensions
{
    /// <summary>
    /// Provides instance extension methods for UInt32.
    /// </summary>
    public static class UInt32Extensions
    {
        /// <summary>
        /// Reverses the byte significance (endianness).
        /// </summary>
        public static uint ReverseEndianness(this uint @uint)
        {
            // Swapping the 16-bit halves, then the bytes within each half, reverses all four:
            // 0x11223344 becomes 0x33441122, then 0x44332211.
            @uint = (@uint >> 16) | (@uint << 16);
            // Shifts on uint are logical, so no sign bits enter and the masks alone pick which
            // bytes move.
            return ((@uint & 0xFF00FF00) >> 8) | ((@uint & 0x00FF00FF) << 8);
        }

        /// <summary>
        /// Converts the UInt32 to a BitSequence, starting with the least significant byte (byte length = 4).
        /// </summary>
        public static BitSequence ToBitSequence(this uint @uint)
        {
            var bytes = System.BitConverter.GetBytes(@uint);

            var result = new BitSequence();
            // GetBytes follows machine order; counting down on little-endian means both branches
            // add the most significant byte first.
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
        /// Converts the UInt32 to a BitSequence, starting with the least significant byte (custom length).
        /// </summary>
        public static BitSequence ToBitSequence(this uint @uint, int length)
        {
            var bitSequence = @uint.ToBitSequence();

            if (length == bitSequence.Count)
            {
                return bitSequence;
            }

            if (length > bitSequence.Count)
            {
                var numberOfFalse = length - bitSequence.Count;
                return new BitSequence(numberOfFalse) { bitSequence };
            }

            // Skip drops the first Count minus length entries, so the lowest-order end is kept.
            return new BitSequence(bitSequence.Skip(bitSequence.Count - length).ToBitSequence());
        }

        /// <summary>
        /// Converts the UInt32 to a byte array in big endian (most significant bytes first).
        /// </summary>
        public static byte[] ToByteArrayBigEndian(this uint @uint)
        {
            // On little-endian hosts the swap makes GetBytes write 0x11223344 as {0x11, 0x22,
            // 0x33, 0x44}.
            if (System.BitConverter.IsLittleEndian)
            {
                @uint = @uint.ReverseEndianness();
            }
            return System.BitConverter.GetBytes(@uint);
        }

        /// <summary>
        /// Converts the UInt32 to a byte array in little endian (least significant bytes first).
        /// </summary>
        public static byte[] ToByteArrayLittleEndian(this uint @uint)
        {
            if (!System.BitConverter.IsLittleEndian)
            {
                @uint = @uint.ReverseEndianness();
            }
            return System.BitConverter.GetBytes(@uint);
        }
    }
}
