using System;
using System.IO;
using System.Runtime.Serialization.Json;
using System.Text;
using System.Xml;
using System.Xml.Serialization;

namespace SbaCommon
{
    /// <summary>
    ///     Helper class to serialize/deserialize XML
    /// </summary>
    public static class Serializer
    {
        /// <summary>
        /// Default encoding
        /// </summary>
        private static readonly Encoding DefaultEncoding = Encoding.UTF8;
        /// <summary>
        /// Deserializes an XML document.
        /// </summary>
        /// <typeparam name="T">The type to deserialize to.</typeparam>
        /// <param name="xmlFile">The XML file to deserialize.</param>
        /// <returns>The type deserialized</returns>
        public static T DeserializeXml<T>(FileInfo xmlFile)
        {
            // Checked up front so a missing file gives a clear message instead of a wrapped IO
            // error.
            if(!xmlFile.Exists)
            {
                throw new ApplicationException("File not found. + " + xmlFile.FullName);
            }

            try
            {
                var serializer = new XmlSerializer(typeof(T));

                using (TextReader reader = File.OpenText(xmlFile.FullName))
                {
                    // XmlSerializer with typeof(T) expects a root element that matches T exactly.
                    return (T)serializer.Deserialize(reader);
                }
            }
            catch (Exception deserializeException)
            {
                var errorMessage = string.Format("{0}: {1}", 
                    deserializeException.GetType().Name,
                    deserializeException.Message);
                
                throw new ApplicationException(errorMessage);
            }
        }

        /// <summary>
        /// Deserializes a string
        /// </summary>
        /// <typeparam name="T">The type to serialize the string to.</typeparam>
        /// <param name="src">The XML string to deserialize. </param>
        /// <returns>The result of this deserialization.</returns>
        public static T DeserializeXml<T>(string src)
        {
            if (String.IsNullOrEmpty(src))
            {
                throw new ApplicationException("Empty string");
            }

            try
            {
                using (var strReader = new StringReader(src))
                {
                    using (var reader = XmlReader.Create(strReader))
                    {
                        var serializer = new XmlSerializer(typeof(T));
                        // XmlReader uses its default settings, so DTD processing is prohibited.
                        return (T)serializer.Deserialize(reader);
                    }
                }
            }
            catch (Exception serializeException)
            {
                var errorMessage = string.Format("{0}: {1}",
                    serializeException.GetType().Name,
                    serializeException.Message);

                throw new ApplicationException(errorMessage);   
            }
        }

        /// <summary>
        /// Serializes an object into an XML file
        /// </summary>
        /// <typeparam name="T">The type that they XML file will be deserialized to.</typeparam>
        /// <param name="self">The XML object.</param>
        /// <returns>An XML file.</returns>
        public static string SerializeXml<T>(T self)
        {
            if (null == self)
            {
                throw new ApplicationException("Error attempt to serialize null object.");
            }

            string buffer;

            try
            {
                // The runtime type is used, not T, so derived objects keep their own elements.
                var serializer = new XmlSerializer(self.GetType());

                var settings = new XmlWriterSettings
                {
                    Indent = true,
                    IndentChars = "    ",
                    Encoding = DefaultEncoding,
                    NewLineHandling = NewLineHandling.Replace,
                    CheckCharacters = false
                };

                using (var ms = new MemoryStream())
                {
                    var writer = XmlWriter.Create(ms, settings);
                    serializer.Serialize(writer, self);
                    // The bytes start with the UTF-8 byte order mark, which decodes to one U+FEFF
                    // character.
                    buffer = DefaultEncoding.GetString(ms.ToArray());
                    writer.Close();
                    // Removes that leading U+FEFF so the string starts at the XML declaration.
                    buffer = buffer.Substring(1);
                }
            }
            catch (Exception exception)
            {
                var errorMessage = string.Format("{0}: {1}",
                    exception.GetType().Name,
                    exception.Message);

                throw new ApplicationException(errorMessage);
            }

            return buffer;
        }

        /// <summary>
        /// Writes the object to a string and strips out all the namespaces and namespace prefixes from the XML document
        /// </summary>
        /// <typeparam name="T">The type will be serialized from.</typeparam>
        /// <param name="self">The object.</param>
        /// <returns>An XML document</returns>
        public static string SerializeXmlElement<T>(T self)
        {
            var xmlDocument = new XmlDocument();

            try
            {
                using (var xmlWriter = xmlDocument.CreateNavigator().AppendChild())
                {
                    // One empty prefix/namespace pair stops xsi and xsd declarations from being
                    // written on the root.
                    var emptyNamespaces = new XmlSerializerNamespaces();
                    emptyNamespaces.Add(string.Empty, string.Empty);
                    new XmlSerializer(self.GetType()).Serialize(xmlWriter, self, emptyNamespaces);
                }
            }
            catch (Exception exception)
            {
                var errorMessage = string.Format("{0}: {1}", 
                    exception.GetType().Name,
                    exception.Message);
                
                throw new ApplicationException(errorMessage);
            }

            // Serialization that writes nothing leaves no root, so this check is needed before the
            // root is read.
            if(xmlDocument.DocumentElement == null)
            {
                throw new ApplicationException("Error Serializing XML Element, document is empty");
            }

            // Only the root element is returned, with no XML declaration.
            return xmlDocument.DocumentElement.OuterXml;
        }

        /// <summary>
        /// Deserizlizes an element and turns it into an object.
        /// </summary>
        /// <typeparam name="T">The type the XML document represents.</typeparam>
        /// <param name="element">The XML document.</param>
        /// <returns></returns>
        public static T DeserializeXmlElement<T>(string element)
        {
            if (String.IsNullOrEmpty(element))
            {
                throw new ApplicationException("Empty string");
            }

            try
            {
                var serializer = new XmlSerializer(typeof(T));
                // Unlike the other string overload, this reads with the serializer's default text
                // reader.
                var reader = new StringReader(element);
                return (T)serializer.Deserialize(reader);
            }
            catch (Exception deserializeException)
            {
                var errorMessage = string.Format("{0}: {1}",
                    deserializeException.GetType().Name,
                    deserializeException.Message);

                throw new ApplicationException(errorMessage);   
            }
        }

        /// <summary>
        /// Serialize object to a JSON string
        /// </summary>
        /// <typeparam name="T">The object to be serialized</typeparam>
        /// <param name="input">The object.</param>
        /// <returns></returns>
        public static string SerializeToJson<T>(T input)
        {
            try
            {
                using (var serializedMemStream = new MemoryStream())
                using (var serializedStreamReader = new StreamReader(serializedMemStream))
                {
                    // Uses the static type T, not the runtime type, so derived types must be known
                    // to the contract.
                    var serializer = new DataContractJsonSerializer(typeof(T));
                    serializer.WriteObject(serializedMemStream, input);
                    // The stream is rewound because WriteObject leaves the position at the end,
                    // and reading would return an empty string.
                    serializedMemStream.Position = 0;
                    return serializedStreamReader.ReadToEnd();
                }
            }
            catch (Exception serializeException)
            {
                var errorMessage = string.Format("{0}: {1}",
                    serializeException.GetType().Name,
                    serializeException.Message);

                throw new ApplicationException(errorMessage);   
            }
        }
    }
}
