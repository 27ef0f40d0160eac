/*
 * Contract for types that can render themselves as a JSON string.
 */
namespace Universal.Common.Serialization
{
	public interface IJsonSerializable
	{
		string ToJson();
	}
}
