using System.Linq;

namespace Universal.Common.Extensions
{
    /// <summary>
    /// Provides instance extension methods for Byte.
    /// </summary>
    public static class ByteExtensions
    {
        /// <summary>
        /// Converts the Byte to a BitSequence of 8 bits, the most significant bit first.
        /// </summary>
        public static BitSequence ToBitSequence(this byte @byte)
        {
            return new BitSequence(Enumerable.Range(0, 8).Select(i => ((@byte >> (7 - i)) & 1) == 1));
        }
    }
}
