using System.Xml.Serialization;

namespace Oblatix.ManicTime.Shared.Xml;

public class MemoryXmlSerializer<T>
{
    private static readonly XmlSerializer Serializer = new(typeof(T));

    public T Deserialize(string xml)
    {
        using var reader = new StringReader(xml);
        return (T)Serializer.Deserialize(reader);
    }
}
