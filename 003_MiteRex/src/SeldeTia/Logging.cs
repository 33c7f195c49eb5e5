using NLog;
using System;
using System.Windows.Controls;

namespace SeldeTia
{
    public static class Logging
    {


        /// <summary>
        /// Specifies the severity level of a log entry.
        /// </summary>
        public enum LogLevels
        {
            Info,
            Warning,
            Error
        }

        /// <summary>
        /// Logs a message to a file with a specified severity level.
        /// </summary>
        /// <param name="logger">The logger instance to use for writing the log message.</param>
        /// <param name="message">The message to log.</param>
        /// <param name="logLevel">The severity level of the log entry.</param>
        /// <param name="Scroll">Whether the text box scrolls to the end after the message is appended.</param>
        /// <remarks>
        /// This method logs messages to a specified log file using NLog, categorizing them by severity level.
        /// It also updates a UI text box with the log message for real-time monitoring.
        /// Messages are appended to the end of the text box and intended for UI synchronization.
        /// </remarks>
        public static void LogToFile(Logger logger, LogLevels logLevel, string From, string message, RichTextBox richTextBox, bool Scroll, bool Debug = false, string DebugMessage = "Sent")
        {
            
            // Trim drops surrounding whitespace so that exactly one line break ends each entry. A
            // null message throws here, before anything is written.
            string m = $"[{From}] " + message.Trim();

            if (Debug)
            {
                // When Debug is set this replaces the line built above. The source and the debug
                // tag still come first, followed by the trimmed message.
                m = $"[{From}]   [DEBUG]      [{DebugMessage}]  " + message.Trim();
            }

            // This stays empty when logger is null, so the text box line then shows "||" with no
            // level name.
            string LevelMessageForTextBox = "";

            // depending on the LogLevel type log as such...
            if (logger != null)
            {
                switch (logLevel)
                {
                    case LogLevels.Info:
                        logger.Info(m + "\r\n");
                        LevelMessageForTextBox = "Info";
                        break;
                    case LogLevels.Warning:
                        logger.Warn(m + "\r\n");
                        LevelMessageForTextBox = "Warn";
                        break;
                    case LogLevels.Error:
                        logger.Error(m + "\r\n");
                        LevelMessageForTextBox = "Error";
                        break;
                }
            }


            // write to the UI Form.
            if (richTextBox != null)
            {
                // This is local time, formatted by the current culture.
                DateTime currentTime = DateTime.Now;
                // WPF controls must be touched only from the thread that owns them, so call this
                // from that thread when richTextBox is given.
                richTextBox.AppendText( currentTime.ToString() + "   |" + LevelMessageForTextBox + "|  " + m + "\r\n");
                if (Scroll)
                {
                    richTextBox.ScrollToEnd();
                }
            }

        }
    }
}
