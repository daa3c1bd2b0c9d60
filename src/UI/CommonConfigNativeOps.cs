using System;
using System.Reflection;
using System.Runtime.InteropServices;
using Ixtelin.Daltevia.Common;
using Ixtelin.Daltevia.Native;

namespace Ixtelin.Daltevia.UI
{
    /// <summary>
    /// The calls into the common configurator, a native library loaded by path. Each Native...
    /// method calls one export; before the library is loaded and its interface resolved (or after
    /// it is freed) they do nothing and return false, IntPtr.Zero or null.
    /// </summary>
    public static class CommonConfigNativeOps
    {
        private static readonly ILogger _logger = new Log4netLogger(MethodBase.GetCurrentMethod().DeclaringType);

        #region Export signatures

        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        [return: MarshalAs(UnmanagedType.Bool)]
        private delegate bool InitializeDLLFn();
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        private delegate void UpdatesAvailableFn();
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        private delegate void UpdatesAvailableCountFn(int count);
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        private delegate void UpdatesCheckCompleteFn(int count);
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        private delegate IntPtr UIOpenFn();
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        private delegate void DeviceFn(uint vid, uint pid);
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        private delegate void TerminatingFn();
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        [return: MarshalAs(UnmanagedType.Bool)]
        private delegate bool RequestShutdownFn();
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        private delegate void TerminateFn(int reason);
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        private delegate IntPtr GetDeviceProfilesFn(uint pid);
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        private delegate void DeviceProfileSelectedFn(uint pid, [MarshalAs(UnmanagedType.LPStr)] string name);
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        [return: MarshalAs(UnmanagedType.Bool)]
        private delegate bool IsDeviceConnectedFn(uint vid, uint pid);

        #endregion

        private static IntPtr _hModule = IntPtr.Zero;

        private static InitializeDLLFn _initializeDLL;
        private static UpdatesAvailableFn _updatesAvailable;
        private static UpdatesAvailableCountFn _updatesAvailableCount;
        private static UpdatesCheckCompleteFn _updatesCheckComplete;
        private static UIOpenFn _uiOpen;
        private static DeviceFn _deviceAdded;
        private static DeviceFn _deviceRemoved;
        private static DeviceFn _deviceNotSupported;
        private static TerminatingFn _terminating;
        private static RequestShutdownFn _requestShutdown;
        private static TerminateFn _terminate;
        private static GetDeviceProfilesFn _getDeviceProfiles;
        private static DeviceProfileSelectedFn _deviceProfileSelected;
        private static IsDeviceConnectedFn _isDeviceConnected;

        #region Loading

        public static bool LoadNativeLibrary(string path)
        {
            _hModule = Kernel32.LoadLibrary(path);
            if (_hModule == IntPtr.Zero)
            {
                _logger.Debug("LoadLibrary failed, path={0}", path);
                return false;
            }
            return true;
        }

        /// <summary>
        /// The interface test: resolves every export. When one is missing none is kept and the
        /// result is false.
        /// </summary>
        public static bool LoadNativeIface()
        {
            bool found = true;
            _initializeDLL = GetExport<InitializeDLLFn>("InitializeDLL", ref found);
            _updatesAvailable = GetExport<UpdatesAvailableFn>("UpdatesAvailable", ref found);
            _updatesAvailableCount = GetExport<UpdatesAvailableCountFn>("UpdatesAvailableCount", ref found);
            _updatesCheckComplete = GetExport<UpdatesCheckCompleteFn>("UpdatesCheckComplete", ref found);
            _uiOpen = GetExport<UIOpenFn>("UIOpen", ref found);
            _deviceAdded = GetExport<DeviceFn>("DeviceAdded", ref found);
            _deviceRemoved = GetExport<DeviceFn>("DeviceRemoved", ref found);
            _deviceNotSupported = GetExport<DeviceFn>("DeviceNotSupported", ref found);
            _terminating = GetExport<TerminatingFn>("Terminating", ref found);
            _requestShutdown = GetExport<RequestShutdownFn>("RequestShutdown", ref found);
            _terminate = GetExport<TerminateFn>("Terminate", ref found);
            _getDeviceProfiles = GetExport<GetDeviceProfilesFn>("GetDeviceProfiles", ref found);
            _deviceProfileSelected = GetExport<DeviceProfileSelectedFn>("DeviceProfileSelected", ref found);
            _isDeviceConnected = GetExport<IsDeviceConnectedFn>("IsDeviceConnected", ref found);
            if (!found)
            {
                ClearExports();
            }
            return found;
        }

        public static void FreeNativeLibrary()
        {
            ClearExports();
            if (_hModule != IntPtr.Zero)
            {
                Kernel32.FreeLibrary(_hModule);
                _hModule = IntPtr.Zero;
            }
        }

        private static T GetExport<T>(string name, ref bool found) where T : Delegate
        {
            IntPtr proc = _hModule == IntPtr.Zero ? IntPtr.Zero : Kernel32.GetProcAddress(_hModule, name);
            if (proc == IntPtr.Zero)
            {
                _logger.Debug("Export {0} not found", name);
                found = false;
                return null;
            }
            return Marshal.GetDelegateForFunctionPointer<T>(proc);
        }

        private static void ClearExports()
        {
            _initializeDLL = null;
            _updatesAvailable = null;
            _updatesAvailableCount = null;
            _updatesCheckComplete = null;
            _uiOpen = null;
            _deviceAdded = null;
            _deviceRemoved = null;
            _deviceNotSupported = null;
            _terminating = null;
            _requestShutdown = null;
            _terminate = null;
            _getDeviceProfiles = null;
            _deviceProfileSelected = null;
            _isDeviceConnected = null;
        }

        #endregion

        #region Exports

        public static bool NativeInitialize()
        {
            return _initializeDLL != null && _initializeDLL();
        }

        public static void NativeUpdatesAvailable()
        {
            _updatesAvailable?.Invoke();
        }

        public static void NativeUpdatesAvailableCount(int count)
        {
            _updatesAvailableCount?.Invoke(count);
        }

        public static void NativeUpdatesCheckComplete(int count)
        {
            _updatesCheckComplete?.Invoke(count);
        }

        public static IntPtr NativeUIOpen()
        {
            return _uiOpen != null ? _uiOpen() : IntPtr.Zero;
        }

        public static void NativeDeviceAdded(uint vid, uint pid)
        {
            _deviceAdded?.Invoke(vid, pid);
        }

        public static void NativeDeviceRemoved(uint vid, uint pid)
        {
            _deviceRemoved?.Invoke(vid, pid);
        }

        public static void NativeDeviceNotSupported(uint vid, uint pid)
        {
            _deviceNotSupported?.Invoke(vid, pid);
        }

        public static void NativeTerminating()
        {
            _terminating?.Invoke();
        }

        public static bool NativeRequestShutdown()
        {
            return _requestShutdown != null && _requestShutdown();
        }

        public static void NativeTerminate(TerminateReason reason)
        {
            _terminate?.Invoke((int)reason);
        }

        /// <summary>
        /// The device's profiles, one per line; the active one ends in character 8. The string
        /// belongs to the library and is copied here.
        /// </summary>
        public static string NativeGetDeviceProfiles(uint pid)
        {
            if (_getDeviceProfiles == null)
            {
                return null;
            }
            IntPtr profiles = _getDeviceProfiles(pid);
            return profiles == IntPtr.Zero ? null : Marshal.PtrToStringAnsi(profiles);
        }

        public static void NativeDeviceProfileSelected(uint pid, string name)
        {
            _deviceProfileSelected?.Invoke(pid, name);
        }

        public static bool NativeIsDeviceConnected(uint vid, uint pid)
        {
            return _isDeviceConnected != null && _isDeviceConnected(vid, pid);
        }

        #endregion
    }
}
