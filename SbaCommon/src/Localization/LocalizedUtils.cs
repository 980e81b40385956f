/*
 * Turns message identifiers into text from two resource tables embedded in this assembly: one
 * looked up in the selected UI culture, the other always in en-US. The selected UI and formatting
 * cultures are kept in static fields and are also made the application domain defaults for
 * threads. SetupLocalization picks them from a -lang argument or from the current thread. The UI
 * culture is always narrowed to the supported list, falling back to en-US.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Resources;

namespace SbaCommon.Localization
{
    public class LocalizedUtils
    {
        private static ResourceManager _resourceManager;
        private static ResourceManager _nonLocalizedResourceManager;
        private static CultureInfo _uiCulture;
        private static CultureInfo _culture;

        private static readonly CultureInfo EnUsCulture = new CultureInfo("en-US", false);
        
        /// <summary>
        /// Matched case-insensitively by EnsureValidCulture; a UI culture not listed here is
        /// replaced by en-US.
        /// </summary>
        private static readonly IEnumerable<string> SupportedLanguages = 
            new List<string>{"en-US", "de-DE", "es-ES", "fr-FR", "id-ID", "it-IT", "ja-JP", "ko-KR", "pl-PL", "pt-BR", "ru-RU", "th-TH", "tr-TR", "zh-CN", "zh-TW" };

        private static ResourceManager ResourceManager
        {
            get
            {
                // Created on first use and then cached for all later lookups.
                if (_resourceManager != null) { return _resourceManager; }

                _resourceManager = new ResourceManager("SbaCommon.Localization.StringTable",
                    typeof(LocalizedUtils).Assembly);
                return _resourceManager;
            }
        }

        private static ResourceManager NonLocalizedResourceManager
        {
            get
            {
                if (_nonLocalizedResourceManager != null) { return _nonLocalizedResourceManager; }

                _nonLocalizedResourceManager =
                    new ResourceManager("SbaCommon.Localization.NonLocalizedStringTable",
                    typeof(LocalizedUtils).Assembly);

                return _nonLocalizedResourceManager;
            }
        }
     
        public static CultureInfo UiCulture
        {
            get { return _uiCulture; }
            set
            {
                // Validated by name, so a variant outside the list, e.g. en-GB, becomes en-US
                // before it is stored and made the default UI culture for threads.
                _uiCulture = EnsureValidCulture(value.Name);
                CultureInfo.DefaultThreadCurrentUICulture = _uiCulture;
                Logger.WriteDebug($"Setting UI Culture to {_uiCulture.Name}");
            }
        }

        public static CultureInfo Culture
        {
            get { return _culture; }
            set
            {
                // Unlike UiCulture, stored exactly as given, with no check against the supported
                // list.
                _culture = value;
                CultureInfo.DefaultThreadCurrentCulture = _culture;
                Logger.WriteDebug($"Setting Culture to {_culture.Name}");
            }
        }

        /// <summary>
        /// Returns localized message text base on ID
        /// Uses Lang value to choose which language message should be returned
        /// </summary>
        /// <param name="msg"></param>
        /// <returns></returns>
        public static string GetMessage(LocalizedMessagesId msg)
        {
            // Enum.IsDefined rejects integers cast to the enum without a named member, and those
            // return an empty string without a lookup. A null _uiCulture, as before
            // SetupLocalization runs, makes the lookup use the thread's current UI culture; a key
            // missing from the table yields null.
            if (Enum.IsDefined(typeof(LocalizedMessagesId), msg))
            {
                return ResourceManager.GetString(msg.ToString(), _uiCulture);
            }
            return string.Empty;
        }

        /// <summary>
        /// Returns English (US) message text based on ID
        /// </summary>
        /// <param name="msg"></param>
        /// <returns></returns>
        public static string GetMessage(NonLocalizedMessagesId msg)
        {
            if (Enum.IsDefined(typeof(NonLocalizedMessagesId), msg))
            {
                // Always read in en-US, whatever culture has been selected.
                return NonLocalizedResourceManager.GetString(msg.ToString(), EnUsCulture);
            }
            return string.Empty;
        }

        public static void SetupLocalization(string[] args)
        {
            CultureInfo uiCulture = CultureInfo.CurrentUICulture;
            CultureInfo culture = CultureInfo.CurrentCulture;

            CultureInfo argsCulture = InputArgsToCulture(args);

            // A valid -lang value sets both the UI and the formatting culture. Otherwise both come
            // from the current thread, and the UI one is still checked by the setter.
            if (argsCulture != null)
            {
                uiCulture = argsCulture;
                culture = argsCulture;
            }

            UiCulture = uiCulture;
            Culture = culture;
        }

        // if -lang is passed in culture is returned - otherwise return null
        private static CultureInfo InputArgsToCulture(IList<string> args)
        {
            string language = "";
            // Stops one short of the end, so a trailing -lang with no value is ignored. Example:
            // {"-x", "-LANG", "de-de"} matches case-insensitively and returns de-de; only the
            // first -lang counts.
            for (int i = 0; i < args.Count - 1; i++)
            {
                if (args[i].Equals("-lang", StringComparison.InvariantCultureIgnoreCase))
                {
                    language = args[i + 1];
                    break;
                }
            }

            if (!string.IsNullOrEmpty(language))
            {
                return EnsureValidCulture(language);
            }

            return null;
        }

        private static CultureInfo EnsureValidCulture(string cultureStr)
        {
            if (SupportedLanguages.Any(lang => lang.Equals(cultureStr, StringComparison.InvariantCultureIgnoreCase)))
            {
                return new CultureInfo(cultureStr);
            }

            // The unsupported name is logged at Info, so it only reaches output when the
            // configured verbosity admits Info.
            Logger.WriteInfo(LocalizedMessagesId.LocaleSettingError, cultureStr);
            return EnUsCulture;
        }
    }
}
