/*
 * Holds one process-wide client connection to a local WCF service over a named pipe and forwards
 * uninstall requests through it. SetupPipeconnection must run first: it stores the logger and
 * builds the factory and proxy in static fields that the other methods read. Every method catches
 * any exception and only logs it at debug level, so callers get no sign that a call failed.
 * CleanupPipeconnection closes the factory, which also ends the proxy channel created from it.
 */
using System;
using Ixtelin.Daltevia.Common;
using System.ServiceModel;
using System.Reflection;
using System.Diagnostics;

namespace Ixtelin.Daltevia.UI
{
    class IPCManager
    {
        static ILogger _logger = null;

        public static readonly string RzWizardServiceName = "RzWizardService";

        static ChannelFactory<WCF_ISynapse> PipeFactory = null;
        static WCF_ISynapse PipeProxy = null;

        public static void SetupPipeconnection(ILogger logger)
        {
            try
            {
                _logger = logger;
                // A ReceiveTimeout of TimeSpan.MaxValue keeps an idle session from timing out. The
                // address must match the one the service listens on, or the calls fail.
                PipeFactory = new ChannelFactory<WCF_ISynapse>(new NetNamedPipeBinding { ReceiveTimeout = TimeSpan.MaxValue }, new EndpointAddress("net.pipe://localhost/Ixtelin/RzWizardSynapse/PipeRzWizardSynapse"));
                PipeProxy = PipeFactory.CreateChannel();
                _logger.Debug("SetupPipeconnection done");
            }
            catch (Exception e)
            {
                _logger.Debug("{0} exception at : {1}", System.Reflection.MethodBase.GetCurrentMethod().Name, e);
            }
        }

        public static void CleanupPipeconnection()
        {
            try
            {
                PipeFactory.Close();
                _logger.Debug("CleanupPipeconnection done");
            }
            catch (Exception e)
            {
                _logger.Debug("{0} exception at : {1}", System.Reflection.MethodBase.GetCurrentMethod().Name, e);
            }
        }

        public static void ForceUninstallWizard()
        {
            try
            {
                PipeProxy.ForceUninstallWizard();
                _logger.Debug("ForceUninstallWizard done");
            }
            catch (Exception e)
            {
                _logger.Debug("{0} exception at : {1}", System.Reflection.MethodBase.GetCurrentMethod().Name, e);
            }
        }
        public static void UninstallWizard()
        {
            try
            {
                PipeProxy.UninstallWizard();
                _logger.Debug("UninstallWizard done");
            }
            catch (Exception e)
            {
                _logger.Debug("{0} exception at : {1}", System.Reflection.MethodBase.GetCurrentMethod().Name, e);
            }
        }
    }
}
