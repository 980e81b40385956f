using System;
using System.Collections.Generic;
using System.ComponentModel.Composition;
using System.IO;
using System.Linq;
using System.Runtime.Serialization;
using log4net.Core;
using SbaCommon;
using SbaCommon.Localization;
using SbaCommon.Plugins;
using Xunit;

namespace SbaTests
{
    /// <summary>
    /// Only Text is a DataMember. JSON drops Count, yet the XML round trip keeps Count = 3.
    /// </summary>
    [DataContract]
    public class Note
    {
        [DataMember]
        public string Text { get; set; }

        public int Count { get; set; }
    }

    public interface ITestPlugin : IPluginBase
    {
    }

    [Export(typeof(ITestPlugin))]
    public class ExportedTestPlugin : ITestPlugin
    {
        public string Name
        {
            get { return "exported"; }
        }
    }

    public class SbaCommonTests
    {
        private class NamedPlugin : ITestPlugin
        {
            public string Name { get; set; }
        }

        private class ListLoader : IPluginLoader<ITestPlugin>
        {
            public IEnumerable<ITestPlugin> LoadPlugins(DirectoryInfo pluginPath)
            {
                // An empty name and a duplicated name exercise the lookup edge cases.
                return new ITestPlugin[] { new NamedPlugin { Name = "" }, new NamedPlugin { Name = "one" }, new NamedPlugin { Name = "one" } };
            }

            public StrongNameCatalog GetCatalog(DirectoryInfo pluginPath)
            {
                return null;
            }
        }

        [Fact]
        public void SerializerRoundTripsXmlElementsAndWritesJson()
        {
            var note = new Note { Text = "a < b", Count = 3 };

            string element = Serializer.SerializeXmlElement(note);
            Assert.StartsWith("<Note>", element);
            // The element form carries no namespace declaration.
            Assert.DoesNotContain("xmlns", element);
            Note back = Serializer.DeserializeXmlElement<Note>(element);
            Assert.Equal("a < b", back.Text);
            Assert.Equal(3, back.Count);

            string document = Serializer.SerializeXml(note);
            Assert.StartsWith("<?xml", document);
            Assert.Equal(3, Serializer.DeserializeXml<Note>(document).Count);

            // Count is absent and "<" is written unescaped.
            Assert.Equal("{\"Text\":\"a < b\"}", Serializer.SerializeToJson(note));
        }

        [Fact]
        public void SerializerReportsBadInputAsApplicationException()
        {
            // Null input, an empty document, the wrong root element and a missing file all surface
            // as ApplicationException.
            Assert.Throws<ApplicationException>(() => Serializer.SerializeXml<Note>(null));
            Assert.Throws<ApplicationException>(() => Serializer.DeserializeXml<Note>(string.Empty));
            Assert.Throws<ApplicationException>(() => Serializer.DeserializeXmlElement<Note>("<Other/>"));
            Assert.Throws<ApplicationException>(() => Serializer.DeserializeXml<Note>(new FileInfo("/nonexistent/note.xml")));
        }

        [Fact]
        public void LoggerFormatsLocalizedMessagesAtTheirLevel()
        {
            using (var log = new LogCapture())
            {
                Logger.WriteWarning(LocalizedMessagesId.Version_String, "1.2");
                // An explicit object array formats the same as a single params argument.
                Logger.WriteError(LocalizedMessagesId.Version_String, new object[] { "3.4" });

                Assert.Equal(Level.Warn, log.Find("Version 1.2").Level);
                Assert.Equal(Level.Error, log.Find("Version 3.4").Level);
            }
        }

        [Fact]
        public void PluginManagerFindsPluginsByExactNameOnlyAfterLoading()
        {
            PluginManager<ITestPlugin> manager = PluginManager<ITestPlugin>.Instance;
            // -1 means not yet loaded, which is different from loading zero plugins.
            Assert.Equal(-1, manager.PluginCount);
            Assert.Throws<SbaException>(() => manager.GetPluginNames());
            Assert.Throws<SbaException>(() => manager.SetPluginLoader(null));

            manager.SetPluginLoader(new ListLoader());
            manager.LoadPlugins();

            Assert.Equal(3, manager.PluginCount);
            Assert.Equal(new[] { "", "one", "one" }, manager.GetPluginNames());
            // Lookup is case sensitive. An empty name finds nothing even though one plugin has
            // that name.
            Assert.Same(manager.GetPlugin("one"), manager.GetPlugin("one"));
            Assert.Null(manager.GetPlugin("One"));
            Assert.Null(manager.GetPlugin(string.Empty));
        }

        [Fact]
        public void StrongNameCatalogTakesOnlyAssembliesSignedWithSbaCommonsKey()
        {
            string folder = Path.Combine(Path.GetTempPath(), "sba-catalog-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(folder);
            try
            {
                string here = AppDomain.CurrentDomain.BaseDirectory;
                File.Copy(Path.Combine(here, "SbaTests.dll"), Path.Combine(folder, "SbaTests.dll"));
                File.Copy(Path.Combine(here, "xunit.core.dll"), Path.Combine(folder, "xunit.core.dll"));
                // A file that is not an assembly is skipped without failing the catalog.
                File.WriteAllText(Path.Combine(folder, "readme.txt"), "not an assembly");

                var catalog = new StrongNameCatalog(folder);

                Assert.NotEmpty(catalog.Parts);
                // xunit.core.dll is not signed with the key, so none of its types appear.
                Assert.All(catalog.Parts, part => Assert.StartsWith("SbaTests.", part.ToString()));
                Assert.Contains(catalog.Parts, part => part.ToString() == typeof(ExportedTestPlugin).FullName);

                // The same assembly with one byte of its DOS stub changed still carries the key.
                string tampered = Directory.CreateDirectory(Path.Combine(folder, "tampered")).FullName;
                byte[] image = File.ReadAllBytes(Path.Combine(here, "SbaTests.dll"));
                image[0x4E] ^= 0x20;
                File.WriteAllBytes(Path.Combine(tampered, "SbaTests.dll"), image);
                // The key is still present but the catalog refuses the assembly, so it checks the
                // signature and not just the public key.
                Assert.Empty(new StrongNameCatalog(tampered).Parts);
            }
            finally
            {
                Directory.Delete(folder, true);
            }
        }
    }
}
