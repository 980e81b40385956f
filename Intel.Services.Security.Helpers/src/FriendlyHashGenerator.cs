using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
using System.Runtime.ExceptionServices;

namespace Intel.Services.Security.Helpers
{
    public static class FriendlyHashGenerator
    {
        // Properties of the input bytes.
        // Technically, there is no minimum/maximum input length for the hash algorithm.
        // Based on observation, the algorithm seems stable starting with at least a 16-byte input and staying stable as input bytes increase.
        private const uint _minInputByteLength = 16;
        private const uint _maxInputByteLength = 256;

        // Properties of the output bytes.
        private const uint _minOutputByteLength = 8;
        private const uint _maxOutputByteLength = 512;
        /// <summary>
        /// Used when the caller omits desiredByteLength, giving a 16-character code.
        /// </summary>
        private const uint _defaultDesiredByteLength = 16;

        public static byte[] GenerateFriendlyHashBytes(byte[] inputBytes, uint desiredByteLength = _defaultDesiredByteLength, bool addEntropy = true)
        {
            // Null, empty, fewer than 16 or more than 256 bytes all take this branch and throw
            // ArgumentNullException naming inputBytes.
            if(inputBytes == null || inputBytes.Length == 0 ||
                inputBytes.Length < _minInputByteLength || inputBytes.Length > _maxInputByteLength)
            {
                throw new ArgumentNullException("inputBytes");
            }

            // Both bounds are inclusive, so 8 and 512 are accepted while 7 or 513 throw.
            if(desiredByteLength < _minOutputByteLength || desiredByteLength > _maxOutputByteLength)
            {
                throw new ArgumentOutOfRangeException("desiredByteLength", String.Format("desiredByteLength must be > {0} and < {1}", _minOutputByteLength, _maxOutputByteLength));
            }

            return FriendlyHashGenerator.GenerateFriendlyHashBytesImpl(inputBytes, desiredByteLength, addEntropy);
        }

        /// <summary>
        /// Fills the output in chunks: the first chunk comes from the hash of the input, and each
        /// later chunk comes from rehashing the previous digest.
        /// </summary>
        private static byte[] GenerateFriendlyHashBytesImpl(byte[] inputBytes, uint outputByteLength, bool addEntropy)
        {
            using(SHA512 sha512 = new SHA512CryptoServiceProvider())
            {
                byte[] outputBytes = new byte[outputByteLength];
                uint currIndex = 0;
                // With entropy on, 512 bytes from Utilities.GetRandomBytes go after the input, so
                // a 16-byte input is hashed as 528 bytes.
                uint requiredEntropyLength = (addEntropy) ? (uint)512 : 0;
                byte[] hashInput = new byte[(uint)inputBytes.Length + requiredEntropyLength];
                inputBytes.CopyTo(hashInput, 0);
                if(addEntropy)
                {
                    Utilities
                        .GetRandomBytes(requiredEntropyLength)
                        .CopyTo(hashInput, inputBytes.Length);
                }
                // Only 32 of the 256 byte values pass the filter, so a 64-byte SHA-512 digest
                // yields about 8 usable bytes on average and sometimes none.
                byte[] hash1 = sha512.ComputeHash(hashInput);
                byte[] filtered = FriendlyHashGenerator.FilterHashBytes(hash1);
                if(filtered.Length <= outputByteLength)
                {
                    filtered.CopyTo(outputBytes, currIndex);
                }
                else
                {
                    filtered
                        .Take((int)outputByteLength)
                        .ToArray()
                        .CopyTo(outputBytes, currIndex);
                }
                // currIndex advances by the full filtered count even when the chunk was truncated;
                // that can only push it to or past outputByteLength, which ends the loop.
                currIndex += (uint)filtered.Length;


                while(currIndex < outputByteLength)
                {
                    // Each round hashes the previous digest twice and mixes in no input or random
                    // bytes. With the default length of 16, about one extra round is needed on
                    // average, and more when digests yield few allowed bytes.
                    hash1 = sha512.ComputeHash(sha512.ComputeHash(hash1));
                    filtered = FriendlyHashGenerator.FilterHashBytes(hash1);

                    // This is at least 1 here, because the loop runs only while currIndex <
                    // outputByteLength.
                    uint remainingBytesInOutput = outputByteLength - currIndex;
                    if(filtered.Length <= remainingBytesInOutput)
                    {
                        filtered.CopyTo(outputBytes, currIndex);
                        currIndex += (uint)filtered.Length;
                    }
                    else
                    {
                        filtered
                            .Take((int)remainingBytesInOutput)
                            .ToArray()
                            .CopyTo(outputBytes, currIndex);
                        currIndex += remainingBytesInOutput;
                    }
                }

                // Zeroes the input-plus-random buffer, the last digest and the last filtered bytes
                // before the output is returned.
                Array.Clear(hashInput, 0, hashInput.Length);
                Array.Clear(hash1, 0, hash1.Length);
                Array.Clear(filtered, 0, filtered.Length);
                
                return outputBytes;
            }
        }

        // Only these ranges are allowed:
        // [2-9] -> [50-57]
        // [A-Z] -> [65-90]
        // with I and O excluded.
        private static bool IsByteAllowed(byte b)
        {
            bool isAllowed = false;
            if(b >= 50 && b <= 57)
            {
                isAllowed = true;
            }
            else if(b >= 65 && b <= 90 &&
                b != 73 && /*'I'*/ b != 79 /*'O'*/)
            {
                isAllowed = true;
            }
            return isAllowed;
        }

        /// <summary>
        /// Keeps allowed bytes in their original order and returns a copy trimmed to how many
        /// passed. For example, digest bytes 0x41, 0x01, 0x33, 0x49 become 0x41, 0x33, that is 'A'
        /// and '3'.
        /// </summary>
        private static byte[] FilterHashBytes(byte[] hashBytes)
        {
            byte[] filteredBytes = new byte[hashBytes.Length];
            uint filteredCount = 0;
            for(uint i = 0; filteredCount < filteredBytes.Length && i < hashBytes.Length; i++)
            {
                byte b = hashBytes[i];
                if(FriendlyHashGenerator.IsByteAllowed(b))
                {
                    filteredBytes[filteredCount] = b;
                    filteredCount++;
                }
            }
            return filteredBytes
                .Take((int)filteredCount)
                .ToArray();
        }
    }

    /// <summary>
    /// Carries a message, and optionally the exception that caused it.
    /// </summary>
    public class FriendlyHashGeneratorException : Exception
    {
        public FriendlyHashGeneratorException(string message) 
            : base(message) { }

        public FriendlyHashGeneratorException(string message, Exception innerException)
            : base(message, innerException) { }
    }
}
