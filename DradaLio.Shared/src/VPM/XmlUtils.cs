using System;
using System.IO;
using System.Text;
using System.Xml;
using System.Xml.Serialization;
using System.Xml.XPath;

namespace VPM
{
	public static class XmlUtils
	{
		#region Methods

		/// <summary>
		/// Serialize object into XMl string
		/// </summary>
		/// <param name="obj">Object to serialize</param>
		/// <returns>XML string, or null if obj is null</returns>
		public static string Serialize(object obj)
		{
			if (obj == null)
			{
				return null;
			}

			XmlSerializer serializer = new XmlSerializer(obj.GetType());

			XmlWriterSettings settings = new XmlWriterSettings();
			// StringWriter is UTF-16, and with the declaration omitted no encoding text appears in
			// the string.
			settings.Encoding = new UnicodeEncoding();
			settings.Indent = false;
			settings.OmitXmlDeclaration = true;

			XmlSerializerNamespaces ns = new XmlSerializerNamespaces();
			// An empty prefix mapping stops the serializer from adding its default namespace
			// declarations.
			ns.Add("", "");

			using (StringWriter outStream = new StringWriter())
			{
				using (XmlWriter writer = XmlWriter.Create(outStream, settings))
				{
					serializer.Serialize(writer, obj, ns);
				}

				return outStream.ToString();
			}
		}

		public static XPathNavigator CreateNavigator(object obj)
		{
			// A null obj makes Serialize return null, and StringReader then throws.
			return new XPathDocument(new StringReader(Serialize(obj))).CreateNavigator();
		}

		/// <summary>
		/// Deserialize XML string into object of type T
		/// </summary>
		/// <typeparam name="T">Type of object to deserialize into</typeparam>
		/// <param name="xml">XML string</param>
		/// <returns>Instance of type T, or default if xml is empty</returns>
		public static T Deserialize<T>(string xml)
		{
			// Only null or empty input returns default. Whitespace or malformed XML reaches the
			// serializer and throws.
			if (String.IsNullOrEmpty(xml))
			{
				return default(T);
			}

			// Raises InvalidOperationException if there are problems...
			XmlSerializer serializer = new XmlSerializer(typeof(T));

			using (StringReader reader = new StringReader(xml))
			{
				return (T)serializer.Deserialize(reader);
			}
		}

		public static object Deserialize(Type objType, string xml)
		{
			if (String.IsNullOrEmpty(xml))
			{
				return null;
			}

			XmlSerializer serializer = new XmlSerializer(objType);

			using (StringReader reader = new StringReader(xml))
			{
				return serializer.Deserialize(reader);
			}
		}

		#endregion
	}
}
