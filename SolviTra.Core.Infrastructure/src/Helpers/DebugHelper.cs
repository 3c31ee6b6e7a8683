/*
 * Exposes one shared DebugMessenger through DebugHelper.Instance and declares its two messages: a
 * task name with elapsed milliseconds, and a task name with a count flag.
 */
using SolviTra.Core.Infrastructure.Etc;

namespace SolviTra.Core.Infrastructure.Helpers
{
    public static class DebugHelper
    {
        public static DebugMessenger Instance { get; } = new DebugMessenger();
    }

    public class DebugMessenger : MessengerBase
    {
        public record TimeElapsedMessage(string TaskName, double TimeMs) : IMessage;
        public record CountMessage(string TaskName, bool add) : IMessage;
    }
}
