using System.Runtime.InteropServices;

namespace rzdetmgrlib
{
    //
    // Enums
    //

    [TypeIdentifier("d67aecd9-d26f-4e6f-832f-8831580b3a3b", "rzdetmgrlib.DETECTEVENTTYPE")]
    public enum DETECTEVENTTYPE { DETECTEVENT_RESERVED = 0x0, DETECTEVENT_CONNECT = 0x1, DETECTEVENT_DISCONNECT = 0x2, DETECTEVENT_LAST = 0x3 }

    //
    // Delegates
    //

    [TypeIdentifier("d67aecd9-d26f-4e6f-832f-8831580b3a3b", "rzdetmgrlib._IDetectEventsManaged_OnDetectEventManagedEventHandler")]
    public delegate void _IDetectEventsManaged_OnDetectEventManagedEventHandler(uint Flag, uint dwVendorId, uint dwProductId, long hHandle);
}
