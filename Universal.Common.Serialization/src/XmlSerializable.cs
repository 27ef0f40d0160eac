using System;
using System.IO;
using System.Xml.Serialization;

namespace Universal.Common.Serialization
{
	/// <summary>
	/// Produces the XML of the runtime type through an XmlSerializer, the form that
	/// XmlSerializable&lt;T&gt;.FromString reads back.
	/// </summary>
	[Serializable]
	public abstract class XmlSerializable : IXmlSerializable
	{
		public string ToXml()
		{
			using (var stringWriter = new StringWriter())
			{
				new XmlSerializer(GetType()).Serialize(stringWriter, this);
				return stringWriter.ToString();
			}
		}
	}
}
