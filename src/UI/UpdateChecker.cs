/*
 * Runs update checks on one background worker and reports each batch of results back to the thread
 * that constructed the checker. Callers queue requests through CheckForUpdates, and a timer may
 * also wake the worker, which sleeps on an auto-reset event until the queue has items and then
 * drains it while holding a process-wide mutex. Each request registers products and device PIDs
 * with the shared RzUpdate singleton and appends what it finds to one list per drain. That list is
 * posted through the captured SynchronizationContext and raised as UpdateCheckCompleted. A
 * manual-reset event lets Pause and Resume hold the worker at fixed checkpoints, and Shutdown
 * stops the timer and joins the worker.
 */
using System;
using System.Collections;
using System.ComponentModel;
using System.Linq;
using System.Reflection;

using System.Threading;
using System.Windows.Forms;

using Ixtelin.UpdateClient;
using Ixtelin.Daltevia.Common;
using Ixtelin.Storage;

using Ixtelin.Daltevia.UISDK;

namespace Ixtelin.Daltevia.UI
{
    /// <summary>
    /// One queued request: the category chooses which checks the worker runs, and userData is read
    /// as an RzDevice for installConfigurator and is otherwise only copied into the completion
    /// args.
    /// </summary>
    public class UpdateCheckWorkItem
    {
        public UpdateCategory category { get; set; } = UpdateCategory.unknown;
        public object userData { get; set; } = null;

        public UpdateCheckWorkItem(object ud, UpdateCategory cat)
        {
            category = cat;
            userData = ud;
        }
    }

    public class UpdateChecker
    {
        static readonly ILogger _logger = new Log4netLogger(MethodBase.GetCurrentMethod().DeclaringType);


        /// <summary>
        /// PID that installConfigurator compares against the device's PID and that
        /// getBootLoaderUpdates registers for updates.
        /// </summary>
        private const uint IXTELIN_BOOTLOADER_PID = 0x1105;

        public event EventHandler<UpdateCheckCompleteEventArgs> UpdateCheckCompleted;

        /// <summary>
        /// Wakes the worker when the queue has been empty; being auto-reset, one Set releases one
        /// wait, and a Set made while nobody waits stays pending until the next wait.
        /// </summary>
        private AutoResetEvent updateCheckEvent = new AutoResetEvent(false);
        /// <summary>
        /// Starts signalled, meaning not paused; Pause resets it so the worker blocks at its next
        /// wait on it, and Resume sets it again.
        /// </summary>
        private ManualResetEvent updateCheckPauseEvent = new ManualResetEvent(true);
        /// <summary>
        /// Set by the worker in its finally block when its loop ends; Shutdown waits on it.
        /// </summary>
        private ManualResetEvent updatecheckCompleted = new ManualResetEvent(false);

        /// <summary>
        /// Static, so it is shared by every UpdateChecker in the process and drains of two
        /// instances never overlap; a Mutex is owned by a thread, so the worker that takes it is
        /// also the thread that releases it.
        /// </summary>
        private static Mutex updateCheckMutex = new Mutex();

        /// <summary>
        /// Completion events are posted here, so handlers run on the constructing thread when that
        /// thread has a context such as a Windows Forms UI thread.
        /// </summary>
        private SynchronizationContext sc = null;

        /// <summary>
        /// -1 is Timeout.Infinite; passed to the timer it disables firing.
        /// </summary>
        private long _period = -1;
        /// <summary>
        /// The synchronized wrapper makes single Enqueue, Dequeue, Peek and Count calls
        /// thread-safe; compound check-then-act steps lock SyncRoot.
        /// </summary>
        private Queue updateCheckWorkQueue = Queue.Synchronized(new Queue());
        /// <summary>
        /// True while the worker drains the queue; while it is set, timer ticks and new requests do
        /// not signal the event, and UnregisterAllUpdates and PurgeInstallsNotFinished do nothing.
        /// </summary>
        public bool isBusy = false;
        private bool _isPaused = false;

        private System.Threading.Timer updateCheckTimer = null;

        /// <summary>
        /// Results of the current drain; replaced with a new list at the start of each drain and
        /// appended to by both lookup helpers.
        /// </summary>
        private RzUpdateList __pendingUpdates = null;

        Common.WorkerThread UpdateCheckThread = null;

        public UpdateChecker()
        {
            initialize();
        }

        /// <summary>
        /// Period is in milliseconds and is passed to SetFireInterval after the worker is started.
        /// </summary>
        public UpdateChecker(long period)
        {
            initialize();
            SetFireInterval(period);
        }

        private void initialize()
        {
            // The context is captured here, so the checker must be constructed on the thread that
            // should receive completion events.
            sc = SynchronizationContext.Current;

            // The worker thread starts at once, before any request is queued, and waits for its
            // first signal.
            UpdateCheckThread = new Common.WorkerThread(this, UpdateCheckThreadProc, UpdateCheckProgressHandler, UpdateCheckCompleteHandler);
            UpdateCheckThread.WorkerSupportsCancellation = true;
            UpdateCheckThread.RunASync();
        }

        //
        // The Updater's internal update checker can be paused if in the middle of an update
        // or if main thread is updating the UI.
        //
        public bool isPaused
        {
            get { return _isPaused; }
        }

        /// <summary>
        /// Uses the period as both due time and repeat interval: 60000 gives a first tick after one
        /// minute and then one every minute, and -1 stops the timer; later calls only retune the
        /// existing timer.
        /// </summary>
        public void SetFireInterval(long period)
        {
            _period = period;
            if (null == updateCheckTimer)
            {
                updateCheckTimer = new System.Threading.Timer(UpdateCheckTimerProc, this, _period, _period);
            }
            else
            {
                updateCheckTimer.Change(_period, _period);
            }
        }

        /// <summary>
        /// Runs on a thread-pool thread and queues no work item, so a tick only wakes the worker,
        /// which acts solely on items already in the queue.
        /// </summary>
        private void UpdateCheckTimerProc(Object state)
        {
            if (!isBusy)
            {
                updateCheckEvent.Set();
            }
        }

        //
        // Check if there are pending updates
        //
        private bool updatesAreReady
        {
            get
            {
                // False for a null or empty list; it reads the list gathered over the whole drain,
                // not only the current request.
                return !(null == pendingUpdates || 0 == pendingUpdates.Count);
            }
        }

        //
        // A list of updates found by the update checker
        //
        private RzUpdateList pendingUpdates
        {
            get { return __pendingUpdates; }
            set { __pendingUpdates = value; }
        }

        //
        // Check for updates
        //   Queues up a work item and fires the event signal
        //
        public bool CheckForUpdates(object userData, UpdateCategory category)
        {
            // Returns true only when the request was queued; false means it was refused for a
            // category mismatch or the enqueue threw. With forceUpdates at the head, another
            // forceUpdates is queued behind it, but ConfiguratorWantsUpdates is refused.
            bool result = false;

            try
            {
                // A request is accepted only if the queue is empty or its category matches the
                // item at the head; a different category is dropped rather than queued. The count
                // and peek are made under the queue's lock, so the worker cannot empty the queue
                // between them.
                lock (updateCheckWorkQueue.SyncRoot)
                {
                    if ((0 == updateCheckWorkQueue.Count) || (category == ((UpdateCheckWorkItem)updateCheckWorkQueue.Peek()).category))
                    {
                        UpdateCheckWorkItem wq = new UpdateCheckWorkItem(userData, category);
                        updateCheckWorkQueue.Enqueue(wq);

                        // While the worker is busy, its inner loop picks the new item up without a
                        // signal.
                        if (!isBusy)
                        {
                            updateCheckEvent.Set();
                        }
                        result = true;
                    }
                }
            }
            catch (Exception ex)
            {
                _logger.Debug("{0}: Failed to add item to work queue: {1}", MethodBase.GetCurrentMethod().Name, ex);
            }

            return result;
        }

        //
        // Pause the update checker from checking for more updates
        //
        public void Pause()
        {
            // A second call does nothing; the worker finishes the step it is in and stops at its
            // next pause checkpoint.
            if (!isPaused)
            {
                _logger.Debug("{0}: Pausing", MethodBase.GetCurrentMethod().Name);
                updateCheckPauseEvent.Reset();
                _isPaused = true;
            }
        }

        //
        // Resume checking for updates
        //
        public void Resume()
        {
            if (isPaused)
            {
                _logger.Debug("{0}: Resuming", MethodBase.GetCurrentMethod().Name);
                // Releases a worker blocked at any pause checkpoint.
                updateCheckPauseEvent.Set();
                _isPaused = false;
            }
        }

        //
        // Shut down the update checker thread
        //
        public void Shutdown()
        {
            // Disposed first so no tick can signal the worker during shutdown.
            if (null != updateCheckTimer)
            {
                updateCheckTimer.Dispose();
                updateCheckTimer = null;
            }

            _logger.Debug("{0}: Cancelling the update checker thread", MethodBase.GetCurrentMethod().Name);
            UpdateCheckThread.Cancel();

            _logger.Debug("{0}: Resume the thread", MethodBase.GetCurrentMethod().Name);
            // A paused worker would never reach its cancellation check, so the pause is lifted
            // after cancelling.
            Resume();

            // release the thread
            _logger.Debug("{0}: Unblock the thread", MethodBase.GetCurrentMethod().Name);
            // Wakes a worker waiting on an empty queue so it can see the cancellation.
            updateCheckEvent.Set();

            _logger.Debug("{0}: Wait for thread to complete", MethodBase.GetCurrentMethod().Name);

            // Returns once the worker's finally block runs; a request already in progress
            // completes first, because cancellation is checked only between requests.
            updatecheckCompleted.WaitOne();
            while (UpdateCheckThread.IsBusy)
            {
                // Pumps this thread's message queue while the worker object still reports busy, so
                // messages posted to this thread during the wait are processed.
                Application.DoEvents();
            }
            _logger.Debug("{0}: Disposing of the update checker thread", MethodBase.GetCurrentMethod().Name);

            UpdateCheckThread.Dispose();
            UpdateCheckThread = null;

            _logger.Debug("{0}: Completed", MethodBase.GetCurrentMethod().Name);
        }

        void UpdateCheckProgressHandler(object sender, ProgressChangedEventArgs e)
        {
            _logger.Debug("{0}: Progress: {1}", MethodBase.GetCurrentMethod().Name, e.ProgressPercentage);
        }

        void UpdateCheckCompleteHandler(object sender, RunWorkerCompletedEventArgs e)
        {
            _logger.Debug("{0}: Completed", MethodBase.GetCurrentMethod().Name);
        }

        void UpdateCheckThreadProc(object sender, DoWorkEventArgs e)
        {
            // The name labels this thread in debuggers and in log output.
            Thread.CurrentThread.Name = String.Format("UpdateCheckerThread ({0})", Thread.CurrentThread.ManagedThreadId);

            UpdateCheckCompleteEventArgs args = new UpdateCheckCompleteEventArgs();
            WorkerThread wt = UpdateCheckThread;

            // Each pass gathers into a list and posts an args object of its own, so the next pass
            // leaves the ones posted to the interface thread alone.
            pendingUpdates = new RzUpdateList();

            try
            {
                UpdateCategory category;
                Object ud;

                // Cleared so Shutdown blocks until this run of the loop ends.
                updatecheckCompleted.Reset();

                // loop again, but now we are trapping on an event
                while (!wt.CancellationPending)
                {
                    _logger.Debug("{0}: Waiting to be signaled to begin checking for updates", MethodBase.GetCurrentMethod().Name);
                    // Work queued while the last drain was finishing saw isBusy and signalled
                    // nothing, so the worker waits only when the queue is empty.
                    if (0 == updateCheckWorkQueue.Count)
                    {
                        updateCheckEvent.WaitOne();
                    }
                    if (0 < updateCheckWorkQueue.Count)
                    {
                        // Shutdown also sets the event, so a wake-up may be a cancellation; queued
                        // items are then left unprocessed.
                        if (wt.CancellationPending)
                            break;

                        pendingUpdates = new RzUpdateList();
                        // Reset so the posted args carry the category and userData of the last
                        // item dequeued in this drain: two forceUpdates items with userData A and
                        // B produce one event with B and the combined results of both checks.
                        category = UpdateCategory.unknown;
                        ud = null;

                        _logger.Debug("{0}: Blocking for other threads", MethodBase.GetCurrentMethod().Name);
                        // Taken once for the whole drain and released once after it.
                        updateCheckMutex.WaitOne();

                        while ((0 < updateCheckWorkQueue.Count) && !wt.CancellationPending)
                        {
                            // While this is true, timer ticks and CheckForUpdates do not signal,
                            // and items added meanwhile are taken by this inner loop.
                            isBusy = true;

                            _logger.Debug("{0}: Busy now", MethodBase.GetCurrentMethod().Name);
                            _logger.Debug("{0}: Waiting for un-pause signal", MethodBase.GetCurrentMethod().Name);
                            // A paused worker takes no further item until Resume.
                            updateCheckPauseEvent.WaitOne();

                            UpdateCheckWorkItem wq = updateCheckWorkQueue.Dequeue() as UpdateCheckWorkItem;
                            category = wq.category;
                            ud = wq.userData;

                            _logger.Debug("{0}: No longer paused", MethodBase.GetCurrentMethod().Name);

                            // An error ends only this request; the drain goes on.
                            try
                            {
                                switch (wq.category)
                                {
                                    case UpdateCategory.forceUpdates:
                                        {
                                            _logger.Debug("{0}: Category: {1}", MethodBase.GetCurrentMethod().Name, wq.category);
                                            getPendingUpdates();
                                        }
                                        break;

                                    case UpdateCategory.installConfigurator:
                                        {
                                            _logger.Debug("{0}: Category: {1}", MethodBase.GetCurrentMethod().Name, wq.category);
                                            RzDevice d = wq.userData as RzDevice;
                                            // Here userData must be an RzDevice; any other value makes
                                            // d null and the request ends in the catch handler below.
                                            if (IXTELIN_BOOTLOADER_PID == d.PID)
                                            {
                                                getBootLoaderUpdates();
                                            }
                                            else
                                            {
                                                getPendingUpdates();
                                            }
                                        }
                                        break;

                                    //
                                    // No category included in the workitem?
                                    //
                                    case UpdateCategory.ConfiguratorWantsUpdates:
                                    // unknown, ConfiguratorWantsUpdates, UpdaterCheckTimerExpired
                                    // and any other value all land here.
                                    default:
                                        {
                                            _logger.Debug("{0}: Category: {1} (default)", MethodBase.GetCurrentMethod().Name, wq.category);
                                            getPendingUpdates();

                                            // If main update categories are not ready, then check for new bootloading stuff...
                                            if (!updatesAreReady)
                                            {
                                                _logger.Debug("{0}: Waiting for un-pause signal", MethodBase.GetCurrentMethod().Name);
                                                updateCheckPauseEvent.WaitOne();
                                                _logger.Debug("{0}: No longer paused", MethodBase.GetCurrentMethod().Name);
                                                getBootLoaderUpdates();
                                            }
                                        }
                                        break;
                                }
                            }
                            catch (Exception ex)
                            {
                                _logger.Debug("{0}: Request failed: {1}", MethodBase.GetCurrentMethod().Name, ex);
                            }

                            _logger.Debug("{0}: Waiting for un-pause signal", MethodBase.GetCurrentMethod().Name);
                            // A pause raised during the request holds the worker here before it
                            // takes the next item.
                            updateCheckPauseEvent.WaitOne();
                            _logger.Debug("{0}: No longer paused", MethodBase.GetCurrentMethod().Name);
                        }

                        args = new UpdateCheckCompleteEventArgs();
                        args.pendingUpdates = pendingUpdates;
                        args.category = category;
                        args.userData = ud;

                        _logger.Debug("{0}: send asynchronous event to main thread", MethodBase.GetCurrentMethod().Name);
                        // Post returns without waiting, so the worker may start the next drain
                        // before the handlers run.
                        sc.Post(new SendOrPostCallback(callCallback), args);

                        // Cleared before the mutex is released, so new requests signal the event
                        // again.
                        isBusy = false;
                        updateCheckMutex.ReleaseMutex();
                    }
                }
            }
            catch (Exception ex)
            {
                // An error of one request is handled in the drain; anything else leaves the loop
                // and the worker stops.
                _logger.Debug("{0}: Got exception: {1}", MethodBase.GetCurrentMethod().Name, ex.Message);
            }
            finally
            {
                // Runs however the loop ends, by cancellation or by exception, so Shutdown's wait
                // returns.
                updatecheckCompleted.Set();
            }
        }

        //
        // called from events in the main thread
        //  this posts the event information to the host (main thread)
        //
        private void callCallback(object state)
        {
            _logger.Debug("{0}: Calling callback on main thread", MethodBase.GetCurrentMethod().Name);
            // Runs on the captured context's thread.
            UpdateCheckCompleteEventArgs args = state as UpdateCheckCompleteEventArgs;

            OnUpdateCheckThreadCompleted(args);
        }

        //
        // Event called from the host (main thread)
        //
        protected virtual void OnUpdateCheckThreadCompleted(UpdateCheckCompleteEventArgs e)
        {
            _logger.Debug("{0}: publishing event", MethodBase.GetCurrentMethod().Name);

            // Copied to a local so an unsubscribe on another thread between the null test and the
            // call cannot leave a null delegate.
            EventHandler<UpdateCheckCompleteEventArgs> handler = UpdateCheckCompleted;
            if (null != handler) handler(this, e);
        }

        /// <summary>
        /// Rebuilds the shared RzUpdate registrations for the bootloader PID alone, so
        /// registrations left by an earlier getPendingUpdates are gone; pendingUpdates is only
        /// appended to, so results already gathered stay. With no bootloader item attached, nothing
        /// is registered or added.
        /// </summary>
        private void getBootLoaderUpdates()
        {
            _logger.Debug("{0}: UpdateChecker::Refresh BOOTLOADER PIDs", MethodBase.GetCurrentMethod().Name);

            Singleton<RzUpdate>.Instance.UnregisterAllUpdates();

            IxtelinHIDList rzHiddev = new IxtelinHIDList();
            if (rzHiddev.BootLoaderItems.Count > 0)
            {
                _logger.Debug("{0}: Waiting for un-pause signal", MethodBase.GetCurrentMethod().Name);
                updateCheckPauseEvent.WaitOne();
                _logger.Debug("{0}: No longer paused", MethodBase.GetCurrentMethod().Name);

                // install all...
                Singleton<RzUpdate>.Instance.RegisterForDeviceUpdatesByPid((int)IXTELIN_BOOTLOADER_PID);

                RzUpdateList Updates = new RzUpdateList();

                _logger.Debug("{0}: Waiting for un-pause signal", MethodBase.GetCurrentMethod().Name);
                updateCheckPauseEvent.WaitOne();
                _logger.Debug("{0}: No longer paused", MethodBase.GetCurrentMethod().Name);

                bool bUpdatesAreReady = Singleton<RzUpdate>.Instance.CheckForUpdates(ref Updates);
                if (Updates.Count > 0)
                {
                    // Appended, not assigned, so results from earlier requests of the drain are
                    // kept.
                    pendingUpdates.AddRange(Updates);
                    _logger.Debug("{0}: UpdateChecker::UpdatesReady, count={1}", MethodBase.GetCurrentMethod().Name, pendingUpdates.Count);
                }
                else
                {
                    _logger.Debug("{0}: UpdateChecker::UpdatesReady --- false", MethodBase.GetCurrentMethod().Name);
                }
            }
        }

        /// <summary>
        /// Registers the application, the common configuration component, each attached device PID
        /// and each eligible virtual device, then runs one check and appends its results to
        /// pendingUpdates.
        /// </summary>
        private void getPendingUpdates()
        {
            Version currentDalteviaVersion = Assembly.GetExecutingAssembly().GetName().Version;
            string dalteviaManifest = Properties.Settings.Default.DalteviaManifestName;

            // Four-part version string: version 2.3.1705.12 yields "2.3.1705.12".
            string s = String.Format("{0}.{1}.{2}.{3}", currentDalteviaVersion.Major, currentDalteviaVersion.Minor, currentDalteviaVersion.Build, currentDalteviaVersion.Revision);

            _logger.Debug("{0}: Waiting for un-pause signal", MethodBase.GetCurrentMethod().Name);
            updateCheckPauseEvent.WaitOne();
            _logger.Debug("{0}: No longer paused", MethodBase.GetCurrentMethod().Name);

            // The shared registrations are cleared first, so each call starts from an empty set
            // rather than adding to the previous one.
            Singleton<RzUpdate>.Instance.UnregisterAllUpdates();
            Singleton<RzUpdate>.Instance.RegisterForProductUpdates("Daltevia");

            // Let's tell RzUpdate the installed version...1.0.17XXX
            Singleton<RzUpdate>.Instance.AddInstalledModuleVersion(dalteviaManifest, s);

            if (Singleton<CommonConfigLoader>.Instance.IsInstalled)
            {
                Singleton<RzUpdate>.Instance.AddInstalledModuleVersion(Properties.Settings.Default.CommonConfigManifestName, Singleton<CommonConfigLoader>.Instance.DLLVersion);
            }

            IxtelinHIDList rzHiddev = new IxtelinHIDList();
            _logger.Debug("{0}: UpdateChecker::IxtelinHIDList, PID count={1}", MethodBase.GetCurrentMethod().Name, rzHiddev.DistinctPIDs.Count());
            // Every distinct attached PID is registered whether or not the configuration knows the
            // device; known devices also register their external manifests.
            foreach (ushort pidVal in rzHiddev.DistinctPIDs)
            {
                uint pid = pidVal;

                PluginDevice dev = Singleton<CommonConfigLoader>.Instance.FindDevice(pid);
                if (null != dev)
                {
                    dev.RegisterExternalManifests();
                }

                Singleton<RzUpdate>.Instance.RegisterForDeviceUpdatesByPid((int)pid);
            }

            if (Singleton<CommonConfigLoader>.Instance.IsLoaded)
            {
                foreach (PluginDevice dev in Singleton<CommonConfigLoader>.Instance.PluginInfo.VirtualDevices)
                {
                    // Only virtual devices set to install automatically or already installed are
                    // considered; an installed version is reported only when both manifest name
                    // and version are non-empty.
                    if (dev.AutomaticInstall || dev.IsInstalled)
                    {
                        if (dev.IsInstalled && !string.IsNullOrEmpty(dev.ManifestName) && !string.IsNullOrEmpty(dev.InstallVersion))
                        {
                            Singleton<RzUpdate>.Instance.AddInstalledModuleVersion(dev.ManifestName, dev.InstallVersion);
                        }

                        if (null != dev.ExternalManifests)
                        {
                            dev.RegisterExternalManifests();
                        }

                        int pid = (int)dev.PID;
                        // A PID already registered from the device list is not registered again.
                        if (!rzHiddev.DistinctPIDs.Contains((ushort)pid))
                        {
                            Singleton<RzUpdate>.Instance.RegisterForDeviceUpdatesByPid(pid);
                        }
                    }
                }
            }

            _logger.Debug("{0}: Waiting for un-pause signal", MethodBase.GetCurrentMethod().Name);
            // Last checkpoint before the lookup, so a pause raised during registration holds the
            // worker here.
            updateCheckPauseEvent.WaitOne();
            _logger.Debug("{0}: No longer paused", MethodBase.GetCurrentMethod().Name);

            RzUpdateList Updates = new RzUpdateList();
            bool bUpdatesAreReady = Singleton<RzUpdate>.Instance.CheckForUpdates(ref Updates);
            if (Updates.Count > 0)
            {
                pendingUpdates.AddRange(Updates);
                _logger.Debug("{0}: UpdateChecker::UpdatesReady, count={1}", MethodBase.GetCurrentMethod().Name, pendingUpdates.Count);
            }
            else
            {
                _logger.Debug("{0}: UpdateChecker::UpdatesReady --- false", MethodBase.GetCurrentMethod().Name);
            }
        }

        public void UnregisterAllUpdates()
        {
            // Skipped while a drain is running, since the worker registers and checks against the
            // same shared RzUpdate instance; the caller gets no sign that the call was skipped.
            if (!isBusy)
            {
                Singleton<RzUpdate>.Instance.UnregisterAllUpdates();
            }
        }

        //
        // Kill off any and all partial installs
        //
        public void PurgeInstallsNotFinished()
        {
            // Also does nothing while a drain is running, with no sign to the caller.
            if (!isBusy)
            {
                Singleton<RzUpdate>.Instance.PurgeInstallsNotFinished();
            }
        }
    }
}
