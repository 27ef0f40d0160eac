/*
 * Defines a Person that has a Name property and an Age field, derives from XmlSerializable<Person>
 * and implements INamed. Main runs one example of each Universal.Common feature against it and
 * prints the result: mixed-type Number arithmetic, endianness and bit sequences, lambdas compiled
 * from text, binding from an ExpandoObject, an interface proxy, and an XML round trip.
 */
using System;
using System.Dynamic;
using System.Linq;
using Universal.Common;
using Universal.Common.Extensions;
using Universal.Common.Reflection.Emit.Extensions;
using Universal.Common.Reflection.Extensions;
using Universal.Common.Serialization;

namespace UniversalExample
{
    public interface INamed
    {
        string Name { get; set; }
    }

    public class Person : XmlSerializable<Person>, INamed
    {
        public string Name { get; set; }
        /// <summary>
        /// Age is a public field rather than a property; XmlSerializer writes public fields as
        /// well, so the round trip keeps it.
        /// </summary>
        public int Age;
    }

    /// <summary>
    /// Runs each part of the Universal.Common libraries once and prints what it gives.
    /// </summary>
    public static class Program
    {
        public static void Main(string[] args)
        {
            Number sum = new Number((short)-1) + new Number(5u);
            Console.WriteLine($"Number: short -1 + uint 5 = {(int)sum} ({sum.NumberType.Name}); int 1 == double 1.0: {new Number(1) == new Number(1.0)}");

            ushort value = 0x1234;
            Console.WriteLine($"Endianness: 0x{value:X4} reversed 0x{value.ReverseEndianness():X4}, big endian bytes {BitConverter.ToString(value.ToByteArrayBigEndian())}");
            Console.WriteLine($"Bits: {Bits(value.ToBitSequence())}, in 12: {Bits(value.ToBitSequence(12))}, 5ul in 10: {Bits(5ul.ToBitSequence(10))}");

            var adult = "p => p.Age >= 18".ToDelegate<Func<Person, bool>>();
            var add = "(x, y) => x + (y * 2)".ToDelegate<Func<int, int, int>>();
            Console.WriteLine($"Lambda text: adult(Age 20) {adult(new Person { Age = 20 })}, (x, y) => x + (y * 2) of 1, 3 gives {add(1, 3)}");

            dynamic source = new ExpandoObject();
            source.Name = "Ada";
            source.Age = 36L;
            var person = new Person();
            person.Bind((object)source);
            Console.WriteLine($"Bind from an ExpandoObject: {person.Name}, {person.Age}; double castable to int: {typeof(double).IsCastableTo(typeof(int))}");

            // The proxy is typed as INamed; the next lines set Name through it and then print
            // person.Name.
            INamed proxy = person.As<INamed>();
            proxy.Name = "Grace";
            Console.WriteLine($"As<INamed> proxy: set Name through it, the person now reads {person.Name}");

            string xml = person.ToXml();
            Person back = XmlSerializable<Person>.FromString(xml);
            Console.WriteLine($"XML round trip: {back.Name}, {back.Age}");
        }

        private static string Bits(BitSequence bits)
        {
            // Writes '1' for each true bit and '0' for each false one, first bit first; for
            // example, byte 5 through ByteExtensions.ToBitSequence prints 00000101.
            return string.Concat(bits.Select(bit => bit ? '1' : '0'));
        }
    }
}
