/*
 * Covers Number, a numeric value tagged with its type whose arithmetic promotes mixed operands to
 * a common type; byte-order reversal and byte-array conversion of unsigned integers; and
 * BitSequence conversion with an optional length. Each fact builds its values inline, so no state
 * is shared between tests.
 */
using System;
using System.Linq;
using Universal.Common;
using Universal.Common.Extensions;
using Xunit;

namespace UnitTests
{
    public class NumberTests
    {
        [Fact]
        public void MixedTypesPromoteThroughTheTable()
        {
            // short with uint promotes to long, so -1 + 5 gives 4 without wrapping.
            Number sum = new Number((short)-1) + new Number(5u);
            Assert.Equal(typeof(long), sum.NumberType);
            Assert.Equal(4, (int)sum);
            // 40000 + -1 gives 39999 without ushort overflow, and 3000000000u + 1 keeps its full
            // value as long.
            Assert.Equal(39999, (int)(new Number((ushort)40000) + new Number((short)-1)));
            Assert.Equal(3000000001L, (long)(new Number(3000000000u) + new Number(1)));

            // An integer divided by a float yields float: 7 / 2.0 is 3.5.
            Number quotient = new Number(7) / new Number(2.0f);
            Assert.Equal(typeof(float), quotient.NumberType);
            Assert.Equal(3.5f, (float)quotient);

            // decimal with long stays decimal, but decimal with double becomes double.
            Assert.Equal(typeof(decimal), (new Number(2m) * new Number(3L)).NumberType);
            Assert.Equal(typeof(double), (new Number(2m) - new Number(0.5)).NumberType);
        }

        [Fact]
        public void SmallTypesWidenToIntAndWideTypesWrap()
        {
            // Two ushorts add as int, as in C#: 65535 + 1 is 65536 rather than 0.
            Number widened = new Number((ushort)65535) + new Number((ushort)1);
            Assert.Equal(typeof(int), widened.NumberType);
            Assert.Equal(65536, (int)widened);

            // uint with uint stays uint and wraps: 3 - 5 gives uint.MaxValue - 1.
            Assert.Equal(uint.MaxValue - 1, (uint)(new Number(3u) - new Number(5u)));
            // Integer division truncates toward zero: -7 / 2 is -3.
            Assert.Equal(-3, (int)(new Number(-7) / new Number(2)));
        }

        [Fact]
        public void ComparisonAndEqualityConvertFirst()
        {
            // Operands are converted before comparing, so int 1 equals double 1.0 and long 1.
            Assert.True(new Number(1) == new Number(1.0));
            Assert.False(new Number(1) != new Number(1L));
            Assert.True(new Number(2) != new Number(2.5));
            Assert.True(new Number(1).Equals(1L));
            Assert.True(new Number(1).Equals((object)new Number(1.0)));
            // Equals against null or a string returns false rather than throwing.
            Assert.False(new Number(1).Equals(null));
            Assert.False(new Number(1).Equals("1"));
            // NaN is not equal to itself, as in IEEE arithmetic.
            Assert.False(new Number(float.NaN) == new Number(float.NaN));
            Assert.False(new Number(3000000000u).Equals(new Number(1)));
            // Set lookups depend on hashes agreeing with equality across types: double 1.0 finds
            // int 1 and decimal 0.1 finds float 0.1f.
            Assert.Contains(new Number(1.0), new System.Collections.Generic.HashSet<Number> { new Number(1), new Number(0.1f) });
            Assert.Contains(new Number(0.1m), new System.Collections.Generic.HashSet<Number> { new Number(0.1f) });
        }

        [Fact]
        public void OutOfRangeAndUninitialisedValuesThrow()
        {
            // Conversions are checked: -1 into ushort and ulong.MaxValue into long overflow, as
            // does comparing -1 with ulong.MaxValue.
            Assert.Throws<OverflowException>(() => (ushort)new Number(-1));
            Assert.Throws<OverflowException>(() => (long)new Number(ulong.MaxValue));
            Assert.Throws<OverflowException>(() => new Number(-1) == new Number(ulong.MaxValue));
            // Integer division by zero throws, while float division by zero gives infinity.
            Assert.Throws<DivideByZeroException>(() => new Number(1) / new Number(0));
            Assert.True(float.IsPositiveInfinity(new Number(1f) / new Number(0f)));
            Assert.Equal(2, (int)new Number(2.5));

            // default(Number) carries no type; reading its type, converting it or using it in
            // arithmetic throws.
            Number uninitialised = default;
            Assert.Throws<InvalidOperationException>(() => uninitialised.NumberType);
            Assert.Throws<InvalidOperationException>(() => (int)uninitialised);
            Assert.Throws<InvalidOperationException>(() => uninitialised + new Number(1));
        }
    }

    public class EndiannessAndBitSequenceTests
    {
        /// <summary>
        /// Writes each bit as 1 or 0 in sequence order so expected values can be given as strings.
        /// </summary>
        private static string Bits(BitSequence bits) => string.Concat(bits.Select(bit => bit ? '1' : '0'));

        [Fact]
        public void ReverseEndiannessAndByteOrder()
        {
            // Byte order is swapped: 0x1234 becomes 0x3412.
            Assert.Equal((ushort)0x3412, ((ushort)0x1234).ReverseEndianness());
            Assert.Equal(0x44332211u, 0x11223344u.ReverseEndianness());
            Assert.Equal(0x0807060504030201ul, 0x0102030405060708ul.ReverseEndianness());

            // Big-endian arrays put the most significant byte first, little-endian arrays the
            // least.
            Assert.Equal(new byte[] { 0x12, 0x34 }, ((ushort)0x1234).ToByteArrayBigEndian());
            Assert.Equal(new byte[] { 0x34, 0x12 }, ((ushort)0x1234).ToByteArrayLittleEndian());
            Assert.Equal(new byte[] { 0x11, 0x22, 0x33, 0x44 }, 0x11223344u.ToByteArrayBigEndian());
            Assert.Equal(new byte[] { 0x44, 0x33, 0x22, 0x11 }, 0x11223344u.ToByteArrayLittleEndian());
            Assert.Equal(new byte[] { 1, 2, 3, 4, 5, 6, 7, 8 }, 0x0102030405060708ul.ToByteArrayBigEndian());
            Assert.Equal(new byte[] { 8, 7, 6, 5, 4, 3, 2, 1 }, 0x0102030405060708ul.ToByteArrayLittleEndian());
        }

        [Fact]
        public void BitSequencesPutTheMostSignificantBitFirst()
        {
            // 0x82 is 1000 0010, most significant bit first; wider types give all 16, 32 or 64
            // bits with leading zeros.
            Assert.Equal("10000010", Bits(((byte)0x82).ToBitSequence()));
            Assert.Equal("0001001000110100", Bits(((ushort)0x1234).ToBitSequence()));
            Assert.Equal("00000000" + "00000000" + "00000001" + "10000000", Bits(0x180u.ToBitSequence()));
            Assert.Equal(new string('0', 63) + "1", Bits(1ul.ToBitSequence()));
        }

        [Fact]
        public void LengthsPadOrCutAtTheFront()
        {
            // A longer length adds zeros in front: four before 0x1234's 16 bits. A shorter one
            // drops high bits: 12 keeps 0x234.
            Assert.Equal("0000" + "0001001000110100", Bits(((ushort)0x1234).ToBitSequence(20)));
            Assert.Equal("001000110100", Bits(((ushort)0x1234).ToBitSequence(12)));
            Assert.Equal(16, ((ushort)0x1234).ToBitSequence(16).Count);
            // 5 is 101, so length 3 keeps it all; length 0 gives an empty sequence.
            Assert.Equal("101", Bits(5u.ToBitSequence(3)));
            Assert.Equal(0, 5u.ToBitSequence(0).Count);
            Assert.Equal("0000000101", Bits(5ul.ToBitSequence(10)));
            // A ulong keeps bit 32 at length 33, pads to 70 past its 64 bits, and a negative
            // length gives an empty sequence rather than throwing.
            Assert.Equal("1" + new string('0', 32), Bits((1ul << 32).ToBitSequence(33)));
            Assert.Equal(70, 5ul.ToBitSequence(70).Count);
            Assert.Equal(0, 5ul.ToBitSequence(-3).Count);
        }
    }
}
