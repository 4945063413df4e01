// Stand-in for SIPSorcery's LogFactory: the logger factory the WebRTC stand-in logs through.
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;

namespace SIPSorcery
{
    public static class LogFactory
    {
        static ILoggerFactory factory = NullLoggerFactory.Instance;

        public static void Set(ILoggerFactory loggerFactory) => factory = loggerFactory ?? NullLoggerFactory.Instance;

        internal static ILogger CreateLogger(string category) => factory.CreateLogger(category);
    }
}
