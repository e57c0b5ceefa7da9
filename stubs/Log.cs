// Stand-in for the maker's EPNetUtils logging (CallbackLogManager, Loghelper), which is not this
// product's and can't be had: every entry goes to the sinks added with +=; Loghelper hands on to log4net.
using System;
using System.Collections.Generic;
using System.IO;
using log4net;
using log4net.Appender;
using log4net.Config;
using log4net.Layout;

namespace EPNetUtils.Helper.Log
{
    public enum LogLevel
    {
        Debug,
        Info,
        Warn,
        Error
    }

    public class CallbackLogManager
    {
        static readonly CallbackLogManager _instance = new CallbackLogManager();
        readonly List<Loghelper> _sinks = new List<Loghelper>();

        public static CallbackLogManager Instance
        {
            get { return _instance; }
        }

        public static CallbackLogManager operator +(CallbackLogManager manager, Loghelper sink)
        {
            lock (manager._sinks)
            {
                if (!manager._sinks.Contains(sink))
                {
                    manager._sinks.Add(sink);
                }
            }
            return manager;
        }

        public void Write(LogLevel level, Type source, string message, Exception exception)
        {
            Loghelper[] sinks;
            lock (_sinks)
            {
                sinks = _sinks.ToArray();
            }
            foreach (Loghelper sink in sinks)
            {
                sink.Write(level, source, message, exception);
            }
        }

        public void Debug(Type source, string message, Exception exception = null) { Write(LogLevel.Debug, source, message, exception); }
        public void Info(Type source, string message, Exception exception = null) { Write(LogLevel.Info, source, message, exception); }
        public void Warn(Type source, string message, Exception exception = null) { Write(LogLevel.Warn, source, message, exception); }
        public void Error(Type source, string message, Exception exception = null) { Write(LogLevel.Error, source, message, exception); }
        public void DebugFormat(Type source, string format, params object[] args) { Write(LogLevel.Debug, source, Format(format, args), null); }
        public void InfoFormat(Type source, string format, params object[] args) { Write(LogLevel.Info, source, Format(format, args), null); }
        public void WarnFormat(Type source, string format, params object[] args) { Write(LogLevel.Warn, source, Format(format, args), null); }
        public void ErrorFormat(Type source, string format, params object[] args) { Write(LogLevel.Error, source, Format(format, args), null); }

        internal static string Format(string format, object[] args)
        {
            return args == null || args.Length == 0 ? format : string.Format(format, args);
        }
    }

    public class Loghelper
    {
        static Loghelper _instance;

        Loghelper()
        {
        }

        public static bool HasInstance()
        {
            return _instance != null;
        }

        public static Loghelper Instance
        {
            get { return _instance; }
        }

        // configPath: a log4net XML configuration; where there is none, a plain file log beside where it would be
        public static void CreateInstance(string configPath)
        {
            configPath = configPath.Replace('\\', Path.DirectorySeparatorChar);
            if (File.Exists(configPath))
            {
                XmlConfigurator.Configure(new FileInfo(configPath));
            }
            else
            {
                var layout = new PatternLayout("%date [%thread] %-5level %logger - %message%newline%exception");
                layout.ActivateOptions();
                var appender = new FileAppender
                {
                    File = Path.Combine(Path.GetDirectoryName(configPath), "Remediation.log"),
                    AppendToFile = true,
                    LockingModel = new FileAppender.MinimalLock(),
                    Layout = layout
                };
                appender.ActivateOptions();
                BasicConfigurator.Configure(appender);
            }
            _instance = new Loghelper();
        }

        public void Write(LogLevel level, Type source, string message, Exception exception)
        {
            ILog log = LogManager.GetLogger(source ?? typeof(Loghelper));
            switch (level)
            {
                case LogLevel.Debug: log.Debug(message, exception); break;
                case LogLevel.Info: log.Info(message, exception); break;
                case LogLevel.Warn: log.Warn(message, exception); break;
                default: log.Error(message, exception); break;
            }
        }

        public void DebugFormat(Type source, string format, params object[] args) { Write(LogLevel.Debug, source, CallbackLogManager.Format(format, args), null); }
        public void ErrorFormat(Type source, string format, params object[] args) { Write(LogLevel.Error, source, CallbackLogManager.Format(format, args), null); }
    }
}
