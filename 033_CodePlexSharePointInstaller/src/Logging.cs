/*
 * Collects log messages in memory: LogManager hands out one shared ILog that turns each Info,
 * Warn, Error or Fatal call into a LogMessage appended to a list, and GetMessages returns that
 * list.
 */
using System;
using System.Collections.Generic;

namespace CodePlex.SharePointInstaller
{
    public class LogMessage
    {
        public enum Level { Info, Warning, Error, Fatal }

        public Level MessageLevel;
        public string Message;
        public Exception Exception;

        public LogMessage(Level level, object message)
        {
            this.MessageLevel = level;
            // ToString runs on the message at construction, so a null message throws here and the
            // text is fixed at logging time.
            this.Message = message.ToString();
        }

        public LogMessage(Level level, object message, Exception exc)
        {
            this.MessageLevel = level;
            this.Message = message.ToString();
            this.Exception = exc;
        }
    }

    public static class LogManager
    {
        /// <summary>
        /// One logger serves the whole process; every GetLogger call returns this same instance, so
        /// all callers write to one list.
        /// </summary>
        private static readonly MessageLogger defaultLogger = new MessageLogger();

        public static ILog GetLogger()
        {
            return defaultLogger;
        }

        public static List<LogMessage> GetMessages()
        {
            // Returns the live list rather than a copy, so later log calls show up in it and
            // changes made by the caller alter the stored history.
            return defaultLogger.Messages;
        }

        class MessageLogger : ILog
        {
            public List<LogMessage> Messages = new List<LogMessage>();

            public void Info(object message)
            {
                Messages.Add(new LogMessage(LogMessage.Level.Info, message));
            }

            public void Info(object message, Exception t)
            {
                Messages.Add(new LogMessage(LogMessage.Level.Info, message, t));
            }

            public void Warn(object message)
            {
                Messages.Add(new LogMessage(LogMessage.Level.Warning, message));
            }

            public void Warn(object message, Exception t)
            {
                Messages.Add(new LogMessage(LogMessage.Level.Warning, message, t));
            }

            public void Error(object message)
            {
                Messages.Add(new LogMessage(LogMessage.Level.Error, message));
            }

            public void Error(object message, Exception t)
            {
                Messages.Add(new LogMessage(LogMessage.Level.Error, message, t));
            }

            public void Fatal(object message)
            {
                Messages.Add(new LogMessage(LogMessage.Level.Fatal, message));
            }

            public void Fatal(object message, Exception t)
            {
                Messages.Add(new LogMessage(LogMessage.Level.Fatal, message, t));
            }
        }
    }
}
