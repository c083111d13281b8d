/*
 * Appends timestamped lines to one log file shared by all callers. Initialize sets the path and
 * writes a first entry; before that, Write drops every message. A lock serializes appends, and any
 * failure is swallowed.
 */
using System;
using System.Globalization;
using System.IO;
using System.Text;

namespace PELVOTOR.UpdateHost
{
    internal static class Logger
    {
        private static readonly object Gate = new object();
        private static string _path;

        internal static void Initialize(string path)
        {
            _path = path;
            Write("Log initialized.");
        }

        internal static void Write(string message)
        {
            try
            {
                // The UTC round-trip timestamp is built outside the lock, and a null message logs
                // as an empty text.
                var line = DateTime.UtcNow.ToString("O", CultureInfo.InvariantCulture) + " " + (message ?? string.Empty) + Environment.NewLine;
                lock (Gate)
                {
                    if (string.IsNullOrWhiteSpace(_path))
                    {
                        return;
                    }

                    var folder = Path.GetDirectoryName(_path);
                    // A bare file name yields no folder, so nothing is created and the file lands
                    // in the current directory.
                    if (!string.IsNullOrWhiteSpace(folder))
                    {
                        Directory.CreateDirectory(folder);
                    }

                    // UTF8Encoding(false) writes no byte-order mark.
                    File.AppendAllText(_path, line, new UTF8Encoding(false));
                }
            }
            catch
            {
                // Logging must never prevent the updater from returning control.
            }
        }
    }
}
