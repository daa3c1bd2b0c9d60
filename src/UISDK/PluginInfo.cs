using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Xml.Serialization;
using Ixtelin.Daltevia.Common;

namespace Ixtelin.Daltevia.UISDK
{
    /// <summary>
    /// The common configurator's plug-in info: its library, version and the devices it supports.
    /// Read from PluginInfo.xml in PluginInfoSpec.FolderName.
    /// </summary>
    public class PluginInfo
    {
        private static readonly ILogger _logger = new Log4netLogger(MethodBase.GetCurrentMethod().DeclaringType);

        private const string FileName = "PluginInfo.xml";

        /// <summary>
        /// Where the configurator is installed.
        /// </summary>
        public static class PluginInfoSpec
        {
            public static string FolderName { get; set; } = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "CommonConfig");
        }

        public string DLLLoadPath { get; set; }
        public string DLLVersion { get; set; }
        public List<PluginDevice> PluginDevices { get; set; } = new List<PluginDevice>();

        [XmlIgnore]
        public List<PluginDevice> VirtualDevices
        {
            get { return PluginDevices.Where(p => p.IsVirtualDevice).ToList(); }
        }

        /// <summary>
        /// Returns null when the configurator is not installed (no plug-in info file). The library
        /// path is resolved against the configurator's folder.
        /// </summary>
        public static PluginInfo Load()
        {
            string path = Path.Combine(PluginInfoSpec.FolderName, FileName);
            if (!File.Exists(path))
            {
                _logger.Debug("No plug-in info at {0}", path);
                return null;
            }
            PluginInfo info;
            using (FileStream stream = File.OpenRead(path))
            {
                info = (PluginInfo)new XmlSerializer(typeof(PluginInfo)).Deserialize(stream);
            }
            info.DLLLoadPath = Path.Combine(PluginInfoSpec.FolderName, info.DLLLoadPath);
            _logger.Debug("Plug-in info {0}: path={1}, vers={2}, devices={3}", path, info.DLLLoadPath, info.DLLVersion, info.PluginDevices.Count);
            return info;
        }
    }
}
