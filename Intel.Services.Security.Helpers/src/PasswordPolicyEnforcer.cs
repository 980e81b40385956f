/*
 * Checks a password and user name against one process-wide password policy held in static state.
 * Initialize must run first: it stores a given PasswordPolicySet or builds one from
 * LibrarySettings, and ValidatePassword and GetClientSidePasswordPolicyValidationCode throw until
 * it has. ValidatePassword turns both SecureStrings into ANSI byte arrays, runs all seven policy
 * checks on them and records each outcome in a PasswordPolicyEnforcerResult. _initLockObject
 * guards the initialized flag and _policyLockObject guards _currentPolicySet; Initialize takes
 * them in that order, while each check takes only the policy lock to read its one setting.
 */
using System;
using System.Linq;
using System.Runtime.ExceptionServices;
using System.Security;

namespace Intel.Services.Security.Helpers
{
    public static class PasswordPolicyEnforcer
    {
        /// <summary>
        /// Only the ASCII space counts; tabs and other whitespace do not trigger the spaces policy.
        /// </summary>
        private const char _space = ' ';

        private static object _initLockObject = new object();
        private static object _policyLockObject = new object();
        /// <summary>
        /// Each password byte is cast to char and looked up in these lists, so only ASCII
        /// characters can count toward any of them.
        /// </summary>
        private static char[] _digitList = new char[] { '0', '1', '2', '3', '4', '5', '6', '7', '8', '9' };
        /// <summary>
        /// 32 ASCII punctuation characters; space is not among them, so a space never counts as a
        /// special character.
        /// </summary>
        private static char[] _specialCharList = new char[] {
            '`', '~', '!', '@', '#', '$', '%', '^', '&', '*', '(', ')', '-', '_', 
            '+', '=', '[', '{', ']', '}', '\\', '|', ':', ';', '\'', '"', ',', '<', 
            '.', '>', '/', '?'
        };

        private static char[] _capList = new char[] { 
            'A', 'B', 'C', 'D', 'E', 'F', 'G', 'H', 'I', 'J', 'K', 'L', 'M', 
            'N', 'O', 'P', 'Q', 'R', 'S', 'T', 'U', 'V', 'W', 'X', 'Y', 'Z'
        };

        /// <summary>
        /// Set only by Initialize, and left in place after Uninitialize until a later Initialize
        /// replaces it.
        /// </summary>
        private static PasswordPolicySet _currentPolicySet;
        private static bool _isInitialized = false;

        /// <summary>
        /// Initialize PasswordPolicyEnforcer
        /// </summary>
        /// <param name="policySet">Specified PasswordPolicy values</param>
        public static bool Initialize(PasswordPolicySet policySet = null)
        {
            // The IsInitialized property also locks _initLockObject; C# locks are reentrant, so
            // reading and setting it while this lock is held does not block.
            lock(_initLockObject)
            {
                // Once initialized, later calls ignore policySet and just return true; call
                // Uninitialize first to install a different policy.
                if(!IsInitialized)
                {
                    lock(_policyLockObject)
                    {
                        // A supplied set has already passed the consistency check in its own
                        // constructor.
                        if(policySet != null)
                        {
                            _currentPolicySet = policySet;
                        }
                        else
                        {
                            // Each LibrarySettings property rereads appSettings, so the values
                            // checked here and the values passed to the constructor below come
                            // from separate reads.
                            bool policySettingsValid = Utilities.ValidatePasswordPolicySettingsConsistency(
                                LibrarySettings.PasswordPolicyMinLength,
                                LibrarySettings.PasswordPolicyMaxLength,
                                LibrarySettings.PasswordPolicyMinNumCaps,
                                LibrarySettings.PasswordPolicyMinNumDigits,
                                LibrarySettings.PasswordPolicyMinNumSpecialChars);

                            if(!policySettingsValid)
                            {
                                // Throws before the flag is set, so a failed call leaves the
                                // enforcer uninitialized.
                                throw new PasswordPolicyEnforcerException(UserMessages._passwordPolicyValuesValidationFailedMessage);
                            }

                            _currentPolicySet = new PasswordPolicySet(
                                LibrarySettings.PasswordPolicyMinLength,
                                LibrarySettings.PasswordPolicyMaxLength,
                                LibrarySettings.PasswordPolicyMinNumCaps,
                                LibrarySettings.PasswordPolicyMinNumDigits,
                                LibrarySettings.PasswordPolicyMinNumSpecialChars,
                                LibrarySettings.PasswordPolicyDisallowUsername,
                                LibrarySettings.PasswordPolicyDisallowSpaces,
                                LibrarySettings.PasswordPolicyUsernamePrefixIgnoreCharCount);
                        }
                    }

                    PasswordPolicyEnforcer.IsInitialized = true;
                }
            }
            return true;
        }

        /// <summary>
        /// Uninitialize PasswordPolicyEnforcer
        /// </summary>
        public static void Uninitialize()
        {
            // Clears only the flag; ValidatePassword then throws until Initialize runs again.
            lock(_initLockObject)
            {
                if(PasswordPolicyEnforcer.IsInitialized)
                {
                    PasswordPolicyEnforcer.IsInitialized = false;
                }
            }
        }

        /// <summary>
        /// Check if PasswordPolicyEnforcer is initialized.
        /// </summary>
        public static bool IsInitialized
        {
            get
            {
                bool result;
                lock(_initLockObject)
                {
                    result = _isInitialized;
                }
                return result;
            }
            private set
            {
                lock(_initLockObject)
                {
                    _isInitialized = value;
                }
            }
        }

        public static PasswordPolicyEnforcerResult ValidatePassword(
            SecureString password,
            SecureString userName)
        {
            // All three preconditions throw rather than returning a failed result.
            if (!IsInitialized)
            {
                throw new PasswordPolicyEnforcerException("PasswordPolicyEnforcer not initialized. Please initialize before proceeding.");
            }

            if(password == null || password.Length == 0)
            {
                throw new PasswordPolicyEnforcerException(UserMessages._inputValidationFailedMessage, new ArgumentNullException("password"));
            }

            if(userName == null || userName.Length == 0)
            {
                throw new PasswordPolicyEnforcerException(UserMessages._inputValidationFailedMessage, new ArgumentNullException("userName"));
            }

            try
            {
                PasswordPolicyEnforcerResult result = new PasswordPolicyEnforcerResult(_currentPolicySet);
                // Conversion is done by Utilities.SecureStringToAnsiByteArray; any
                // UtilitiesException it raises is wrapped by the first catch below.
                byte[] passwordBytes = Utilities.SecureStringToAnsiByteArray(password);
                byte[] usernameBytes = Utilities.SecureStringToAnsiByteArray(userName);

                // Every check runs even after an earlier one fails, so the result reports each
                // policy separately, and ValidationSuccess combines them. Example: "Pass word1!"
                // with spaces disallowed passes the length, capital, digit and special-character
                // checks but fails the spaces check.
                result.MinLengthPolicySuccess = PasswordPolicyEnforcer.ValidatePasswordMinLengthPolicy(passwordBytes);
                result.MaxLengthPolicySuccess = PasswordPolicyEnforcer.ValidatePasswordMaxLengthPolicy(passwordBytes);
                result.MinNumCapsPolicySuccess = PasswordPolicyEnforcer.ValidateCapCountPolicy(passwordBytes);
                result.MinNumDigitsPolicySuccess = PasswordPolicyEnforcer.ValidateDigitCountPolicy(passwordBytes);
                result.MinNumSpecialCharsPolicySuccess = PasswordPolicyEnforcer.ValidateSpecialCharCountPolicy(passwordBytes);
                result.DisallowUsernamePolicySuccess = PasswordPolicyEnforcer.ValidateUsernamePolicy(passwordBytes, usernameBytes);
                result.DisallowSpacesPolicySuccess = PasswordPolicyEnforcer.ValidateSpacesPolicy(passwordBytes);

                // Success means the checks ran to completion, not that the password met the
                // policy.
                result.Success = true;

                Array.Clear(passwordBytes, 0, passwordBytes.Length);
                Array.Clear(usernameBytes, 0, usernameBytes.Length);

                return result;
            }
            catch(UtilitiesException ue)
            {
                throw new PasswordPolicyEnforcerException("Exception thrown by Utilities while validating password.", ue);
            }
            catch(Exception e)
            {
                // This also catches the PasswordPolicyEnforcerException thrown by
                // RemoveUsernamePrefix, so that error arrives nested inside another
                // PasswordPolicyEnforcerException.
                throw new PasswordPolicyEnforcerException("Exception thrown while validating password.", e);
            }
        }

        /// <summary>
        /// Get client side password policy validation code
        /// </summary>
        /// <returns>Tuple(IsSuccessful, Error message if any)</returns>
        public static Tuple<bool, string> GetClientSidePasswordPolicyValidationCode()
        {
            if (!IsInitialized)
            {
                throw new PasswordPolicyEnforcerException("PasswordPolicyEnforcer not initialized. Please initialize before proceeding.");
            }

            return new Tuple<bool, string>(false, string.Empty);
        }

        /// <summary>
        /// Removes characters from the username prefix. Returns the remaining bytes
        /// </summary>
        private static byte[] RemoveUsernamePrefix(byte[] usernameBytes)
        {
            // Example: with a prefix count of 2, "ab1234" becomes "1234". A count equal to the
            // length gives an empty array, and a larger count throws.
            UInt32 usernamePrefixIgnoreCount = 0;

            lock(_policyLockObject)
            {
                usernamePrefixIgnoreCount = _currentPolicySet.PasswordPolicyUsernamePrefixIgnoreCharCount;
            }

            if(usernameBytes.Length < usernamePrefixIgnoreCount)
            {
                throw new PasswordPolicyEnforcerException("Username too short to remove prefix characters.", new ArgumentException());
            }
            // The check above keeps this unsigned subtraction from wrapping below zero.
            UInt32 newLength = (UInt32)usernameBytes.Length - usernamePrefixIgnoreCount;
            byte[] modifiedUsernameBytes = new byte[newLength];
            Array.Copy(usernameBytes, usernamePrefixIgnoreCount, modifiedUsernameBytes, 0, (int)newLength);
            return modifiedUsernameBytes;
        }

        /// <summary>
        /// Check if password is at least as long as the minimum length
        /// </summary>
        private static bool ValidatePasswordMinLengthPolicy(byte[] passwordBytes)
        {
            UInt32 currMinLength = 0;

            lock(_policyLockObject)
            {
                currMinLength = _currentPolicySet.PasswordPolicyMinLength;
            }

            // Length is counted in ANSI bytes, one per character.
            UInt32 currentLength = (UInt32)passwordBytes.Length;
            return currentLength >= currMinLength;
        }

        /// <summary>
        /// Check if password is not longer than the maximum length
        /// </summary>
        private static bool ValidatePasswordMaxLengthPolicy(byte[] passwordBytes)
        {
            UInt32 currMaxLength = 0;

            lock(_policyLockObject)
            {
                currMaxLength = _currentPolicySet.PasswordPolicyMaxLength;
            }

            UInt32 currentLength = (UInt32)passwordBytes.Length;
            return currentLength <= currMaxLength;
        }

        /// <summary>
        /// Check if password has the minimum number of capital letters
        /// </summary>
        private static bool ValidateCapCountPolicy(byte[] passwordBytes)
        {
            // Example: "PassWord1!" has 2 capitals.
            UInt32 numCaps = (UInt32)passwordBytes.Count(pb => _capList.Contains((char)pb));
            UInt32 currMinNumCaps = 0;

            lock(_policyLockObject)
            {
                currMinNumCaps = _currentPolicySet.PasswordPolicyMinNumCaps;
            }

            // A configured minimum of 0 makes this always true.
            return numCaps >= currMinNumCaps;
        }

        /// <summary>
        /// Check if password has the minimum number of digits
        /// </summary>
        private static bool ValidateDigitCountPolicy(byte[] passwordBytes)
        {
            UInt32 numDigits = (UInt32)passwordBytes.Count(pb => _digitList.Contains((char)pb));
            UInt32 currMinNumDigits = 0;

            lock(_policyLockObject)
            {
                currMinNumDigits = _currentPolicySet.PasswordPolicyMinNumDigits;
            }

            return numDigits >= currMinNumDigits;
        }

        /// <summary>
        /// Check if password has the minimum number of special characters
        /// </summary>
        private static bool ValidateSpecialCharCountPolicy(byte[] passwordBytes)
        {
            UInt32 numSpecialChars = (UInt32)passwordBytes.Count(pb => _specialCharList.Contains((char)pb));
            UInt32 currMinNumSpecialChars = 0;

            lock(_policyLockObject)
            {
                currMinNumSpecialChars = _currentPolicySet.PasswordPolicyMinNumSpecialChars;
            }

            return numSpecialChars >= currMinNumSpecialChars;
        }

        /// <summary>
        /// Check if password has spaces
        /// </summary>
        private static bool ValidateSpacesPolicy(byte[] passwordBytes)
        {
            // True when spaces are allowed or none are present; false only when the setting
            // forbids spaces and one is found.
            bool hasSpaces = passwordBytes.Any(pb => pb == _space);
            lock(_policyLockObject)
            {
                return !(_currentPolicySet.PasswordPolicyDisallowSpaces && hasSpaces);
            }
        }

        /// <summary>
        /// NOTE: Prefix is always ignored, no need to make decision based on setting
        /// Check if password has the username without the prefix
        /// </summary>
        private static bool ValidateUsernamePolicy(byte[] passwordBytes, byte[] usernameBytes)
        {

            bool currDisallowUsername = false;
            lock(_policyLockObject)
            {
                currDisallowUsername = _currentPolicySet.PasswordPolicyDisallowUsername;
            }

            // When the setting is off, the check passes without looking at the username.
            if (currDisallowUsername)
            {
                byte[] modifiedUsernameBytes = PasswordPolicyEnforcer.RemoveUsernamePrefix(usernameBytes);
                // An empty trimmed username, or one longer than the password, cannot occur in the
                // password, so the policy passes.
                if(modifiedUsernameBytes.Length == 0 || modifiedUsernameBytes.Length > passwordBytes.Length)
                {
                    return true;
                }

                bool foundMatch = false;
                // A mismatch resets j to 0 and moves i to one byte past where the partial match
                // began. The outer loop stops as soon as foundMatch is still true after an inner
                // pass; only a match of the whole username counts.
                UInt32 i = 0, j = 0;
                // Trace with password "xabcabd" and username "abd": at i=1 and 2, 'a' and 'b'
                // match; 'c' mismatches at i=3, so i becomes 2 and j becomes 0. The scan resumes
                // until i=4 to 6 match "abd", j reaches 3 and the outer loop stops.
                while(i < passwordBytes.Length)
                {
                    while(j < modifiedUsernameBytes.Length)
                    {
                        // Reached when the password ends partway through a match: foundMatch stays
                        // true but j is short, so the outer loop stops and the final test passes
                        // the password. Example: password "xxab" with username "abc" ends with
                        // j=2.
                        if(i >= passwordBytes.Length)
                        {
                            break;
                        }

                        // Bytes are compared exactly, so the match is case-sensitive: username
                        // "bob" is not found in "xBobx".
                        if(passwordBytes[i] == modifiedUsernameBytes[j])
                        {
                            i += 1;
                            j += 1;
                            foundMatch = true;
                        }
                        else
                        {
                            i = i - j + 1;
                            j = 0;
                            foundMatch = false;
                            break;
                        }
                    }

                    if(foundMatch)
                    {
                        break;
                    }
                }
                Array.Clear(modifiedUsernameBytes, 0, modifiedUsernameBytes.Length);
                // Clearing the bytes leaves Length unchanged, so the comparison still uses the
                // full trimmed username length; the policy fails only on a complete match.
                return !(foundMatch && j == modifiedUsernameBytes.Length);
            }
            else
            {
                return true;
            }
        }
    }
}
