// Stand-in for the device-detection COM server. It watches the attached-devices file that
// IxtelinHIDList reads: DetectMgr() raises CONNECT for every listed device, and a change of the
// file raises CONNECT for each line added and DISCONNECT for each line removed.
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using Ixtelin.Daltevia.Common;

namespace rzdetmgrlib
{
    public class RzDetectMgr
    {
        public event _IDetectEventsManaged_OnDetectEventManagedEventHandler OnDetectEventManaged;

        private readonly object _lock = new object();
        private List<RzDevice> _attached;
        private readonly FileSystemWatcher _watcher;
        private readonly Timer _settle;

        public RzDetectMgr()
        {
            _attached = IxtelinHIDList.Read();
            // A write shows up as several change events; the file is read once it has been quiet
            // for a moment.
            _settle = new Timer(_ => fileChanged());
            string path = Path.GetFullPath(IxtelinHIDList.FilePath);
            _watcher = new FileSystemWatcher(Path.GetDirectoryName(path), Path.GetFileName(path));
            FileSystemEventHandler changed = (s, e) => _settle.Change(200, Timeout.Infinite);
            _watcher.Changed += changed;
            _watcher.Created += changed;
            _watcher.Deleted += changed;
            _watcher.Renamed += (s, e) => _settle.Change(200, Timeout.Infinite);
            _watcher.EnableRaisingEvents = true;
        }

        public void DetectMgr()
        {
            lock (_lock)
            {
                _attached = IxtelinHIDList.Read();
                foreach (RzDevice device in _attached)
                {
                    raise(DETECTEVENTTYPE.DETECTEVENT_CONNECT, device);
                }
            }
        }

        private void fileChanged()
        {
            lock (_lock)
            {
                List<RzDevice> now = IxtelinHIDList.Read();
                foreach (RzDevice gone in _attached.Where(d => !now.Any(n => same(n, d))))
                {
                    raise(DETECTEVENTTYPE.DETECTEVENT_DISCONNECT, gone);
                }
                foreach (RzDevice added in now.Where(n => !_attached.Any(d => same(n, d))))
                {
                    raise(DETECTEVENTTYPE.DETECTEVENT_CONNECT, added);
                }
                _attached = now;
            }
        }

        private static bool same(RzDevice a, RzDevice b)
        {
            return a.VID == b.VID && a.PID == b.PID && a.Handle == b.Handle;
        }

        private void raise(DETECTEVENTTYPE type, RzDevice device)
        {
            var handler = OnDetectEventManaged;
            if (handler != null)
            {
                handler((uint)type, device.VID, device.PID, device.Handle);
            }
        }
    }
}
