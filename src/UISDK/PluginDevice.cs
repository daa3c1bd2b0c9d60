using System.Collections.Generic;
using System.Xml.Serialization;
using Ixtelin.Daltevia.Common;
using Ixtelin.UpdateClient;

namespace Ixtelin.Daltevia.UISDK
{
    /// <summary>
    /// A device the configurator supports, real or virtual, as its plug-in info lists it.
    /// </summary>
    public class PluginDevice
    {
        public uint VID { get; set; }
        public uint PID { get; set; }
        public string Name { get; set; }
        public string MenuName { get; set; }
        public string HomeDirectory { get; set; }

        /// <summary>
        /// HomeDirectory under the configurator's folder; set by the loader.
        /// </summary>
        [XmlIgnore]
        public string HomeFolder { get; set; }

        public bool IsInstalled { get; set; }
        public bool AutomaticInstall { get; set; }
        public bool IsVirtualDevice { get; set; }
        public string ManifestName { get; set; }
        public string InstallVersion { get; set; }
        public List<ExternalManifest> ExternalManifests { get; set; }

        /// <summary>
        /// The real devices that take over from this (virtual) device when plugged in.
        /// </summary>
        public List<OverrideDevice> OverrideDeviceList { get; set; }

        /// <summary>
        /// Tells the update service the installed version of each external manifest.
        /// </summary>
        public void RegisterExternalManifests()
        {
            if (ExternalManifests == null)
            {
                return;
            }
            foreach (ExternalManifest manifest in ExternalManifests)
            {
                Singleton<RzUpdate>.Instance.AddInstalledModuleVersion(manifest.Name, manifest.Version);
            }
        }
    }

    /// <summary>
    /// An update manifest a device depends on, with its installed version.
    /// </summary>
    public class ExternalManifest
    {
        public string Name { get; set; }
        public string Version { get; set; }
    }

    public class OverrideDevice
    {
        public uint VID { get; set; }
        public uint PID { get; set; }
    }
}
