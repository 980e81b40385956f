using System;
using System.Linq;
using System.Text;
using Intel.Services.Security.Helpers;
using Xunit;

namespace SbaTests
{
    public class SecurityHelpersTests
    {
        [Fact]
        public void SaltedHashValidatesOnlyTheSamePassword()
        {
            PasswordProcessor.Initialize();
            // The arguments are an 8-byte salt, 8000 iterations and SHA256.
            PasswordProcessor.ConfigurePasswordProcessor(8, 8000, HashAlgorithmType.SHA256);

            string first = PasswordProcessor.SaltHashAndEncodePassword("s3cret!".ToSecureString());
            string second = PasswordProcessor.SaltHashAndEncodePassword("s3cret!".ToSecureString());

            // 56 Base64 characters encode 40 bytes, which fits an 8-byte salt plus a 32-byte
            // SHA256 hash.
            Assert.Equal(56, first.Length);
            // Each call draws a new salt, so equal passwords give different strings.
            Assert.NotEqual(first, second);
            // Leading and trailing spaces do not change the result.
            Assert.True(PasswordProcessor.ValidatePassword(" s3cret! ".ToSecureString(), first));
            Assert.False(PasswordProcessor.ValidatePassword("s3cret?".ToSecureString(), first));
        }

        [Fact]
        public void PasswordProcessorRefusesBadConfigurationAndInput()
        {
            PasswordProcessor.Initialize();
            string stored = PasswordProcessor.SaltHashAndEncodePassword("pw".ToSecureString());

            // A salt of 4 bytes is too short, and the ArgumentException is wrapped as the inner
            // exception.
            var tooShortSalt = Assert.Throws<PasswordProcessorException>(
                () => PasswordProcessor.ConfigurePasswordProcessor(4, 8000, HashAlgorithmType.SHA256));
            Assert.IsType<ArgumentException>(tooShortSalt.InnerException);
            // 33 bytes is above the salt limit, 999 iterations is below the minimum, and MaxHash
            // is not an accepted algorithm.
            Assert.Throws<PasswordProcessorException>(
                () => PasswordProcessor.ConfigurePasswordProcessor(33, 8000, HashAlgorithmType.SHA256));
            Assert.Throws<PasswordProcessorException>(
                () => PasswordProcessor.ConfigurePasswordProcessor(8, 999, HashAlgorithmType.SHA256));
            Assert.Throws<PasswordProcessorException>(
                () => PasswordProcessor.ConfigurePasswordProcessor(8, 8000, HashAlgorithmType.MaxHash));
            // Refused configurations leave the processor able to validate the earlier hash.
            Assert.True(PasswordProcessor.ValidatePassword("pw".ToSecureString(), stored));

            // A blank or non-Base64 stored value throws rather than returning false.
            Assert.Throws<PasswordProcessorException>(() => PasswordProcessor.ValidatePassword("pw".ToSecureString(), "  "));
            Assert.Throws<PasswordProcessorException>(() => PasswordProcessor.ValidatePassword("pw".ToSecureString(), "not base64!"));
            // A string of only spaces cannot become a SecureString.
            Assert.Throws<ArgumentNullException>(() => "   ".ToSecureString());

            PasswordProcessor.Uninitialize();
            try
            {
                // Hashing needs Initialize. The finally block restores it for other tests.
                Assert.Throws<PasswordProcessorException>(() => PasswordProcessor.SaltHashAndEncodePassword("pw".ToSecureString()));
            }
            finally
            {
                PasswordProcessor.Initialize();
            }
        }

        [Fact]
        public void PolicyFromAppSettingsReportsEachRule()
        {
            PasswordPolicyEnforcer.Uninitialize();
            // Validation needs Initialize first.
            Assert.Throws<PasswordPolicyEnforcerException>(
                () => PasswordPolicyEnforcer.ValidatePassword("x".ToSecureString(), "y".ToSecureString()));
            PasswordPolicyEnforcer.Initialize();

            // App.config asks for two digits and gives an unreadable maximum, which keeps the default.
            PasswordPolicyEnforcerResult good = PasswordPolicyEnforcer.ValidatePassword(
                "Tr0ub4dor&x".ToSecureString(), "alice".ToSecureString());
            Assert.True(good.Success);
            Assert.True(good.ValidationSuccess);
            Assert.Equal(2u, good.PasswordPolicyMinNumDigits);
            Assert.Equal(100u, good.PasswordPolicyMaxLength);

            PasswordPolicyEnforcerResult bad = PasswordPolicyEnforcer.ValidatePassword(
                "my alice 1".ToSecureString(), "alice".ToSecureString());
            Assert.False(bad.ValidationSuccess);
            Assert.True(bad.MinLengthPolicySuccess);
            Assert.True(bad.MaxLengthPolicySuccess);
            Assert.False(bad.MinNumCapsPolicySuccess);
            Assert.False(bad.MinNumDigitsPolicySuccess);
            Assert.False(bad.MinNumSpecialCharsPolicySuccess);
            Assert.False(bad.DisallowUsernamePolicySuccess);
            Assert.False(bad.DisallowSpacesPolicySuccess);

            Assert.Throws<PasswordPolicyEnforcerException>(
                () => PasswordPolicyEnforcer.ValidatePassword("Tr0ub4dor&x".ToSecureString(), null));
        }

        [Fact]
        public void PolicySetRulesAndUsernamePrefix()
        {
            // Refused sets throw when constructed, not when a password is validated.
            Assert.Throws<PasswordPolicyEnforcerException>(() => new PasswordPolicySet(4, 10, 2, 2, 2));
            // A minimum of 12 above a maximum of 10 is refused.
            Assert.Throws<PasswordPolicyEnforcerException>(() => new PasswordPolicySet(12, 10));

            PasswordPolicyEnforcer.Uninitialize();
            try
            {
                // The asserts below show what this set does: lengths run from 6 to 8, spaces are
                // allowed and the first three characters of the username are skipped, so
                // "DOMsmith" is compared as "smith".
                PasswordPolicyEnforcer.Initialize(new PasswordPolicySet(6, 8, 0, 0, 0, true, false, 3));

                PasswordPolicyEnforcerResult prefixIgnored = PasswordPolicyEnforcer.ValidatePassword(
                    "xxsmith".ToSecureString(), "DOMsmith".ToSecureString());
                Assert.False(prefixIgnored.DisallowUsernamePolicySuccess);
                Assert.False(PasswordPolicyEnforcer.ValidatePassword("smsmith".ToSecureString(), "DOMsmith".ToSecureString()).DisallowUsernamePolicySuccess);
                // "smi" is only part of "smith", so the password passes.
                Assert.True(PasswordPolicyEnforcer.ValidatePassword("Pa55!smi".ToSecureString(), "DOMsmith".ToSecureString()).DisallowUsernamePolicySuccess);
                Assert.True(PasswordPolicyEnforcer.ValidatePassword("has spac".ToSecureString(), "DOMsmith".ToSecureString()).ValidationSuccess);
                Assert.False(PasswordPolicyEnforcer.ValidatePassword("waytoolong".ToSecureString(), "DOMsmith".ToSecureString()).MaxLengthPolicySuccess);
                // A username shorter than the three skipped characters throws.
                Assert.Throws<PasswordPolicyEnforcerException>(
                    () => PasswordPolicyEnforcer.ValidatePassword("abcdefg".ToSecureString(), "ab".ToSecureString()));
            }
            finally
            {
                PasswordPolicyEnforcer.Uninitialize();
            }
        }

        [Fact]
        public void FriendlyCodesUseOnlyUnambiguousCharacters()
        {
            byte[] input = Encoding.ASCII.GetBytes("device-serial-0123456789");

            byte[] code = FriendlyHashGenerator.GenerateFriendlyHashBytes(input, 20, false);
            string text = Encoding.ASCII.GetString(code);

            Assert.Equal(20, code.Length);
            Assert.All(text, c => Assert.Contains(c, "23456789ABCDEFGHJKLMNPQRSTUVWXYZ"));
            // The same arguments give the same code. Omitting the third argument gives a different
            // one.
            Assert.Equal(code, FriendlyHashGenerator.GenerateFriendlyHashBytes(input, 20, false));
            Assert.NotEqual(code, FriendlyHashGenerator.GenerateFriendlyHashBytes(input, 20));

            Assert.Throws<ArgumentNullException>(() => FriendlyHashGenerator.GenerateFriendlyHashBytes(new byte[15]));
            // A length of 7 is out of range.
            Assert.Throws<ArgumentOutOfRangeException>(() => FriendlyHashGenerator.GenerateFriendlyHashBytes(input, 7));
        }
    }
}
