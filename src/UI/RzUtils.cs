using System;
using System.Linq;
using System.ServiceProcess;
using System.Threading;

namespace Ixtelin.Daltevia.UI
{
    /// <summary>
    /// Checks whether the RzWizard process or its service is present.
    /// </summary>
    internal class RzUtils
    {
        public static bool CheckifRzWizardRunning()
        {
            bool bReturn = false;

            bool createdNew;
            // A true result means another process holds the mutex. When WaitOne takes it, it is
            // released again, and the handle is disposed, so the wizard can still take it.
            using (Mutex mutex = new Mutex(false, "F620496E-1CB7-4490-850A-E98ABDD5A0B3", out createdNew))
            {
                if (!mutex.WaitOne(TimeSpan.Zero, true))
                {
                    bReturn = true;
                }
                else
                {
                    mutex.ReleaseMutex();
                }
            }

            return bReturn;
        }

        public static bool CheckifRzWizardServiceRunning()
        {
            bool bReturn = false;

            // Check for RzWizard service
            var service = ServiceController.GetServices().FirstOrDefault(s => s.ServiceName == IPCManager.RzWizardServiceName);
            // A service that is installed but not in the Running state counts as not running.
            if (service != null && service.Status == ServiceControllerStatus.Running)
            {
                bReturn = true;
            }

            return bReturn;

        }
    }
}
