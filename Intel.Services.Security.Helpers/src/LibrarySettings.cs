/*
 * Exposes the password policy values from the application's appSettings, one static property per
 * key. Each getter looks up its key on every access, trims the text and parses it as UInt32 or
 * bool. It falls back to the matching PasswordPolicyDefaults constant when the key is missing,
 * empty or unparseable. No value is cached, and no range or consistency check is made here;
 * PasswordPolicyEnforcer.Initialize and the PasswordPolicySet constructor do that.
 */
using System;
using System.Linq;
using System.Configuration;

namespace Intel.Services.Security.Helpers
{
    /// <summary>
    /// Contains settings read from the application configuration appSettings
    /// </summary>
    public static class LibrarySettings
    {
        /// <summary>
        /// Read from appSetting PasswordPolicyMinLength
        /// </summary>
        public static UInt32 PasswordPolicyMinLength
        {
            // Example: " 12 " yields 12, while "-1", "8.5" or "twelve" fall back to 8, since none
            // of them parses as a UInt32.
            get
            {
                // Seeded with the default, so a missing or empty key returns it unchanged.
                UInt32 setting = PasswordPolicyDefaults._defaultMinLength;
                string settingValue = ConfigurationManager.AppSettings["PasswordPolicyMinLength"];
                if(!String.IsNullOrEmpty(settingValue))
                {
                    // Trimming lets padded values parse; numbers above 4294967295 fail to parse
                    // and take the default.
                    bool tryParseResult = UInt32.TryParse(settingValue.Trim(), out setting);
                    if(!tryParseResult)
                    {
                        // A failed TryParse leaves setting at 0, so the default has to be restored
                        // here.
                        setting = PasswordPolicyDefaults._defaultMinLength;
                    }
                }

                return setting;
            }
        }

        /// <summary>
        /// Read from appSetting PasswordPolicyMaxLength
        /// </summary>
        public static UInt32 PasswordPolicyMaxLength
        {
            get
            {
                // Read independently of PasswordPolicyMinLength; nothing in this class makes sure
                // the maximum is at least the minimum.
                UInt32 setting = PasswordPolicyDefaults._defaultMaxLength;
                string settingValue = ConfigurationManager.AppSettings["PasswordPolicyMaxLength"];
                if(!String.IsNullOrEmpty(settingValue))
                {
                    bool tryParseResult = UInt32.TryParse(settingValue.Trim(), out setting);
                    if(!tryParseResult)
                    {
                        setting = PasswordPolicyDefaults._defaultMaxLength;
                    }
                }

                return setting;
            }
        }

        /// <summary>
        /// Read from appSetting PasswordPolicyMinNumCaps
        /// </summary>
        public static UInt32 PasswordPolicyMinNumCaps
        {
            get
            {
                // A configured "0" parses normally, and in ValidateCapCountPolicy it makes the
                // capital-letter check always pass.
                UInt32 setting = PasswordPolicyDefaults._defaultMinNumCaps;
                string settingValue = ConfigurationManager.AppSettings["PasswordPolicyMinNumCaps"];
                if(!String.IsNullOrEmpty(settingValue))
                {
                    bool tryParseResult = UInt32.TryParse(settingValue.Trim(), out setting);
                    if(!tryParseResult)
                    {
                        setting = PasswordPolicyDefaults._defaultMinNumCaps;
                    }
                }

                return setting;
            }
        }

        /// <summary>
        /// Read from appSetting PasswordPolicyMinNumDigits
        /// </summary>
        public static UInt32 PasswordPolicyMinNumDigits
        {
            get
            {
                UInt32 setting = PasswordPolicyDefaults._defaultMinNumDigits;
                string settingValue = ConfigurationManager.AppSettings["PasswordPolicyMinNumDigits"];
                if(!String.IsNullOrEmpty(settingValue))
                {
                    bool tryParseResult = UInt32.TryParse(settingValue.Trim(), out setting);
                    if(!tryParseResult)
                    {
                        setting = PasswordPolicyDefaults._defaultMinNumDigits;
                    }
                }

                return setting;
            }
        }

        /// <summary>
        /// Read from appSetting PasswordPolicyMinNumSpecialChars
        /// </summary>
        public static UInt32 PasswordPolicyMinNumSpecialChars
        {
            get
            {
                // As with the other counts, a value of 0 is kept as given rather than replaced by
                // the default.
                UInt32 setting = PasswordPolicyDefaults._defaultMinNumSpecialChars;
                string settingValue = ConfigurationManager.AppSettings["PasswordPolicyMinNumSpecialChars"];
                if(!String.IsNullOrEmpty(settingValue))
                {
                    bool tryParseResult = UInt32.TryParse(settingValue.Trim(), out setting);
                    if(!tryParseResult)
                    {
                        setting = PasswordPolicyDefaults._defaultMinNumSpecialChars;
                    }
                }

                return setting;
            }
        }

        /// <summary>
        /// Read from appSetting PasswordPolicyDisallowUsername
        /// </summary>
        public static bool PasswordPolicyDisallowUsername
        {
            get
            {
                bool setting = PasswordPolicyDefaults._defaultDisallowUsername;
                string settingValue = ConfigurationManager.AppSettings["PasswordPolicyDisallowUsername"];
                if(!String.IsNullOrEmpty(settingValue))
                {
                    // bool.TryParse accepts "true" or "false" in any letter case after trimming;
                    // values such as "1", "yes" or "on" fail and give the default of true.
                    bool tryParseResult = bool.TryParse(settingValue.Trim(), out setting);
                    if(!tryParseResult)
                    {
                        setting = PasswordPolicyDefaults._defaultDisallowUsername;
                    }
                }

                return setting;
            }
        }

        /// <summary>
        /// Read from appSetting PasswordPolicyDisallowSpaces
        /// </summary>
        public static bool PasswordPolicyDisallowSpaces
        {
            get
            {
                bool setting = PasswordPolicyDefaults._defaultDisallowSpaces;
                string settingValue = ConfigurationManager.AppSettings["PasswordPolicyDisallowSpaces"];
                if(!String.IsNullOrEmpty(settingValue))
                {
                    // Parsed the same way as PasswordPolicyDisallowUsername, and also defaults to
                    // true.
                    bool tryParseResult = bool.TryParse(settingValue.Trim(), out setting);
                    if(!tryParseResult)
                    {
                        setting = PasswordPolicyDefaults._defaultDisallowSpaces;
                    }
                }

                return setting;
            }
        }

        /// <summary>
        /// Read from appSetting PasswordPolicyUsernamePrefixIgnoreCharCount
        /// </summary>
        public static UInt32 PasswordPolicyUsernamePrefixIgnoreCharCount
        {
            get
            {
                // PasswordPolicyEnforcer.RemoveUsernamePrefix drops this many leading username
                // characters before the username is searched for in a password; a count longer
                // than the username makes that step throw.
                UInt32 setting = PasswordPolicyDefaults._defaultUsernamePrefixIgnoreCharCount;
                string settingValue = ConfigurationManager.AppSettings["PasswordPolicyUsernamePrefixIgnoreCharCount"];
                if(!String.IsNullOrEmpty(settingValue))
                {
                    bool tryParseResult = UInt32.TryParse(settingValue.Trim(), out setting);
                    if(!tryParseResult)
                    {
                        setting = PasswordPolicyDefaults._defaultUsernamePrefixIgnoreCharCount;
                    }
                }

                return setting;
            }
        }

    }
}
