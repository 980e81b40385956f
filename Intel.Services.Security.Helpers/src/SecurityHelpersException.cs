/*
 * Serializable base exception for the library's helper errors, derived from ApplicationException;
 * each constructor only forwards its arguments to the base.
 */
using System;

namespace Intel.Services.Security.Helpers
{
    [Serializable]
    public class SecurityHelpersException : ApplicationException
    {
        public SecurityHelpersException() { }
        /// <summary>
        /// Protected deserialization constructor that subclasses' own serialization constructors
        /// chain to.
        /// </summary>
        protected SecurityHelpersException(
            System.Runtime.Serialization.SerializationInfo serInfo,
            System.Runtime.Serialization.StreamingContext streamingContext)
            :
            base(serInfo, streamingContext) { }
        public SecurityHelpersException(String message)
            :
            base(message) { }
        public SecurityHelpersException(String message,
            Exception innerException)
            :
            base(message, innerException) { }
    }
}
