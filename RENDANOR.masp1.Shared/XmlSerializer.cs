/*
 * Generic helpers that write an object of type T to an XML file with four-space indentation and
 * read it back. Both directions use System.Xml.Serialization.XmlSerializer for type T. The
 * constraint requires T to be a class with a public parameterless constructor.
 */
using System;
using System.Xml;

namespace RENDANOR.masp1.Shared
{
    public class XmlSerializer<T> where T : class, new()
    {
        /// <summary>
        /// Null data throws before the file is opened, so an existing file is left untouched.
        /// Otherwise the file is created or overwritten.
        /// </summary>
        public static void SerializeToFile(T data, string filePath)
        {
            XmlWriterSettings settings = GetIndentedSettings();
            if(data == null)
            {
                throw new Exception("Object to serialize cannot be null.");
            }

            using (XmlWriter writer = XmlWriter.Create(filePath, settings))
            {
                System.Xml.Serialization.XmlSerializer serializer = new System.Xml.Serialization.XmlSerializer(typeof(T));
                serializer.Serialize(writer, data);
            }
        }

        /// <summary>
        /// The cast assumes the file's root element was written for T; a mismatch makes Deserialize
        /// throw InvalidOperationException.
        /// </summary>
        public static T DeserializeFromFile(string filename)
        {
            using (XmlReader reader = XmlReader.Create(filename))
            {
                System.Xml.Serialization.XmlSerializer serializer = new System.Xml.Serialization.XmlSerializer(typeof(T));
                return (T)serializer.Deserialize(reader);
            }
        }

        private static XmlWriterSettings GetIndentedSettings()
        {
            return new XmlWriterSettings() { Indent = true, IndentChars = "    " };
        }
    }
}
