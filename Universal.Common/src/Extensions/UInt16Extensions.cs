using System.Linq;

namespace Universal.Common.Extensions
{
    /// <summary>
    /// Provides instance extension methods for UInt16.
    /// </summary>
    public static class UInt16Extensions
    {
        /// <summary>
        /// Reverses the byte significance (endianness).
        /// </summary>
        public static ushort ReverseEndianness(this ushort @ushort)
        {
            // Operands are promoted to int, so the masks keep each half to one byte and the cast
            // back drops nothing: 0x1234 becomes 0x3412.
            return (ushort)(((@ushort & 0xff) << 8) |
                            ((@ushort >> 8) & 0xff));
        }

        /// <summary>
        /// Converts the UInt16 to a BitSequence, starting with the least significant byte (byte length = 2).
        /// </summary>
        public static BitSequence ToBitSequence(this ushort @ushort)
        {
            var bytes = System.BitConverter.GetBytes(@ushort);

            var result = new BitSequence();
            // GetBytes writes in machine order; on little-endian the loop runs from the last
            // index, so both branches add the most significant byte first.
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
        /// Converts the UInt16 to a BitSequence, starting with the least significant byte (custom length).
        /// </summary>
        public static BitSequence ToBitSequence(this ushort @ushort, int length)
        {
            var bitSequence = @ushort.ToBitSequence();

            if (length == bitSequence.Count)
            {
                return bitSequence;
            }

            // The collection initializer adds the value's bits after the numberOfFalse
            // construction, so the extra entries come first.
            if (length > bitSequence.Count)
            {
                var numberOfFalse = length - bitSequence.Count;
                return new BitSequence(numberOfFalse) { bitSequence };
            }

            // A shorter length keeps only the last length entries; zero or a negative length
            // leaves nothing to copy.
            return new BitSequence(bitSequence.Skip(bitSequence.Count - length).ToBitSequence());
        }

        /// <summary>
        /// Converts the UInt16 to a byte array in big endian (most significant bytes first).
        /// </summary>
        public static byte[] ToByteArrayBigEndian(this ushort @ushort)
        {
            // Swapping first on little-endian hosts makes GetBytes emit the high byte first:
            // 0x1234 gives {0x12, 0x34}.
            if (System.BitConverter.IsLittleEndian)
            {
                @ushort = @ushort.ReverseEndianness();
            }
            return System.BitConverter.GetBytes(@ushort);
        }

        /// <summary>
        /// Converts the UInt16 to a byte array in little endian (least significant bytes first).
        /// </summary>
        public static byte[] ToByteArrayLittleEndian(this ushort @ushort)
        {
            if (!System.BitConverter.IsLittleEndian)
            {
                @ushort = @ushort.ReverseEndianness();
            }
            return System.BitConverter.GetBytes(@ushort);
        }
    }
}
