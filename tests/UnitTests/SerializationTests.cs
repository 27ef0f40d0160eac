/*
 * Checks the XmlSerializable round trip: ToXml writes a property and a field as elements, and the
 * static FromString reads them back into a new instance. Text whose element value cannot be read
 * as its member's type must throw.
 */
using System;
using Universal.Common.Serialization;
using Xunit;

namespace UnitTests
{
    public class Order : XmlSerializable<Order>
    {
        public string Customer { get; set; }
        public int Quantity;
    }

    public class XmlSerializableTests
    {
        [Fact]
        public void ToXmlReadsBackThroughFromString()
        {
            var order = new Order { Customer = "Ada", Quantity = 3 };
            string xml = order.ToXml();
            Assert.Contains("<Customer>Ada</Customer>", xml);

            Order back = XmlSerializable<Order>.FromString(xml);
            Assert.Equal("Ada", back.Customer);
            Assert.Equal(3, back.Quantity);
        }

        [Fact]
        public void MalformedXmlThrows()
        {
            // x cannot be read as the int field Quantity, so reading fails.
            Assert.Throws<InvalidOperationException>(() => XmlSerializable<Order>.FromString("<Order><Quantity>x</Quantity></Order>"));
        }
    }
}
