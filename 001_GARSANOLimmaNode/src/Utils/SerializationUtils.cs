/*
 * Writes an object as XML to a file, replacing any existing file.
 */
using System.IO;
using System.Xml.Serialization;

namespace GARSANO.LimmaNode.Utils
{
    public class SerializationUtils
    {
        private static XmlSerializerNamespaces ns;

        static SerializationUtils()
        {
            ns = new XmlSerializerNamespaces();
            // Mapping the empty prefix to no namespace keeps the serializer from adding its
            // default xsi and xsd declarations to the root.
            ns.Add(string.Empty, string.Empty);
        }

        public static void Save<T>(string filename, T data)
        {
            XmlSerializer serializer = new XmlSerializer(typeof(T));
            using (FileStream fileStream = File.Open(filename, FileMode.Create))
            {
                serializer.Serialize(fileStream, data, ns);
            }
        }
    }
}
