/*
 * Wraps Serilog behind static methods. Setup builds the global logger with an in-memory text sink
 * and a compact-JSON file, and each level method adds optional prefix and suffix text before
 * logging. The text sink formats each event and hands it back through OnLogged, which raises
 * Logged for listeners. Until Setup runs, calls go to Serilog's default logger.
 */
using Serilog;
using Serilog.Events;
using Serilog.Formatting.Compact;
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;

namespace SolviTra.Core.Infrastructure.Logging
{
    public static class LogHelper
    {
        public delegate string AppendPreTemplateTextFunc();
        public delegate string AppendPostTemplateTextFunc();

        public delegate void LoggedEventHandler(LogEvent logEvent, string message);
        public static event LoggedEventHandler Logged;

        /// <summary>
        /// Renders timestamp, three-letter level, message and exception; every Setup reuses this
        /// one instance.
        /// </summary>
        private static SimpleTextLogEventSink SimpleTextLogEventSink { get; } = new SimpleTextLogEventSink("[{Timestamp:G} {Level:u3}] {Message:lj}{NewLine}{Exception}", null);
        /// <summary>
        /// These levels are read only when Setup builds the logger, so later changes have no effect
        /// until Setup runs again; Setup does not use SqLiteLogLevel.
        /// </summary>
        public static LogEventLevel ViewLogLevel { get; set; } = LogEventLevel.Verbose;

        public static LogEventLevel FileLogLevel { get; set; } = LogEventLevel.Debug;

        public static LogEventLevel SqLiteLogLevel { get; set; } = LogEventLevel.Debug;

        private static AppendPreTemplateTextFunc AppendPreTemplateText { get; set; } = null;
        private static AppendPostTemplateTextFunc AppendPostTemplateText { get; set; } = null;

        public static void Setup(string dir, AppendPreTemplateTextFunc appendPreTemplateText = null, AppendPostTemplateTextFunc appendPostTemplateText = null)
        {
            AppendPreTemplateText = appendPreTemplateText;
            AppendPostTemplateText = appendPostTemplateText;

            var path = Path.Combine(dir, ".clef");
            // The minimum is Debug, so events from Verbose are dropped before reaching either
            // sink. The file sink rolls daily, keeps files for 365 days and caps each at 128 << 20
            // = 134,217,728 bytes.
            Log.Logger = new LoggerConfiguration()
                .MinimumLevel.Debug()
                .WriteTo.Sink(SimpleTextLogEventSink, ViewLogLevel)
                .WriteTo.File(new CompactJsonFormatter(), path, FileLogLevel, 128 << 20, rollingInterval: RollingInterval.Day, retainedFileTimeLimit: TimeSpan.FromDays(365))
                .CreateLogger();
        }

        public static void Verbose(string message, params object[] propertyValues) => Log.Verbose(AppendTemplateText(message), propertyValues);
        public static void Debug(string message, params object[] propertyValues)
        {
            // Debug output gets the raw message, without the added prefix or suffix.
            System.Diagnostics.Debug.WriteLine(message);
            Log.Debug(AppendTemplateText(message), propertyValues);
        }

        public static void Information(string message, params object[] propertyValues) => Log.Information(AppendTemplateText(message), propertyValues);
        public static void Warning(string message, params object[] propertyValues)
        {
            System.Diagnostics.Debug.WriteLine(message);
            Log.Warning(AppendTemplateText(message), propertyValues?.ToArray());
        }

        public static void Error(string message, Exception e = null, params object[] propertyValues)
        {
            System.Diagnostics.Debug.WriteLine(message);
            Log.Error(e, AppendTemplateText(message), propertyValues);
        }

        public static void Fatal(string message, Exception e = null, params object[] propertyValues)
        {
            System.Diagnostics.Debug.WriteLine(message);
            Log.Fatal(e, AppendTemplateText(message), propertyValues);
        }

        private static string AppendTemplateText(string message)
        {
            // The added text becomes part of the message template, so braces in it are parsed as
            // properties; e.g. a prefix "[Main] " turns "Saved {Name}" into "[Main] Saved {Name}".
            if (AppendPreTemplateText != null)
                message = AppendPreTemplateText() + message;

            if (AppendPostTemplateText != null)
                message += AppendPostTemplateText();

            return message;
        }

        /// <summary>
        /// Called by SimpleTextLogEventSink for each event it formats.
        /// </summary>
        internal static void OnLogged(LogEvent logEvent, string message) => Logged?.Invoke(logEvent, message);
    }
}
