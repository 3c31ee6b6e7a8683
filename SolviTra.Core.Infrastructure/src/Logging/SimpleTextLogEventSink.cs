using Serilog.Core;
using Serilog.Events;
using Serilog.Formatting.Display;
using System;
using System.IO;

namespace SolviTra.Core.Infrastructure.Logging
{
    /// <summary>
    /// Each event it receives is forwarded to LogHelper.Logged, restricted to ViewLogLevel by the
    /// sink registration in Setup.
    /// </summary>
    internal class SimpleTextLogEventSink : ILogEventSink
    {
        public SimpleTextLogEventSink(string outputTemplate, IFormatProvider formatProvider = null) => Formatter = new MessageTemplateTextFormatter(outputTemplate, formatProvider);

        private MessageTemplateTextFormatter Formatter { get; }

        public void Emit(LogEvent logEvent)
        {
            using (var writer = new StringWriter())
            {
                Formatter.Format(logEvent, writer);
                // Listeners receive the formatted text: timestamp, level, the message with its
                // values filled in, and any exception.
                LogHelper.OnLogged(logEvent, writer.ToString());
            }
        }
    }
}
