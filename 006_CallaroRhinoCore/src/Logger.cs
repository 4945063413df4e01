/*
 * Sets up logging for the session. Serilog writes to a timestamped file in a logs folder under the
 * working folder and to debug output, while two Microsoft logging factories echo messages to the
 * Rhino command line and also forward them to Serilog. InitializeLogger prunes old log files first
 * and then configures both, and Shutdown flushes and closes Serilog.
 */
using System;
using System.IO;
using System.Linq;
using Microsoft.Extensions.Logging;
using Rhino;
using Serilog;

namespace Callaro.RhinoCore
{
  internal static class Logger
  {
    /// <summary>
    /// Captured once when the class is first used, so every read of LogFileName and PrimaryLogPath
    /// in a session gives the same file name.
    /// </summary>
    private static readonly DateTime timestamp = DateTime.Now;

    public static string LogFileName => $"callaro-{timestamp:yyyy-MM-dd_HH-mm-ss}.log";

    #region Logging
    public static string LogFolder => Path.Combine(XRSettings.WorkingFolder, "logs");
    public static string PrimaryLogPath => Path.Combine(LogFolder, LogFileName);

    public static int Retention => 10; // number of logs to keep in the log folder

    private static void CleanupLogs()
    {
      if (!Directory.Exists(LogFolder))
      {
        return;
      }

      // Files are sorted oldest first by last write time, so the loop below deletes from the
      // front; with 12 files and a retention of 10, the two oldest are removed.
      var files = Directory.GetFiles(LogFolder, "*.log")
                            .OrderBy(x => File.GetLastWriteTime(x))
                            .ToArray();
      if (files.Length < Retention)
      {
        return;
      }

      for (int i = 0; i < files.Length - Retention; i++)
      {
        File.Delete(files[i]);
      }
    }

    public class RhinoConsoleLoggerProvider : ILoggerProvider
    {
      private readonly LogLevel level;
      public RhinoConsoleLoggerProvider(LogLevel minLevel)
      {
        level = minLevel;
      }
      public Microsoft.Extensions.Logging.ILogger CreateLogger(string categoryName)
      {
        return new RhinoConsoleLogger(categoryName, level);
      }

      public void Dispose()
      {
      }
    }
    private class RhinoConsoleLogger : Microsoft.Extensions.Logging.ILogger
    {
      private readonly string category;
      private readonly LogLevel level;
      public RhinoConsoleLogger(string categoryName, LogLevel minLevel)
      {
        category = categoryName;
        level = minLevel;
      }

      public IDisposable BeginScope<TState>(TState state)
      {
        return null;
      }

      /// <summary>
      /// Levels at or above the minimum pass, so a provider built with Error passes Error and
      /// Critical only.
      /// </summary>
      public bool IsEnabled(LogLevel logLevel)
      {
        return logLevel >= level;
      }

      public void Log<TState>(LogLevel logLevel, EventId eventId, TState state, Exception exception, Func<TState, Exception, string> formatter)
      {
        if (!IsEnabled(logLevel))
        {
          return;
        }

        RhinoApp.WriteLine($"[Callaro] {formatter(state, exception)}");
      }
    }

    public static void Shutdown()
    {
      Serilog.Log.CloseAndFlush();
    }

    public static void InitializeLogger()
    {
      // Pruning runs before the new logger is created, so this session's file comes in addition to
      // the retained older ones.
      CleanupLogs();
      Serilog.Log.Logger = new LoggerConfiguration()
        .MinimumLevel.Debug()
        .MinimumLevel.Override("sipsorcery", Serilog.Events.LogEventLevel.Information) // very noisy logs
        .Enrich.FromLogContext() // To enable {SourceContext} variable in output template
        .Enrich.WithThreadId()
        .WriteTo.File(
          Path.Combine(LogFolder, LogFileName),
          outputTemplate: "{Timestamp:yyyy-MM-dd HH:mm:ss fff} [{ThreadId,5}] [{Level:u4}] [{SourceContext,35}] {Message}{NewLine}{Exception}"
        )
        .WriteTo.Debug(outputTemplate: "{Timestamp:yyyy-MM-dd HH:mm:ss fff} [{ThreadId,5}] [{Level:u3}] [{SourceContext,35}] {Message}{NewLine}{Exception}")
        .CreateLogger();

      // RhinoDotNet logging
      var factory = new LoggerFactory();
      // The outer factory echoes Information and above to the command line, while the inner one
      // below echoes only Error and above; AddSerilog on both also sends their messages to the
      // Serilog file and debug sinks.
      factory.AddProvider(new RhinoConsoleLoggerProvider(LogLevel.Information));
      LogFactory.Set(factory);
      // RhinoCore logging
      var innerFactory = new LoggerFactory();
      innerFactory.AddProvider(new RhinoConsoleLoggerProvider(LogLevel.Error));
      LogFactory.SetInnerLogFactory(innerFactory);

      // Register seri as a loggers
      innerFactory.AddSerilog();
      factory.AddSerilog();
    }
    #endregion
  }
}
