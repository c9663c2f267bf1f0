using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using ARES.Core.Models;

namespace ARES.Core.Services
{
    /// <summary>
    /// Captures a ring-buffer of recent structured operational events globally across services before dispatching
    /// them synchronously to subscribed sinks and appending them to a rotating log file on disk.
    /// </summary>
    public class ActionLogService
    {
        private static readonly Lazy<ActionLogService> _instance = new Lazy<ActionLogService>(() => new ActionLogService());
        public static ActionLogService Instance => _instance.Value;

        /// <summary>
        /// Occurs when a new operational event is logged.
        /// </summary>
        public event Action<ActionLogEntry>? LogEmitted;

        private readonly ConcurrentQueue<ActionLogEntry> _recentLogs = new ConcurrentQueue<ActionLogEntry>();
        private const int MaxLogCount = 500;

        // File logging infrastructure via disk rotation
        private readonly string _logDir;
        private readonly string _currentLogPath;
        private const long MaxLogFileSizeBytes = 5 * 1024 * 1024; // 5MB limit per log file
        private readonly object _diskLock = new object();

        private ActionLogService()
        {
            try
            {
                // CreateDirectory succeeds when the folder already exists; any failure here falls
                // through to the base-directory path.
                _logDir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "ARES", "logs");
                Directory.CreateDirectory(_logDir);
                _currentLogPath = Path.Combine(_logDir, "ares_diagnostics.log");
            }
            catch
            {
                // Fallback to the application base directory if local appdata is inaccessible
                _logDir = AppDomain.CurrentDomain.BaseDirectory;
                _currentLogPath = Path.Combine(_logDir, "ares_diagnostics.log");
            }
        }

        /// <summary>
        /// Retrieves a snapshot of the stored recent operational events.
        /// </summary>
        public IReadOnlyCollection<ActionLogEntry> RecentLogs => _recentLogs.ToArray();

        /// <summary>
        /// Emits a clean structured log event.
        /// </summary>
        public void Log(string source, string message, string status = "SUCCESS")
        {
            var entry = new ActionLogEntry
            {
                Timestamp = DateTime.Now,
                Source = source,
                Message = message,
                Status = status
            };

            _recentLogs.Enqueue(entry);
            // Enqueue and trim are not atomic, so under concurrent calls the count can briefly
            // exceed 500 and another caller may dequeue the extra entry.
            while (_recentLogs.Count > MaxLogCount)
            {
                _recentLogs.TryDequeue(out _);
            }

            // Handlers run synchronously on the logging thread, so a throwing handler propagates
            // to the caller and the entry is never written to disk.
            LogEmitted?.Invoke(entry);

            // Append to the physical log file on disk
            AppendToDisk(entry);
        }

        private void AppendToDisk(ActionLogEntry entry)
        {
            try
            {
                // The lock serializes the size check, rotation and append so two writers cannot
                // rotate the same file twice.
                lock (_diskLock)
                {
                    // The size check runs before the write, so a file can grow just past 5 MB (5 *
                    // 1024 * 1024 = 5,242,880 bytes) by one line before it rotates.
                    if (File.Exists(_currentLogPath) && new FileInfo(_currentLogPath).Length > MaxLogFileSizeBytes)
                    {
                        RotateLogs();
                    }

                    // Source is padded to 10 and status to 7 characters; longer values are not
                    // truncated and shift the columns.
                    string line = $"[{entry.Timestamp:yyyy-MM-dd HH:mm:ss.fff}] [{entry.Source,-10}] [{entry.Status,-7}] {entry.Message}";
                    File.AppendAllText(_currentLogPath, line + Environment.NewLine);
                }
            }
            catch
            {
                // Logging IO failures are ignored
            }
        }

        private void RotateLogs()
        {
            try
            {
                string oldest = Path.Combine(_logDir, "ares_diagnostics.old2.log");
                string middle = Path.Combine(_logDir, "ares_diagnostics.old1.log");

                // Delete, then shift old1 to old2, then current to old1; this order frees each
                // target name first, since File.Move throws when the destination already exists.
                if (File.Exists(oldest)) File.Delete(oldest);
                if (File.Exists(middle)) File.Move(middle, oldest);
                if (File.Exists(_currentLogPath)) File.Move(_currentLogPath, middle);
            }
            catch
            {
                // Silent fail rotation errors
            }
        }

        /// <summary>
        /// Clears the events buffer stored locally.
        /// </summary>
        public void Clear()
        {
            while (_recentLogs.TryDequeue(out _)) { }
        }
    }
}
