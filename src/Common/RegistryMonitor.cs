using System;
using System.IO;
using System.Linq;
using System.Threading;
using Microsoft.Win32;

namespace Ixtelin.Daltevia.Common
{
    /// <summary>
    /// Watches one registry key and raises RegistryChanged when its values change. The key is read
    /// on a background thread every half second; a failure to read it raises Error and stops the
    /// watch.
    /// </summary>
    public class RegistryMonitor : IDisposable
    {
        public event EventHandler RegistryChanged;
        public event ErrorEventHandler Error;

        private readonly RegistryHive _hive;
        private readonly RegistryView _view;
        private readonly string _subKey;
        private Thread _thread;
        private readonly ManualResetEvent _stop = new ManualResetEvent(false);

        public RegistryMonitor(RegistryHive hive, RegistryView view, string subKey)
        {
            _hive = hive;
            _view = view;
            _subKey = subKey;
        }

        public void Start()
        {
            if (_thread != null)
            {
                return;
            }
            _stop.Reset();
            _thread = new Thread(monitor) { IsBackground = true, Name = "RegistryMonitor" };
            _thread.Start();
        }

        public void Stop()
        {
            if (_thread != null)
            {
                _stop.Set();
                _thread.Join();
                _thread = null;
            }
        }

        public void Dispose()
        {
            Stop();
            _stop.Close();
        }

        private string readValues()
        {
            using (RegistryKey key = RegistryKey.OpenBaseKey(_hive, _view).OpenSubKey(_subKey))
            {
                if (key == null)
                {
                    return string.Empty;
                }
                return string.Join("\n", key.GetValueNames().OrderBy(n => n).Select(n => n + "=" + key.GetValue(n)));
            }
        }

        private void monitor()
        {
            try
            {
                string values = readValues();
                while (!_stop.WaitOne(500))
                {
                    string now = readValues();
                    if (now != values)
                    {
                        values = now;
                        RegistryChanged?.Invoke(this, EventArgs.Empty);
                    }
                }
            }
            catch (Exception ex)
            {
                Error?.Invoke(this, new ErrorEventArgs(ex));
            }
        }
    }
}
