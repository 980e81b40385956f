using System;
using System.IO;
using System.Xml;
using SbaCommon;
using SbaCommon.Localization;

namespace SbaServiceCore
{
    /// <summary>
    /// The service's data file: one XML document in the program data folder that keeps each
    /// caller's serialized element inside an entry named after the caller's element name. Calls are serialized, so the USB scan
    /// thread can save while a service call does.
    /// </summary>
    public class ServiceDataFile
    {
        private const string RootElementName = "ServiceData";

        private static readonly Lazy<ServiceDataFile> LazyInstance =
            new Lazy<ServiceDataFile>(() => new ServiceDataFile(new FileHandler(Path.Combine(
                Consts.SbaProgramDataFolder,
                LocalizedUtils.GetMessage(NonLocalizedMessagesId.ServiceDataFileName)))));

        private readonly IFileHandler _fileHandler;
        private readonly object _fileLock = new object();

        public static ServiceDataFile Instance
        {
            get { return LazyInstance.Value; }
        }

        private ServiceDataFile(IFileHandler fileHandler)
        {
            _fileHandler = fileHandler;
        }

        /// <summary>
        /// Returns the element last saved under elementName; throws when none was saved.
        /// </summary>
        public string Load(string elementName)
        {
            lock (_fileLock)
            {
                XmlElement element = LoadDocument().DocumentElement[elementName];
                if (element == null)
                {
                    throw new SbaException("No service data saved under " + elementName);
                }

                return element.InnerXml;
            }
        }

        /// <summary>
        /// Replaces the element saved under elementName with data and writes the file.
        /// </summary>
        public void Save(string elementName, string data)
        {
            lock (_fileLock)
            {
                XmlDocument document = LoadDocument();
                XmlElement oldElement = document.DocumentElement[elementName];
                if (oldElement != null)
                {
                    document.DocumentElement.RemoveChild(oldElement);
                }

                XmlElement entry = document.CreateElement(elementName);
                entry.InnerXml = data;
                document.DocumentElement.AppendChild(entry);
                _fileHandler.Save(document.OuterXml);
            }
        }

        private XmlDocument LoadDocument()
        {
            var document = new XmlDocument();
            string content = _fileHandler.Load();
            if (string.IsNullOrEmpty(content))
            {
                document.AppendChild(document.CreateElement(RootElementName));
            }
            else
            {
                document.LoadXml(content);
            }

            return document;
        }
    }
}
