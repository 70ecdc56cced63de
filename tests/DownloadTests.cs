using System;
using System.Linq;
using System.Windows.Forms;
using WeighbridgeModule;
using WeighbridgeModule.Model;
using WeighbridgeModule.Model.DownloadManager;
using WeighbridgeModule.Repository;
using Xunit;

namespace Tests
{
    public class DownloadTests : IDisposable
    {
        readonly WeighbridgeServer m_server = new WeighbridgeServer();

        public void Dispose()
        {
            m_server.Dispose();
        }

        static DatasetDownloadTask Task(DatasetDownloadManager manager, string name)
        {
            return manager.Items.Single(t => t.Name == name);
        }

        [Fact]
        public void AllDatasetsDownloadAndTheWindowShowsThem()
        {
            var manager = new DatasetDownloadManager(m_server.Start());
            using (var form = new MainForm(manager))
            {
                form.Show();
                manager.StartAll();
                Assert.True(Ui.PumpUntil(() => manager.Items.All(t => t.Status == DownloadStatus.Completed), 60000));
                var rows = form.Controls.OfType<ListView>().Single().Items.Cast<ListViewItem>().ToList();
                int[] counts = { 1, 2, 1, 1, 1, 2, 2500, 2, 2, 2 };
                Assert.Equal(manager.Items.Select(t => t.Title), rows.Select(r => r.Text));
                Assert.True(Ui.PumpUntil(() => Enumerable.Range(0, rows.Count).All(i => rows[i].SubItems[1].Text.StartsWith($"Downloaded {counts[i]} items at "))));
                Assert.True(Ui.PumpUntil(() => form.Controls.OfType<Label>().Single().Text == "All critical datasets are ready."));
                Assert.True(manager.AllCriticalAreReady);
                form.Close();
            }
            Assert.True(WeighbridgeServer.WaitUntilIdle(manager, 10000));
            var db = SQLiteDb.Conn;
            Assert.Equal(new[] { 1, 2, 1, 1, 1, 2, 1, 2500, 1200, 2, 2 }, new[] { db.Table<ContainerType>().Count(), db.Table<WasteType>().Count(),
                db.Table<Vendor>().Count(), db.Table<BillingInfo>().Count(), db.Table<TermsCode>().Count(), db.Table<RouteSummary>().Count(),
                db.Table<Booking>().Count(), db.Table<Truck>().Count(), db.Table<TruckTrailer>().Count(), db.Table<Customer>().Count(),
                db.Table<WasteInventory>().Count() });
            Assert.Equal(2, db.Table<Suburb>().Count());
            Assert.All(db.Table<RouteSummary>().ToList(), r => Assert.True(r.Date >= DateTime.Today.AddDays(-7)));
        }

        [Fact]
        public void WrongPasswordIsRefusedWithTheServersMessage()
        {
            m_server.Start();
            var error = Assert.Throws<ApplicationException>(() => Session.LogOn(m_server.Url, "operator", "wrong"));
            Assert.Equal("The user name or password is incorrect.", error.Message);
        }

        [Fact]
        public void FailedDownloadsShowTheErrorOrTheCachedData()
        {
            var manager = new DatasetDownloadManager(m_server.Start());
            var containers = Task(manager, "ContainerTypes");
            WeighbridgeServer.Download(containers);
            var completed = containers.LastCompletedTime;
            m_server.Stop();

            WeighbridgeServer.Download(containers);
            Assert.Equal(DownloadStatus.Warning, containers.Status);
            Assert.StartsWith($"Using cached data downloaded at {completed}. (Last download failed: ", containers.GetStatusText());

            var wasteTypes = Task(manager, "WasteTypes");
            WeighbridgeServer.Download(wasteTypes);
            Assert.Equal(DownloadStatus.ErrorOccured, wasteTypes.Status);
            Assert.Matches("^Download failed: .*refused", wasteTypes.GetStatusText());
            Assert.False(manager.AllCriticalAreReady);
        }

        [Fact]
        public void CustomersDownloadIncrementally()
        {
            var session = m_server.Start();
            var customers = new DatasetDownloadManager(session).CustomerDownloader;
            WeighbridgeServer.Download(customers);
            Assert.Equal(new DateTime(2026, 6, 1, 10, 30, 0), customers.LatestUpdatedTime);

            // An old customer changed without a new time is not asked for; a new one is.
            var data = (System.Collections.Generic.List<Customer>)m_server.Data["Customers"];
            data[1].Name = "Jones Renamed";
            data.Add(new Customer { CustomerNumber = 5003, Name = "New", CreatedTime = new DateTime(2026, 7, 1) });
            m_server.Save();
            customers = new DatasetDownloadManager(session).CustomerDownloader;
            WeighbridgeServer.Download(customers);
            Assert.Equal(3, CustomerRepository.GetCustomersCount());
            Assert.Equal("Jones", SQLiteDb.Conn.Find<Customer>(5002m).Name);
            Assert.Equal(new DateTime(2026, 7, 1), customers.LatestUpdatedTime);

            customers.ResetLatestUpdatedTime();
            WeighbridgeServer.Download(customers);
            Assert.Equal("Jones Renamed", SQLiteDb.Conn.Find<Customer>(5002m).Name);
        }

        [Fact]
        public void SuburbsComeFromTheStoreOnTheFirstRunThenFromTheServer()
        {
            SQLiteDb.ReplaceAll(new[] { new Suburb { Id = 9, Name = "Stored" } });
            var suburbs = Task(new DatasetDownloadManager(m_server.Start()), "Suburbs");
            WeighbridgeServer.Download(suburbs);
            Assert.Equal("Stored", SQLiteDb.Conn.Table<Suburb>().Single().Name);
            WeighbridgeServer.Download(suburbs);
            Assert.Equal(2, SQLiteDb.Conn.Table<Suburb>().Count());
        }

        [Fact]
        public void TasksDownloadAgainOnceTheirIntervalHasPassed()
        {
            Program.Settings.TruckListAutoDownload = true;
            Program.Settings.TruckListAutoDownloadIntervalMin = 2;
            Program.Settings.WasteInventoryAutoDownloadIntervalMin = 3;
            var manager = new DatasetDownloadManager(m_server.Start());
            Assert.Equal(new[] { "Prices:3600", "Routes:43200", "Trucks:120", "WasteInventory:180" },
                manager.Items.Where(t => t.AutoReDownload).Select(t => $"{t.Name}:{t.AutoReDownloadIntervalSec}"));

            var prices = Task(manager, "Prices");
            prices.AutoReDownloadIntervalSec = 1;
            prices.DownloadMinInterval = 0;
            manager.StartAll();
            Assert.True(Ui.PumpUntil(() => prices.LastCompletedTime != default(DateTime), 30000));
            var first = prices.LastCompletedTime;
            Assert.True(Ui.PumpUntil(() => prices.LastCompletedTime > first, 10000));
            manager.CancelAll();
            Assert.True(WeighbridgeServer.WaitUntilIdle(manager, 10000));
        }

        [Fact]
        public void StartingAgainTooSoonIsRefused()
        {
            var vendors = Task(new DatasetDownloadManager(m_server.Start()), "Vendors");
            WeighbridgeServer.Download(vendors);
            vendors.DownloadMinInterval = 10;
            vendors.StartDownload();
            Assert.Equal(DownloadStatus.ErrorOccured, vendors.Status);
            Assert.Equal("Download failed: The minimum download interval is 10 seconds, please try again later.", vendors.GetStatusText());
        }

        [Fact]
        public void ClosingTheWindowCancelsRunningDownloads()
        {
            var session = m_server.Start();
            // A paged download cancelled after its first page is not taken as downloaded.
            var trucks = Task(new DatasetDownloadManager(session), "Trucks");
            trucks.ProgressChanged += (s, e) => trucks.CancelDownload();
            WeighbridgeServer.Download(trucks);
            Assert.Equal(DownloadStatus.ErrorOccured, trucks.Status);
            Assert.True(trucks.NeverBeenDownloaded);

            var manager = new DatasetDownloadManager(session);
            m_server.Stop();
            var log = Ui.CaptureLog(() =>
            {
                using (var form = new MainForm(manager))
                {
                    form.Show();
                    manager.StartAll();
                    // The server is down, so the paged tasks retry every 5 s, ten times.
                    Assert.True(Ui.PumpUntil(() => System.Text.RegularExpressions.Regex.Matches(Ui.LogSoFar, @"\(1/10\)").Count == 4, 10000));
                    form.Close();
                }
                Assert.True(WeighbridgeServer.WaitUntilIdle(manager, 8000));
            });
            Assert.Contains("Download cancelled, 0 items downloaded", log);
        }
    }
}
