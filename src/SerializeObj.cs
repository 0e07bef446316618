/*
 * XML round trips through XmlSerializer for a type T, either to a file or to a string. Each call
 * builds its own serializer, and reading back needs the same T that was written.
 */
using System.IO;
using System.Xml.Serialization;

namespace Wave
{
    /// <summary>
    /// Saves and loads objects as XML with <see cref="XmlSerializer"/>, to a file or to a string.
    /// </summary>
    public static class SerializeObj
    {
        public static void SerializeObject<T>(T obj, string file)
        {
            // File.Create overwrites an existing file.
            using (var stream = File.Create(file))
            {
                new XmlSerializer(typeof(T)).Serialize(stream, obj);
            }
        }

        public static T DeSerializeObject<T>(string file)
        {
            using (var stream = File.OpenRead(file))
            {
                // XmlSerializer throws InvalidOperationException when the XML doesn't fit T.
                return (T)new XmlSerializer(typeof(T)).Deserialize(stream);
            }
        }

        public static void SerializeObjectXML<T>(T obj, ref string xml)
        {
            using (var writer = new StringWriter())
            {
                new XmlSerializer(typeof(T)).Serialize(writer, obj);
                // Read after Serialize returns; the ref string is replaced, not appended to.
                xml = writer.ToString();
            }
        }

        public static T DeSerializeObjectXML<T>(string xml)
        {
            using (var reader = new StringReader(xml))
            {
                return (T)new XmlSerializer(typeof(T)).Deserialize(reader);
            }
        }
    }

    public static class StringExtensions
    {
        /// <summary>
        /// Shorthand for <see cref="string.Format(string, object[])"/>.
        /// </summary>
        public static string Fmt(this string format, params object[] args)
        {
            return string.Format(format, args);
        }
    }
}
