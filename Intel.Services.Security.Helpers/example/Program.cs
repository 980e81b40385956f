/*
 * Takes a password and a user name from the command line, checks the password against the policy
 * rules and prints each rule's limit and result. It then salts, hashes and encodes the password,
 * checks the password again against that hash, and derives a short printable code from the hash
 * bytes. Each library class is initialized just before its first use.
 */
using System;
using Intel.Services.Security.Helpers;

namespace SecurityHelpersExample
{
    /// <summary>
    /// Checks a password against the policy in App.config, hashes it and makes a friendly code.
    /// Usage: SecurityHelpersExample.exe password userName
    /// </summary>
    internal static class Program
    {
        private static int Main(string[] args)
        {
            // Exactly two arguments are required. Any other count prints the usage line and
            // returns 1, and 0 is returned only after every step below has run.
            if (args.Length != 2)
            {
                Console.WriteLine("Usage: SecurityHelpersExample.exe password userName");
                return 1;
            }

            string password = args[0];
            string userName = args[1];

            PasswordPolicyEnforcer.Initialize();
            PasswordPolicyEnforcerResult policy = PasswordPolicyEnforcer.ValidatePassword(
                password.ToSecureString(false), userName.ToSecureString());
            Console.WriteLine("Minimum length {0}: {1}", policy.PasswordPolicyMinLength, policy.MinLengthPolicySuccess);
            Console.WriteLine("Maximum length {0}: {1}", policy.PasswordPolicyMaxLength, policy.MaxLengthPolicySuccess);
            Console.WriteLine("Capitals {0}: {1}", policy.PasswordPolicyMinNumCaps, policy.MinNumCapsPolicySuccess);
            Console.WriteLine("Digits {0}: {1}", policy.PasswordPolicyMinNumDigits, policy.MinNumDigitsPolicySuccess);
            Console.WriteLine("Special characters {0}: {1}", policy.PasswordPolicyMinNumSpecialChars, policy.MinNumSpecialCharsPolicySuccess);
            Console.WriteLine("No user name: {0}", policy.DisallowUsernamePolicySuccess);
            Console.WriteLine("No spaces: {0}", policy.DisallowSpacesPolicySuccess);
            Console.WriteLine("Policy met: {0}", policy.ValidationSuccess);

            PasswordProcessor.Initialize();
            string hash = PasswordProcessor.SaltHashAndEncodePassword(password.ToSecureString(false));
            Console.WriteLine("Salted hash: {0}", hash);
            Console.WriteLine("Password validates: {0}", PasswordProcessor.ValidatePassword(password.ToSecureString(false), hash));

            // The encoded hash is read back as Base64 to get its raw bytes. If the hash string is
            // not valid Base64, Convert.FromBase64String throws and the program ends with that
            // exception.
            byte[] code = FriendlyHashGenerator.GenerateFriendlyHashBytes(Convert.FromBase64String(hash), 8);
            Console.WriteLine("Friendly code: {0}", System.Text.Encoding.ASCII.GetString(code));
            return 0;
        }
    }
}
