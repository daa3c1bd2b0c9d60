/*
 * WCF contract for the named-pipe service. The IPCManager proxy calls these two request/reply
 * operations, which take no arguments and return nothing.
 */
using System.ServiceModel;
using System.Windows.Threading;
using System.Security;
using System.Security.Permissions;
using Ixtelin.Daltevia.Common;
using Ixtelin.Daltevia.UI;

namespace Ixtelin.Daltevia.UI
{
	[ServiceContract]
	public interface WCF_ISynapse
    {
		[OperationContract]
		void ForceUninstallWizard();

        [OperationContract]
		void UninstallWizard();
	}

}
