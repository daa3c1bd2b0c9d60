/*
 * Pairs a module's stored description with the instance created from its DLL; the module manager
 * builds one per successfully loaded DLL and finds it again by the description's load path.
 */
#region Using Directives


using Ixtelin.Daltevia.UISDK;
using System.Xml.Serialization;

#endregion

namespace Ixtelin.Daltevia.UI
{
    public class IxtelinModule
    {
        private ModuleInfo _moduleInfo;
        private ModuleBase _moduleBase;
        private uint _refCount; 

        public IxtelinModule(ModuleInfo info, ModuleBase moduleBase)
        {
            ModuleInfo = info;
            ModuleBase = moduleBase;
            RefCount = 0;
        }

        public ModuleInfo ModuleInfo { get { return _moduleInfo; } set { _moduleInfo = value; } }

        /// <summary>
        /// Excluded from XML serialization along with RefCount, so only ModuleInfo is written and
        /// the live instance is not.
        /// </summary>
        [XmlIgnore]
        public ModuleBase ModuleBase { get { return _moduleBase; } set { _moduleBase = value; } }

        [XmlIgnore]
        public uint RefCount { get { return _refCount; } set { _refCount = value; } }
    }
}
