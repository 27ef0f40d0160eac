/*
 * Turns XML text into an instance of T, or of a subtype X, using XmlSerializer. The string-only
 * entry points build a serializer for the requested type and a StringReader over the text, then
 * pass them to the overloads that take a reader. The T-returning overloads that take a TextReader,
 * an encoding style or deserialization events forward to their generic X counterparts with X set
 * to T. Every overload that takes a reader disposes it, so callers give up ownership of the reader
 * they pass in.
 */
using System;
using System.IO;
using System.Xml;
using System.Xml.Linq;
using System.Xml.Serialization;
namespace Universal.Common.Serialization
{
	[Serializable]
	public abstract class XmlSerializable<T> : XmlSerializable
	{
		public static T FromString(string @string)
		{
			return FromString(@string, new XmlSerializer(typeof(T)), new StringReader(@string));
		}
		public static X FromString<X>(string @string) where X : T
		{
			// The serializer is built for X rather than T, so the root element and members of the
			// subtype are the ones recognized.
			return FromString<X>(@string, new XmlSerializer(typeof(X)), new StringReader(@string));
		}
		public static T FromString(string @string, XmlSerializer xmlSerializer, TextReader textReader)
		{
			return FromString<T>(@string, xmlSerializer, textReader);
		}
		public static X FromString<X>(string @string, XmlSerializer xmlSerializer, TextReader textReader) where X : T
		{
			// The using block disposes the caller's reader whether deserialization succeeds or
			// throws. The cast throws InvalidCastException if the result is not an X.
			using(textReader) return (X)xmlSerializer.Deserialize(textReader);
		}
		public static T FromString(string @string, XmlSerializer xmlSerializer, XmlReader xmlReader)
		{
			using(xmlReader) return (T)xmlSerializer.Deserialize(xmlReader);
		}
		public static X FromString<X>(string @string, XmlSerializer xmlSerializer, XmlReader xmlReader) where X : T
		{
			using(xmlReader) return (X)xmlSerializer.Deserialize(xmlReader);
		}
		public static T FromString(string @string, XmlSerializer xmlSerializer, XmlReader xmlReader, string encodingStyle)
		{
			return FromString<T>(@string, xmlSerializer, xmlReader, encodingStyle);
		}
		public static X FromString<X>(string @string, XmlSerializer xmlSerializer, XmlReader xmlReader, string encodingStyle)
		{
			// The encoding style is handed to XmlSerializer unchanged, and the reader is disposed
			// once deserialization ends.
			using(xmlReader) return (X)xmlSerializer.Deserialize(xmlReader, encodingStyle);
		}
		public static T FromString(string @string, XmlSerializer xmlSerializer, XmlReader xmlReader, XmlDeserializationEvents xmlDeserializationEvents)
		{
			return FromString<T>(@string, xmlSerializer, xmlReader, xmlDeserializationEvents);
		}
		public static X FromString<X>(string @string, XmlSerializer xmlSerializer, XmlReader xmlReader, XmlDeserializationEvents xmlDeserializationEvents)
		{
			using(xmlReader) return (X)xmlSerializer.Deserialize(xmlReader, xmlDeserializationEvents);
		}
		public static T FromString(string @string, XmlSerializer xmlSerializer, XmlReader xmlReader, string encodingStyle, XmlDeserializationEvents xmlDeserializationEvents)
		{
			using(xmlReader) return (T)xmlSerializer.Deserialize(xmlReader, encodingStyle, xmlDeserializationEvents);
		}
		public static X FromString<X>(string @string, XmlSerializer xmlSerializer, XmlReader xmlReader, string encodingStyle, XmlDeserializationEvents xmlDeserializationEvents)
		{
			using(xmlReader) return (X)xmlSerializer.Deserialize(xmlReader, encodingStyle, xmlDeserializationEvents);
		}
	}
}
