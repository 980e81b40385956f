/*
 * Shows the localization and serialization helpers. The last argument that is neither -lang nor
 * the value after it becomes the text, and the UI language is set from the arguments. Three
 * localized messages are printed. A Note holding the text is then written as an XML document, an
 * XML element and JSON, and read back from both XML forms.
 */
using System;
using System.Linq;
using System.Runtime.Serialization;
using SbaCommon;
using SbaCommon.Localization;

namespace SbaCommonExample
{
    /// <summary>
    /// A short text, serializable both ways the Serializer writes.
    /// </summary>
    [DataContract]
    public class Note
    {
        [DataMember]
        public string Text { get; set; }
    }

    /// <summary>
    /// Prints a few messages in the language -lang picks and serializes a text.
    /// Usage: SbaCommonExample.exe [-lang xx-XX] text
    /// </summary>
    internal static class Program
    {
        private static int Main(string[] args)
        {
            // For "-lang de-DE hello", index 0 is dropped as -lang and index 1 as its value,
            // leaving "hello". A lone "-lang de-DE" leaves nothing, so usage is printed and 1
            // returned.
            string text = args.Where((arg, i) => arg != "-lang" && (i == 0 || args[i - 1] != "-lang")).LastOrDefault();
            if (text == null)
            {
                Console.WriteLine("Usage: SbaCommonExample.exe [-lang xx-XX] text");
                return 1;
            }

            LocalizedUtils.SetupLocalization(args);
            Console.WriteLine("Language: {0}", LocalizedUtils.UiCulture.Name);
            Console.WriteLine(LocalizedUtils.GetMessage(LocalizedMessagesId.ProductName));
            Console.WriteLine(LocalizedUtils.GetMessage(LocalizedMessagesId.SbaService_Started));
            Console.WriteLine(LocalizedUtils.GetMessage(LocalizedMessagesId.Version_String), "1.0");

            var note = new Note { Text = text };
            string xml = Serializer.SerializeXml(note);
            string element = Serializer.SerializeXmlElement(note);
            Console.WriteLine("XML document:");
            Console.WriteLine(xml);
            Console.WriteLine("XML element: {0}", element);
            Console.WriteLine("JSON: {0}", Serializer.SerializeToJson(note));
            Console.WriteLine("Back from XML: {0}", Serializer.DeserializeXml<Note>(xml).Text);
            Console.WriteLine("Back from the element: {0}", Serializer.DeserializeXmlElement<Note>(element).Text);
            return 0;
        }
    }
}
