using System.Globalization;
using SbaCommon.Localization;
using Xunit;

namespace SbaTests
{
    /// <summary>
    /// These tests change process-wide cultures. Tests in one collection run one at a time, so no
    /// other test sees these cultures mid-change.
    /// </summary>
    [Collection(InProcessServiceCollection.Name)]
    public class LocalizationTests
    {
        [Fact]
        public void LangArgumentPicksTheLanguageAndMessagesFallBackToTheNeutralTable()
        {
            try
            {
                // The upper-case "-LANG" is still recognised.
                LocalizedUtils.SetupLocalization(new[] { "-LANG", "de-DE" });

                Assert.Equal("de-DE", LocalizedUtils.UiCulture.Name);
                Assert.Equal("de-DE", LocalizedUtils.Culture.Name);
                // The message comes from the neutral table, so it reads the same as in English.
                Assert.Equal("Version {0}", LocalizedUtils.GetMessage(LocalizedMessagesId.Version_String));
                Assert.Equal("ServiceData.xml", LocalizedUtils.GetMessage(NonLocalizedMessagesId.ServiceDataFileName));
            }
            finally
            {
                // Later tests read the cultures, so en-US is restored.
                LocalizedUtils.SetupLocalization(new[] { "-lang", "en-US" });
            }
        }

        [Fact]
        public void UnsupportedOrMissingLanguagesFallBack()
        {
            LocalizedUtils.SetupLocalization(new[] { "-lang", "xx-XX" });
            Assert.Equal("en-US", LocalizedUtils.UiCulture.Name);

            // A trailing "-lang" with no value is ignored, and the earlier fr-FR stands.
            LocalizedUtils.SetupLocalization(new[] { "-lang", "fr-FR", "-lang" });
            Assert.Equal("fr-FR", LocalizedUtils.UiCulture.Name);
            LocalizedUtils.SetupLocalization(new[] { "-lang", "en-US" });

            // Unknown ids give an empty string rather than throwing.
            Assert.Equal(string.Empty, LocalizedUtils.GetMessage((LocalizedMessagesId)999));
            Assert.Equal(string.Empty, LocalizedUtils.GetMessage((NonLocalizedMessagesId)999));
        }

        [Fact]
        public void SetServiceLocaleSetsBothCulturesAndRejectsUnknownNames()
        {
            var setter = new LocaleSetter();
            try
            {
                setter.SetServiceLocale("pl-PL", "pl-PL");
                Assert.Equal("pl-PL", LocalizedUtils.UiCulture.Name);
                Assert.Equal("pl-PL", LocalizedUtils.Culture.Name);

                setter.SetServiceLocale("nl-NL", "nl-NL");
                // nl-NL is accepted as the formatting culture but not as the UI language, which
                // falls back to en-US.
                Assert.Equal("en-US", LocalizedUtils.UiCulture.Name);
                Assert.Equal("nl-NL", LocalizedUtils.Culture.Name);

                Assert.ThrowsAny<CultureNotFoundException>(() => setter.SetServiceLocale("not a culture", "de-DE"));
                // A name that cannot be parsed throws and leaves the earlier Culture in place.
                Assert.Equal("nl-NL", LocalizedUtils.Culture.Name);
            }
            finally
            {
                setter.SetServiceLocale("en-US", "en-US");
            }
        }
    }
}
