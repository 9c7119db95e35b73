/*
 * Queues database command log entries and writes them as JSON lines to a daily rolling file from a
 * background task. Log stamps each entry on the caller's thread and adds it to a blocking queue.
 * Enable, which is meant to run once, sets the level, opens the file and starts the loop that
 * drains the queue. When that loop ends, its continuation resets the level to None, so later Log
 * calls return early.
 */
using System;
using System.Collections.Concurrent;
using System.Threading;
using System.Threading.Tasks;
using Oblatix.ManicTime.Server.Serialization.Json;
using Oblatix.ManicTime.Shared;
using Oblatix.ManicTime.Shared.Logging;

namespace Oblatix.ManicTime.Server.Database.Logging;

public static class DatabaseCommandLog
{
    private static int _commandIndex;
    private static readonly BlockingCollection<DatabaseCommandLogEntry> _entries = new();
    private static readonly int _processId = Environment.ProcessId;
    private static DailyRollingFile _file;

    public static DatabaseCommandLoggingLevel LoggingLevel { get; private set; }

    public static int GetNextCommandIndex()
    {
        // Gives each command a distinct index across threads; the first call returns 1, and the
        // counter wraps to int.MinValue on overflow.
        return Interlocked.Increment(ref _commandIndex);
    }

    public static void Log(DatabaseCommandLogEntry entry)
    {
        if (LoggingLevel == DatabaseCommandLoggingLevel.None)
        {
            return;
        }

        // These fields are filled before queuing, so ThreadId and StackTrace describe the calling
        // thread, not the writer task.
        entry.Time = Clock.Now();
        entry.ProcessId = _processId;
        entry.ThreadId = Thread.CurrentThread.ManagedThreadId;
        if (LoggingLevel == DatabaseCommandLoggingLevel.CommandsAndStackTraces)
        {
            entry.StackTrace = Environment.StackTrace;
        }

        _entries.Add(entry);
    }

    public static void Enable(string filePath, DatabaseCommandLoggingLevel loggingLevel)
    {
        if (LoggingLevel != DatabaseCommandLoggingLevel.None)
        {
            throw new InvalidOperationException("Already enabled");
        }

        if (loggingLevel == DatabaseCommandLoggingLevel.None)
        {
            return;
        }

        LoggingLevel = loggingLevel;

        // The file must exist before the writer task starts, because the loop uses it for every
        // entry.
        _file = new DailyRollingFile(filePath, 1);

        Task.Factory.StartNew(() =>
        {
            int consequentialErrors = 0;
            // GetConsumingEnumerable blocks while the queue is empty. The loop therefore leaves
            // only through the error limit below or an exception.
            foreach (var entry in _entries.GetConsumingEnumerable())
            {
                try
                {
                    _file.WriteLine(JsonSerializer.Serialize(entry));
                    // The counter only tracks failures in a row, so any successful write starts it
                    // over.
                    consequentialErrors = 0;
                }
                catch (Exception e)
                {
                    consequentialErrors++;

                    // The eleventh failure in a row ends the writer; that failure is reported only
                    // by the summary message, not by its exception.
                    if (consequentialErrors > 10)
                    {
                        ApplicationLog.WriteError("Too many database command log errors.");
                        return;
                    }

                    ApplicationLog.WriteError(e);
                }
            }
        }).ContinueWith(task =>
        {
            // With no consumer left, going back to None keeps Log from queuing entries that would
            // never be written.
            LoggingLevel = DatabaseCommandLoggingLevel.None;
            if (task.Exception != null)
            {
                ApplicationLog.WriteError(task.Exception);
            }

            ApplicationLog.WriteInfo("Database command log disabled");
        });

        ApplicationLog.WriteInfo("Database command log enabled ({0})", LoggingLevel);
    }
}
