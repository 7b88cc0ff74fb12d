/*
 * Adds IXmlSerializable to Dictionary so that XmlSerializer writes each pair as item, key and
 * value elements. Each key and value is written by an XmlSerializer for its own type. ReadXml
 * expects exactly the layout WriteXml produces and adds the pairs to whatever the dictionary
 * already holds. The protected constructor hands binary serialization data to the base Dictionary
 * so [Serializable] copies such as ObjectCopier.Clone still work.
 */
using System;
using System.Collections.Generic;
using System.Runtime.Serialization;
using System.Xml;
using System.Xml.Schema;
using System.Xml.Serialization;

namespace APICommon.Common
{
    /// <summary>
    /// A Dictionary that XmlSerializer can write and read, as
    /// &lt;item&gt;&lt;key&gt;..&lt;/key&gt;&lt;value&gt;..&lt;/value&gt;&lt;/item&gt; elements.
    /// </summary>
    [Serializable]
    [XmlRoot("dictionary")]
    public class SerializableDictionary<TKey, TValue> : Dictionary<TKey, TValue>, IXmlSerializable
    {
        public SerializableDictionary()
        {
        }

        protected SerializableDictionary(SerializationInfo info, StreamingContext context) : base(info, context)
        {
        }

        public XmlSchema GetSchema()
        {
            return null;
        }

        public void ReadXml(XmlReader reader)
        {
            var keySerializer = new XmlSerializer(typeof(TKey));
            var valueSerializer = new XmlSerializer(typeof(TValue));

            // This is tested before Read, because Read moves past an empty wrapper element and the
            // test could not be made afterwards.
            var wasEmpty = reader.IsEmptyElement;
            reader.Read();
            if (wasEmpty)
            {
                return;
            }

            reader.MoveToContent();
            // Loops until the wrapper's end tag. MoveToContent skips whitespace between items.
            while (reader.NodeType != XmlNodeType.EndElement)
            {
                reader.ReadStartElement("item");
                reader.ReadStartElement("key");
                var key = (TKey)keySerializer.Deserialize(reader);
                reader.ReadEndElement();
                reader.ReadStartElement("value");
                var value = (TValue)valueSerializer.Deserialize(reader);
                reader.ReadEndElement();
                reader.ReadEndElement();
                // Add throws ArgumentException if the XML holds the same key twice or the key is
                // already in the dictionary.
                Add(key, value);
                reader.MoveToContent();
            }
            // Consumes the wrapper's end tag so the caller's reader continues after the
            // dictionary.
            reader.ReadEndElement();
        }

        public void WriteXml(XmlWriter writer)
        {
            var keySerializer = new XmlSerializer(typeof(TKey));
            var valueSerializer = new XmlSerializer(typeof(TValue));

            // No wrapper element is written here; XmlSerializer writes it around this output.
            foreach (var key in Keys)
            {
                writer.WriteStartElement("item");
                writer.WriteStartElement("key");
                // The key serializer writes its own root element inside the key element. For
                // example, a string key gives <key><string>a</string></key>.
                keySerializer.Serialize(writer, key);
                writer.WriteEndElement();
                writer.WriteStartElement("value");
                valueSerializer.Serialize(writer, this[key]);
                writer.WriteEndElement();
                writer.WriteEndElement();
            }
        }
    }
}
