// Stand-in for the update service client. It keeps the registrations (product names, device PIDs,
// installed module versions) and checks them against an update catalogue, an XML file whose path
// is the environment variable SYNAPSE_UPDATE_CATALOGUE, else UpdateCatalogue.xml beside the
// program:
//   <UpdateCatalogue>
//     <Package Name="..." Product="Daltevia" Pid="0x0203" Manifest="..." Version="1.2.3.4" />
//   </UpdateCatalogue>
// Product and Pid (decimal or 0x hex) are optional. Installing is the updater's job, another
// program: PerformUpdates leaves it the work list, asks the tray to shut down and then does the
// updater's part: it records the packages as installed, has RestartApp start Synapse again with
// -update_completed succeeded once this process has ended, and ends it.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Xml.Linq;
using Ixtelin.Daltevia.Common;
using Ixtelin.Daltevia.UI;
using Ixtelin.Daltevia.UISDK;
using Ixtelin.Storage;

namespace Ixtelin.UpdateClient
{
    public enum UpdateCheckStatus
    {
        Success = 0,
        CatalogueUnreadable
    }

    public enum UpdateResultStatus
    {
        Success,
        Failed
    }

    /// <summary>
    /// One package of the catalogue.
    /// </summary>
    public class RzUpdatePackage
    {
        public string Name { get; set; }
        public string Product { get; set; }
        /// <summary>
        /// 0 when the package is for no device.
        /// </summary>
        public uint Pid { get; set; }
        public string Manifest { get; set; }
        public string Version { get; set; }

        /// <summary>
        /// Throws when Pid or Version cannot be read.
        /// </summary>
        internal static RzUpdatePackage FromXml(XElement e)
        {
            string pid = ((string)e.Attribute("Pid") ?? string.Empty).Trim();
            return new RzUpdatePackage
            {
                Name = (string)e.Attribute("Name") ?? string.Empty,
                Product = (string)e.Attribute("Product") ?? string.Empty,
                Pid = pid.Length == 0 ? 0
                    : pid.StartsWith("0x", StringComparison.OrdinalIgnoreCase) ? uint.Parse(pid.Substring(2), NumberStyles.HexNumber)
                    : uint.Parse(pid),
                Manifest = (string)e.Attribute("Manifest") ?? string.Empty,
                Version = new System.Version((string)e.Attribute("Version")).ToString()
            };
        }

        internal XElement ToXml()
        {
            return new XElement("Package",
                new XAttribute("Name", Name),
                new XAttribute("Product", Product),
                new XAttribute("Pid", Pid == 0 ? string.Empty : string.Format("0x{0:X4}", Pid)),
                new XAttribute("Manifest", Manifest),
                new XAttribute("Version", Version));
        }
    }

    public class RzUpdateList : List<RzUpdatePackage>
    {
    }

    public class RzUpdate
    {
        private static readonly ILogger _logger = new Log4netLogger(MethodBase.GetCurrentMethod().DeclaringType);

        private readonly object _lock = new object();
        private readonly HashSet<string> _products = new HashSet<string>();
        private readonly HashSet<uint> _pids = new HashSet<uint>();
        private readonly HashSet<Tuple<uint, uint, long>> _devices = new HashSet<Tuple<uint, uint, long>>();
        private readonly Dictionary<string, string> _installed = new Dictionary<string, string>();

        /// <summary>
        /// Raised when the updater is about to install: the tray must shut down.
        /// </summary>
        public event Action ShutdownCallback;

        /// <summary>
        /// When the catalogue was last read, DateTime.MinValue before the first check.
        /// </summary>
        public DateTime LastServerCheckTime { get; private set; }

        private RzUpdate()
        {
            LastServerCheckTime = DateTime.MinValue;
        }

        private static string CataloguePath
        {
            get
            {
                return Environment.GetEnvironmentVariable("SYNAPSE_UPDATE_CATALOGUE")
                    ?? Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "UpdateCatalogue.xml");
            }
        }

        public void UnregisterAllUpdates()
        {
            lock (_lock)
            {
                _products.Clear();
                _pids.Clear();
                _devices.Clear();
                _installed.Clear();
            }
        }

        public void RegisterForProductUpdates(string product)
        {
            lock (_lock)
            {
                _products.Add(product);
            }
        }

        public void AddInstalledModuleVersion(string manifest, string version)
        {
            lock (_lock)
            {
                _installed[manifest] = version;
            }
        }

        /// <summary>
        /// Throws ArgumentException when the same device (VID, PID and handle) is already
        /// registered; another unit of the same model registers.
        /// </summary>
        public void RegisterForDeviceUpdates(RzDevice device)
        {
            lock (_lock)
            {
                if (!_devices.Add(Tuple.Create(device.VID, device.PID, device.Handle)))
                {
                    throw new ArgumentException(string.Format("Device {0:X4}/{1:X4}/{2:X} is already registered", device.VID, device.PID, device.Handle), "device");
                }
                _pids.Add(device.PID);
            }
        }

        public void RegisterForDeviceUpdatesByPid(int pid)
        {
            lock (_lock)
            {
                _pids.Add((uint)pid);
            }
        }

        /// <summary>
        /// Fills updateList with the catalogue's pending packages: those offered (product or PID
        /// registered, or manifest installed) whose manifest has no installed version or an older
        /// one. The installed version is the registered one, else for a package offered through
        /// its PID the configurator's device of that PID and manifest; an install the updater
        /// recorded wins when newer. An unreadable catalogue leaves the list empty.
        /// </summary>
        public UpdateCheckStatus CheckForUpdates(ref RzUpdateList updateList)
        {
            updateList.Clear();
            RzUpdateList catalogue = ReadCatalogue();
            if (null == catalogue)
            {
                return UpdateCheckStatus.CatalogueUnreadable;
            }

            Dictionary<string, Version> recorded = UpdaterWorkList.RecordedInstalls();
            lock (_lock)
            {
                foreach (RzUpdatePackage package in catalogue)
                {
                    string installed;
                    bool hasInstalled = _installed.TryGetValue(package.Manifest, out installed);
                    bool byPid = 0 != package.Pid && _pids.Contains(package.Pid);
                    bool offered = _products.Contains(package.Product) || byPid || hasInstalled;
                    if (!offered)
                    {
                        continue;
                    }
                    if (!hasInstalled && byPid)
                    {
                        PluginDevice device = Singleton<CommonConfigLoader>.Instance.FindDevice(package.Pid);
                        if (null != device && device.IsInstalled && device.ManifestName == package.Manifest)
                        {
                            installed = device.InstallVersion;
                        }
                    }
                    Version installedVersion;
                    Version recordedVersion;
                    Version.TryParse(installed, out installedVersion);
                    if (recorded.TryGetValue(package.Manifest, out recordedVersion) && (null == installedVersion || recordedVersion > installedVersion))
                    {
                        installedVersion = recordedVersion;
                    }
                    if (null == installedVersion || installedVersion < new Version(package.Version))
                    {
                        updateList.Add(package);
                    }
                }
            }
            LastServerCheckTime = DateTime.Now;
            _logger.Debug("RzUpdate::CheckForUpdates {0} of {1} package(s) pending", updateList.Count, catalogue.Count);
            return UpdateCheckStatus.Success;
        }

        /// <summary>
        /// Hands the list to the updater: it becomes UpdaterWorkList.Current and the tray is asked
        /// to shut down. Then the updater's part: the packages are recorded as installed,
        /// RestartApp starts Synapse again with -update_completed succeeded once this process has
        /// ended, and this process ends.
        /// </summary>
        public UpdateResultStatus PerformUpdates(RzUpdateList updateList)
        {
            try
            {
                UpdaterWorkList.Save(updateList);
            }
            catch (Exception ex)
            {
                _logger.Error(ex, "RzUpdate::PerformUpdates could not write the work list");
                return UpdateResultStatus.Failed;
            }
            _logger.Debug("RzUpdate::PerformUpdates {0} package(s) handed to the updater", updateList.Count);
            ShutdownCallback?.Invoke();

            try
            {
                UpdaterWorkList.RecordInstalled(updateList);
                Process.Start(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "RestartApp.exe"), Process.GetCurrentProcess().Id + " -update_completed succeeded");
            }
            catch (Exception ex)
            {
                _logger.Error(ex, "RzUpdate::PerformUpdates could not install or restart");
            }
            Environment.Exit(0);
            return UpdateResultStatus.Success;
        }

        /// <summary>
        /// Deletes partial downloads (*.partial in ProductUpdates/Downloads).
        /// </summary>
        public void PurgeInstallsNotFinished()
        {
            string folder = Path.Combine(Singleton<MainStorage>.Instance.ProjectSubFolder("ProductUpdates"), "Downloads");
            if (!Directory.Exists(folder))
            {
                return;
            }
            foreach (string path in Directory.GetFiles(folder, "*.partial"))
            {
                _logger.Debug("RzUpdate::PurgeInstallsNotFinished delete={0}", path);
                File.Delete(path);
            }
        }

        /// <summary>
        /// True when the catalogue was read and has no package for this PID.
        /// </summary>
        internal bool CatalogueLacksPid(uint pid)
        {
            RzUpdateList catalogue = ReadCatalogue();
            return null != catalogue && !catalogue.Any(p => p.Pid == pid);
        }

        /// <summary>
        /// The catalogue's packages, or null when it cannot be read.
        /// </summary>
        private static RzUpdateList ReadCatalogue()
        {
            try
            {
                RzUpdateList packages = new RzUpdateList();
                packages.AddRange(XDocument.Load(CataloguePath).Root.Elements("Package").Select(RzUpdatePackage.FromXml));
                return packages;
            }
            catch (Exception ex)
            {
                _logger.Debug(ex, "RzUpdate::cannot read the catalogue {0}", CataloguePath);
                return null;
            }
        }
    }
}
