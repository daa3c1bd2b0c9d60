/*
 * Turns events from RzDetectMgr into callbacks for subscribed clients. The constructor hooks the
 * detector's managed event. Clients add or remove delegates through the register methods, and
 * Enumerate asks the detector to run its detection. Each connect or disconnect event becomes a new
 * Device, which is passed to the combined delegate with a plugged-in flag and a count of zero.
 * Other event values are dropped without any callback or log entry.
 */
using System;
using System.Reflection;
using rzdetmgrlib;
using Ixtelin.Daltevia.Common;

namespace Ixtelin.Daltevia
{
    public class DeviceMgr : IDisposable
    {
        //
        // Delegates
        //
        public delegate void OnDeviceChangedDelegate(Device dev, bool pluggedin, int pluginCount);

        //
        // Variables
        //
        private OnDeviceChangedDelegate _callback = null;
        private RzDetectMgr             _detMgr;
        /// <summary>
        /// Static, so every DeviceMgr instance shares one logger named after the class.
        /// </summary>
        private static readonly ILogger _logger = new Log4netLogger(MethodBase.GetCurrentMethod().DeclaringType);

        public DeviceMgr()
        {
            this._detMgr = new RzDetectMgr();
            this._detMgr.OnDetectEventManaged += _detMgr_OnDetectEventManaged;
        }

        public void RegisterPlugNotification(OnDeviceChangedDelegate del)
        {
            // Delegates are combined, so registering the same delegate twice makes it run twice
            // per event, and each unregister removes one occurrence.
            this._callback += del;

            _logger.Debug("{0}: Device Manager client subscribed", MethodBase.GetCurrentMethod().Name);
        }

        public void UnregisterPlugNotification(OnDeviceChangedDelegate del)
        {
            this._callback -= del;

            _logger.Debug("{0}: Device Manager client unsubscribed", MethodBase.GetCurrentMethod().Name);
        }

        public void Enumerate()
        {
            _logger.Debug("DetectMgr::Begin enumerate");
            this._detMgr.DetectMgr();
            _logger.Debug("DetectMgr::End enumerate");
        }

        #region Handlers

        private void _detMgr_OnDetectEventManaged(uint Flag, uint dwVendorId, uint dwProductId, long hHandle)
        {
            Device           device    = new Device { Handle = hHandle, Pid = dwProductId, Vid = dwVendorId };
            // Values other than connect (1) and disconnect (2), such as reserved 0 or last 3,
            // match neither branch and raise no callback.
            DETECTEVENTTYPE  eventFlag = (DETECTEVENTTYPE)Flag;
            OnDeviceChangedDelegate callback = this._callback;

            if (eventFlag == DETECTEVENTTYPE.DETECTEVENT_CONNECT)
            {
                _logger.Debug("{0}: CONNECT - detected VID={1}, PID={2}, HNDL={3}", MethodBase.GetCurrentMethod().Name, dwVendorId, dwProductId, hHandle);
                // Read once and checked before invoking because the delegate becomes null once
                // the last subscriber unsubscribes.
                if (callback != null)
                {
                    // The count argument is always 0 here.
                    callback(device, true, 0);
                }
            }
            else if (eventFlag == DETECTEVENTTYPE.DETECTEVENT_DISCONNECT)
            {
                _logger.Debug("{0}: DISCONN - detected VID={1}, PID={2}, HNDL={3}", MethodBase.GetCurrentMethod().Name, dwVendorId, dwProductId, hHandle);
                if (callback != null)
                {
                    callback(device, false, 0);
                }
            }
        }

        #endregion

        #region IDispose

        public void Dispose()
        {
            // Dispose only clears the detector reference.
            this._detMgr = null;
        }

        #endregion

   }
}
