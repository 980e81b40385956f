using log4net.Core;
using SbaServiceCore.UiEventLogger;
using Xunit;

namespace SbaTests
{
    public class EventLoggingTests
    {
        [Fact]
        public void LogEventWritesAtTheLevelItsTypeNamesAndInfoOtherwise()
        {
            var eventLogging = new EventLogging();
            using (var log = new LogCapture())
            {
                eventLogging.LogEvent("ERROR", "script failed", "init", "app.js", 10);
                eventLogging.LogEvent("Warning", "script warned", "init", "app.js", 11);
                eventLogging.LogEvent("debug", "script traced", "init", "app.js", 12);
                eventLogging.LogEvent("info", "script informed", "init", "app.js", 13);
                // "trace" matches no level and falls back to Info. The other four show that the
                // type name is matched regardless of case ("ERROR", "Warning", "debug").
                eventLogging.LogEvent("trace", "script other", "init", "app.js", 14);

                Assert.Equal(Level.Error, log.Find("script failed").Level);
                Assert.Equal(Level.Warn, log.Find("script warned").Level);
                Assert.Equal(Level.Debug, log.Find("script traced").Level);
                Assert.Equal(Level.Info, log.Find("script informed").Level);
                Assert.Equal(Level.Info, log.Find("script other").Level);
            }
        }
    }
}
