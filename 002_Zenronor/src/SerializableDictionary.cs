/*
 * Makes a generic Dictionary round-trip through XmlSerializer. WriteXml writes one item element
 * per pair, each holding key and value elements, and ReadXml reads that shape back. XmlSerializer
 * writes and reads the outer element itself.
 */
using System.Collections.Generic;
using System.Xml;
using System.Xml.Schema;
using System.Xml.Serialization;

namespace Zenronor
{
    /// <summary>
    /// A Dictionary that XmlSerializer can write and read, as item elements holding a key and a
    /// value element each.
    /// </summary>
    public class SerializableDictionary<TKey, TValue> : Dictionary<TKey, TValue>, IXmlSerializable
    {
        public SerializableDictionary()
        { }

        public SerializableDictionary(IDictionary<TKey, TValue> dictionary) : base(dictionary)
        { }

        public XmlSchema GetSchema()
        {
            // IXmlSerializable allows null here; no schema is offered.
            return null;
        }

        public void ReadXml(XmlReader reader)
        {
            var keySerializer = new XmlSerializer(typeof(TKey));
            var valueSerializer = new XmlSerializer(typeof(TValue));
            // Read before ReadStartElement, because an empty element such as <dict/> has no end
            // element to consume later.
            bool empty = reader.IsEmptyElement;
            reader.ReadStartElement();
            if (empty) return;
            // MoveToContent skips whitespace, and the loop stops at the outer end element.
            while (reader.MoveToContent() == XmlNodeType.Element)
            {
                reader.ReadStartElement("item");
                reader.ReadStartElement("key");
                TKey key = (TKey)keySerializer.Deserialize(reader);
                reader.ReadEndElement();
                reader.ReadStartElement("value");
                // The indexer is used instead of Add, so a repeated key keeps its last value
                // instead of throwing.
                this[key] = (TValue)valueSerializer.Deserialize(reader);
                reader.ReadEndElement();
                reader.ReadEndElement();
            }
            reader.ReadEndElement();
        }

        public void WriteXml(XmlWriter writer)
        {
            var keySerializer = new XmlSerializer(typeof(TKey));
            var valueSerializer = new XmlSerializer(typeof(TValue));
            // Only the items are written; the outer element comes from the caller.
            foreach (var pair in this)
            {
                writer.WriteStartElement("item");
                writer.WriteStartElement("key");
                keySerializer.Serialize(writer, pair.Key);
                writer.WriteEndElement();
                writer.WriteStartElement("value");
                valueSerializer.Serialize(writer, pair.Value);
                writer.WriteEndElement();
                writer.WriteEndElement();
            }
        }
    }
}
