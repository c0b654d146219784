/*
 * Writes timestamped, indented lines to licensing.log in the process's current directory, filtered
 * by the LoggingLevel flags mask. The file is not opened at construction: every public method and
 * the private Message overload call Initialize first, and it opens the file only once LoggingLevel
 * is something other than Disabled, so the level must be set before the first call or nothing is
 * written. Named timers share a dictionary of start times: StartTimer records one, and EndTimer
 * removes it and logs the elapsed milliseconds. Dispose flushes and releases the writer and
 * stream.
 */
using System;
using System.Collections.Generic;
using System.IO;

namespace LorlaVex.Licensing.Client.Verification.Helpers
{
    /// <summary>
    /// Logs errors, warnings and messages.
    /// </summary>
    internal class Logger : IDisposable
    {
        #region fields
        /// <summary>
        /// Maps timer names to their start times and is created only by Initialize, so it stays
        /// null while logging is disabled.
        /// </summary>
        Dictionary<string, DateTime> timers;
        FileStream logStream;
        StreamWriter logWriter;
        /// <summary>
        /// Nesting depth set by Indent and Unindent, which Message turns into three spaces per
        /// level.
        /// </summary>
        int indent;
        bool initialized;
        #endregion //fields

        #region ctor
        public Logger()
        {
            // With Disabled as the default, no log file is created until a caller sets another
            // level.
            LoggingLevel = LoggingLevel.Disabled;
            initialized = false;
        }

        private bool Initialize()
        {
            if (!initialized)
            {
                if (LoggingLevel != LoggingLevel.Disabled)
                {
                    indent = 0;
                    timers = new Dictionary<string, DateTime>();

                    string logfile = Path.Combine(Environment.CurrentDirectory, "licensing.log");
                    // Append mode creates the file if it is missing and otherwise adds to its end,
                    // and FileShare.ReadWrite lets other handles read or write the same file while
                    // it is open.
                    logStream = File.Open(logfile, FileMode.Append, FileAccess.Write, FileShare.ReadWrite);
                    logWriter = new StreamWriter(logStream);
                    // The flag must be set before the Message call below, because Message calls
                    // Initialize again, which would otherwise reopen the file and recurse without
                    // end.
                    initialized = true;

                    // Both flags are set, so the header is written when either Trace or
                    // Performance is enabled.
                    Message(LoggingLevel.Trace | LoggingLevel.Performance, "==================== Log started");
                }
            }


            return initialized;
        }
        #endregion //ctor

        #region properties

        public LoggingLevel LoggingLevel
        {
            get;
            set;
        }

        #endregion 
        #region methods
        public void Indent()
        {
            if (Initialize())
            {
                ++indent;
            }
        }

        public void Unindent()
        {
            if (Initialize())
            {
                --indent;
                // The clamp keeps extra Unindent calls from making indent negative, which would
                // make the padding string in Message throw.
                if (indent < 0)
                {
                    indent = 0;
                }
            }
        }

        public void Message(string format, params object[] args)
        {
            Message(LoggingLevel.Trace, format, args);
        }


        public void Exception(Exception ex, string message, params object[] args)
        {
            // Only the message is a format string; the exception text is passed as an argument,
            // so braces in its message or stack trace are written as they are.
            Message(LoggingLevel.Trace, "{0}", String.Format(message, args) + Environment.NewLine + ex.Message + Environment.NewLine + ex.StackTrace);
        }

        public void StartTimer(string name)
        {
            if (Initialize())
            {
                // Starting a timer that is already running overwrites its start time.
                timers[name] = DateTime.Now;
            }
        }

        public void EndTimer(string name)
        {
            if (Initialize())
            {
                DateTime endTimer = DateTime.Now;

                DateTime startTimer;
                if (timers.TryGetValue(name, out startTimer))
                {
                    // The entry is removed, so a second EndTimer for the same name logs the "could
                    // not find" message instead.
                    timers.Remove(name);

                    Message(LoggingLevel.Performance, "Timer {0} ended: {1} ms", name, (endTimer - startTimer).TotalMilliseconds);
                }
                else
                {
                    Message(LoggingLevel.Performance, "Could not find start time for timer {0}", name);
                }
            }
        }

        private void Message(LoggingLevel level, string format, params object[] args)
        {
            if (Initialize())
            {
                // A message is written only when its level shares a bit with the configured mask:
                // with LoggingLevel set to Trace (1), a Performance (2) message gives 1 & 2 = 0
                // and is skipped, while the start header (3) gives 3 & 1 = 1 and is written.
                if ((level & LoggingLevel) != LoggingLevel.Disabled)
                {
                    // For example, indent 2 gives six spaces between the timestamp and the text.
                    string fill = new String(' ', indent * 3);
                    logWriter.WriteLine(DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff: ") + fill + format, args);
                    // Flushing after every line puts each entry in the file straight away, even if
                    // Dispose is never called.
                    logWriter.Flush();
                }
            }
        }

        public void Dispose()
        {
            // Each resource is checked for null first, so Dispose does nothing harmful when
            // logging was never initialized or Dispose is called twice.
            if (timers != null)
            {
                timers.Clear();
                timers = null;
            }
            if (logWriter != null)
            {
                logWriter.Flush();
                logWriter.Dispose();
                logWriter = null;
            }
            if (logStream != null)
            {
                logStream.Flush();
                logStream.Dispose();
                logStream = null;
            }
        }

        #endregion
    }
}
