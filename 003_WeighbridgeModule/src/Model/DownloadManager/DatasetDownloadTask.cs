using System;
using System.Collections.Generic;
using System.Threading;
using System.ComponentModel;
using GenLib.Utils;
using WeighbridgeModule.Repository;

namespace WeighbridgeModule.Model.DownloadManager
{
    /// <summary>
    /// One downloadable dataset: runs DoWork on a BackgroundWorker, records the persisted
    /// completion time and reports status, count and progress through events.
    /// </summary>
    class DatasetDownloadTask
    {
        private static readonly string LogSource = "DatasetDownloadTask";

        /// <summary>
        /// Setup new instance of Task
        /// </summary>
        public DatasetDownloadTask()
        {
        }

        /// <summary>
        /// Internal name of a task, for referencing databse contains
        /// this name as configuration key.
        /// </summary>
        public string Name { get; set; }

        /// <summary>
        /// User-visible UI name of a task
        /// </summary>
        public string Title { get; set; }

        /// <summary>
        /// Seconds; a start requested sooner than this after the last successful completion is
        /// refused with ErrorOccured.
        /// </summary>
        public int DownloadMinInterval { get; set; } = 10;

        /// <summary>
        /// If a dataset is IsCritical, user must wait after logged in until it
        /// completes, before he can access later screens.
        /// </summary>
        public bool IsCritical { get; set; }

        public bool NeverBeenDownloaded
        {
            get
            {
                return this.LastCompletedTime == DateTime.MinValue;
            }
        }

        /// <summary>
        /// Configuration key under which the last completed time of this task is stored.
        /// </summary>
        private string LastCompletedTimeKey
        {
            get
            {
                return $"DatasetDownloadTask.LastCompletedTime.{this.Name}";
            }
        }

        /// <summary>
        /// When last download completed successfully
        /// </summary>
        public DateTime LastCompletedTime
        {
            // Stored per task Name, so two tasks sharing a Name would share one completion time.
            get { return SessionRepository.GetGenericInfo<DateTime>(this.LastCompletedTimeKey); }
            set { SessionRepository.SetGenericInfo(this.LastCompletedTimeKey, value); }
        }

        /// <summary>
        /// Error message occured in last download.
        /// </summary>
        public string LastError { get; set; }

        /// <summary>
        /// If this is set, it will be called when download worker thread starts.
        /// Normally this will be a function to call Session.Load...().
        /// </summary>
        public Action DoWork { get; set; }

        /// <summary>
        /// If this is set, it will be called to fetch the number of downloaded items
        /// </summary>
        public Func<int> DoGetDownloadedCount { get; set; }

        private int _downloadedCount = -1;
        /// <summary>
        /// Returns the numbers of downloaded items. If no item, or non-numeric data type,
        /// or DoGetDownloadedCount is not set, it always returns -1.
        /// </summary>
        public event EventHandler DownloadCountUpdated;
        public int DownloadedCount
        {
            get => this._downloadedCount;
            // Raises DownloadCountUpdated only on a real change; the value starts at -1, meaning
            // not yet known.
            protected set
            {
                if (value == this._downloadedCount) { return; }

                this._downloadedCount = value;
                this.DownloadCountUpdated?.Invoke(this, EventArgs.Empty);
            }
        }

        /// <summary>
        /// Raised when some progress has been made on a download operation,
        /// which currently gets raised when a Session.Load...() completes.
        /// </summary>
        public event EventHandler<ProgressChangedEventArgs> ProgressChanged;
        protected void ReportProgress(string msg, int percentage)
        {
            ProgressChangedEventArgs arg = new ProgressChangedEventArgs()
            {
                Message = msg,
                Percentage = percentage
            };

            this.ProgressChanged?.Invoke(this, arg);
        }

        /// <summary>
        /// Start download in background thread
        /// </summary>
        public void StartDownload()
        {
            // Status is set to Downloading before the worker starts, so a second call while one is
            // running does nothing.
            if (this.Status == DownloadStatus.Downloading) { return; }

            DateTime lastCompleted = this.LastCompletedTime;
            if (lastCompleted != DateTime.MinValue)
            {
                if ((DateTime.Now - this.LastCompletedTime).TotalSeconds < this.DownloadMinInterval)
                {
                    this.LastError = $"The minimum download interval is {this.DownloadMinInterval} seconds, please try again later.";
                    this.Status = DownloadStatus.ErrorOccured;
                    return;
                }
            }

            this.Status = DownloadStatus.Downloading;
            this.LastError = null;

            if (this.DoWork == null)
            {
                // A task without DoWork counts as finished at once, but LastCompletedTime is not
                // set, so NeverBeenDownloaded stays true.
                this.Status = DownloadStatus.Completed;
                return;
            }

            // The previous worker has finished, because Downloading returned above, so it can be
            // replaced.
            if (this.m_worker != null) { this.m_worker.Dispose(); }

            this.m_worker = new BackgroundWorker();
            this.m_worker.WorkerSupportsCancellation = true;
            // A download cancelled while it ran ends as cancelled, not as completed.
            this.m_worker.DoWork += (a, b) => { this.DoWork(); b.Cancel = ((BackgroundWorker)a).CancellationPending; };
            this.m_worker.RunWorkerCompleted += this.OnWorkerRunCompleted;
            this.m_worker.RunWorkerAsync();
        }

        /// <summary>
        /// Signcal Work thread to cancel work when possible. It doesn't block.
        /// </summary>
        public void CancelDownload()
        {
            if (this.m_worker != null && this.m_worker.IsBusy)
            {
                this.m_worker.CancelAsync();
            }
        }

        private void OnWorkerRunCompleted(object sender, RunWorkerCompletedEventArgs e)
        {
            try
            {
                if (this.DoGetDownloadedCount != null)
                {
                    this.DownloadedCount = this.DoGetDownloadedCount();
                }
                // Reading Result rethrows any exception thrown in DoWork, or throws when the work was
                // cancelled, sending control to the catch below, which is why it comes after the
                // count is read.
                object result = e.Result; // this will raise exception if there were any errors.

                this.LastCompletedTime = DateTime.Now;
                this.LastError = null;

                this.Status = DownloadStatus.Completed;
            }
            catch (Exception ex)
            {
                ex = Shared.FindInnerMostException(ex);
                Logger.Error(LogSource, $"Error occured: {ex.Message}");
                this.LastError = ex.Message;

                // A failure after an earlier success shows Warning, since cached data still
                // exists; with no earlier success it shows ErrorOccured.
                if (this.LastCompletedTime > DateTime.MinValue)
                {
                    this.Status = DownloadStatus.Warning;
                }
                else
                {
                    this.Status = DownloadStatus.ErrorOccured;
                }
            }

            // Set on success and on failure, so the auto re-download interval also paces retries
            // after errors.
            this.LastDownloadAttempt = DateTime.Now;
        }

        private BackgroundWorker m_worker = null;
        protected BackgroundWorker Worker
        {
            get { return this.m_worker; }
        }

        private DownloadStatus m_status;
        public DownloadStatus Status
        {
            get { return this.m_status; }
            private set
            {
                if (this.m_status == value) { return; }

                this.m_status = value;
                this.StatusChanged?.Invoke(this, EventArgs.Empty);
            }
        }

        public event EventHandler StatusChanged;

        /// <summary>
        /// How frequently it will re-download (in seconds)
        /// </summary>
        public int AutoReDownloadIntervalSec { get; set; } = 10;

        /// <summary>
        /// If > AutoReDownloadIntervalSec, re-download.
        /// </summary>
        public DateTime LastDownloadAttempt { get; protected set; } = DateTime.MinValue;

        /// <summary>
        /// If True, task should auto re-download after AutoReDownloadIntervalSec
        /// </summary>
        public bool AutoReDownload { get; set; }

        /// <summary>
        /// Return a user-visible string of current status
        /// </summary>
        /// <returns></returns>
        public virtual string GetStatusText()
        {
            string str = "Unknown";
            switch (this.Status)
            {
                case DownloadStatus.Pending:
                    {
                        str = "Pending...";
                        break;
                    }
                case DownloadStatus.Downloading:
                    {
                        str = "Downloading...";
                        break;
                    }
                case DownloadStatus.Completed:
                    {
                        if (this.DownloadedCount >= 0)
                        {
                            str = $"Downloaded {this.DownloadedCount} items at {this.LastCompletedTime}";
                        }
                        else
                        {
                            str = $"Downloaded at {this.LastCompletedTime}";
                        }
                        break;
                    }
                case DownloadStatus.Warning:
                    {
                        str = $"Using cached data downloaded at {this.LastCompletedTime}. (Last download failed: {this.LastError})";
                        break;
                    }
                case DownloadStatus.ErrorOccured:
                    {
                        str = $"Download failed: {this.LastError}";
                        break;
                    }
                default:
                    {
                        break;
                    }
            }
            return str;
        }

        /// <summary>
        /// Downloads one page of at most count items starting at offset; hasMore reports whether
        /// further pages exist.
        /// </summary>
        public delegate List<T> DoDownloadDelegate<T>(int offset, int count, out bool hasMore);
        public delegate void DoSaveDataDelegate<T>(List<T> items);

        /// <summary>
        /// Download all items in pages of 1000, doDownloadOnePage is the function to download 
        /// one page, and doSaveData is the function to save all downloaded data.
        /// 
        /// If error occurs during downloading, it retries in 5 sec for
        /// a maximum of 10 times. If exceed this limit, exception is raised and download
        /// process aborts.
        /// </summary>
        /// <typeparam name="T"></typeparam>
        /// <param name="doDownloadOnePage"></param>
        /// <param name="doSaveData"></param>
        protected void PagedDownload<T>(DoDownloadDelegate<T> doDownloadOnePage, DoSaveDataDelegate<T> doSaveData)
        {
            // Shared paging loop: pages of 1000 and at most 10 failed attempts in total, each
            // followed by a 5 s pause.
            if (this.Worker.CancellationPending) { return; }

            Logger.Info(LogSource, "Downloading all items from server...");

            DateTime startTime = DateTime.Now;

            int itemCount = 0;

            int maxCount = 1000;

            int currentOffset = 0;

            bool hasMore = true;
            int retryCount = 0;

            while (!this.Worker.CancellationPending && hasMore)
            {
                currentOffset = itemCount;
                List<T> tList = null;
                string strOpResult = null;
                try
                {
                    tList = doDownloadOnePage(currentOffset, maxCount, out hasMore);
                }
                catch (System.Exception ex)
                {
                    // Error occured: Try again with error message.
                    retryCount++;
                    strOpResult = ex.Message;    // save the error message.
                    string message = $"Error: \"{strOpResult}\". Retry in 5 sec... ({retryCount}/10)";
                    Logger.Error(LogSource, message);
                    this.ReportProgress(message, -1);
                }

                if (retryCount >= 10)
                {
                    Logger.Error(LogSource, $"Failed too many times ({retryCount} of 10), aborting.");
                    throw new ApplicationException($"Failed {retryCount} times: {strOpResult}");
                }

                if (this.Worker.CancellationPending) { break; }

                if (!string.IsNullOrEmpty(strOpResult))
                {
                    System.Threading.Thread.Sleep(5000);
                }
                else
                {
                    itemCount = itemCount + tList.Count;
                    // An empty page ends the loop even when hasMore is true, so it cannot request
                    // the same empty range forever.
                    hasMore = hasMore && tList.Count > 0;
                    doSaveData(tList);
                    // Counts only this run, so for a task that calls PagedDownload twice the value
                    // resets at the start of the second call.
                    this.DownloadedCount = itemCount;
                    this.ReportProgress($"Downloaded {itemCount} items...", -1);
                }
            }

            TimeSpan elapsed = DateTime.Now - startTime;

            if (!hasMore)
            {
                Logger.Info(LogSource, $"All data downloaded, {itemCount} in total, took {elapsed.TotalSeconds:0.0} sec.");
            }
            else if (this.Worker.CancellationPending)
            {
                Logger.Info(LogSource, $"Download cancelled, {itemCount} items downloaded, took {elapsed.TotalSeconds:0.0} sec.");
            }
            else
            {
                Logger.Info(LogSource, $"Download aborted for unknown reason, {itemCount} items downloaded, took {elapsed.TotalSeconds:0.0} sec.");
            }
        }
    }

    /// <summary>
    /// Event raised by Download task on dataset updating
    /// </summary>
    class ProgressChangedEventArgs : EventArgs
    {
        public ProgressChangedEventArgs() : base()
        {
        }

        /// <summary>
        /// Message to display to user
        /// </summary>
        public string Message { get; set; }

        /// <summary>
        /// Ranges from 0-100 when progress is known, or -1 if progress is uncertain.
        /// </summary>
        public int Percentage { get; set; }
    }
}
