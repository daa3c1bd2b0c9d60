/*
 * Writes a Modules.xml next to the test assembly with four entries, then loads them through the
 * ModuleManager singleton. The test checks which entries become loaded modules and the order of
 * the Init and Shutdown calls that RecordingModule logs. Dispose removes the file after each test.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Ixtelin.Daltevia.Common;
using Ixtelin.Daltevia.UI;
using Ixtelin.Daltevia.UISDK;
using Xunit;

namespace Synapse.Tests
{
    /// <summary>
    /// The one class in this assembly deriving directly from ModuleBase, so the module host loads
    /// it from this DLL. It records its calls in the AppDomain, which copies of this DLL share.
    /// </summary>
    public class RecordingModule : ModuleBase
    {
        /// <summary>
        /// This is set in Init and used by Shutdown both to tag its log entry and to decide whether
        /// to throw.
        /// </summary>
        private string _name;

        public static List<string> Calls
        {
            get
            {
                // The list is created on first access, and later reads return the same stored
                // list.
                if (AppDomain.CurrentDomain.GetData("ModuleCalls") == null)
                {
                    AppDomain.CurrentDomain.SetData("ModuleCalls", new List<string>());
                }
                return (List<string>)AppDomain.CurrentDomain.GetData("ModuleCalls");
            }
        }

        public override void Init(IModuleController controller, ModuleInfo info)
        {
            _name = info.ModuleName;
            // The second value logs whether the controller handed in is the ModuleManager itself;
            // the test expects True.
            Calls.Add(string.Format("Init {0} {1}", _name, controller is ModuleManager));
        }

        public override void Shutdown()
        {
            Calls.Add("Shutdown " + _name);
            if (_name == "Throwing")
            {
                throw new InvalidOperationException("module failed to shut down");
            }
        }
    }

    public class ModuleManagerTests : IDisposable
    {
        private readonly string _modulesFile = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Modules.xml");
        private readonly string _copyFolder = Path.Combine(Path.GetTempPath(), "synapse-module-" + Guid.NewGuid().ToString("N"));

        public void Dispose()
        {
            // Deleting the file keeps later tests from loading these entries.
            File.Delete(_modulesFile);
        }

        private static string entry(string name, string path)
        {
            return string.Format("<ModuleInfo><ModuleName>{0}</ModuleName><DLLLoadPath>{1}</DLLLoadPath></ModuleInfo>", name, path);
        }

        [Fact]
        public void InstalledModulesLoadOnceAndShutDownInReverseOrder()
        {
            string thisDll = typeof(RecordingModule).Assembly.Location;
            // The log4net assembly holds no ModuleBase subclass, so its entry should load nothing.
            string noModuleDll = typeof(log4net.LogManager).Assembly.Location;
            Directory.CreateDirectory(_copyFolder);
            // Copying the DLL gives a second path to the same module code, under a different
            // module name.
            string secondDll = Path.Combine(_copyFolder, "SecondModule.dll");
            File.Copy(thisDll, secondDll);
            File.WriteAllText(_modulesFile, "<UIModuleStorage><Modules>" +
                entry("First", thisDll) + entry("FirstAgain", thisDll) + entry("NoModule", noModuleDll) + entry("Throwing", secondDll) +
                "</Modules></UIModuleStorage>");
            // The log lives in the AppDomain and outlasts earlier tests, so it is cleared first.
            RecordingModule.Calls.Clear();

            ModuleManager manager = Singleton<ModuleManager>.Instance;
            manager.InitInstalledModuleList();
            manager.LoadAllModules();

            // Tracing the entries: First loads; FirstAgain points to the same DLL and is not
            // loaded again; NoModule has no module; Throwing loads from the copy. That leaves
            // First and Throwing.
            Assert.Equal(new[] { "First", "Throwing" }, manager.LoadedModules.Select(m => m.ModuleInfo.ModuleName));
            Assert.Equal(new[] { "Init First True", "Init Throwing True" }, RecordingModule.Calls);

            manager.ShutdownAll();

            // Shutdown runs in reverse load order. The exception from Throwing neither escapes
            // ShutdownAll nor stops First from shutting down.
            Assert.Equal(new[] { "Init First True", "Init Throwing True", "Shutdown Throwing", "Shutdown First" }, RecordingModule.Calls);
        }
    }
}
