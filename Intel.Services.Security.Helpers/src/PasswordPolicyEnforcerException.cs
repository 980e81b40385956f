/*
 * The exception this library throws for password policy problems. It can carry a message or a
 * wrapped inner exception, and can be rebuilt by runtime serialization through the protected
 * constructor. It derives from SecurityHelpersException.
 */
using System;
using System.Runtime.Serialization;
using System.Security.Permissions;

namespace Intel.Services.Security.Helpers
{
    [Serializable]
    public class PasswordPolicyEnforcerException : SecurityHelpersException
    {
        public PasswordPolicyEnforcerException() : base() { }

        protected PasswordPolicyEnforcerException(SerializationInfo serInfo, StreamingContext streamingContext) : base(serInfo, streamingContext) { }

        public PasswordPolicyEnforcerException(string message) : base(message) { }

        public PasswordPolicyEnforcerException(string message, Exception innerException) : base(message, innerException) { }
    }
}
