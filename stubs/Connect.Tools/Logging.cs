// Stand-in for the maker's helper library (Connect.Tools): the logging part that the SDK calls.
// Each entry goes to every registered appender; with no appender nothing is printed.
using System;
using System.Collections.Generic;

namespace Connect.Tools.Logging
{
    public interface ILog
    {
        void Debug(object msg);
        void Debug(object msg, Exception ex);
        void Info(object msg);
        void Info(object msg, Exception ex);
        void Warn(object msg);
        void Warn(object msg, Exception ex);
        void Fatal(object msg);
    }

    /// <summary>Receives every log entry once it is registered with LogManager.AddLogAppender.</summary>
    public interface ILogAppender
    {
        void Append(string level, string loggerName, object message, Exception exception);
    }

    public static class LogManager
    {
        private static readonly List<ILogAppender> _appenders = new List<ILogAppender>();

        public static ILog GetLogger(Type type)
        {
            return new Logger(type.FullName);
        }

        public static void AddLogAppender(ILogAppender appender)
        {
            lock (_appenders)
            {
                _appenders.Add(appender);
            }
        }

        private static void Write(string level, string name, object message, Exception exception)
        {
            ILogAppender[] appenders;
            lock (_appenders)
            {
                appenders = _appenders.ToArray();
            }
            foreach (var appender in appenders)
            {
                appender.Append(level, name, message, exception);
            }
        }

        private class Logger : ILog
        {
            private readonly string _name;

            public Logger(string name)
            {
                _name = name;
            }

            public void Debug(object msg) { Write("DEBUG", _name, msg, null); }
            public void Debug(object msg, Exception ex) { Write("DEBUG", _name, msg, ex); }
            public void Info(object msg) { Write("INFO", _name, msg, null); }
            public void Info(object msg, Exception ex) { Write("INFO", _name, msg, ex); }
            public void Warn(object msg) { Write("WARN", _name, msg, null); }
            public void Warn(object msg, Exception ex) { Write("WARN", _name, msg, ex); }
            public void Fatal(object msg) { Write("FATAL", _name, msg, null); }
        }
    }
}
