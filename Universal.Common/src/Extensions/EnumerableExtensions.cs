using System.Collections.Generic;

namespace Universal.Common.Extensions
{
    /// <summary>
    /// Provides instance extension methods for sequences.
    /// </summary>
    public static class EnumerableExtensions
    {
        /// <summary>
        /// Converts a sequence of bools to a BitSequence, keeping their order.
        /// </summary>
        public static BitSequence ToBitSequence(this IEnumerable<bool> bits)
        {
            return new BitSequence(bits);
        }
    }
}
