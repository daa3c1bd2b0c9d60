using System;
using System.IO;
using log4net;
using log4net.Config;

namespace Ixtelin.Daltevia.Common
{
    /// <summary>
    /// ILogger over log4net. Configure loads the program's log4net file; the log folder is
    /// &lt;LocalApplicationData&gt;/Ixtelin/&lt;appName&gt;/Logs.
    /// </summary>
    public class Log4netLogger : ILogger
    {
        private readonly ILog _log;

        public Log4netLogger(Type type)
        {
            _log = LogManager.GetLogger(type);
        }

        public static void Configure(string appName, string configFile)
        {
            GlobalContext.Properties["AppName"] = appName;
            GlobalContext.Properties["LogFolder"] = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Ixtelin", appName, "Logs");
            XmlConfigurator.ConfigureAndWatch(new FileInfo(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, configFile)));
        }

        public void Debug(string format, params object[] args)
        {
            if (_log.IsDebugEnabled)
                _log.Debug(args.Length == 0 ? format : string.Format(format, args));
        }

        public void Debug(Exception ex, string format, params object[] args)
        {
            if (_log.IsDebugEnabled)
                _log.Debug(string.Format(format, args), ex);
        }

        public void Error(Exception ex)
        {
            _log.Error(ex.Message, ex);
        }

        public void Error(string format, params object[] args)
        {
            _log.Error(args.Length == 0 ? format : string.Format(format, args));
        }

        public void Error(Exception ex, string format, params object[] args)
        {
            _log.Error(string.Format(format, args), ex);
        }
    }
}
