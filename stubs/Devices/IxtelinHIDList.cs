// Stand-in for the list of attached Ixtelin HID devices that the system keeps. It reads the
// attached-devices text file: one line per device, "VID PID HANDLE" in hex. The file's path is
// the environment variable SYNAPSE_DEVICES_FILE, else devices.txt beside the program.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;

namespace Ixtelin.Daltevia.Common
{
    public class IxtelinHIDList
    {
        public List<RzDevice> Devices { get; private set; }

        public List<ushort> DistinctPIDs
        {
            get { return Devices.Select(d => (ushort)d.PID).Distinct().ToList(); }
        }

        public IxtelinHIDList()
        {
            Devices = Read();
        }

        internal static string FilePath
        {
            get
            {
                return Environment.GetEnvironmentVariable("SYNAPSE_DEVICES_FILE")
                    ?? Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "devices.txt");
            }
        }

        /// <summary>
        /// Lines that are not three hex numbers are skipped; a missing file lists no devices.
        /// </summary>
        internal static List<RzDevice> Read()
        {
            var devices = new List<RzDevice>();
            if (!File.Exists(FilePath))
            {
                return devices;
            }
            foreach (string line in File.ReadAllLines(FilePath))
            {
                string[] parts = line.Split((char[])null, StringSplitOptions.RemoveEmptyEntries);
                uint vid, pid;
                long handle;
                if (parts.Length == 3 &&
                    uint.TryParse(parts[0], NumberStyles.HexNumber, null, out vid) &&
                    uint.TryParse(parts[1], NumberStyles.HexNumber, null, out pid) &&
                    long.TryParse(parts[2], NumberStyles.HexNumber, null, out handle))
                {
                    devices.Add(new RzDevice(vid, pid, handle));
                }
            }
            return devices;
        }
    }
}
