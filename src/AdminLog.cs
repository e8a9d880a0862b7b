/*
 * Captures BepInEx log events into a bounded, lock-guarded queue and hands them out as
 * newest-first snapshots or as clipboard text. LogEvent forwards each event to Add, which skips
 * blank messages, shortens long ones and drops the oldest entries once 400 are held. Snapshot
 * copies and reverses the queue. FormatForClipboard takes that newest-first list and walks it
 * backwards so the text reads oldest first. After Dispose, Add ignores further messages.
 */
using System;
using System.Collections.Generic;
using System.Text;
using BepInEx.Logging;
using UnityEngine;

namespace ValheimAdminTool;

/// <summary>
/// In-memory ring buffer for the log stream.
/// Capacity and per-message size are capped so a log-spamming mod can't
/// exhaust memory.
/// </summary>
internal sealed class AdminLog : ILogListener
{
    internal const int Capacity = 400;

    private readonly object sync = new();
    private readonly Queue<AdminLogEntry> entries = new();
    private bool disposed;

    public void LogEvent(object sender, LogEventArgs eventArgs)
    {
        Add(eventArgs.Source.SourceName, eventArgs.Level, eventArgs.Data?.ToString() ?? string.Empty);
    }

    public void Add(string source, LogLevel level, string message)
    {
        if (string.IsNullOrWhiteSpace(message)) return;
        // A message over 3000 characters keeps its first 3000 and gains a marker line, so a
        // 5000-character message is stored as 3000 characters plus the marker.
        if (message.Length > 3000) message = message.Substring(0, 3000) + "\n[message truncated]";

        lock (sync)
        {
            // Checked inside the lock so a message arriving alongside Dispose cannot refill the
            // cleared queue.
            if (disposed) return;
            while (entries.Count >= Capacity) entries.Dequeue();
            // With 400 entries already held, the loop above removes the oldest one first, so the
            // count stays at 400.
            entries.Enqueue(new AdminLogEntry(DateTime.Now, source, level, message));
        }
    }

    public AdminLogEntry[] Snapshot()
    {
        lock (sync)
        {
            // ToArray yields oldest first; reversing this copy returns newest first and leaves the
            // queue untouched.
            AdminLogEntry[] newestFirst = entries.ToArray();
            Array.Reverse(newestFirst);
            return newestFirst;
        }
    }

    internal static string FormatForClipboard(IReadOnlyList<AdminLogEntry> newestFirst)
    {
        var builder = new StringBuilder();
        builder.AppendLine("Valheim Admin Tool " + Plugin.PluginVersion);
        builder.AppendLine("made by dorbetro");
        builder.AppendLine($"Captured messages: {newestFirst.Count} (oldest first)");

        // Iterating from the last index restores oldest-first order, matching the header line.
        for (int index = newestFirst.Count - 1; index >= 0; index--)
        {
            AdminLogEntry entry = newestFirst[index];
            builder.AppendLine();
            builder.AppendLine($"[{entry.Time:yyyy-MM-dd HH:mm:ss zzz}] [{entry.Level}] {entry.Source}");
            builder.AppendLine(entry.Message);
        }

        return builder.ToString();
    }

    public void Dispose()
    {
        lock (sync)
        {
            disposed = true;
            entries.Clear();
        }
    }
}

internal sealed class AdminLogEntry
{
    internal AdminLogEntry(DateTime time, string source, LogLevel level, string message)
    {
        Time = time;
        Source = source;
        Level = level;
        Message = message;
    }

    public DateTime Time { get; }
    public string Source { get; }
    public LogLevel Level { get; }
    public string Message { get; }

    public override string ToString() => $"[{Time:HH:mm:ss}] [{Level}] {Source}\n{Message}";
}
