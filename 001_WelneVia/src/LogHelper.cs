/*
 * A static, line-based text log. Setting LogFilePath creates the file if it is missing and stores
 * the path, and LogMessage appends a line when both the message and the path are non-blank. Every
 * failure is swallowed: a path whose file cannot be created is ignored, the previous path is kept,
 * and logging never throws.
 */
using System;
using System.IO;

namespace WelneVia
{
    public class LogHelper
    {
        private static string _logFilePath;

        public static string LogFilePath
        {
            get
            {
                return _logFilePath;
            }

            set
            {
                try
                {
                    if (!File.Exists(value))
                    {
                        File.WriteAllText(value, string.Empty);
                    }

                    _logFilePath = value;
                }
                catch (Exception)
                {
                }
            }
        }

        public static void LogMessage(string message)
        {
            try
            {
                if (!string.IsNullOrWhiteSpace(message) && !string.IsNullOrWhiteSpace(_logFilePath))
                {
                    // Recreates the file if it was deleted after the path was set.
                    if (!File.Exists(_logFilePath))
                    {
                        File.WriteAllText(_logFilePath, string.Empty);
                    }

                    File.AppendAllText(_logFilePath, message + "\n");
                }
            }
            catch (Exception)
            {
            }
        }

        public static void LogMessageWithDate(string message)
        {
            if (!string.IsNullOrWhiteSpace(message))
            {
                // The timestamp uses the current culture's default DateTime format.
                LogMessage(string.Format("{0} {1}", DateTime.Now, message));
            }
        }
    }
}
