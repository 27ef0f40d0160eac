namespace Universal.Common
{
    using System.Collections;
    using System.Collections.Generic;
    using System.Linq;

    /// <summary>
    /// An ordered sequence of bits, the first added standing first.
    /// </summary>
    public class BitSequence : IEnumerable<bool>
    {
        /// <summary>
        /// The bits, in order.
        /// </summary>
        private readonly List<bool> mBits;

        /// <summary>
        /// Initializes a new, empty instance of the <see cref="BitSequence"/> class.
        /// </summary>
        public BitSequence()
        {
            this.mBits = new List<bool>();
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="BitSequence"/> class holding a number of false bits.
        /// </summary>
        /// <param name="numberOfFalse">The number of false bits.</param>
        public BitSequence(int numberOfFalse)
        {
            this.mBits = Enumerable.Repeat(false, numberOfFalse).ToList();
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="BitSequence"/> class holding a copy of the given bits.
        /// </summary>
        /// <param name="bits">The bits to copy, another <see cref="BitSequence"/> among them.</param>
        public BitSequence(IEnumerable<bool> bits)
        {
            this.mBits = new List<bool>(bits);
        }

        /// <summary>
        /// Gets the number of bits in the sequence.
        /// </summary>
        public int Count
        {
            get
            {
                return this.mBits.Count;
            }
        }

        /// <summary>
        /// Appends all bits of another sequence, in their order.
        /// </summary>
        /// <param name="bitSequence">The sequence to append.</param>
        public void Add(BitSequence bitSequence)
        {
            this.mBits.AddRange(bitSequence);
        }

        /// <summary>
        /// Returns an enumerator over the bits, first to last.
        /// </summary>
        /// <returns>An enumerator over the bits.</returns>
        public IEnumerator<bool> GetEnumerator()
        {
            return this.mBits.GetEnumerator();
        }

        /// <summary>
        /// Returns an enumerator over the bits, first to last.
        /// </summary>
        /// <returns>An enumerator over the bits.</returns>
        IEnumerator IEnumerable.GetEnumerator()
        {
            return this.GetEnumerator();
        }
    }
}
