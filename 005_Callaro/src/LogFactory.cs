/*
 * Holds one process-wide ILoggerFactory that is created lazily and starts as NullLoggerFactory, so
 * loggers discard output until Set supplies a real factory. Loggers created earlier, such as
 * static fields, keep the factory they came from. Set must therefore run before those classes
 * first log. SetInnerLogFactory configures SIPSorcery's separate factory.
 */
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;
using SIPSorcery;

namespace Callaro
{
    public class LogFactory
    {
        #region Singleton

        private static LogFactory _appLog;
        private ILoggerFactory _factory = NullLoggerFactory.Instance;

        public static LogFactory Instance => _appLog ?? (_appLog = new LogFactory());

        public LogFactory() { }

        #endregion

        public static ILogger CreateLogger(string categoryName) => Instance._factory.CreateLogger(categoryName);

        public static ILogger CreateLogger<T>() => Instance._factory.CreateLogger<T>();

        public static void Set(ILoggerFactory factory)
        {
            Instance._factory = factory;
        }

        public static void SetInnerLogFactory(ILoggerFactory factory)
        {
            SIPSorcery.LogFactory.Set(factory);
        }
    }
}
