/*
 * Holds one set of password policy values, each falling back to its PasswordPolicyDefaults
 * constant when omitted. The constructor stores every value, then passes the five numeric length
 * and count values to Utilities.ValidatePasswordPolicySettingsConsistency. It throws
 * PasswordPolicyEnforcerException if they fail that check. PasswordPolicyEnforcer reads these
 * values under its policy lock while validating passwords.
 */
using System;

namespace Intel.Services.Security.Helpers
{
    public sealed class PasswordPolicySet
    {
        /// <summary>
        /// Example: new PasswordPolicySet() gives lengths 8 to 100, one capital, one digit, one
        /// special character, username and spaces disallowed, and no prefix ignored.
        /// </summary>
        public PasswordPolicySet(
            UInt32 passwordPolicyMinLength = PasswordPolicyDefaults._defaultMinLength,
            UInt32 passwordPolicyMaxLength = PasswordPolicyDefaults._defaultMaxLength,
            UInt32 passwordPolicyMinNumCaps = PasswordPolicyDefaults._defaultMinNumCaps,
            UInt32 passwordPolicyMinNumDigits = PasswordPolicyDefaults._defaultMinNumDigits,
            UInt32 passwordPolicyMinNumSpecialChars = PasswordPolicyDefaults._defaultMinNumSpecialChars,
            bool passwordPolicyDisallowUsername = PasswordPolicyDefaults._defaultDisallowUsername,
            bool passwordPolicyDisallowSpaces = PasswordPolicyDefaults._defaultDisallowSpaces,
            UInt32 passwordPolicyUsernamePrefixIgnoreCount = PasswordPolicyDefaults._defaultUsernamePrefixIgnoreCharCount)
        {
            // Values are stored first because the check below reads them back through the
            // properties.
            PasswordPolicyDisallowSpaces = passwordPolicyDisallowSpaces;
            PasswordPolicyDisallowUsername = passwordPolicyDisallowUsername;
            PasswordPolicyMaxLength = passwordPolicyMaxLength;
            PasswordPolicyMinLength = passwordPolicyMinLength;
            PasswordPolicyMinNumCaps = passwordPolicyMinNumCaps;
            PasswordPolicyMinNumDigits = passwordPolicyMinNumDigits;
            PasswordPolicyMinNumSpecialChars = passwordPolicyMinNumSpecialChars;
            PasswordPolicyUsernamePrefixIgnoreCharCount = passwordPolicyUsernamePrefixIgnoreCount;

            // The two flags and the prefix count are not part of this check.
            bool policySettingsValid = Utilities.ValidatePasswordPolicySettingsConsistency(
                this.PasswordPolicyMinLength,
                this.PasswordPolicyMaxLength,
                this.PasswordPolicyMinNumCaps,
                this.PasswordPolicyMinNumDigits,
                this.PasswordPolicyMinNumSpecialChars);

            if(!policySettingsValid)
            {
                throw new PasswordPolicyEnforcerException(UserMessages._passwordPolicyValuesValidationFailedMessage);
            }

        }

        public UInt32 PasswordPolicyMinLength { get; private set; }
        public UInt32 PasswordPolicyMaxLength { get; private set; }
        public UInt32 PasswordPolicyMinNumCaps { get; set; }
        public UInt32 PasswordPolicyMinNumDigits { get; private set; }
        public UInt32 PasswordPolicyMinNumSpecialChars { get; private set; }
        public bool PasswordPolicyDisallowUsername { get; private set; }
        public bool PasswordPolicyDisallowSpaces { get; private set; }

        /// <summary>
        /// Not checked here; RemoveUsernamePrefix throws during validation if this count is larger
        /// than a username's length.
        /// </summary>
        public UInt32 PasswordPolicyUsernamePrefixIgnoreCharCount { get; private set; }
    }
}
