/*
 * Contract for types that can turn themselves into a byte array.
 */
namespace Universal.Common.Serialization
{
	public interface IBinarySerializable
	{
		byte[] ToByteArray();
	}
}
