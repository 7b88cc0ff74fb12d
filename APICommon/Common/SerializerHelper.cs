/*
 * Converts objects to XML text and back with XmlSerializer, and reads older base64-encoded binary
 * blobs with BinaryFormatter. The XML writer reports UTF-8, so the declaration at the top of the
 * output names utf-8 rather than the utf-16 a plain StringWriter would give.
 */
using System;
using System.IO;
using System.Runtime.Serialization.Formatters.Binary;
using System.Text;
using System.Xml;
using System.Xml.Serialization;

namespace APICommon.Common
{
    public static class SerializerHelper
    {
        public static string SerializeToXml<T>(T objectToSerialize)
        {
            var serializer = new XmlSerializer(typeof(T));
            // The writer's Encoding only sets the encoding named in the XML declaration; the
            // result is still an in-memory .NET string.
            using (var writer = new Utf8StringWriter())
            {
                serializer.Serialize(writer, objectToSerialize);
                return writer.ToString();
            }
        }

        public static T DeserializeFromXml<T>(string xml)
        {
            var serializer = new XmlSerializer(typeof(T));
            using (var reader = XmlReader.Create(new StringReader(xml)))
            {
                return (T)serializer.Deserialize(reader);
            }
        }

        /// <summary>
        /// Reads the base64 binary-formatted blobs of the older storage.
        /// </summary>
        public static T DeserializeFromString<T>(string base64Binary)
        {
            // A string that is not valid base64 makes Convert.FromBase64String throw a
            // FormatException before any deserializing starts.
            using (var stream = new MemoryStream(Convert.FromBase64String(base64Binary)))
            {
                return (T)new BinaryFormatter().Deserialize(stream);
            }
        }

        private class Utf8StringWriter : StringWriter
        {
            public override Encoding Encoding
            {
                get { return Encoding.UTF8; }
            }
        }
    }
}
