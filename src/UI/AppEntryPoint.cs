/*
 * Starts the process: hooks a process-wide handler for unhandled exceptions, names the main
 * thread, configures log4net and points the working directory at the application folder. It then
 * runs a SynapseApp until Run returns. Whether Run returns or throws, the process is killed
 * afterwards, and the unhandled-exception handler logs and kills too. The static logger is shared
 * by Main and the handler and stays null until logging is set up, so both check it before logging.
 */
using Ixtelin.Daltevia.Common;
using System;
using System.Diagnostics;
using System.Threading;
using System.IO;
using System.Reflection;

namespace Ixtelin.Daltevia.UI
{
    public class AppEntryPoint
    {
        private static ILogger _logger = null;

        [STAThread]
        public static void Main(string[] args)
        {
            // Hooked first, so an unhandled exception on any thread ends in catchAll.
            AppDomain.CurrentDomain.UnhandledException += new UnhandledExceptionEventHandler(catchAll);

            try
            {
                int procId = Process.GetCurrentProcess().Id;
                // Gives, for example, "SynapseMain::4120" for process id 4120.
                Thread.CurrentThread.Name = string.Format("SynapseMain::{0}", procId);
                Log4netLogger.Configure("Synapse", "config.log4net");

                _logger = new Log4netLogger(MethodBase.GetCurrentMethod().DeclaringType);
                _logger.Debug("SynapseMain::Starting, DefaultLCID={0}", LocaleInfo.DefaultLCID);

                // Re-set Environment Directory so Virtual Store doesn't mess it up
                try
                {
                    // A failure is ignored, and the process keeps the directory it was started in.
                    Directory.SetCurrentDirectory(AppDomain.CurrentDomain.BaseDirectory);
                }
                catch
                {
                    // Nothing
                }

                SynapseApp app = new SynapseApp(args);
                app.Run();

                _logger.Debug("SynapseMain::Quitting");
            }
            catch (Exception ex)
            {
                if (_logger != null)
                {
                    _logger.Debug(ex, "SynapseMain::Failed");
                }
            }
            // Reached after a normal return or a caught failure; Kill ends the process at once,
            // even if other threads are still running.
            Process.GetCurrentProcess().Kill();
        }

        private static void catchAll(object sender, UnhandledExceptionEventArgs args)
        {
            if (_logger != null)
            {
                Exception e = (Exception)args.ExceptionObject;
                _logger.Debug(e, "SynapseMain::Unhandled @ [{0}]", Environment.CommandLine);
                _logger.Debug(e.StackTrace);
            }
            // Kills the process whether or not anything could be logged.
            Process.GetCurrentProcess().Kill();
        }
    }
}
