using System.IO;
using System.Xml.Serialization;

namespace Oblatix.CyveTor.Shared.Xml
{
    /// <summary>
    /// XML serialization of T to and from strings.
    /// </summary>
    public class MemoryXmlSerializer<T>
    {
        private readonly XmlSerializer _serializer = new XmlSerializer(typeof(T));

        public T Deserialize(string xml)
        {
            if (string.IsNullOrEmpty(xml))
                return default(T);
            using (var reader = new StringReader(xml))
                return (T)_serializer.Deserialize(reader);
        }
    }
}
