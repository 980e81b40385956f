/*
 * Salts, iteratively hashes and Base64-encodes passwords held in SecureStrings, and checks a
 * candidate password against such an encoded value. All state is static: an initialized flag
 * guarded by _initLockObject, and the salt length, iteration count and hash algorithm guarded by
 * _configLockObject, which every reader of those fields takes. Callers must call Initialize before
 * ConfigurePasswordProcessor, SaltHashAndEncodePassword or ValidatePassword, which otherwise
 * throw. Hashing runs salt mixing, repeated hashing, salt interleaving and Base64 encoding in that
 * order. Validation decodes the stored value, pulls the salt back out of its even positions,
 * reruns the same pipeline and compares the two strings.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security;
using System.Security.Cryptography;

namespace Intel.Services.Security.Helpers
{
    // Note: The design pattern used in this class is an implementation or variation of a monostate or
    //       singleton design pattern.
    //
    //       There are two goals here: 1) We want to hide all internal state and provide emulated instance 
    //       level variable storage, and 2) We want to guard configuration and initialization state with
    //       locking objects.  
    //
    //       To achieve goal #1, we have to make all member variables and functions static (because we are
    //       not an instantiated object). To achieve goal #2, we have to guarantee thread safety by providing
    //       locking objects and locking on them during periods in which we change or access them.
    //
    // Main Usage: 1) Initialize, 2) Configure, 3) Use

    public static class PasswordProcessor
    {
        #region Configuration Defaults / Limits
        private const UInt32 _defaultSaltByteLen = 8;           // 64 bits
        private const UInt32 _minSaltByteLen = 8;
        private const UInt32 _maxSaltByteLen = 64;              // SHA512 digest size

        /// <summary>
        /// Iteration limits enforced by ConfigurePasswordProcessor; the count is the total number
        /// of hash computations, so the default 8000 means one initial hash plus 7999 rehashes.
        /// </summary>
        private const UInt32 _defaultHashIterationCount = 8000;
        private const UInt32 _minHashIterationCount = 1000;
        private const UInt32 _maxHashIterationCount = 50000;

        /// <summary>
        /// These defaults serve both as the static fields' initial values and as
        /// ConfigurePasswordProcessor's optional parameters, so calling it with no arguments
        /// restores them.
        /// </summary>
        private const HashAlgorithmType _defaultHashAlgorithm = HashAlgorithmType.SHA256;
        #endregion

        #region Internal Vars / Locking / Lock Objects
        /// <summary>
        /// Built once when the type initializes, from the constants, giving ranges such as &lt;8 -
        /// 64&gt; for the salt and &lt;1000 - 50000&gt; for iterations.
        /// </summary>
        private static string _invalidSaltByteLengthMsg = 
            String.Format("The saltByteLength value is out of range: <{0} - {1}>", _minSaltByteLen, _maxSaltByteLen);

        private static string _invalidHashIterationCountMsg = 
            String.Format("The hash iteration count value is out of range: <{0} - {1}>", _minHashIterationCount, _maxHashIterationCount);

        private const string _invalidHashAlgorithmMsg = "Unsupported or unrecognized hash algorithm.";

        /// <summary>
        /// Used when ValidateConfigLengths fails, i.e. the salt is longer than the digest;
        /// StorePasswordSaltBytes needs one digest byte to pair with each salt byte.
        /// </summary>
        private const string _invalidConfigurationParameterCombo = "Invalid configuration parameters. The hash length must be longer than the salt length. Otherwise, this would lead to an inability to store salt with hash bytes.";

        #region Locking / Lock object
        // Note: We are locking here because we don't want anything to change during a hashing / password creation op
        // Locking could be improved (for reading only)
        private static Object _configLockObject = new Object();
        /// <summary>
        /// Guards only _isInitialized, separately from _configLockObject above, which guards the
        /// three configuration fields.
        /// </summary>
        private static Object _initLockObject = new Object();
        #endregion

        #region Accessors
        #region Internal Vars
        // Salt must at least be minByteLength, but can grow to more than 64 bits
        private static UInt32 _saltByteLength = _defaultSaltByteLen;

        /// <summary>
        /// Written only by ConfigurePasswordProcessor, under _configLockObject, after all of its
        /// checks pass.
        /// </summary>
        private static UInt32 _hashIterationCount = _defaultHashIterationCount;
        private static HashAlgorithmType _hashAlgorithm = _defaultHashAlgorithm;
        /// <summary>
        /// False until Initialize runs; every public method except Initialize and Uninitialize
        /// checks it first.
        /// </summary>
        private static Boolean _isInitialized = false;
        #endregion

        /// <summary>
        /// Reads and writes go through _initLockObject so the flag is seen consistently across
        /// threads; the setter is private, so only Initialize and Uninitialize change it.
        /// </summary>
        public static Boolean IsInitialized
        {
            get
            {
                 lock (_initLockObject)
                 {
                    return _isInitialized;
                 }
            }
            private set
            {
                lock (_initLockObject)
                {
                    _isInitialized = value;
                }
            }
        }
        #endregion
        #endregion

        #region Method Definitions
        #region Initialize / Uninitialize / ConfigurePasswordProcessor
        /// <summary>
        /// Sets the flag if not already set and always returns true, so repeated calls are
        /// harmless; the nested lock in the IsInitialized accessors reenters the Monitor this
        /// thread already holds, which C# lock permits.
        /// </summary>
        public static Boolean Initialize()
        {
            lock (_initLockObject)
            {
                if (!PasswordProcessor.IsInitialized)
                {
                    PasswordProcessor.IsInitialized = true;
                }
            }

            return true;         
        }

        /// <summary>
        /// Clears the flag, after which the other public operations throw until Initialize is
        /// called again; configuration values are left as they were.
        /// </summary>
        public static void Uninitialize()
        {
            lock (_initLockObject)
            {
                if (PasswordProcessor.IsInitialized)
                {
                    PasswordProcessor.IsInitialized = false;
                }
            }
        }

        /// <summary>
        /// Validates all three values before assigning any, so a rejected call leaves the previous
        /// configuration intact.
        /// </summary>
        public static void ConfigurePasswordProcessor(
            UInt32 saltByteLength = _defaultSaltByteLen,
            UInt32 hashIterationCount = _defaultHashIterationCount,
            HashAlgorithmType hashAlgorithm = _defaultHashAlgorithm)
        {
            #region Pre-validation
            // Fails fast with a plain message and no inner exception, unlike the argument checks
            // below.
            if (!PasswordProcessor.IsInitialized)
            {
                throw new PasswordProcessorException("PasswordProcessor not initialized. Please initialize before proceeding.");
            }
            #endregion
            // Only one configuration operation at a time.
            lock (_configLockObject)
            {
                #region Input validation
                // Config validation
                if (saltByteLength < _minSaltByteLen || saltByteLength > _maxSaltByteLen)
                {
                    // Each rejection puts an ArgumentException naming the cause inside the shared
                    // generic message, so callers must inspect the inner exception for the reason.
                    throw new PasswordProcessorException(UserMessages._inputValidationFailedMessage,
                        new ArgumentException(_invalidSaltByteLengthMsg, "saltByteLength"));
                }
                if (hashIterationCount < _minHashIterationCount || hashIterationCount > _maxHashIterationCount)
                {
                    throw new PasswordProcessorException(UserMessages._inputValidationFailedMessage, 
                        new ArgumentException(_invalidHashIterationCountMsg, "hashIterationCount"));
                }
                // MinHash and MaxHash are sentinels with values 0 and 4, so only SHA256, SHA384
                // and SHA512 pass this range test.
                if (hashAlgorithm <= HashAlgorithmType.MinHash || hashAlgorithm >= HashAlgorithmType.MaxHash)
                {
                    throw new PasswordProcessorException(UserMessages._inputValidationFailedMessage,
                        new ArgumentException(_invalidHashAlgorithmMsg, "hashAlgorithm"));
                }
                // Cross-check of salt against digest length, e.g. salt 48 with SHA256 (32 bytes)
                // is rejected, while salt 48 with SHA384 (48 bytes) is accepted.
                if (!ValidateConfigLengths(hashAlgorithm, saltByteLength))
                {
                    throw new PasswordProcessorException(UserMessages._inputValidationFailedMessage, 
                        new ArgumentException(_invalidConfigurationParameterCombo));
                }
                #endregion

                #region Setup config values
                _saltByteLength = saltByteLength;
                _hashIterationCount = hashIterationCount;
                _hashAlgorithm = hashAlgorithm;
                #endregion
            }
        }
        #endregion

        /// <summary>
        /// Uses a fresh random salt each call, so two calls with the same password give different
        /// strings; the plaintext and salt byte copies are zeroed in finally whether or not hashing
        /// succeeds.
        /// </summary>
        public static string SaltHashAndEncodePassword(SecureString password)
        {
            #region Pre-validation
            if (!PasswordProcessor.IsInitialized)
            {
                throw new PasswordProcessorException("PasswordProcessor not initialized. Please initialize before proceeding.");
            }

            // A zero-length SecureString is reported as an ArgumentNullException inside the
            // wrapper, the same as null.
            if (password == null || password.Length == 0)
            {
                throw new PasswordProcessorException(UserMessages._inputValidationFailedMessage,
                    new ArgumentNullException("password"));
            }
            #endregion

            // return value
            string hashedEncodedPasswordStr = String.Empty;

            byte[] passwordBytes = null;
            byte[] saltBytes = null;

            try
            {
                // UTF-16 bytes, two per character, as produced by SecureStringToByteArray.
                passwordBytes = Utilities.SecureStringToByteArray(password);
                saltBytes = GeneratePasswordSaltBytes();

                hashedEncodedPasswordStr = SaltHashAndEncodePasswordImpl(passwordBytes, saltBytes);
            }
            catch (PasswordProcessorException ex)
            {
                // Rethrown unchanged so callers see the original message; other failures,
                // including UtilitiesException from the byte conversion, are wrapped below.
                throw;
            }
            catch (Exception ex)
            {
                throw new PasswordProcessorException("Exception thrown while hashing password",
                    ex);
            }
            finally
            {
                if (passwordBytes != null)
                {
                    Array.Clear(passwordBytes, 0, passwordBytes.Length);
                }
                if (saltBytes != null)
                {
                    Array.Clear(saltBytes, 0, saltBytes.Length);
                }
            }

            return hashedEncodedPasswordStr;
        }

        /// <summary>
        /// Returns true only when hashing the candidate with the salt recovered from the stored
        /// value reproduces that stored Base64 string exactly; a value that fails to decode or is
        /// too short to hold the salt throws rather than returning false.
        /// </summary>
        public static Boolean ValidatePassword(SecureString password, String saltedHashedAndEncodedPassword)
        {
            #region Pre-validation
            if (!PasswordProcessor.IsInitialized)
            {
                throw new PasswordProcessorException("PasswordProcessor not initialized. Please initialize before proceeding.");
            }

            if (password == null || password.Length == 0)
            {
                throw new PasswordProcessorException(UserMessages._inputValidationFailedMessage,
                    new ArgumentNullException("password"));
            }

            // Null and empty are rejected before trimming; a whitespace-only value passes here and
            // is caught by the re-check after Trim.
            if (String.IsNullOrEmpty(saltedHashedAndEncodedPassword))
            {
                throw new PasswordProcessorException(UserMessages._inputValidationFailedMessage,
                    new ArgumentNullException("saltedHashedAndEncodedPassword"));
            }

            // Clean up string if need be.
            saltedHashedAndEncodedPassword = saltedHashedAndEncodedPassword.Trim();

            // re-check
            if (saltedHashedAndEncodedPassword.Length == 0)
            {
                throw new PasswordProcessorException(UserMessages._inputValidationFailedMessage,
                    new ArgumentNullException("saltedHashedAndEncodedPassword"));
            }
            #endregion

            Byte[] saltedHashedPasswordBytes = null;
            Byte[] userPasswordBytes = null;
            Byte[] saltBytes = null;

            try
            {
                // Decode the saltedHashedAndEncodedPassword string into byte[]
                saltedHashedPasswordBytes = DecodePassword(saltedHashedAndEncodedPassword);

                // Retrieve the passwordSalt bytes from the decoded password
                saltBytes = RetrievePasswordSaltBytes(saltedHashedPasswordBytes);

                // Convert the user's password to bytes
                userPasswordBytes = Utilities.SecureStringToByteArray(password);

                // Finally, salt/hash and compare the result of the salt/hash algorithm on the user's provided password
                // with the given saltedHashedAndEncodedPassword.
                String processedPassword = SaltHashAndEncodePasswordImpl(userPasswordBytes, saltBytes);

                // Compare in constant time so the result does not depend on where the strings differ
                return FixedTimeEquals(processedPassword, saltedHashedAndEncodedPassword);
            }
            catch (PasswordProcessorException ex)
            {
                throw;
            }
            catch (UtilitiesException ex)
            {
                // UtilitiesException from the SecureString conversion passes through unwrapped
                // here, unlike in SaltHashAndEncodePassword, which wraps it.
                throw;
            }
            catch (Exception ex)
            {
                // Anything else, e.g. FormatException from Convert.FromBase64String on a malformed
                // string, is wrapped with the cause kept as the inner exception.
                throw new PasswordProcessorException("Exception thrown while validating password hash.",
                    ex);
            }
            finally
            {
                // Runs on every exit path, including the return from inside the try, so all three
                // buffers are zeroed after the comparison.
                if (userPasswordBytes != null)
                {
                    Array.Clear(userPasswordBytes, 0, userPasswordBytes.Length);
                }

                if (saltBytes != null)
                {
                    Array.Clear(saltBytes, 0, saltBytes.Length);
                }

                if (saltedHashedPasswordBytes != null)
                {
                    Array.Clear(saltedHashedPasswordBytes, 0, saltedHashedPasswordBytes.Length);
                }
            }
        }
        #endregion

        #region Internals
        /// <summary>
        /// Compares without exiting early: the length difference is folded into diff by XOR, and
        /// each position up to the shorter length ORs in its character XOR, e.g. abc vs abd gives
        /// c^d = 7, so diff ends nonzero and the result is false.
        /// </summary>
        private static Boolean FixedTimeEquals(String left, String right)
        {
            int diff = left.Length ^ right.Length;
            int length = Math.Min(left.Length, right.Length);

            for (int i = 0; i < length; ++i)
            {
                diff |= left[i] ^ right[i];
            }

            return diff == 0;
        }

        /// <summary>
        /// Permits a salt up to the digest length, so a 64-byte salt is accepted only with SHA512.
        /// </summary>
        private static bool ValidateConfigLengths(HashAlgorithmType hashAlgorithm, uint saltByteLength)
        {
            uint hashLength = GetCurrentHashAlgorithmByteLength(hashAlgorithm);
            
            return hashLength >= saltByteLength;
        }

        /// <summary>
        /// Both SaltHashAndEncodePassword and ValidatePassword run this one method, so creation and
        /// validation apply identical steps; changing any step or its order makes every previously
        /// stored value fail validation.
        /// </summary>
        private static String SaltHashAndEncodePasswordImpl(Byte[] passwordBytes, Byte[] saltBytes)
        {
            String hashedEncodedPasswordStr = String.Empty;

            byte[] saltedPasswordBytes = null;
            byte[] saltedHashedPasswordBytes = null;

            try
            {
                // Salt Password
                saltedPasswordBytes = MixPasswordSaltBytes(passwordBytes, saltBytes);

                // Hash Salted Password
                saltedHashedPasswordBytes = IterativelyHashSaltedPasswordBytes(saltedPasswordBytes);

                // Store Password Salt Bytes
                saltedHashedPasswordBytes = StorePasswordSaltBytes(saltedHashedPasswordBytes, saltBytes);

                // Encode Password
                hashedEncodedPasswordStr = EncodePasswordBytes(saltedHashedPasswordBytes);
            }
            finally
            {
                // At this point saltedHashedPasswordBytes refers to the interleaved array from
                // StorePasswordSaltBytes; the returned string is already built, so clearing it
                // does not affect the result.
                if (saltedPasswordBytes != null && saltedPasswordBytes.Length > 0)
                {
                    Array.Clear(saltedPasswordBytes, 0, saltedPasswordBytes.Length);
                }

                if (saltedHashedPasswordBytes != null && saltedHashedPasswordBytes.Length > 0)
                {
                    Array.Clear(saltedHashedPasswordBytes, 0, saltedHashedPasswordBytes.Length);
                }
            }

                     
            return hashedEncodedPasswordStr;
        }

        // Encode Password
        private static String EncodePasswordBytes(Byte[] saltedHashedPasswordBytes)
        {
            // Encodes the input bytes to a base64 encoded string. This is necessary because the hashing algorithms
            // output binary data that cannot be converted into UTF-16 safely.
            //
            // Use base64 to ensure we don't get into encoding issues...

            // Base64 encode the string
            return Convert.ToBase64String(saltedHashedPasswordBytes);
        }

        /// <summary>
        /// Throws FormatException on invalid Base64, which ValidatePassword wraps.
        /// </summary>
        private static Byte[] DecodePassword(String saltedHashedAndEncodedPassword)
        {
            return Convert.FromBase64String(saltedHashedAndEncodedPassword);
        }

        /// <summary>
        /// Length is read under _configLockObject; configuration caps it at 64, so the 1024-byte
        /// clamp in GetRandomBytes does not come into play here. Any failure is wrapped in
        /// PasswordProcessorException.
        /// </summary>
        private static Byte[] GeneratePasswordSaltBytes()
        {
            Byte[] saltBytes = null;

            try
            {
                lock (_configLockObject)
                {
                    saltBytes = Utilities.GetRandomBytes(_saltByteLength);
                }
            }
            catch (Exception ex)
            {
                throw new PasswordProcessorException("Unable to generate password salt bytes.", ex);
            }

            return saltBytes;
        }

        /// <summary>
        /// Hashes a transformed copy of the salt, while the raw salt is what gets stored: each byte
        /// is incremented, with 0xFF wrapping to 0x00, the array is reversed and the password bytes
        /// are appended. E.g. salt {01, FF, 10} becomes {02, 00, 11}, then {11, 00, 02}, followed
        /// by the password. Validation recovers the raw salt and reapplies this.
        /// </summary>
        private static Byte[] MixPasswordSaltBytes(Byte[] passwordBytes, Byte[] saltBytes)
        {
            #region Salt process
            // Obfuscate salt by incrementing it by one
            Byte[] saltByteArrayInc = saltBytes.Select<Byte, Byte>(b => { return b < Byte.MaxValue ? (byte)(++b) : (Byte)0x00; }).ToArray<byte>();
            // Reverse salt array 
            Byte[] saltByteArrayIncRev = saltByteArrayInc.Reverse().ToArray<byte>();
            // Append password bytes to salt bytes
            return saltByteArrayIncRev.Concat<Byte>(passwordBytes).ToArray<Byte>();
            #endregion
        }

        /// <summary>
        /// For salt length s, output positions 0 to 2s-1 alternate salt[i] and digest[i], and
        /// digest bytes from index s onward follow. E.g. an 8-byte salt with a 32-byte SHA256
        /// digest gives 40 bytes: 16 interleaved, then digest bytes 8 to 31 at positions 16 to 39,
        /// which Base64 encodes as 56 characters.
        /// </summary>
        private static Byte[] StorePasswordSaltBytes(Byte[] saltedHashedPasswordBytes, Byte[] saltBytes)
        {   
            #region Input Validation (to ensure we are large enough to store salt bytes in spaced intervals)
            // The salt's own length, so a reconfiguration since it was generated cannot change it
            UInt32 localSaltLen = (UInt32)saltBytes.Length;

            // Needed because the interleave loop reads one digest byte per salt byte;
            // ValidateConfigLengths enforces the same relation at configuration time.
            if (saltedHashedPasswordBytes.Length < localSaltLen)
            {
                throw new PasswordProcessorException("Salted hashed password bytes not large enough to support storage of salt bytes.");
            }
            #endregion

            #region Store Salt Bytes
            // To store the salt bytes, each salt byte is interleaved with one password/hash byte at the start
            // of the output, and the remaining password/hash bytes are appended after them.
            //
            // The output byte array is large enough to accommodate the sum of the saltedHashedPasswordBytes
            // and saltBytes.

            UInt32 saltOffset;
            Byte[] saltedHashedPasswordSaltBytes = new Byte[saltBytes.Length + saltedHashedPasswordBytes.Length];

            for (saltOffset = 0; saltOffset < localSaltLen; ++saltOffset)
            {
                saltedHashedPasswordSaltBytes[(saltOffset * 2) + 0] = saltBytes[saltOffset];
                saltedHashedPasswordSaltBytes[(saltOffset * 2) + 1] = saltedHashedPasswordBytes[saltOffset];
            }

            // The copy starts at 2s, right after the interleaved region.
            saltedHashedPasswordBytes.Skip<Byte>((int)localSaltLen).ToArray<Byte>().CopyTo(
                saltedHashedPasswordSaltBytes, localSaltLen * 2);

            // Done, return;
            return saltedHashedPasswordSaltBytes;
            #endregion
        }

        /// <summary>
        /// Reverses the salt part of StorePasswordSaltBytes by taking the bytes at even positions
        /// 0, 2, ..., 2s-2. Here s comes from the current configuration, not from the stored value,
        /// so it must equal the salt length used when the value was created.
        /// </summary>
        private static Byte[] RetrievePasswordSaltBytes(Byte[] saltedHashedPasswordBytes)
        {
            #region Retrieve Salt bytes from Salted / Hashed password
            // Snapshot salt length
            UInt32 localSaltLen = _defaultSaltByteLen;
            lock (_configLockObject)
            {
                localSaltLen = _saltByteLength;
            }

            // Ensures every even index read below lies inside the array, e.g. salt length 8 needs
            // at least 16 decoded bytes.
            if (saltedHashedPasswordBytes.Length < (localSaltLen * 2))
            {
                throw new PasswordProcessorException(String.Format(
                    "Salted hashed password bytes not large enough to support storage of salt bytes. Salted/Hashed Byte length = {0}, Salt byte length = {1}",
                    saltedHashedPasswordBytes.Length, localSaltLen));
            }

            UInt32 saltOffset;
            Byte[] saltBytes = new Byte[localSaltLen];

            for (saltOffset = 0; saltOffset < localSaltLen; ++saltOffset)
            {
                saltBytes[saltOffset] = saltedHashedPasswordBytes[saltOffset * 2];
            }

            // Done, return;
            return saltBytes;
            #endregion
        }

        /// <summary>
        /// Returns a new instance on each call, and the caller owns and disposes it through using.
        /// The default branch is reached only if _hashAlgorithm holds a value
        /// ConfigurePasswordProcessor would reject.
        /// </summary>
        private static HashAlgorithm GetHashAlgorithm()
        {
            lock (_configLockObject)
            {
                switch (_hashAlgorithm)
                {
                    case HashAlgorithmType.SHA256:
                        return new SHA256CryptoServiceProvider();

                    case HashAlgorithmType.SHA384:
                        return new SHA384CryptoServiceProvider();

                    case HashAlgorithmType.SHA512:
                        return new SHA512CryptoServiceProvider();

                    default:
                        throw new PasswordProcessorException("Invalid hash algorithm.");
                }
            }
        }

        /// <summary>
        /// Digest sizes in bytes are 32, 48 and 64, and SHA512's 64 is taken from _maxSaltByteLen,
        /// which equals it. ConfigurePasswordProcessor calls this while already holding
        /// _configLockObject, which the reentrant lock allows.
        /// </summary>
        private static UInt32 GetCurrentHashAlgorithmByteLength(HashAlgorithmType hashAlgorithm)
        {
            UInt32 hashAlgByteLength = 0;

            lock (_configLockObject)
            {
                switch (hashAlgorithm)
                {
                    case HashAlgorithmType.SHA256:
                        hashAlgByteLength = 32;
                        break;

                    case HashAlgorithmType.SHA384:
                        hashAlgByteLength = 48;
                        break;

                    case HashAlgorithmType.SHA512:
                        hashAlgByteLength = _maxSaltByteLen;
                        break;

                    default:
                        throw new PasswordProcessorException(UserMessages._inputValidationFailedMessage,
                            new ArgumentException("Unrecognized hash algorithm", "hashAlgorithm"));
                }
            }

            return hashAlgByteLength;
        }

        /// <summary>
        /// Performs exactly the configured number of hash computations: one on the salted password,
        /// then count minus one on the previous digest, e.g. 1000 gives 1 + 999. The output length
        /// is the algorithm's digest size whatever the input length.
        /// </summary>
        private static Byte[] IterativelyHashSaltedPasswordBytes(Byte[] saltedPasswordBytes)
        {
            UInt32 localHashIterationCount = _defaultHashIterationCount;

            lock (_configLockObject)
            {
                localHashIterationCount = _hashIterationCount;
            }

            Byte[] hashedResults = null;
            Byte[] intraResults = null;

            using (HashAlgorithm hashAlg = GetHashAlgorithm())
            {
                // Initial Hash
                hashedResults = hashAlg.ComputeHash(saltedPasswordBytes);

                // Iteratively hash at least (hashIterationCount) times.
                UInt32 iterationCount;

                // Starts at 1 because the initial hash above counts as the first iteration.
                for (iterationCount = 1; iterationCount < localHashIterationCount; ++iterationCount)
                {
                    // Hash bytes
                    intraResults = hashAlg.ComputeHash(hashedResults);

                    // Zero out data in hashedResults
                    Array.Clear(hashedResults, 0, hashedResults.Length);

                    // copy intraresults back into hashedResults
                    intraResults.CopyTo(hashedResults, 0);

                    // Zero out data in intraResults
                    Array.Clear(intraResults, 0, intraResults.Length);
                }
            }

            return hashedResults;
        }
        #endregion        
    }

    /// <summary>
    /// Thrown by PasswordProcessor for its own failures. Input-validation failures carry the
    /// generic message, with an ArgumentException giving the specific cause as the inner exception.
    /// </summary>
    [Serializable]
    public class PasswordProcessorException : SecurityHelpersException
    {
        public PasswordProcessorException()
            :
            base() { }

        /// <summary>
        /// Deserialization constructor, forwarding to the base so the Serializable type can be
        /// rebuilt from serialized data.
        /// </summary>
        protected PasswordProcessorException(System.Runtime.Serialization.SerializationInfo serInfo, System.Runtime.Serialization.StreamingContext streamingContext)
            :
            base(serInfo, streamingContext) { }

        public PasswordProcessorException(String message)
            :
            base(message) { }

        public PasswordProcessorException(String message, Exception innerException)
            :
            base(message, innerException) { }
    }

    /// <summary>
    /// Message texts shared by PasswordProcessor, PasswordPolicyEnforcer and PasswordPolicySet; the
    /// inner exception carries the specific reason.
    /// </summary>
    sealed class UserMessages
    {
        public const String _inputValidationFailedMessage = "Input validation failed.";
        public const String _passwordPolicyValuesValidationFailedMessage = "Password policy values validation failed.";
    }
}
