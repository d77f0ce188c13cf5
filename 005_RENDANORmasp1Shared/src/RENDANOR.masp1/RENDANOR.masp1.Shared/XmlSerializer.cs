using System;
using System.Xml;

namespace RENDANOR.masp1.Shared
{
    public class XmlSerializer<T> where T : class, new()
    {
        public static void SerializeToFile(T source, string filename)
        {
            XmlWriterSettings settings = GetIndentedSettings();
            if(source == null)
            {
                throw new Exception("Object to serialize cannot be null.");
            }

            var ss = new System.Xml.Serialization.XmlSerializer(source.GetType());
            using (XmlWriter writer = XmlWriter.Create(filename, settings))
            {
                System.Xml.Serialization.XmlSerializer mySerializer = new System.Xml.Serialization.XmlSerializer(typeof(T));
                mySerializer.Serialize(writer, source);
            }
        }

        public static T DeserializeFromFile(string filename)
        {
            using (XmlReader reader = XmlReader.Create(filename))
            {
                System.Xml.Serialization.XmlSerializer mySerializer = new System.Xml.Serialization.XmlSerializer(typeof(T));
                return (T)mySerializer.Deserialize(reader);
            }
        }

        private static XmlWriterSettings GetIndentedSettings()
        {
            return new XmlWriterSettings() { Indent = true, IndentChars = "    " };
        }
    }
}
