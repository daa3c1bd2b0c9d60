// Stand-in for the account and cloud service client. There is no server: sign-in accepts any
// non-empty user name and remembers it as the last login, the account's data lives in
// <LocalApplicationData>/Ixtelin/Synapse/Accounts/<user>, device reports are kept in a file per
// account, and the licence query always refuses. Server pushes (token refresh failure) never come.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net.NetworkInformation;
using System.Reflection;
using System.Threading;
using System.Xml.Linq;
using Ixtelin.Daltevia.Common;
using Ixtelin.UpdateClient;

namespace Ixtelin.Storage
{
    public enum Storage_Project
    {
        IxtelinGenie
    }

    public enum AccountStatus
    {
        Online,
        OfflineConfigOnly,
        OfflineNoConfig
    }

    public enum NetworkStatus
    {
        Down,
        Up
    }

    public enum AsyncUploadCompletedStatus
    {
        Success,
        InProgress
    }

    public class IxtelinUser
    {
        public string UserName { get; private set; }
        public AccountStatus Status { get; set; }
        public bool OfflineMode { get; set; }
        /// <summary>
        /// Empty: there is no server behind this stand-in.
        /// </summary>
        public string ServerIP { get; set; }

        public IxtelinUser(string userName)
        {
            UserName = userName;
            Status = AccountStatus.Online;
            OfflineMode = false;
            ServerIP = string.Empty;
        }
    }

    public class PIDNotSupportedEventArgs : EventArgs
    {
        public uint VID { get; private set; }
        public uint PID { get; private set; }

        public PIDNotSupportedEventArgs(uint vid, uint pid)
        {
            VID = vid;
            PID = pid;
        }
    }

    public class TosConsentResponse
    {
        public bool HasConsent { get; set; }
        public string Scope { get; set; }
    }

    /// <summary>
    /// The remembered last login: one line with the user name in Accounts/LastLogin.txt.
    /// </summary>
    public static class IxtelinLogins
    {
        private static string FilePath
        {
            get { return Path.Combine(Singleton<MainStorage>.Instance.ProjectSubFolder("Accounts"), "LastLogin.txt"); }
        }

        public static void ResetLastLogin()
        {
            if (File.Exists(FilePath))
            {
                File.Delete(FilePath);
            }
        }

        internal static void Save(string userName)
        {
            File.WriteAllText(FilePath, userName);
        }

        /// <summary>
        /// The remembered user name, or null when there is none.
        /// </summary>
        internal static string Load()
        {
            if (!File.Exists(FilePath))
            {
                return null;
            }
            string name = File.ReadAllText(FilePath).Trim();
            return name.Length > 0 ? name : null;
        }
    }

    public class MainStorage
    {
        private const int WM_USER_NETWORK_STATUS = 1043;
        private const int LICENSE_QUERY_DONE = 1003;
        private const int LICENSE_RESULT_NOT_LICENSED = 1;

        private static readonly ILogger _logger = new Log4netLogger(MethodBase.GetCurrentMethod().DeclaringType);

        private readonly object _lock = new object();
        private readonly List<IntPtr> _networkWindows = new List<IntPtr>();
        private Thread _upload;

        public event Action<IxtelinUser> LoginComplete;
        public event Action<IxtelinUser> LogoutBegin;
        public event Action LogoutComplete;
        public event Action CheckTOSConsent;
        public event Action<PIDNotSupportedEventArgs> PIDNotSupportedEvent;
#pragma warning disable 0067
        // No server, so no token to refresh and no consent request pushed: never raised.
        public event Action TokenRefreshingFailed;
        public event Action NeedUserConsent;
#pragma warning restore 0067

        public IxtelinUser CurrentUser { get; private set; }

        public bool NetworkIsUp
        {
            get { return NetworkInterface.GetIsNetworkAvailable(); }
        }

        private MainStorage()
        {
        }

        public void Initialize(Storage_Project project)
        {
            _logger.Debug("MainStorage::Initialize {0}, folder={1}", project, ProjectFolder());
            ProjectSubFolder("Accounts");
        }

        /// <summary>
        /// Waits for a running profile upload to finish.
        /// </summary>
        public void Shutdown()
        {
            _logger.Debug("MainStorage::Shutdown");
            lock (_lock)
            {
                _networkWindows.Clear();
            }
            Thread upload = _upload;
            if (null != upload)
            {
                upload.Join();
            }
        }

        public string ProjectFolder()
        {
            string folder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Ixtelin", "Synapse");
            Directory.CreateDirectory(folder);
            return folder;
        }

        public string ProjectSubFolder(string name)
        {
            string folder = Path.Combine(ProjectFolder(), name);
            Directory.CreateDirectory(folder);
            return folder;
        }

        /// <summary>
        /// The folder holding the local copy of the user's data (created).
        /// </summary>
        internal string AccountFolder(IxtelinUser user)
        {
            string folder = Path.Combine(ProjectSubFolder("Accounts"), FolderName(user.UserName));
            Directory.CreateDirectory(folder);
            return folder;
        }

        internal static string FolderName(string userName)
        {
            foreach (char c in Path.GetInvalidFileNameChars())
            {
                userName = userName.Replace(c, '_');
            }
            return userName;
        }

        /// <summary>
        /// Signs in with no server: any user name that is not empty after trimming is accepted and
        /// the password is not checked. The user is remembered as the last login.
        /// </summary>
        public bool Login(string userName, string password)
        {
            string name = (userName ?? string.Empty).Trim();
            if (name.Length == 0)
            {
                _logger.Debug("MainStorage::Login refused an empty user name");
                return false;
            }
            signIn(name);
            return true;
        }

        /// <summary>
        /// Signs the remembered user in again; false when there is none.
        /// </summary>
        public bool TryLastLogin()
        {
            string name = IxtelinLogins.Load();
            if (null == name)
            {
                _logger.Debug("MainStorage::TryLastLogin no last login");
                return false;
            }
            signIn(name);
            return true;
        }

        private void signIn(string name)
        {
            IxtelinUser user = new IxtelinUser(name);
            AccountFolder(user);
            IxtelinLogins.Save(name);
            CurrentUser = user;
            _logger.Debug("MainStorage::Login user={0}", name);

            LoginComplete?.Invoke(user);
            CheckTOSConsent?.Invoke();
        }

        public void Logout()
        {
            IxtelinUser user = CurrentUser;
            if (null == user)
            {
                return;
            }
            _logger.Debug("MainStorage::Logout user={0}", user.UserName);
            LogoutBegin?.Invoke(user);
            CurrentUser = null;
            LogoutComplete?.Invoke();
        }

        /// <summary>
        /// Signing in is the consent, so a signed-in user has it.
        /// </summary>
        public TosConsentResponse GetTOSConsent()
        {
            return new TosConsentResponse { HasConsent = null != CurrentUser, Scope = "TermsOfService" };
        }

        /// <summary>
        /// The time of the user's last CloudSync, DateTime.MinValue when there was none.
        /// </summary>
        public DateTime GetLastSyncDate()
        {
            IxtelinUser user = CurrentUser;
            if (null == user)
            {
                return DateTime.MinValue;
            }
            string path = Path.Combine(AccountFolder(user), "LastSync.txt");
            DateTime date;
            if (File.Exists(path) && DateTime.TryParse(File.ReadAllText(path).Trim(), null, DateTimeStyles.RoundtripKind, out date))
            {
                return date;
            }
            return DateTime.MinValue;
        }

        internal void SetLastSyncDate(IxtelinUser user, DateTime date)
        {
            File.WriteAllText(Path.Combine(AccountFolder(user), "LastSync.txt"), date.ToString("o"));
        }

        public void RegisterForNetworkStatus(IntPtr hWnd)
        {
            lock (_lock)
            {
                if (!_networkWindows.Contains(hWnd))
                {
                    _networkWindows.Add(hWnd);
                }
            }
        }

        public void UnRegisterForNetworkStatus(IntPtr hWnd)
        {
            lock (_lock)
            {
                _networkWindows.Remove(hWnd);
            }
        }

        /// <summary>
        /// Posts WM_USER_NETWORK_STATUS with the current NetworkStatus as WParam to each registered
        /// window.
        /// </summary>
        public void NotifyStatusUpDown()
        {
            NetworkStatus status = NetworkIsUp ? NetworkStatus.Up : NetworkStatus.Down;
            List<IntPtr> windows;
            lock (_lock)
            {
                windows = new List<IntPtr>(_networkWindows);
            }
            foreach (IntPtr hWnd in windows)
            {
                Interop.PostMessage(hWnd, WM_USER_NETWORK_STATUS, new IntPtr((int)status), IntPtr.Zero);
            }
        }

        /// <summary>
        /// Adds the devices to the account's device list. A device whose PID has no package in the
        /// update catalogue raises PIDNotSupportedEvent.
        /// </summary>
        public void RegisterPlugin(List<RzDevice> devices)
        {
            if (!changeAccountDevices(devices, true))
            {
                return;
            }
            foreach (RzDevice device in devices)
            {
                if (Singleton<RzUpdate>.Instance.CatalogueLacksPid(device.PID))
                {
                    _logger.Debug("MainStorage::PID not supported VID={0:X4}, PID={1:X4}", device.VID, device.PID);
                    PIDNotSupportedEvent?.Invoke(new PIDNotSupportedEventArgs(device.VID, device.PID));
                }
            }
        }

        /// <summary>
        /// Removes the devices from the account's device list.
        /// </summary>
        public void RegisterUnPlug(List<RzDevice> devices)
        {
            changeAccountDevices(devices, false);
        }

        /// <summary>
        /// Adds the devices to, or removes them from, the signed-in user's device list
        /// (PluggedDevices.txt); false when nobody is signed in.
        /// </summary>
        private bool changeAccountDevices(List<RzDevice> devices, bool plugged)
        {
            IxtelinUser user = CurrentUser;
            if (null == user)
            {
                return false;
            }
            lock (_lock)
            {
                string path = Path.Combine(AccountFolder(user), "PluggedDevices.txt");
                List<string> kept = File.Exists(path) ? File.ReadAllLines(path).ToList() : new List<string>();
                foreach (RzDevice device in devices)
                {
                    string line = deviceLine(device);
                    kept.Remove(line);
                    if (plugged)
                    {
                        kept.Add(line);
                    }
                }
                File.WriteAllLines(path, kept);
            }
            return true;
        }

        /// <summary>
        /// "VID PID HANDLE" in hex, as in the attached-devices file.
        /// </summary>
        private static string deviceLine(RzDevice device)
        {
            return string.Format("{0:X4} {1:X4} {2:X}", device.VID, device.PID, device.Handle);
        }

        /// <summary>
        /// InProgress while a profile upload runs.
        /// </summary>
        public AsyncUploadCompletedStatus IsAsyncUploadCompleted()
        {
            Thread upload = _upload;
            return null != upload && upload.IsAlive ? AsyncUploadCompletedStatus.InProgress : AsyncUploadCompletedStatus.Success;
        }

        /// <summary>
        /// Uploads the signed-in user's profiles (the Devices item) to the cloud on a thread of
        /// its own, which the process waits for before it exits; nobody signed in: nothing.
        /// </summary>
        public void PushUserProfilesAsync()
        {
            IxtelinUser user = CurrentUser;
            if (null == user)
            {
                _logger.Debug("MainStorage::PushUserProfilesAsync no user signed in");
                return;
            }
            _upload = new Thread(() =>
            {
                try
                {
                    DataSyncer.Upload(user, "Devices");
                }
                catch (Exception ex)
                {
                    _logger.Error(ex, "MainStorage::PushUserProfilesAsync failed");
                }
            });
            _upload.Start();
        }

        /// <summary>
        /// Stands in for the licence server and always refuses: the response at responsePath lists
        /// each App of the request (COP/AppList/App/AppID) with a non-zero ResultCode. Returns 1003,
        /// the status of an answered query.
        /// </summary>
        public int LicenseInfoGet(string requestPath, string responsePath)
        {
            XDocument request = XDocument.Load(requestPath);
            XElement appList = new XElement("AppList");
            foreach (XElement app in request.Root.Elements("AppList").Elements("App"))
            {
                appList.Add(new XElement("App",
                    new XElement("AppID", (string)app.Element("AppID")),
                    new XElement("ResultCode", LICENSE_RESULT_NOT_LICENSED)));
            }
            new XDocument(new XDeclaration("1.0", "utf-8", "yes"), new XElement("COP", appList)).Save(responsePath);
            _logger.Debug("MainStorage::LicenseInfoGet refused {0} app(s)", appList.Elements().Count());
            return LICENSE_QUERY_DONE;
        }
    }
}
