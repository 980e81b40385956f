using System;
using System.Runtime.Serialization;
using System.Security.Permissions;

namespace Intel.Services.Security.Helpers
{
    /// <summary>
    /// Base for this library's exceptions, so callers can catch them with one type. The protected
    /// constructor lets the runtime rebuild the exception on deserialization.
    /// </summary>
    [Serializable]
    public class SecurityHelpersException : Exception
    {
        public SecurityHelpersException() : base() { }

        protected SecurityHelpersException(SerializationInfo serInfo, StreamingContext streamingContext) : base(serInfo, streamingContext) { }

        public SecurityHelpersException(string message) : base(message) { }

        public SecurityHelpersException(string message, Exception innerException) : base(message, innerException) { }
    }

    /// <summary>
    /// Thrown for both an uninitialized enforcer and bad input; the inner exception tells them
    /// apart.
    /// </summary>
    [Serializable]
    public class PasswordPolicyEnforcerException : SecurityHelpersException
    {
        public PasswordPolicyEnforcerException() : base() { }

        protected PasswordPolicyEnforcerException(SerializationInfo serInfo, StreamingContext streamingContext) : base(serInfo, streamingContext) { }

        public PasswordPolicyEnforcerException(string message) : base(message) { }

        public PasswordPolicyEnforcerException(string message, Exception innerException) : base(message, innerException) { }
    }
}
