using System;
using System.Runtime.CompilerServices;

namespace SbaCommon
{
    /// <summary>
    ///     Top level exception handler for all SBA exceptions.
    ///     This handler will log the original error.
    /// </summary>
    public class SbaException : Exception
    {
        /// <summary>
        ///     Constructor for the SbaException object
        /// </summary>
        /// <param name="message"> Message to accompany the exception.</param>
        public SbaException(string message, [CallerMemberName] string memberName = "",
            [CallerFilePath] string sourceFilePath = "", [CallerLineNumber] int sourceLineNumber = 0) : base(message)
        {
            // Every construction writes a log entry, so creating one logs even if it is never
            // thrown.
            Logger.WriteSbaException(this, memberName, sourceFilePath, sourceLineNumber);
        }

        /// <summary>
        ///     Constructor for the SbaException object
        /// </summary>
        /// <param name="ex"> Exception associated with the event.</param>
        public SbaException(Exception ex, [CallerMemberName] string memberName = "",
            [CallerFilePath] string sourceFilePath = "", [CallerLineNumber] int sourceLineNumber = 0)
            : base("SbaException: " + ex.Message, ex)
        {
            // The inner exception is logged here, not this wrapper; the message gets an
            // "SbaException: " prefix, and a null ex throws before logging.
            Logger.WriteSbaException(ex, memberName, sourceFilePath, sourceLineNumber);
        }

        /// <summary>
        ///     Constructor for the SbaException object
        /// </summary>
        /// <param name="message"> Message to accompany the exception.</param>
        /// <param name="innerException"> Inner exception associated with the event.</param>
        public SbaException(string message, Exception innerException, [CallerMemberName] string memberName = "",
            [CallerFilePath] string sourceFilePath = "", [CallerLineNumber] int sourceLineNumber = 0) : base(message, innerException)
        {
            // As in the overload above, the inner exception is what gets logged.
            Logger.WriteSbaException(innerException, memberName, sourceFilePath, sourceLineNumber);
        }
    }
}
