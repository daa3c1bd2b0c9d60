// Stand-in for the work list that the update client leaves for the updater (another program). It
// is kept in ProductUpdates/WorkList.xml of the project folder, so it survives a restart; the list
// of the run before is kept in ProductUpdates/WorkList.previous.xml. The packages the updater
// installed are recorded in ProductUpdates/Installed.xml.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml.Linq;
using Ixtelin.Daltevia.Common;
using Ixtelin.Storage;

namespace Ixtelin.UpdateClient
{
    public class UpdaterWorkList
    {
        private static readonly object _lock = new object();

        private UpdaterWorkList()
        {
        }

        private static string CurrentPath
        {
            get { return Path.Combine(Singleton<MainStorage>.Instance.ProjectSubFolder("ProductUpdates"), "WorkList.xml"); }
        }

        private static string PreviousPath
        {
            get { return Path.Combine(Singleton<MainStorage>.Instance.ProjectSubFolder("ProductUpdates"), "WorkList.previous.xml"); }
        }

        private static string InstalledPath
        {
            get { return Path.Combine(Singleton<MainStorage>.Instance.ProjectSubFolder("ProductUpdates"), "Installed.xml"); }
        }

        /// <summary>
        /// The work list of the last update run, null when there has been none.
        /// </summary>
        public static UpdaterWorkList Current
        {
            get
            {
                lock (_lock)
                {
                    return File.Exists(CurrentPath) ? new UpdaterWorkList() : null;
                }
            }
        }

        /// <summary>
        /// Starts a run: the current list becomes the previous one and packages the current one.
        /// </summary>
        internal static void Save(RzUpdateList packages)
        {
            lock (_lock)
            {
                if (File.Exists(CurrentPath))
                {
                    File.Copy(CurrentPath, PreviousPath, true);
                }
                write(packages);
            }
        }

        /// <summary>
        /// Drops the packages the updater has not installed yet; the run itself stays recorded.
        /// </summary>
        public static void DiscardPendingUpdates()
        {
            lock (_lock)
            {
                if (File.Exists(CurrentPath))
                {
                    write(new RzUpdateList());
                }
            }
        }

        /// <summary>
        /// Forgets the current and the previous run, so Current is null again.
        /// </summary>
        public static void ResetCurrentAndPrevious()
        {
            lock (_lock)
            {
                File.Delete(CurrentPath);
                File.Delete(PreviousPath);
            }
        }

        /// <summary>
        /// The updater's record of the packages it installed.
        /// </summary>
        internal static void RecordInstalled(RzUpdateList packages)
        {
            lock (_lock)
            {
                XElement installed = File.Exists(InstalledPath) ? XElement.Load(InstalledPath) : new XElement("Installed");
                installed.Add(packages.Select(p => p.ToXml()));
                installed.Save(InstalledPath);
            }
        }

        /// <summary>
        /// The newest recorded install of each manifest.
        /// </summary>
        internal static Dictionary<string, Version> RecordedInstalls()
        {
            var versions = new Dictionary<string, Version>();
            lock (_lock)
            {
                if (!File.Exists(InstalledPath))
                {
                    return versions;
                }
                foreach (RzUpdatePackage package in XElement.Load(InstalledPath).Elements("Package").Select(RzUpdatePackage.FromXml))
                {
                    Version version = new Version(package.Version);
                    Version known;
                    if (!versions.TryGetValue(package.Manifest, out known) || version > known)
                    {
                        versions[package.Manifest] = version;
                    }
                }
            }
            return versions;
        }

        private static void write(RzUpdateList packages)
        {
            new XElement("UpdaterWorkList", packages.Select(p => p.ToXml())).Save(CurrentPath);
        }
    }
}
