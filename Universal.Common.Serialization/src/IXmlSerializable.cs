/*
 * Contract for types that can render themselves as an XML string.
 */
namespace Universal.Common.Serialization
{
	public interface IXmlSerializable
	{
		string ToXml();
	}
}
