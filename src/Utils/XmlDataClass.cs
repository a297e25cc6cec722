/*
 * Opens a file, deserializes it as T with XmlSerializer, and closes the stream afterwards.
 */
using System.IO;
using System.Xml.Serialization;

namespace PELDEBEX.Utils.Common
{
    public static class XmlDataClass
    {
        public static T FromXmlFile<T>(string path)
        {
            using (var stream = File.OpenRead(path))
            {
                return (T)new XmlSerializer(typeof(T)).Deserialize(stream);
            }
        }
    }
}
