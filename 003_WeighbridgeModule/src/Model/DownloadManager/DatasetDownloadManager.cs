/*
 * Builds a fixed list of download tasks, starts them all, and runs a one second timer that
 * restarts tasks whose re-download interval has passed. Only critical tasks forward their
 * StatusChanged event, which is raised again on the main thread. AllCriticalAreReady tells callers
 * whether every critical dataset has completed at least once. CancelAll stops both the running
 * tasks and the timer.
 */
using System;
using System.Collections.Generic;
using System.Threading;

using GenLib.Utils;
using WeighbridgeModule.Repository;

namespace WeighbridgeModule.Model.DownloadManager
{
    class DatasetDownloadManager
    {
        private static readonly string LogSource = "DatasetDownloadManager";

        public event EventHandler StatusChanged;

        /// <summary>
        /// Created by StartAll and disposed by CancelAll.
        /// </summary>
        private Timer m_redownloadTimer = null;

        /// <summary>
        /// Saves a reference to the session object.
        /// </summary>
        internal Session Session { get; private set; }

        /// <summary>
        /// Create the manager, which will download all required
        /// datasets after a user logs on.
        /// </summary>
        /// <param name="session"></param>
        public DatasetDownloadManager(Session session)
        {
            this.Session = session;
            this.Items = new List<DatasetDownloadTask>();
            // Each plain task pairs a Session loader with a row count of the matching SQLite
            // table, which the base task reads once the work ends.
            this.Items.Add(new DatasetDownloadTask()
            {
                Name = "ContainerTypes",
                Title = "Container types",
                IsCritical = true,
                DoWork = () => { this.Session.LoadContainerTypes(true); },
                DoGetDownloadedCount = () => { return SQLiteDb.Conn.Table<ContainerType>().Count(); }
            });
            this.Items.Add(new DatasetDownloadTask()
            {
                Name = "WasteTypes",
                Title = "Waste types",
                IsCritical = true,
                DoWork = () => { this.Session.LoadWasteTypes(true); },
                DoGetDownloadedCount = () => { return SQLiteDb.Conn.Table<WasteType>().Count(); }
            });
            this.Items.Add(new DatasetDownloadTask()
            {
                Name = "Vendors",
                Title = "Vendors (Haulers and Sub-locations)",
                IsCritical = true,
                DoWork = () => { this.Session.LoadVendors(true); },
                DoGetDownloadedCount = () => { return SQLiteDb.Conn.Table<Vendor>().Count(); }
            });
            // Prices are fetched again every 3600 seconds, one hour after the last attempt.
            this.Items.Add(new DatasetDownloadTask()
            {
                Name = "Prices",
                Title = "Price data",
                IsCritical = true,
                AutoReDownload = true,
                AutoReDownloadIntervalSec = 3600,
                DoWork = () => { this.Session.LoadPrices(); },
                DoGetDownloadedCount = () => { return SQLiteDb.Conn.Table<BillingInfo>().Count(); }
            });
            // Kept in a field as well as in Items, so that BookingDownloader can return it.
            this.m_bookingDownloader = new BookingDatasetDownloader(this.Session)
            {
                Name = "Bookings",
                Title = "Bookings",
                IsCritical = false
            };
            this.Items.Add(this.m_bookingDownloader);
            // Routes are fetched again every 43200 seconds, twelve hours, over a window from
            // SearchBookingsInLastDays days before today up to today.
            this.Items.Add(new DatasetDownloadTask()
            {
                Name = "Routes",
                Title = "Routes",
                IsCritical = false,
                AutoReDownload = true,
                AutoReDownloadIntervalSec = 43200,
                DoWork = () =>
                {
                    DateTime start = DateTime.Today.AddDays(-Program.Settings.SearchBookingsInLastDays);
                    DateTime end = DateTime.Today;

                    this.Session.LoadRouteSummaryList("", start, end, true);
                },
                DoGetDownloadedCount = () => { return SQLiteDb.Conn.Table<RouteSummary>().Count(); }
            });
            // This task reads its own re-download settings in its constructor.
            this.Items.Add(new TruckDatasetDownloader(this.Session)
            {
                Name = "Trucks",
                Title = "Trucks",
                IsCritical = false
            });
            this.m_customerDownloader = new CustomerDatasetDownloader(this.Session)
            {
                Name = "Customers",
                Title = "Customers",
                IsCritical = false
            };
            // Kept in a field as well as in Items, so that CustomerDownloader can return it.
            this.Items.Add(this.m_customerDownloader);
            this.Items.Add(new WasteInventoryDatasetDownloader(this.Session)
            {
                Name = "WasteInventory",
                Title = "Waste inventory",
                IsCritical = false
            });
            // The lambda captures this local, so the first Suburbs run passes false and every
            // later run of this manager passes true.
            bool firstTime = true;
            this.Items.Add(new DatasetDownloadTask()
            {
                Name = "Suburbs",
                Title = "Suburbs",
                IsCritical = false,
                DoWork = () =>
                {
                    if (firstTime)
                    {
                        this.Session.LoadSuburbs(false);
                        firstTime = false;
                    }
                    else
                    {
                        this.Session.LoadSuburbs(true);
                    }
                },
                DoGetDownloadedCount = () => { return SQLiteDb.Conn.Table<Suburb>().Count(); }
            });

            // Non-critical tasks do not raise the manager's StatusChanged.
            foreach (DatasetDownloadTask task in this.Items)
            {
                if (task.IsCritical)
                {
                    task.StatusChanged += this.Item_StatusChanged;
                }
            }
        }

        private void Item_StatusChanged(object sender, EventArgs e)
        {
            // StartDownload can change a task's status from the timer's thread-pool thread, so the
            // event is marshalled to the main thread before listeners see it.
            ThreadMarshaller.InvokeOnMainThread(StatusChanged, this, EventArgs.Empty);
        }

        public List<DatasetDownloadTask> Items { get; }

        /// <summary>
        /// Start all downloads
        /// </summary>
        public void StartAll()
        {
            Logger.Info(LogSource, $"Starting all downloads...");
            foreach (DatasetDownloadTask task in this.Items)
            {
                Logger.Info(LogSource, $"Starting \"{task.Title}\"...");
                // StartDownload returns at once. A task that completed less than
                // DownloadMinInterval seconds ago refuses to start and moves to ErrorOccured
                // instead.
                task.StartDownload();
            }
            // The timer starts only after every task has been started.
            this.StartAutoReDownload();
        }

        /// <summary>
        /// Cancel ALL downloads
        /// </summary>
        public void CancelAll()
        {
            Logger.Info(LogSource, $"Cancelling all downloads...");
            foreach (DatasetDownloadTask task in this.Items)
            {
                Logger.Info(LogSource, $"Cancelling \"{task.Title}\"...");
                task.CancelDownload();
            }
            this.StopAutoReDownload();
        }

        /// <summary>
        /// Start the AutoReDownload Thread
        /// </summary>
        private void StartAutoReDownload()
        {
            // The first tick comes after 1 second, and later ticks follow every second.
            this.m_redownloadTimer = new System.Threading.Timer(this.OnAutoReDownloadCallback, null, 1000, 1000);
            Logger.Info(LogSource, $"Auto download thread started.");
        }

        /// <summary>
        /// Heart-beat: call on every 1 seconds
        /// </summary>
        /// <param name="state"></param>
        private void OnAutoReDownloadCallback(object state)
        {
            // AutoReDownloadThread cycle, check every task, see if needs to re-download
            foreach (DatasetDownloadTask task in this.Items)
            {
                if (!task.AutoReDownload) { continue; }
                if (task.AutoReDownloadIntervalSec <= 0) { continue; }
                // LastDownloadAttempt is set only when a run ends, so a task is not restarted
                // before its first run finishes.
                if (task.LastDownloadAttempt == DateTime.MinValue) { continue; }

                TimeSpan elapsed = DateTime.Now - task.LastDownloadAttempt;
                // A Prices run that ended at 10:00:00 is restarted at the first tick at or after
                // 11:00:00. Failed runs count as attempts too, and a task that is still
                // downloading ignores the call.
                if (elapsed.TotalSeconds >= task.AutoReDownloadIntervalSec)
                {
                    Logger.Info(LogSource, $"Task \"{task.Name}\" last download was {elapsed.TotalSeconds} sec ago. Need to re-download.");
                    task.StartDownload();
                }
            }
        }

        /// <summary>
        /// Stop the AutoReDownload Thread
        /// </summary>
        private void StopAutoReDownload()
        {
            if (this.m_redownloadTimer != null)
            {
                // Disposing stops further ticks, but a tick that is already running can still
                // finish.
                this.m_redownloadTimer.Dispose();
            }
            this.m_redownloadTimer = null;
            Logger.Info(LogSource, $"Auto download thread STOPPED.");
        }

        public bool AllCriticalAreReady
        {
            get
            {
                // Ready means no critical task has a zero LastCompletedTime. A critical task that
                // failed now but completed before still counts as ready.
                return (this.Items.Find(item => item.IsCritical && item.NeverBeenDownloaded) == null);
            }
        }

        private CustomerDatasetDownloader m_customerDownloader;
        public CustomerDatasetDownloader CustomerDownloader
        {
            get { return this.m_customerDownloader; }
        }

        private BookingDatasetDownloader m_bookingDownloader;
        public BookingDatasetDownloader BookingDownloader
        {
            get { return this.m_bookingDownloader; }
        }
    }
}
