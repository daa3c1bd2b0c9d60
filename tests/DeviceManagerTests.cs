/*
 * RzDeviceManager is tested through a devices file of its own for each test. Every line of the
 * file is a VID, PID and handle in hex, and SYNAPSE_DEVICES_FILE points at it. recorded collects
 * the DeviceChange events, and changeDevices rewrites the file and waits for the manager to react.
 * Dispose clears the variable so no later test watches this file.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using Ixtelin.Daltevia.Common;
using Xunit;

namespace Synapse.Tests
{
    /// <summary>
    /// The device manager over DeviceMgr and the detection stand-in, which watches the tests' own
    /// attached-devices file.
    /// </summary>
    public class DeviceManagerTests : IDisposable
    {
        private readonly string _devicesFile = TestFolder.Path("devices-" + Guid.NewGuid().ToString("N") + ".txt");

        public DeviceManagerTests()
        {
            // Two devices start attached: PID 0x203 with handle 0x11 and PID 0x204 with handle
            // 0x22.
            File.WriteAllText(_devicesFile, "153a 0203 11\n153a 0204 22\n");
            // The variable is set in the constructor, so it is already in place when a test
            // creates its manager.
            Environment.SetEnvironmentVariable("SYNAPSE_DEVICES_FILE", _devicesFile);
        }

        public void Dispose()
        {
            Environment.SetEnvironmentVariable("SYNAPSE_DEVICES_FILE", null);
        }

        private static List<DeviceChangeEventArgs> recorded(RzDeviceManager manager)
        {
            var events = new List<DeviceChangeEventArgs>();
            manager.DeviceChange += (s, e) =>
            {
                // Events arrive from the watcher while the test is waiting and reading, so
                // additions are made under a lock.
                lock (events)
                {
                    events.Add(e);
                }
            };
            return events;
        }

        /// <summary>
        /// Rewrites the devices file and waits until the events hold count entries, then a little
        /// longer for any that should not come.
        /// </summary>
        private void changeDevices(string devices, List<DeviceChangeEventArgs> events, int count)
        {
            // The loop polls every 50 ms for up to 10 s, and the extra 500 ms lets any surplus
            // event arrive, so an exact count can be asserted.
            File.WriteAllText(_devicesFile, devices);
            var clock = Stopwatch.StartNew();
            while (events.Count < count && clock.Elapsed < TimeSpan.FromSeconds(10))
            {
                Thread.Sleep(50);
            }
            Thread.Sleep(500);
        }

        [Fact]
        public void EnumerateReportsAttachedDevicesAndAnUnplugReportsTheOneThatLeft()
        {
            using (var manager = new RzDeviceManager())
            {
                var events = recorded(manager);
                // Enumerate raises one Plugin event per attached device, in file order, with the
                // handle read from the file.
                manager.Enumerate();

                Assert.Equal(new[] { 0x203u, 0x204u }, manager.ActiveDevices.Select(d => d.PID));
                Assert.All(events, e => Assert.Equal(DeviceChangeType.Plugin, e.ChangeType));
                Assert.Equal(new[] { "153a/203/11", "153a/204/22" }, events.Select(e => string.Format("{0:x}/{1:x}/{2:x}", e.Device.VID, e.Device.PID, e.Device.Handle)));

                events.Clear();
                // Removing the 0x204 line should give exactly one Unplugin for PID 0x204, handle
                // 0x22, and leave only 0x203 active.
                changeDevices("153a 0203 11\n", events, 1);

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
            var disposed = new RzDeviceManager();
            var disposedEvents = recorded(disposed);
            disposed.Enumerate();
            disposed.Dispose();
            using (var live = new RzDeviceManager())
            {
                var liveEvents = recorded(live);

                // The live manager's 3 events show that the file change was seen, while the
                // disposed manager keeps only its 2 enumeration events and its 2 active devices.
                changeDevices("153a 0205 33\n", liveEvents, 3);

                Assert.Equal(3, liveEvents.Count);
                Assert.Equal(2, disposedEvents.Count);
                Assert.Equal(2, disposed.ActiveDevices.Count);
            }
        }
    }
}
