/*
 * Declares shared signatures and state enums for the UI. The delegates cover login, registration
 * and plain dialog callbacks. The enums describe why the process ends, the outcome and kind of an
 * update, whether update details are shown, and how the process was launched.
 */
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Forms;
using Ixtelin.Daltevia.Common;
using System.Threading;
using System.Windows.Threading;
using System.Runtime.InteropServices;
using System.Windows.Interop;
using Microsoft.Win32;
using Security.WinTrust;
namespace Ixtelin.Daltevia.UI
{
    /// <summary>
    /// MarshalAs LPWStr passes each string to native code as a pointer to a null-terminated UTF-16
    /// string, so the delegate can be handed to native code as a function pointer.
    /// </summary>
    public delegate bool DalteviaLoginDelegate([MarshalAs(UnmanagedType.LPWStr)]string userName, [MarshalAs(UnmanagedType.LPWStr)]string password, bool saveUsername, bool savePassword);
    public delegate bool DalteviaDialogDelegate();

    public delegate bool DalteviaRegisterDelegate([MarshalAs(UnmanagedType.LPWStr)] string email, [MarshalAs(UnmanagedType.LPWStr)] string password, [MarshalAs(UnmanagedType.LPWStr)] string nickname);

    public enum TerminateReason
    {
        Unspecified,
        User,
        Updater,
    }

    public enum UpdateResult
    {
        Failed_Unknown,
        Failed_StatusOff,
        Success,
    }

    public enum UpdateType
    {
        Idle,
        InstallConfigurator,
        ForceUpdate,
        FreshManual,
        Manual,
        Timer
    }

    public enum UpdateDetailsStatus
    {
        On,
        Off
    }

    /// <summary>
    /// Unknown is 0, so a LaunchType field that was never set reads as Unknown.
    /// </summary>
    internal enum LaunchType
    {
        Unknown = 0,
        LaunchedStandard,       //if spawded normally from (taskbar) context menu / desktop icon / start menu?
        LaunchedByUpdaterPass,  //spawned from updater after its arg verification pass
        LaunchedByUpdaterFail   //spawned from updater after its arg verification fail
    }
}
