// Stand-in for the link to the installer wizard, another program that talks to this one over an
// inbound pipe. No wizard runs here, so restarting the pipe monitor is only logged.
using System.Reflection;

using Ixtelin.Daltevia.Common;

namespace Ixtelin.Daltevia.Configurator
{
    public class WizardInterop
    {
        private static readonly ILogger _logger = new Log4netLogger(MethodBase.GetCurrentMethod().DeclaringType);

        public void RestartInboundPipeMonitor()
        {
            _logger.Debug("{0}: no installer wizard to listen to; monitor restart logged only", MethodBase.GetCurrentMethod().Name);
        }
    }
}
