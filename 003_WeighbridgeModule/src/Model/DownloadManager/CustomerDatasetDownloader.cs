/*
 * Downloads customers changed since a stored timestamp, in pages of 1000, saving each page to
 * CustomerRepository and moving the timestamp forward. The loop runs as the base task's DoWork on
 * its BackgroundWorker and checks Worker.CancellationPending between pages. LatestUpdatedTime is
 * read and written through SessionRepository, so calling ResetLatestUpdatedTime makes the next run
 * start from DateTime.MinValue and fetch every customer again.
 */
using System;
using System.Collections.Generic;
using GenLib.Utils;
using WeighbridgeModule.Repository;
using System.Threading;

namespace WeighbridgeModule.Model.DownloadManager
{
    class CustomerDatasetDownloader : DatasetDownloadTask
    {
        private static readonly string LogSource = "CustomerDatasetDownloader";

        public CustomerDatasetDownloader(Session session)
        {
            this.Session = session;
            // DoWork is the base task's Action, which StartDownload runs on a background worker.
            this.DoWork += GetAllCustomers;
        }

        public Session Session { get; private set; }

        public DateTime LatestUpdatedTime
        {
            get { return SessionRepository.GetGenericInfo<DateTime>("CustomerLatestUpdatedTime"); }
            set { SessionRepository.SetGenericInfo("CustomerLatestUpdatedTime", value); }
        }

        /// <summary>
        /// Reset all downloaded information, so next time when we load customers, it will pull all data from server.
        /// </summary>
        public void ResetLatestUpdatedTime()
        {
            LatestUpdatedTime = DateTime.MinValue;
        }

        /// <summary>
        /// Get all customers since latest downloaded time
        /// </summary>
        private void GetAllCustomers()
        {
            if (this.Worker.CancellationPending) { return; }

            Logger.Info(LogSource, "Downloading all customers from server...");

            DateTime startTime = DateTime.Now;

            // The run keeps one starting timestamp even though LatestUpdatedTime moves during the
            // run, so the offsets below always page through the same query.
            DateTime startTimestamp = LatestUpdatedTime;

            int itemCount = 0;

            int maxCount = 1000;

            int currentOffset = 0;

            bool hasMore = true;

            DateTime latestDownloadTimeFound = DateTime.MinValue;

            int retryCount = 0;

            while (!this.Worker.CancellationPending && hasMore)
            {
                // The offset is the number of items received so far: after two full pages it is
                // 2000.
                currentOffset = itemCount;
                List<Customer> customers = null;
                string strOpResult = null;
                try
                {
                    customers = this.Session.Service.GetCustomers(startTimestamp, currentOffset, maxCount, out hasMore);
                }
                catch (Exception ex)
                {
                    // Error occured: Try again with error message.
                    retryCount++;
                    strOpResult = ex.Message;
                    string message = $"Error: \"{strOpResult}\". Retry in 5 sec... ({retryCount}/10)";
                    Logger.Error(LogSource, message);
                    this.ReportProgress(message, -1);
                }

                // The count is not reset after a successful page, so ten failures anywhere in the
                // run abort it.
                if (retryCount >= 10)
                {
                    Logger.Error(LogSource, $"Failed too many times ({retryCount} of 10), aborting.");
                    // The exception leaves DoWork, and the base task's completion handler records
                    // it as LastError.
                    throw new ApplicationException($"Failed {retryCount} times: {strOpResult}");
                }

                // Cancellation is checked before the 5 second sleep, so a cancel does not wait for
                // it.
                if (this.Worker.CancellationPending) { break; }

                if (!string.IsNullOrEmpty(strOpResult))
                {
                    Thread.Sleep(5000);
                }
                else
                {
                    itemCount = itemCount + customers.Count;
                    // An empty page ends the loop even if the server reports more, so the same
                    // offset is not requested again and again.
                    hasMore = hasMore && customers.Count > 0;

                    //Save all customers onto disk.
                    CustomerRepository.SaveCustomers(customers);

                    // Find the latest download timestamp:
                    foreach (Customer cust in customers)
                    {
                        // The newest of each customer's updated and created times counts; a
                        // customer created at 09:00 and updated at 10:30 moves the mark to 10:30.
                        if (cust.LastUpdatedTime != null && cust.LastUpdatedTime > latestDownloadTimeFound)
                        {
                            latestDownloadTimeFound = cust.LastUpdatedTime.Value;
                        }
                        if (cust.CreatedTime != null && cust.CreatedTime > latestDownloadTimeFound)
                        {
                            latestDownloadTimeFound = cust.CreatedTime.Value;
                        }
                    }

                    //Update LatestUpdatedTime
                    if (latestDownloadTimeFound > LatestUpdatedTime)
                    {
                        LatestUpdatedTime = latestDownloadTimeFound;
                        Logger.Info(LogSource, $"New LatestUpdatedTime: {latestDownloadTimeFound:s}");
                    }

                    // This is the total row count in the repository, not the number received in
                    // this run.
                    this.DownloadedCount = CustomerRepository.GetCustomersCount();
                    this.ReportProgress($"Downloaded {itemCount} items...", -1);
                }
            }

            TimeSpan elapsed = DateTime.Now - startTime;

            // hasMore is false only when the server reported no more pages, or a page came back
            // empty.
            if (!hasMore)
            {
                Logger.Info(LogSource, $"Customers downloaded, {itemCount} in total, latest updated: {LatestUpdatedTime:s}, took {elapsed.TotalSeconds:0.0} sec.");
            }
            else if (this.Worker.CancellationPending)
            {
                Logger.Info(LogSource, $"Download cancelled, {itemCount} customers downloaded, took {elapsed.TotalSeconds:0.0} sec.");
            }
            else
            {
                Logger.Info(LogSource, $"Download aborted for unknown reason, {itemCount} customers downloaded, took {elapsed.TotalSeconds:0.0} sec.");
            }
        }
    }
}
