/*
 * Serializes values of T to an XML string in memory with one XmlSerializer per instance. The
 * StringWriter makes the declaration report UTF-16.
 */
using System.IO;
using System.Xml.Serialization;

namespace Oblatix.ManicTime.Shared.Xml
{
    public class MemoryXmlSerializer<T>
    {
        private readonly XmlSerializer _serializer = new XmlSerializer(typeof(T));

        public string Serialize(T value)
        {
            using (var writer = new StringWriter())
            {
                _serializer.Serialize(writer, value);
                return writer.ToString();
            }
        }
    }
}
