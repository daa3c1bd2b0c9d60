using System;
using System.Collections.Generic;

namespace Ixtelin.Daltevia.Common
{
    /// <summary>
    /// The program's view of the attached devices, built on DeviceMgr: it keeps ActiveDevices in
    /// step with the plug notifications and raises DeviceChange for each.
    /// </summary>
    public class RzDeviceManager : IDisposable
    {
        public event EventHandler<DeviceChangeEventArgs> DeviceChange;

        private DeviceMgr _deviceMgr;
        private readonly List<RzDevice> _activeDevices = new List<RzDevice>();

        public RzDeviceManager()
        {
            _deviceMgr = new DeviceMgr();
            _deviceMgr.RegisterPlugNotification(onDeviceChanged);
        }

        public List<RzDevice> ActiveDevices
        {
            get
            {
                lock (_activeDevices)
                {
                    return new List<RzDevice>(_activeDevices);
                }
            }
        }

        public void Enumerate()
        {
            _deviceMgr.Enumerate();
        }

        private void onDeviceChanged(Device dev, bool pluggedin, int pluginCount)
        {
            RzDevice device = new RzDevice(dev.Vid, dev.Pid, dev.Handle);
            lock (_activeDevices)
            {
                _activeDevices.RemoveAll(d => d.VID == device.VID && d.PID == device.PID && d.Handle == device.Handle);
                if (pluggedin)
                {
                    _activeDevices.Add(device);
                }
            }

            var handler = DeviceChange;
            if (handler != null)
            {
                handler(this, new DeviceChangeEventArgs(pluggedin ? DeviceChangeType.Plugin : DeviceChangeType.Unplugin, device));
            }
        }

        public void Dispose()
        {
            if (_deviceMgr != null)
            {
                _deviceMgr.UnregisterPlugNotification(onDeviceChanged);
                _deviceMgr.Dispose();
                _deviceMgr = null;
            }
        }
    }
}
