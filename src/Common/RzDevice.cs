using System.Linq;

namespace Ixtelin.Daltevia.Common
{
    /// <summary>
    /// One attached device as the program sees it: vendor id, product id and the detection handle.
    /// </summary>
    public class RzDevice
    {
        public uint VID { get; set; }
        public uint PID { get; set; }
        public long Handle { get; set; }

        public RzDevice(uint vid, uint pid) : this(vid, pid, 0)
        {
        }

        public RzDevice(uint vid, uint pid, long handle)
        {
            VID = vid;
            PID = pid;
            Handle = handle;
        }

        /// <summary>
        /// Re-reads this device's entry from the attached-device list; a device no longer listed
        /// keeps its values.
        /// </summary>
        public void RefreshData()
        {
            var entry = new IxtelinHIDList().Devices.FirstOrDefault(d => d.VID == VID && d.PID == PID && (Handle == 0 || d.Handle == Handle));
            if (entry != null)
            {
                Handle = entry.Handle;
            }
        }
    }

    public enum DeviceChangeType
    {
        Plugin,
        Unplugin
    }

    public class DeviceChangeEventArgs : System.EventArgs
    {
        public DeviceChangeType ChangeType { get; private set; }
        public RzDevice Device { get; private set; }

        public DeviceChangeEventArgs(DeviceChangeType changeType, RzDevice device)
        {
            ChangeType = changeType;
            Device = device;
        }
    }
}
