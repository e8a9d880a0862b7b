// Stand-in for BepInEx 5's logging (sources, listeners, console listener).
using System;
using System.Collections;
using System.Collections.Generic;

namespace BepInEx.Logging
{
    [Flags]
    public enum LogLevel { None = 0, Fatal = 1, Error = 2, Warning = 4, Message = 8, Info = 16, Debug = 32, All = 63 }

    public interface ILogSource { string SourceName { get; } }

    public interface ILogListener : IDisposable { void LogEvent(object sender, LogEventArgs eventArgs); }

    public class LogEventArgs : EventArgs
    {
        public LogEventArgs(object data, LogLevel level, ILogSource source) { Data = data; Level = level; Source = source; }
        public object Data { get; }
        public LogLevel Level { get; }
        public ILogSource Source { get; }
        /// <summary>
        /// Level and source are not padded here, whereas BepInEx pads the level to 7 characters and
        /// the source name to 10.
        /// </summary>
        public override string ToString() => $"[{Level}:{Source?.SourceName}] {Data}";
    }

    public class ManualLogSource : ILogSource
    {
        public ManualLogSource(string sourceName) { SourceName = sourceName; }
        public string SourceName { get; }
        public void Log(LogLevel level, object data) => Logger.Send(this, new LogEventArgs(data, level, this));
        public void LogError(object data) => Log(LogLevel.Error, data);
        public void LogWarning(object data) => Log(LogLevel.Warning, data);
        public void LogMessage(object data) => Log(LogLevel.Message, data);
        public void LogInfo(object data) => Log(LogLevel.Info, data);
    }

    public static class Logger
    {
        public static ICollection<ILogListener> Listeners => listeners;
        public static ManualLogSource CreateLogSource(string sourceName) => new ManualLogSource(sourceName);
        // Each event goes to every listener present when it was sent.
        internal static void Send(ILogSource source, LogEventArgs e) { foreach (ILogListener l in listeners.Snapshot()) l.LogEvent(source, e); }
        private static readonly ListenerCollection listeners = new ListenerCollection();

        private sealed class ListenerCollection : ICollection<ILogListener>
        {
            private readonly List<ILogListener> items = new List<ILogListener>();
            internal ILogListener[] Snapshot() { lock (items) return items.ToArray(); }
            public int Count { get { lock (items) return items.Count; } }
            public bool IsReadOnly => false;
            public void Add(ILogListener item) { lock (items) items.Add(item); }
            public bool Remove(ILogListener item) { lock (items) return items.Remove(item); }
            public void Clear() { lock (items) items.Clear(); }
            public bool Contains(ILogListener item) { lock (items) return items.Contains(item); }
            public void CopyTo(ILogListener[] array, int index) => Snapshot().CopyTo(array, index);
            public IEnumerator<ILogListener> GetEnumerator() => ((IEnumerable<ILogListener>)Snapshot()).GetEnumerator();
            IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
        }
    }

    // Prints each log event as "[Level:Source] message" to standard output.
    public sealed class ConsoleLogListener : ILogListener
    {
        /// <summary>
        /// Every level is printed here, uncoloured, whereas BepInEx's console listener skips levels
        /// not chosen in its configuration and colours each line.
        /// </summary>
        public void LogEvent(object sender, LogEventArgs eventArgs) => Console.Out.WriteLine(eventArgs.ToString());
        public void Dispose() { }
    }
}
