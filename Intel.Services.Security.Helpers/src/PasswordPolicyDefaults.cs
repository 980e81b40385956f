using System;

namespace Intel.Services.Security.Helpers
{
    /// <summary>
    /// Used when a setting is missing or unparsable, and as the PasswordPolicySet constructor
    /// defaults. These are const, so other assemblies hold copies made at compile time and must be
    /// rebuilt to see a change.
    /// </summary>
    public class PasswordPolicyDefaults
    {
        /// <summary>
        /// Minimum number of characters
        /// </summary>
        public const UInt32 _defaultMinLength = 8;

        /// <summary>
        /// Maximum number of characters
        /// </summary>
        public const UInt32 _defaultMaxLength = 100;

        /// <summary>
        /// Minimum number of capitals 
        /// </summary>
        public const UInt32 _defaultMinNumCaps = 1;

        /// <summary>
        /// Minimum number of digits 
        /// </summary>
        public const UInt32 _defaultMinNumDigits = 1;

        /// <summary>
        /// Minimum number of special characters 
        /// </summary>
        public const UInt32 _defaultMinNumSpecialChars = 1;

        /// <summary>
        /// Disallow username in password 
        /// </summary>
        public const bool _defaultDisallowUsername = true;

        /// <summary>
        /// Disallow spaces in password 
        /// </summary>
        public const bool _defaultDisallowSpaces = true;

        /// <summary>
        /// Number of username prefix characters to ignore 
        /// </summary>
        public const UInt32 _defaultUsernamePrefixIgnoreCharCount = 0;
    }

}
