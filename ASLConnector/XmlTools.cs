/*
 * Extension methods that serialize an object to XML with XmlSerializer, writing either to a Stream
 * or to a StringWriter; ToXmlString gets its string through the StringWriter overload.
 */
using System.IO;
using System.Xml;
using System.Xml.Serialization;
using ASLFileHandler;

namespace ASLConnector
{
    /// <summary>
    /// Class grouping some helpful methods for exporting and importing Xml.
    /// </summary>
    public static class XmlTools
    {
        public static string ToXmlString<T>(this T input)
        {
            using (var writer = new StringWriter())
            {
                ToXml<T>(input, writer);
                // Read inside the using block, after serialization has finished and before the
                // writer is disposed.
                return writer.ToString();
            }
        }

        public static void ToXml<T>(this T objectToSerialize, Stream stream)
        {
            XmlSerializerNamespaces ns = new XmlSerializerNamespaces();
            // Mapping the empty prefix to the empty namespace keeps XmlSerializer from adding its
            // default xsi and xsd declarations.
            ns.Add("", "");

            // The serializer is built for the compile-time type T, not the runtime type of the
            // object.
            new XmlSerializer(typeof(T)).Serialize(stream, objectToSerialize, ns);
        }

        public static void ToXml<T>(this T objectToSerialize, StringWriter writer)
        {
            XmlSerializerNamespaces ns = new XmlSerializerNamespaces();
            ns.Add("", "");

            new XmlSerializer(typeof(T)).Serialize(writer, objectToSerialize, ns);
        }
    }
}
