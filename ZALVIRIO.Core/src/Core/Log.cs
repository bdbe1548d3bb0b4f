using System;
using System.Diagnostics;
using System.Runtime.CompilerServices;
using SAL.Flatbed;

namespace ZALVIRIO
{
    /// <summary>
    /// The program's log. Every line goes to System.Diagnostics.Trace, whose listeners the start-up sets.
    /// An instance times a block: <c>using (new Log())</c> writes how long the calling method took.
    /// It is also the plug-in host's trace provider.
    /// </summary>
    public class Log : IDisposable, ITraceProvider
    {
        public enum Level { INFO, Debug, Performance, Useless }

        public static Log Instance { get; } = new Log(nameof(Log));

        private readonly string _name;
        private readonly Stopwatch _watch = Stopwatch.StartNew();

        public Log([CallerMemberName] string name = "") => _name = name;

        public void Dispose() => Message(Level.Performance, "{0} took {1} ms", _name, _watch.ElapsedMilliseconds);

        private static void Write(string level, string format, object[] args)
        {
            string text = format;
            if (args != null && args.Length > 0)
            {
                // Callers build the text with titles in it, which may hold braces: a line must not stop what it tells of.
                try { text = string.Format(format, args); }
                catch (FormatException) { text = format + " " + string.Join(", ", args); }
            }
            Trace.WriteLine($"{DateTime.UtcNow:O} [{level}] {text}");
        }

        public static void Info(string format, params object[] args) => Write("INFO", format, args);
        public static void Verbose(string format, params object[] args) => Write("VERBOSE", format, args);
        public static void Debug(string format, params object[] args) => Write("DEBUG", format, args);
        public static void Warning(string format, params object[] args) => Write("WARNING", format, args);
        public static void Warn(string format, params object[] args) => Write("WARNING", format, args);
        public static void Error(string format, params object[] args) => Write("ERROR", format, args);
        public static void Message(Level level, string format, params object[] args) => Write(level.ToString().ToUpperInvariant(), format, args);
        public static void Exception(Exception exception) => Write("EXCEPTION", "{0}", new object[] { exception });
        public static void Exception(string message, Exception exception) => Write("EXCEPTION", "{0}: {1}", new object[] { message, exception });
        public static void Exception(string format, Exception exception, params object[] args) => Exception(string.Format(format, args), exception);

        void ITraceProvider.Add(EventType type, object sender, string message) => Write(type.ToString().ToUpperInvariant(), "{0}: {1}", new[] { sender, message });
        void ITraceProvider.Add(string message, Exception exception) => Exception(message, exception);
        void ITraceProvider.Add(object sender, Exception exception) => Exception(sender?.ToString(), exception);
    }
}
