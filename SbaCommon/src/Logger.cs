/*
 * Wraps one log4net logger shared by the whole process. The static constructor reads a verbosity
 * level from the 32-bit registry view under Consts.RegistryRoot, defaulting to Warning. It then
 * attaches an event log appender and a trace appender whose thresholds come from that level, and
 * opens the root to every level so the appenders alone filter. The Write methods look up a
 * localized template by message id, format it with any arguments, and log it at their level. The
 * JavaScript methods log text supplied by script code, and ConfigureConsoleLogger adds a console
 * sink for UI processes.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using System.Runtime.CompilerServices;
using log4net;
using log4net.Appender;
using log4net.Config;
using log4net.Core;
using log4net.Layout;
using log4net.Repository.Hierarchy;
using Microsoft.Win32;
using SbaCommon.Localization;

namespace SbaCommon
{
    public static class Logger
    {
        private const string LogLevelRegValue = "LoggingLevel";

        /// <summary>
        /// A registry value is read as the underlying number, 0 for None up to 4 for Debug. Numbers
        /// outside that range fall to the default branch of GetLoggingLevelThreshold, which admits
        /// everything.
        /// </summary>
        private enum VerbosityLevel
        {
            None = 0,
            Error,
            Warning,
            Info,
            Debug
        }

        private const VerbosityLevel DefaultVerbosityLevel = VerbosityLevel.Warning;

        /// <summary>
        /// Written by the static constructor and by ConfigureConsoleLogger; only appenders built
        /// after a change pick up the new value.
        /// </summary>
        private static VerbosityLevel _currentVerbosityLevel;

        private static readonly ILog Log;

        static Logger()
        {
            Log = LogManager.GetLogger("Intel(R) SBA");

            try
            {
                // service may be installed during later build with logging added and removed during previous uninstall - no need to restart PC then
                _currentVerbosityLevel = VerbosityLevel.Warning;

                // Opens the 32-bit view explicitly, so 64-bit and 32-bit processes read the same
                // key.
                using (RegistryKey hklm = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry32))
                {
                    using (RegistryKey sbaKey = hklm.OpenSubKey(Consts.RegistryRoot))
                    {
                        // by default use verbosity "warning" - use value from registry if found
                        if (sbaKey != null)
                        {
                            // A DWORD value unboxes straight to the enum. A value of another kind
                            // throws InvalidCastException, and the catch falls back to Warning; a
                            // missing key leaves sbaKey null and Warning stays in place.
                            _currentVerbosityLevel = (VerbosityLevel)sbaKey.GetValue(LogLevelRegValue, VerbosityLevel.Warning);
                        }
                    }
                }
            }
            catch (Exception)
            {
                _currentVerbosityLevel = VerbosityLevel.Warning;
            }

            // Runs after the level is settled because GetAppenders copies the level into each
            // appender's threshold.
            ConfigureLogger();
        }

        private static void ConfigureLogger()
        {
            IAppender[] appenders = GetAppenders();

            BasicConfigurator.Configure(appenders);

            Hierarchy hierarchy = (Hierarchy)LogManager.GetRepository();
            // The root admits every event, leaving all filtering to each appender's Threshold.
            hierarchy.Root.Level = Level.All;
        }

        private static IAppender[] GetAppenders()
        {
            var ea = new EventLogAppender
            {
                LogName = "Application",
                ApplicationName = "Intel SBA",
                Layout = new PatternLayout(@"%message%newline%exception"),
                Threshold = GetLoggingLevelThreshold(_currentVerbosityLevel)
            };

            // EventLogAppender level cannot be Log4net's minimum level
            if (ea.Threshold == Level.All)
            {
                // With Debug verbosity, the event log therefore keeps Info and above, while the
                // trace sink below receives every event.
                ea.Threshold = Level.Info;
            }

            // log4net applies the assigned properties only once ActivateOptions runs, so it must
            // follow the setters and come before the appender is attached.
            ea.ActivateOptions();

            var ta = new TraceAppender
            {
                Layout = new PatternLayout(@"[%-5level] (%thread) - %message%newline%exception"),
                Threshold = GetLoggingLevelThreshold(_currentVerbosityLevel)
            };


            ta.ActivateOptions();

            return new IAppender[] { ea, ta };
        }

        /// <summary>
        /// Each threshold admits its own level and all more severe ones; for example, Warning
        /// becomes Warn and lets Warn, Error and Fatal through. Debug and unknown values both map
        /// to All.
        /// </summary>
        private static Level GetLoggingLevelThreshold(VerbosityLevel verbosityLevel)
        {
            switch (verbosityLevel)
            {
                case VerbosityLevel.None:
                    return Level.Off;
                case VerbosityLevel.Error:
                    return Level.Error;
                case VerbosityLevel.Warning:
                    return Level.Warn;
                case VerbosityLevel.Info:
                    return Level.Info;
                case VerbosityLevel.Debug:
                    return Level.All;
                default:
                    return Level.All;
            }
        }

        // Configure console log that will capture debug messages in a process that logs to global logger
        // UI processes will need it
        public static void ConfigureConsoleLogger()
        {
            // Affects only the console appender built here; the event log and trace appenders keep
            // the thresholds set by the static constructor.
            _currentVerbosityLevel = VerbosityLevel.Debug;

            var layout = new PatternLayout(@"[%date] (%thread) %level - %message%newline%exception");
            var ca = new ConsoleAppender
            {
                Layout = layout,
                Threshold = GetLoggingLevelThreshold(_currentVerbosityLevel)
            };
            ca.ActivateOptions();
            // Adds the console appender to the root alongside the existing appenders, so each call
            // adds one more console sink.
            BasicConfigurator.Configure(ca);
        }

        private static string GetLogMessage(string message, string caller, string sourceFilePath, int sourceLineNumber)
        {
            return message;
        }

        [SuppressMessage("Microsoft.Performance", "CA1811:AvoidUncalledPrivateCode", Justification = "This is a public API method")]
        internal static void WriteSbaException(Exception e, string memberName = "",
                                                           string sourceFilePath = "",
                                                           int sourceLineNumber = 0)
        {
            // We are passing Debug as a severity since all this does is adding extra info to exception message
            string logMessage = GetLogMessage(string.Empty, memberName, sourceFilePath, sourceLineNumber);
            // Logged at Debug, so it never reaches the event log and appears in the trace sink
            // only when the registry verbosity is Debug, or in a console sink if one was added.
            Log.Debug(logMessage, e);
        }

        [SuppressMessage("Microsoft.Performance", "CA1811:AvoidUncalledPrivateCode", Justification = "This is a public API method")]
        public static void WriteError(LocalizedMessagesId messageId, Exception e = null, [CallerMemberName] string memberName = "",
                                                             [CallerFilePath] string sourceFilePath = "",
                                                             [CallerLineNumber] int sourceLineNumber = 0)
        {
            // The template is read in the selected UI culture; e may be null, and then only the
            // message is written.
            string message = LocalizedUtils.GetMessage(messageId);
            string logMessage = GetLogMessage(message, memberName, sourceFilePath, sourceLineNumber);

            Log.Error(logMessage, e);
        }

        /// <summary>
        /// Chosen when the second argument is not an Exception, so WriteError(id, text) fills {0}
        /// with text; passing an Exception second selects the overload above instead.
        /// </summary>
        public static void WriteError(LocalizedMessagesId messageId, object arg1, Exception e = null, [CallerMemberName] string memberName = "",
                                                             [CallerFilePath] string sourceFilePath = "",
                                                             [CallerLineNumber] int sourceLineNumber = 0)
        {
            // A template with placeholders beyond {0} makes string.Format throw FormatException,
            // and a null template from a missing resource key throws ArgumentNullException.
            string message = string.Format(LocalizedUtils.GetMessage(messageId), arg1);
            string logMessage = GetLogMessage(message, memberName, sourceFilePath, sourceLineNumber);

            Log.Error(logMessage, e);
        }

        /// <summary>
        /// Fills templates with several placeholders: "{0} of {1}" with new object[] {3, 5} gives
        /// "3 of 5".
        /// </summary>
        public static void WriteError(LocalizedMessagesId messageId, object[] args, Exception e = null, [CallerMemberName] string memberName = "",
                                                             [CallerFilePath] string sourceFilePath = "",
                                                             [CallerLineNumber] int sourceLineNumber = 0)
        {
            string message = string.Format(LocalizedUtils.GetMessage(messageId), args);
            string logMessage = GetLogMessage(message, memberName, sourceFilePath, sourceLineNumber);

            Log.Error(logMessage, e);
        }

        [SuppressMessage("Microsoft.Performance", "CA1811:AvoidUncalledPrivateCode", Justification = "This is a public API method")]
        public static void WriteWarning(LocalizedMessagesId messageId, Exception e = null, [CallerMemberName] string memberName = "",
                                                               [CallerFilePath] string sourceFilePath = "",
                                                               [CallerLineNumber] int sourceLineNumber = 0)
        {
            // Same lookup and formatting as WriteError, logged at Warn, which the default Warning
            // verbosity still admits to both sinks.
            string message = LocalizedUtils.GetMessage(messageId);
            string logMessage = GetLogMessage(message, memberName, sourceFilePath, sourceLineNumber);
            Log.Warn(logMessage, e);
        }

        public static void WriteWarning(LocalizedMessagesId messageId, object arg1, Exception e = null, [CallerMemberName] string memberName = "",
                                                               [CallerFilePath] string sourceFilePath = "",
                                                               [CallerLineNumber] int sourceLineNumber = 0)
        {
            string message = string.Format(LocalizedUtils.GetMessage(messageId), arg1);
            string logMessage = GetLogMessage(message, memberName, sourceFilePath, sourceLineNumber);
            Log.Warn(logMessage, e);
        }

        public static void WriteWarning(LocalizedMessagesId messageId, object[] args, Exception e = null, [CallerMemberName] string memberName = "",
                                                               [CallerFilePath] string sourceFilePath = "",
                                                               [CallerLineNumber] int sourceLineNumber = 0)
        {
            string message = string.Format(LocalizedUtils.GetMessage(messageId), args);
            string logMessage = GetLogMessage(message, memberName, sourceFilePath, sourceLineNumber);
            Log.Warn(logMessage, e);
        }

        [SuppressMessage("Microsoft.Performance", "CA1811:AvoidUncalledPrivateCode", Justification = "This is a public API method")]
        public static void WriteInfo(LocalizedMessagesId messageId, Exception e = null, [CallerMemberName] string memberName = "",
                                                            [CallerFilePath] string sourceFilePath = "",
                                                            [CallerLineNumber] int sourceLineNumber = 0)
        {
            string message = LocalizedUtils.GetMessage(messageId);
            string logMessage = GetLogMessage(message, memberName, sourceFilePath, sourceLineNumber);
            // Info entries reach the event log and trace sinks only when the registry verbosity is
            // Info or Debug.
            Log.Info(logMessage, e);
        }

        public static void WriteInfo(LocalizedMessagesId messageId, object arg1, Exception e = null, [CallerMemberName] string memberName = "",
                                                            [CallerFilePath] string sourceFilePath = "",
                                                            [CallerLineNumber] int sourceLineNumber = 0)
        {
            string message = string.Format(LocalizedUtils.GetMessage(messageId), arg1);
            string logMessage = GetLogMessage(message, memberName, sourceFilePath, sourceLineNumber);
            Log.Info(logMessage, e);
        }

        public static void WriteInfo(LocalizedMessagesId messageId, object[] args, Exception e = null, [CallerMemberName] string memberName = "",
                                                            [CallerFilePath] string sourceFilePath = "",
                                                            [CallerLineNumber] int sourceLineNumber = 0)
        {
            string message = string.Format(LocalizedUtils.GetMessage(messageId), args);
            string logMessage = GetLogMessage(message, memberName, sourceFilePath, sourceLineNumber);
            Log.Info(logMessage, e);
        }

        [SuppressMessage("Microsoft.Performance", "CA1811:AvoidUncalledPrivateCode", Justification = "This is a public API method")]
        public static void WriteDebug(string message, Exception e = null, [CallerMemberName] string memberName = "",
                                                              [CallerFilePath] string sourceFilePath = "",
                                                              [CallerLineNumber] int sourceLineNumber = 0)
        {
            // Takes literal text rather than a message id, so debug output is never localized;
            // under the default Warning verbosity the event log and trace sinks drop it.
            string logMessage = GetLogMessage(message, memberName, sourceFilePath, sourceLineNumber);
            Log.Debug(logMessage, e);
        }

        public static void LogJavascriptErrorMessage(string message, string functionName, string file, int line)
        {
            string logMessage = GetLogMessage(message, functionName, file, line);

            // Lets script code report an error through the same sinks; the text is logged as
            // given, with no lookup or formatting.
            Log.Error(logMessage);
        }

        public static void LogJavascriptWarningMessage(string message, string functionName, string file, int line)
        {
            string logMessage = GetLogMessage(message, functionName, file, line);
            Log.Warn(logMessage);
        }

        public static void LogJavascriptDebugMessage(string message, string functionName, string file, int line)
        {
            string logMessage = GetLogMessage(message, functionName, file, line);
            // As with WriteDebug, script debug text is filtered out unless verbosity is Debug or a
            // console sink was added.
            Log.Debug(logMessage);
        }

        public static void LogJavascriptInfoMessage(string message, string functionName, string file, int line)
        {
            string logMessage = GetLogMessage(message, functionName, file, line);
            Log.Info(logMessage);
        }
    }
}
