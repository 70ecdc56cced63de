/*
 * Fetches the whole waste inventory in a single call and saves it through SessionRepository. It
 * retries every 5 seconds and gives up on the tenth failure. The task always re-downloads itself,
 * at an interval taken from the settings in minutes.
 */
using System;
using System.Collections.Generic;
using GenLib.Utils;
using WeighbridgeModule.Repository;
using System.Threading;

namespace WeighbridgeModule.Model.DownloadManager
{
    class WasteInventoryDatasetDownloader : DatasetDownloadTask
    {
        private static readonly string LogSource = "WasteInventoryDatasetDownloader";

        public WasteInventoryDatasetDownloader(Session session)
        {
            this.AutoReDownload = true;
            // A setting of 30 minutes gives 1800 seconds.
            this.AutoReDownloadIntervalSec = Program.Settings.WasteInventoryAutoDownloadIntervalMin * 60;
            this.Session = session;
            this.DoWork += this.DownloadWasteInventory;
        }

        public Session Session { get; private set; }

        private void DownloadWasteInventory()
        {
            if (this.Worker.CancellationPending) { return; }

            Logger.Info(LogSource, "Downloading Waste Inventory from server...");

            DateTime startTime = DateTime.Now;

            int itemCount = 0;

            int retryCount = 0;

            // The loop exists only to retry. The first successful call saves the inventory and
            // returns.
            while (!this.Worker.CancellationPending)
            {
                List<WasteInventory> inventories = null;
                string strOpResult = null;
                try
                {
                    inventories = this.Session.Service.GetWasteInventory();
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

                // On the tenth failure the exception leaves DoWork, and the base task records it
                // as LastError.
                if (retryCount >= 10)
                {
                    Logger.Error(LogSource, $"Failed too many times ({retryCount} of 10), aborting.");
                    throw new ApplicationException($"Failed {retryCount} times: {strOpResult}");
                }

                // Checked before the sleep, so a cancel stops a retry without waiting 5 seconds.
                if (this.Worker.CancellationPending) { break; }

                if (!string.IsNullOrEmpty(strOpResult))
                {
                    Thread.Sleep(5000);
                }
                else
                {
                    SessionRepository.SaveWasteInventory(inventories);
                    // The count is the size of the list received, not a count read from the store.
                    this.DownloadedCount = inventories.Count;
                    this.ReportProgress($"Downloaded {this.DownloadedCount} items...", -1);
                    // Returning here skips the timing log below, so that log is written only when
                    // the loop ends through cancellation.
                    return;
                }
            }

            TimeSpan elapsed = DateTime.Now - startTime;

            if (this.Worker.CancellationPending)
            {
                Logger.Info(LogSource, $"Download cancelled, {itemCount} Waste Inventory downloaded, took {elapsed.TotalSeconds:0.0} sec.");
            }
            else
            {
                Logger.Info(LogSource, $"Download aborted for unknown reason, {itemCount} Waste Inventory downloaded, took {elapsed.TotalSeconds:0.0} sec.");
            }
        }
    }
}
