/*
 * Turns an XML string into an object of type T with XmlSerializer; RequestManager uses it to read
 * the RunParameters file.
 */
using System.IO;
using System.Xml.Serialization;

namespace CylaLia.LabelPrintingProxy.API.Utilities
{
    public static class Deserializer
    {
        public static T XmlDeserializeFromString<T>(string xml)
        {
            var serializer = new XmlSerializer(typeof(T));
            using (var reader = new StringReader(xml))
            {
                return (T)serializer.Deserialize(reader);
            }
        }
    }
}
