// Stand-in for the account service's request channel. Its only use here is the event raised when
// the server's certificate is not trusted; there is no server, so it is never raised.
namespace Ixtelin.Storage.COPProtocol
{
    public delegate void TrustFailedNotificationDelegate();

    public class COPRequest
    {
#pragma warning disable 0067
        public static event TrustFailedNotificationDelegate TrustFailedEvent;
#pragma warning restore 0067
    }
}
