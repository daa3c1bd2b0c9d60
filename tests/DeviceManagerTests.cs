using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using Ixtelin.Daltevia.Common;
using Xunit;

namespace Synapse.Tests
{
    public class DeviceManagerTests : IDisposable
    {
        private readonly string _devicesFile = Path.Combine(Path.GetTempPath(), "synapse-devices-" + Guid.NewGuid().ToString("N") + ".txt");
        private readonly List<DeviceChangeEventArgs> _events = new List<DeviceChangeEventArgs>();

        public DeviceManagerTests()
        {
            File.WriteAllText(_devicesFile, "153a 0203 11\n153a 0204 22\n");
            Environment.SetEnvironmentVariable("SYNAPSE_DEVICES_FILE", _devicesFile);
        }

        public void Dispose()
        {
            Environment.SetEnvironmentVariable("SYNAPSE_DEVICES_FILE", null);
            File.Delete(_devicesFile);
        }

        private void record(object sender, DeviceChangeEventArgs e)
        {
            lock (_events)
            {
                _events.Add(e);
            }
        }

        private List<DeviceChangeEventArgs> eventsAfterChange(string devices)
        {
            lock (_events)
            {
                _events.Clear();
            }
            File.WriteAllText(_devicesFile, devices);
            Thread.Sleep(1500);
            lock (_events)
            {
                return _events.ToList();
            }
        }

        [Fact]
        public void EnumerateReportsAttachedDevicesAndUnplugReportsTheOneThatLeft()
        {
            using (var manager = new RzDeviceManager())
            {
                manager.DeviceChange += record;
                manager.Enumerate();

                Assert.Equal(new[] { 0x203u, 0x204u }, manager.ActiveDevices.Select(d => d.PID));
                Assert.All(_events, e => Assert.Equal(DeviceChangeType.Plugin, e.ChangeType));
                Assert.Equal(new[] { "153a/203/11", "153a/204/22" }, _events.Select(e => string.Format("{0:x}/{1:x}/{2:x}", e.Device.VID, e.Device.PID, e.Device.Handle)));

                var events = eventsAfterChange("153a 0203 11\n");

                var unplug = Assert.Single(events);
                Assert.Equal(DeviceChangeType.Unplugin, unplug.ChangeType);
                Assert.Equal(0x204u, unplug.Device.PID);
                Assert.Equal(0x22, unplug.Device.Handle);
                Assert.Equal(0x203u, Assert.Single(manager.ActiveDevices).PID);
            }
        }

        [Fact]
        public void DisposedManagerHearsNothing()
        {
            var manager = new RzDeviceManager();
            manager.DeviceChange += record;
            manager.Enumerate();
            manager.Dispose();

            Assert.Empty(eventsAfterChange("153a 0205 33\n"));
            Assert.Equal(2, manager.ActiveDevices.Count);
        }
    }
}
