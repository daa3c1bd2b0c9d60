// Stand-in for the cloud sync of the account's data. Each item (a file or folder) has its local
// copy in Accounts/<user>/<item> and its server-side copy in <cloud>/<user>/<item>, where the
// folder standing in for the server is the environment variable SYNAPSE_CLOUD_FOLDER, else the
// Cloud folder of the project folder. Copies with different times are a conflict.
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using Ixtelin.Daltevia.Common;

namespace Ixtelin.Storage
{
    public enum DataSyncAction
    {
        NoSyncNeeded,
        Upload,
        Download
    }

    public class DataSyncItemResult
    {
        public string ItemName { get; private set; }
        public DataSyncAction Action { get; private set; }

        public DataSyncItemResult(string itemName, DataSyncAction action)
        {
            ItemName = itemName;
            Action = action;
        }
    }

    public delegate DataSyncAction DataSyncConflictHandler(DataSyncer syncer);

    public class DataSyncer
    {
        private static readonly ILogger _logger = new Log4netLogger(MethodBase.GetCurrentMethod().DeclaringType);

        /// <summary>
        /// Used only when no DataSyncConflict handler is attached: true takes the newer copy,
        /// false leaves both.
        /// </summary>
        public bool AutoDataSync { get; set; }

        /// <summary>
        /// Asked for each item whose two copies differ; LastServerTime and LastLocalTime hold that
        /// item's times.
        /// </summary>
        public event DataSyncConflictHandler DataSyncConflict;

        /// <summary>
        /// Newest write time of the item's server-side copy, DateTime.MinValue when it has none.
        /// </summary>
        public DateTime LastServerTime { get; private set; }

        /// <summary>
        /// Newest write time of the item's local copy, DateTime.MinValue when it has none.
        /// </summary>
        public DateTime LastLocalTime { get; private set; }

        private static string CloudFolder
        {
            get
            {
                return Environment.GetEnvironmentVariable("SYNAPSE_CLOUD_FOLDER")
                    ?? Singleton<MainStorage>.Instance.ProjectSubFolder("Cloud");
            }
        }

        /// <summary>
        /// Syncs the signed-in user's items; results holds the action taken for each.
        /// </summary>
        public void CloudSync(string[] items, out List<DataSyncItemResult> results)
        {
            results = new List<DataSyncItemResult>();
            IxtelinUser user = Singleton<MainStorage>.Instance.CurrentUser;
            if (null == user)
            {
                _logger.Debug("DataSyncer::CloudSync no user signed in");
                return;
            }

            string localFolder = Singleton<MainStorage>.Instance.AccountFolder(user);
            string serverFolder = ServerFolder(user);
            foreach (string item in items)
            {
                string localPath = Path.Combine(localFolder, item);
                string serverPath = Path.Combine(serverFolder, item);
                LastLocalTime = newestWriteTime(localPath);
                LastServerTime = newestWriteTime(serverPath);

                DataSyncAction action = DataSyncAction.NoSyncNeeded;
                if (LastLocalTime != LastServerTime)
                {
                    if (null != DataSyncConflict)
                    {
                        action = DataSyncConflict(this);
                    }
                    else if (AutoDataSync)
                    {
                        action = LastLocalTime > LastServerTime ? DataSyncAction.Upload : DataSyncAction.Download;
                    }
                }

                if (DataSyncAction.Upload == action)
                {
                    replace(localPath, serverPath);
                }
                else if (DataSyncAction.Download == action)
                {
                    replace(serverPath, localPath);
                }
                _logger.Debug("DataSyncer::{0} local={1:yyyy/MM/dd HH:mm:ss}, server={2:yyyy/MM/dd HH:mm:ss}, action={3}", item, LastLocalTime, LastServerTime, action);
                results.Add(new DataSyncItemResult(item, action));
            }
            Singleton<MainStorage>.Instance.SetLastSyncDate(user, DateTime.Now);
        }

        private static string ServerFolder(IxtelinUser user)
        {
            return Path.Combine(CloudFolder, MainStorage.FolderName(user.UserName));
        }

        /// <summary>
        /// Uploads the user's item when its local copy exists and differs from the server-side one.
        /// </summary>
        internal static void Upload(IxtelinUser user, string item)
        {
            string localPath = Path.Combine(Singleton<MainStorage>.Instance.AccountFolder(user), item);
            string serverPath = Path.Combine(ServerFolder(user), item);
            DateTime localTime = newestWriteTime(localPath);
            if (DateTime.MinValue != localTime && localTime != newestWriteTime(serverPath))
            {
                replace(localPath, serverPath);
                _logger.Debug("DataSyncer::Upload {0} of {1}", item, user.UserName);
            }
        }

        /// <summary>
        /// A file's write time, or the newest write time of the files in a folder; to the second,
        /// so a copied file compares equal to its source.
        /// </summary>
        private static DateTime newestWriteTime(string path)
        {
            DateTime newest = DateTime.MinValue;
            if (File.Exists(path))
            {
                newest = File.GetLastWriteTime(path);
            }
            else if (Directory.Exists(path))
            {
                foreach (string file in Directory.EnumerateFiles(path, "*", SearchOption.AllDirectories))
                {
                    DateTime time = File.GetLastWriteTime(file);
                    if (time > newest)
                    {
                        newest = time;
                    }
                }
            }
            return newest == DateTime.MinValue ? newest : newest.AddTicks(-(newest.Ticks % TimeSpan.TicksPerSecond));
        }

        /// <summary>
        /// Makes target a copy of source (file or folder), keeping the files' write times. A source
        /// that does not exist removes the target.
        /// </summary>
        private static void replace(string source, string target)
        {
            if (File.Exists(target))
            {
                File.Delete(target);
            }
            else if (Directory.Exists(target))
            {
                Directory.Delete(target, true);
            }

            if (File.Exists(source))
            {
                Directory.CreateDirectory(Path.GetDirectoryName(target));
                copyFile(source, target);
            }
            else if (Directory.Exists(source))
            {
                Directory.CreateDirectory(target);
                foreach (string dir in Directory.EnumerateDirectories(source, "*", SearchOption.AllDirectories))
                {
                    Directory.CreateDirectory(Path.Combine(target, dir.Substring(source.Length + 1)));
                }
                foreach (string file in Directory.EnumerateFiles(source, "*", SearchOption.AllDirectories))
                {
                    copyFile(file, Path.Combine(target, file.Substring(source.Length + 1)));
                }
            }
        }

        private static void copyFile(string source, string target)
        {
            File.Copy(source, target, true);
            File.SetLastWriteTimeUtc(target, File.GetLastWriteTimeUtc(source));
        }
    }
}
