#region Using Directives

using System;
using System.Windows;
using System.Reflection;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Diagnostics;

using Ixtelin.Daltevia.UISDK;
using Ixtelin.Daltevia.Common;

#endregion

namespace Ixtelin.Daltevia.UI
{
    public sealed class ModuleManager : Singleton<ModuleManager>, IModuleController
    {
        #region Private Members

        private static readonly ILogger _logger = new Log4netLogger(MethodInfo.GetCurrentMethod().DeclaringType);
        private ObservableCollection<ModuleInfo> _installedModuleInfo;
        private List<IxtelinModule> _loadedModules = new List<IxtelinModule>();

        #endregion

        #region Constructor/Destructor

        internal ModuleManager()
        {
            _installedModuleInfo = new ObservableCollection<ModuleInfo>();
        }

        #endregion

        #region IModuleController Members

        /// <summary>
        /// This method alerts the user - ideally as an unobtrusive "make the tray application blink" sort of method...
        /// </summary>
        void IModuleController.AlertUser()
        {
            MessageBox.Show("Alerting User");
        }

        #endregion

        #region Public Methods

        /// <summary>
        /// This method loads the list of installed modules from the data structure.
        /// </summary>
        public void InitInstalledModuleList()
        {
            // Replaces the whole collection, so this must run before LoadAllModules or that loop
            // sees the empty list set in the constructor.
            _installedModuleInfo = UIModuleStorage.Load().Modules;
        }

        /// <summary>
        /// This property is a read-only property providing access to the list of loaded modules.
        /// </summary>
        public List<IxtelinModule> LoadedModules
        {
            // Hands out the live list, so callers that add or remove entries change what
            // findLoadedModule and ShutdownAll see.
            get { return _loadedModules; }
        }

        /// <summary>
        /// This method searches the list of loaded modules for the one specified.  
        /// </summary>
        private IxtelinModule findLoadedModule(ModuleInfo mi)
        {
            return LoadedModules.FirstOrDefault(p => p.ModuleInfo.DLLLoadPath == mi.DLLLoadPath);
        }

        /// <summary>
        /// This method loads the specified module as described by the ModuleInfo object. 
        /// </summary>
        private IxtelinModule loadModule(ModuleInfo mi)
        {
            // A module already loaded from the same DLL path is returned as is, so loading twice
            // never constructs or initialises it again.
            IxtelinModule rm = findLoadedModule(mi);

            if (rm != null)
            {
                return rm;
            }

            try
            {
                string versionString = "unknown";
                // The version is only used for the log line, so any failure reading it leaves
                // "unknown" and loading continues.
                try
                {
                    FileVersionInfo fileInfo = FileVersionInfo.GetVersionInfo(mi.DLLLoadPath);
                    versionString = fileInfo.FileVersion;
                }
                catch
                {
                    // ignored
                }
                _logger.Debug("Load DLL, name={0}, vers={1}, path={2}",mi.ModuleName, versionString, mi.DLLLoadPath);
                var asm = Assembly.LoadFrom(mi.DLLLoadPath);
                var types = asm.GetTypes();

                // Only a class whose direct base type is ModuleBase qualifies; a class deriving
                // from it through an intermediate class is skipped. With several matches, the
                // first in GetTypes order wins.
                var type = types.FirstOrDefault(t => t.BaseType == typeof(ModuleBase));
                if (type == null)
                {
                    string message = String.Format("Module {0} does not have any classes derived from ModuleBase.", mi.DLLLoadPath);
                    _logger.Debug(message);
                    return null;
                }
                
                // we always load a type of moduleBase...
                ModuleBase moduleInstance = type.GetConstructor(Type.EmptyTypes).Invoke(null) as ModuleBase;

                rm = new IxtelinModule(mi, moduleInstance);
                rm.ModuleBase.Init(this, mi);

                // The module joins the list only after Init returns without throwing, so a module
                // whose constructor or Init fails is never tracked or shut down.
                LoadedModules.Add(rm);
            }
            catch (Exception ex)
            {
                // Every failure, including a missing parameterless constructor or a type that
                // cannot be loaded, is logged at debug level and reported as null to the caller.
                string message = String.Format("Module {0} load error - {1} ", mi.ModuleName, ex.Message);
                _logger.Debug(message);
                return null;
            }
            return rm;
        }

        /// <summary>
        /// This method loads all modules specified in the ModuleInfo array. 
        /// </summary>
        public void LoadAllModules()
        {
            foreach (ModuleInfo mi in _installedModuleInfo)
            {
                // we don't want to check return values here - if the load fails we move on to the next module 
                // and log an error.
                loadModule(mi);
            }
        }

        /// <summary>
        /// This method calls the Shutdown method for every loaded module. 
        /// </summary>
        public void ShutdownAll()
        {
            // Walks backwards so modules shut down in the reverse of their load order. Entries are
            // not removed, so the list still holds every module afterwards.
            for (var i = LoadedModules.Count - 1; i >= 0; i--)
                ShutdownModule(LoadedModules[i]);
        }

        /// <summary>
        /// This method calls the Shutdown method on the specified module. 
        /// </summary>
        public void ShutdownModule(IxtelinModule module)
        {
            // A throwing Shutdown is logged and swallowed, so one module cannot stop the rest of
            // ShutdownAll.
            try
            {
                _logger.Debug("Calling Module Shutdown on {0}", module.ModuleInfo.ModuleName);
                module.ModuleBase.Shutdown();
            }
            catch (Exception ex)
            {
                _logger.Debug("Calling Module Shutdown on {0} caused an exception: {1}", module.ModuleInfo.ModuleName, ex.ToString());
            }
            finally
            {
                _logger.Debug("Returned from Module.Shutdown on {0}", module.ModuleInfo.ModuleName);
            }
        }

        #endregion

    }
}
