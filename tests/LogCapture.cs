using System;
using System.Linq;
using log4net;
using log4net.Appender;
using log4net.Config;
using log4net.Core;
using log4net.Repository.Hierarchy;

namespace SbaTests
{
    /// <summary>
    /// Collects what Logger writes while it is alive.
    /// </summary>
    public sealed class LogCapture : IDisposable
    {
        private readonly MemoryAppender _appender = new MemoryAppender();

        public LogCapture()
        {
            // This adds the appender to the root logger. Dispose removes it so that later tests do
            // not keep capturing.
            BasicConfigurator.Configure(_appender);
        }

        public LoggingEvent Find(string message)
        {
            // Returns the last matching event, or null when no message matches.
            return _appender.GetEvents().LastOrDefault(e => e.RenderedMessage == message);
        }

        public void Dispose()
        {
            ((Hierarchy)LogManager.GetRepository()).Root.RemoveAppender(_appender);
        }
    }
}
