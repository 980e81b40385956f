using System;
using System.Linq;
using System.Text;
using System.Security;
using System.Security.Cryptography;
using System.Runtime.InteropServices;
using System.Reflection;

namespace Intel.Services.Security.Helpers
{
    /// <summary>
    /// Helpers used by PasswordProcessor. Failures here are raised as UtilitiesException.
    /// </summary>
    public static class Utilities
    {
        // Convert a string to a secure string in native memory
        public static unsafe SecureString ToSecureString(this String thisString, Boolean trimString = true)
        {
            // Extension method. With trimString true, leading and trailing whitespace is dropped,
            // so "pw " and "pw" give the same SecureString. Null, empty or all-whitespace input
            // throws ArgumentNullException.
            if (String.IsNullOrEmpty(thisString))
            {
                throw new ArgumentNullException("thisString");
            }

            if (trimString)
            {
                // Trim any extraneous space
                thisString = thisString.Trim();

                // re-check
                if (thisString.Length == 0)
                {
                    throw new ArgumentNullException("thisString");
                }
            }

            // This temporary char copy is cleared after the SecureString is built, or when the
            // length check fails.
            char[] characters = thisString.ToCharArray();

            #region Pre-validation
            // SecureStrings can hold at most 65536 characters.
            if (characters.LongLength > 65536)
            {
                // Zero out data first
                Array.Clear(characters, 0, characters.Length);
                throw new ArgumentOutOfRangeException("thisString", "SecureStrings can not be longer than 65536 bytes.");
            }
            #endregion

            // return value
            SecureString newSecureString = null;
            
            // Perform unsafe string 'copy' operation sending it to secure storage
            fixed (char* charsFixedPointer = characters)
            {
                // Now that the value has been carefully vetted, go encode it.
                newSecureString = new SecureString(charsFixedPointer, characters.Length);

                if (newSecureString == null)
                {
                    throw new UtilitiesException("Unable to allocate new SecureString");
                }

                // Wipe out bytes
                Array.Clear(characters, 0, characters.Length);
            }

            return newSecureString;
        }

        /// <summary>
        /// Returns UTF-16 bytes, two per char, without the terminating null; e.g. 5 characters give
        /// 10 bytes. Empty input and marshaling failures surface as UtilitiesException. The
        /// unmanaged copy is zeroed before it is freed.
        /// </summary>
        internal static Byte[] SecureStringToByteArray(SecureString secureString)
        {
            try
            {
                // Convert secure string into an unmanaged string
                IntPtr unmanagedPtr = Marshal.SecureStringToCoTaskMemUnicode(secureString);

                // store bytes...
                Byte[] outputValArray = null;

                // determine length.
                // length of unicode string is 2 * number of chars (without terminating null)
                UInt32 unmanagedStrByteLen = (UInt32) (secureString.Length << 1);

                if (unmanagedStrByteLen > 0)
                {
                    // Marshal the UTF-16 bytes (2 bytes per char)
                    outputValArray = new Byte[unmanagedStrByteLen];
                    Marshal.Copy(unmanagedPtr, outputValArray, 0, (int)(unmanagedStrByteLen));
                }
                else
                {
                    throw new UtilitiesException("Unable to convert SecureString to byte array. SecureString is empty");
                }

                // Free associated memory for unmanaged string
                Marshal.ZeroFreeCoTaskMemUnicode(unmanagedPtr);
                unmanagedPtr = IntPtr.Zero;

                return outputValArray;
            }
            catch (Exception ex)
            {
                throw new UtilitiesException("Unable to convert SecureString to byte array.", ex);
            }
        }

        internal static Byte[] SecureStringToAnsiByteArray(SecureString secureString)
        {
            try
            {
                // Convert secure string into an unmanaged string
                IntPtr unmanagedPtr = Marshal.SecureStringToCoTaskMemAnsi(secureString);

                // store bytes...
                Byte[] outputValArray = null;

                // determine length.
                // Up to 2 bytes per char (double-byte code pages); only the bytes before the
                // terminating null are copied, so nothing past the unmanaged string is read.
                UInt32 unmanagedStrByteLen = (UInt32) (secureString.Length << 1);

                if (unmanagedStrByteLen > 0)
                {
                    // Marshal bytes
                    outputValArray = new Byte[unmanagedStrByteLen];
                    int ansiByteLen = 0;
                    while (ansiByteLen < unmanagedStrByteLen && Marshal.ReadByte(unmanagedPtr, ansiByteLen) != 0)
                    {
                        ++ansiByteLen;
                    }
                    Marshal.Copy(unmanagedPtr, outputValArray, 0, ansiByteLen);
                }
                else
                {
                    throw new UtilitiesException("Unable to convert SecureString to byte array. SecureString is empty");
                }

                // Free associated memory for unmanaged string
                Marshal.ZeroFreeCoTaskMemAnsi(unmanagedPtr);
                unmanagedPtr = IntPtr.Zero;

                // Trim off all nulls after...
                int nullStartIdx = -1;
                for (UInt32 i = 0; i < outputValArray.Length; ++i)
                {
                    if (outputValArray[i] == 0)
                    {
                        nullStartIdx = (int) i;
                        break;
                    }
                }

                if (nullStartIdx > -1)
                {
                    // New length should be at least all of the bytes *up to* the null string...
                    UInt32 newByteLen = (UInt32) nullStartIdx;

                    Byte[] newOutputValArray = new Byte[newByteLen];

                    // Perform array copy
                    Array.Copy(outputValArray, newOutputValArray, newByteLen);
                    
                    // Clear old array.
                    Array.Clear(outputValArray, 0, outputValArray.Length);

                    // Remove any nulls otherwise
                    return newOutputValArray;
                }

                return outputValArray;
            }
            catch (Exception ex)
            {
                throw new UtilitiesException("Unable to convert SecureString to byte array.", ex);
            }
        }

        /// <summary>
        /// Requests above 1024 bytes are clamped to 1024 rather than rejected, and 0 yields an
        /// empty array. Bytes come from RNGCryptoServiceProvider.
        /// </summary>
        public static Byte[] GetRandomBytes(UInt32 randomByteLength = 8)
        {
            // Default is 8 bytes... max limit of 1024
            const UInt32 _maxRandomByteLength = 1024;

            // return var
            Byte[] randomBytes = null;

            #region Use RNG to generate bytes.
            // Clamp
            UInt32 localRandomByteLength = randomByteLength > _maxRandomByteLength ? _maxRandomByteLength : randomByteLength;

            using (RNGCryptoServiceProvider rng = new RNGCryptoServiceProvider())
            {
                randomBytes = new Byte[localRandomByteLength];

                // Generate random...
                rng.GetBytes(randomBytes);
            }
            #endregion

            return randomBytes;
        }

        /// <summary>
        /// Reports the version from this assembly's AssemblyVersion attribute.
        /// </summary>
        public static Version GetLibraryVersion()
        {
            Assembly currentAssembly;

            currentAssembly = Assembly.GetExecutingAssembly();
            
            if (currentAssembly == null)
            {
                throw new InvalidOperationException("Unable to get currently executing assembly");
            }

            return currentAssembly.GetName().Version;
        }

        /// <summary>
        /// Passes only when min is at most max and the required caps, digits and special characters
        /// fit within the minimum length. Example: min 8, max 16 with 2 caps, 2 digits and 2
        /// specials sums to 6 and passes; 5 caps makes the sum 9 and fails.
        /// </summary>
        internal static Boolean ValidatePasswordPolicySettingsConsistency(
            UInt32 passwordPolicyMinLength,
            UInt32 passwordPolicyMaxLength,
            UInt32 passwordPolicyMinNumCaps,
            UInt32 passwordPolicyMinNumDigits,
            UInt32 passwordPolicyMinNumSpecialChars)
        {
            #region Pre-validation
            // Ensure that the max length is at least as long as the min length...
            if (passwordPolicyMaxLength < passwordPolicyMinLength)
            {
                // Bad input, don't proceed
                return false;
            }

            // Ensure that we can support the policy: sum(lengthValues) <= MaxLength
            if ((passwordPolicyMinNumCaps + passwordPolicyMinNumDigits + passwordPolicyMinNumSpecialChars) > passwordPolicyMaxLength)
            {
                // password / input validation error state, stop
                return false;
            }

            // Also ensure that lengthValues (for min length) is <= MinLength... otherwise short passwords will always fail...
            if ((passwordPolicyMinNumCaps + passwordPolicyMinNumDigits + passwordPolicyMinNumSpecialChars) > passwordPolicyMinLength)
            {
                // This is also a FALSE condition, since we can't say that any real password policy would ever satisfy this constraint...
                return false;
            }
            #endregion

            return true;
        }
    }

    /// <summary>
    /// Not public, so callers outside this assembly can only catch it as SecurityHelpersException.
    /// </summary>
    [Serializable]
    class UtilitiesException : SecurityHelpersException
    {
        public UtilitiesException()
            :
            base() { }

        protected UtilitiesException(System.Runtime.Serialization.SerializationInfo serInfo, System.Runtime.Serialization.StreamingContext streamingContext)
            :
            base(serInfo, streamingContext) { }

        public UtilitiesException(String message)
            :
            base(message) { }

        public UtilitiesException(String message, Exception innerException)
            :
            base(message, innerException) { }
    }
}
