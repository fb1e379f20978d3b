/*
 * Collects text entries in one static list shared across the process. Each entry stores the
 * Stopwatch tick count taken when it is created, so differences between entries give elapsed
 * ticks.
 */
using System.Collections.Generic;
using System.Diagnostics;
using UnityEngine;

public class DetectionPerformanceLog {
    public static List<LogEntry> LogEntries = new List<LogEntry>();
    public static void Add(string text)
    {
        LogEntries.Add(new LogEntry(text));
    }
    public class LogEntry
    {
        public string text;
        public long timestamp;

        public LogEntry(string text)
        {
            this.text = text;
            this.timestamp = Stopwatch.GetTimestamp();
        }
    }
}
