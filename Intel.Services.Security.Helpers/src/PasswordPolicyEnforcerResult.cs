namespace Intel.Services.Security.Helpers
{
    /// <summary>
    /// Holds the outcome of each rule along with the policy values it was checked against.
    /// </summary>
    public class PasswordPolicyEnforcerResult
    {
        private PasswordPolicySet _currentPolicy;

        /// <summary>
        /// Every flag starts false, so any rule that is not evaluated counts as failed and
        /// ValidationSuccess stays false.
        /// </summary>
        public PasswordPolicyEnforcerResult(PasswordPolicySet currentPolicy)
        {
            this.Success = false;
            this.MinLengthPolicySuccess = false;
            this.MaxLengthPolicySuccess = false;
            this.MinNumCapsPolicySuccess = false;
            this.MinNumDigitsPolicySuccess = false;
            this.MinNumSpecialCharsPolicySuccess = false;
            this.DisallowUsernamePolicySuccess = false;
            this.DisallowSpacesPolicySuccess = false;

            _currentPolicy = currentPolicy;
        }

        /// <summary>
        /// True if method completes successfully, including non-functional method failures
        /// </summary>
        public bool Success { get; set; }

        /// <summary>
        /// True if all policies are enforced
        /// </summary>
        public bool ValidationSuccess
        {
            // Any single failed rule makes this false.
            get
            {
                return 
                    MinLengthPolicySuccess && 
                    MaxLengthPolicySuccess && 
                    MinNumCapsPolicySuccess && 
                    MinNumDigitsPolicySuccess &&
                    MinNumSpecialCharsPolicySuccess &&
                    DisallowUsernamePolicySuccess &&
                    DisallowSpacesPolicySuccess;
            }
        }

        /// <summary>
        /// Validation result for Password length greater than or equal to minimum length
        /// </summary>
        public bool MinLengthPolicySuccess { get; set; }

        /// <summary>
        /// Validation result for Password length less than or equal to maximum length
        /// </summary>
        public bool MaxLengthPolicySuccess { get; set; }

        /// <summary>
        /// Validation result for Password has minimum number of capital letters
        /// </summary>
        public bool MinNumCapsPolicySuccess { get; set; }

        /// <summary>
        /// Validation result for Password has minimum number of digits
        /// </summary>
        public bool MinNumDigitsPolicySuccess { get; set; }

        /// <summary>
        /// Validation result for Password has minimum number of special characters
        /// </summary>
        public bool MinNumSpecialCharsPolicySuccess{ get; set; }

        public bool DisallowUsernamePolicySuccess { get; set; }

        public bool DisallowSpacesPolicySuccess { get; set; }

        /// <summary>
        /// These read from the policy object passed to the constructor, letting callers show each
        /// limit next to its flag.
        /// </summary>
        public uint PasswordPolicyMinLength
        {
            get{
                return _currentPolicy.PasswordPolicyMinLength;
            }
        }
        public uint PasswordPolicyMaxLength
        {
            get
            {
                return _currentPolicy.PasswordPolicyMaxLength;
            }
        }
        public uint PasswordPolicyMinNumCaps
        {
            get
            {
                return _currentPolicy.PasswordPolicyMinNumCaps;
            }
        }
        public uint PasswordPolicyMinNumDigits
        {
            get
            {
                return _currentPolicy.PasswordPolicyMinNumDigits;
            }
        }
        public uint PasswordPolicyMinNumSpecialChars
        {
            get
            {
                return _currentPolicy.PasswordPolicyMinNumSpecialChars;
            }
        }
        public bool PasswordPolicyDisallowUsername
        {
            get
            {
                return _currentPolicy.PasswordPolicyDisallowUsername;
            }
        }
        public bool PasswordPolicyDisallowSpaces
        {
            get
            {
                return _currentPolicy.PasswordPolicyDisallowSpaces;
            }
        }
    }
}
