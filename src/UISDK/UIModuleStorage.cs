using System;
using System.Collections.ObjectModel;
using System.IO;
using System.Reflection;
using System.Xml.Serialization;
using Ixtelin.Daltevia.Common;

namespace Ixtelin.Daltevia.UISDK
{
    /// <summary>
    /// The list of installed modules, kept in Modules.xml beside the program.
    /// </summary>
    public class UIModuleStorage
    {
        private static readonly ILogger _logger = new Log4netLogger(MethodBase.GetCurrentMethod().DeclaringType);

        private const string FileName = "Modules.xml";

        public ObservableCollection<ModuleInfo> Modules { get; set; } = new ObservableCollection<ModuleInfo>();

        /// <summary>
        /// Reads the modules file; when there is none the list is empty.
        /// </summary>
        public static UIModuleStorage Load()
        {
            string path = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, FileName);
            if (!File.Exists(path))
            {
                _logger.Debug("No modules file at {0}", path);
                return new UIModuleStorage();
            }
            using (FileStream stream = File.OpenRead(path))
            {
                var storage = (UIModuleStorage)new XmlSerializer(typeof(UIModuleStorage)).Deserialize(stream);
                _logger.Debug("{0} module(s) listed in {1}", storage.Modules.Count, path);
                return storage;
            }
        }
    }
}
