using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using Newtonsoft.Json;
using WeighbridgeModule;
using WeighbridgeModule.Model;
using WeighbridgeModule.Model.DownloadManager;
using WeighbridgeModule.Repository;

namespace Tests
{
    /// <summary>
    /// A test's weighbridge: the server stand-in on a free port with data the test makes, a new
    /// database, the settings, and a session logged on as "operator".
    /// </summary>
    class WeighbridgeServer : IDisposable
    {
        public readonly string Folder = Ui.TempFolder();
        public readonly Dictionary<string, object> Data = new Dictionary<string, object>
        {
            ["Users"] = new Dictionary<string, string> { ["operator"] = "secret" },
            ["ContainerTypes"] = new[] { new { Code = "SKIP6", Description = "6 m3 skip", VolumeM3 = 6.0 } },
            ["WasteTypes"] = new[] { new { Code = "GW", Description = "General waste" }, new { Code = "GRN", Description = "Green waste" } },
            ["Vendors"] = new[] { new { Id = "7", Name = "North Transfer", IsHauler = false, IsSubLocation = true } },
            ["Prices"] = new[] { new { Id = "P1", WasteType = "GW", ContainerType = "SKIP6", Rate = 120.5, BillingUnit = "t", SwingRateEnabled = true, SwingRatePerM3 = 30.0, SwingDensity = 0.25, SwingRateExcessPerTonne = 150.0 } },
            ["TermsCodes"] = new[] { new { Code = "C30", Description = "30 days credit" } },
            ["Bookings"] = new[] { new { BookingNum = "B1", CustomerNumber = 5001, TruckNumber = "T1", WasteType = "GW", Date = DateTime.Today } },
            ["Routes"] = new[] { 0, 3, 30 }.Select(days => new { Id = "R" + days, RouteName = "Run", CustomerNumber = 5001, Date = DateTime.Today.AddDays(-days) }).ToArray(),
            ["Suburbs"] = new[] { new { Id = 1, Name = "Riverside", Postcode = "4000" }, new { Id = 2, Name = "Hillcrest", Postcode = "4001" } },
            ["Trucks"] = Enumerable.Range(0, 2500).Select(i => new { TruckNumber = "T" + i, PlateNumber = "P" + i, HaulerNumber = 101 }).ToArray(),
            ["TruckTrailers"] = Enumerable.Range(0, 1200).Select(i => new { TrailerId = "TR" + i, TruckNumber = "T" + i, PlateNumber = "Q" + i }).ToArray(),
            ["Customers"] = new List<Customer>
            {
                new Customer { CustomerNumber = 5001, Name = "Smith & Sons", AddressLine1 = "1 Main St", City = "Riverside", TermsCode = "c30", CreatedTime = new DateTime(2026, 1, 5, 9, 0, 0), LastUpdatedTime = new DateTime(2026, 6, 1, 10, 30, 0) },
                new Customer { CustomerNumber = 5002, Name = "Jones", CreatedTime = new DateTime(2026, 2, 10, 11, 0, 0) }
            },
            ["WasteInventory"] = new[] { new { Id = "I1", WasteType = "GW", Quantity = 12.5, Unit = "t" }, new { Id = "I2", WasteType = "GRN", Quantity = 3.0, Unit = "t" } }
        };
        public readonly int Port = Ui.FreePort();
        Process m_server;

        public WeighbridgeServer()
        {
            // Download workers report back on the thread pool, not through a WinForms context that
            // an earlier test's control left on this thread.
            System.Threading.SynchronizationContext.SetSynchronizationContext(null);
            // Ten workers start at once; Mono's thread pool would add threads for them slowly.
            System.Threading.ThreadPool.SetMinThreads(32, 32);
            Program.Settings = new Settings { ServiceUrl = Url, UserName = "operator", Password = "secret", SearchBookingsInLastDays = 7 };
            Program.InstallationSettings = new InstallationSettings { ScaleSiteName = "Test Site", SiteNumber = "12" };
            SQLiteDb.Open(Path.Combine(Folder, "test.db"));
        }

        public string Url { get { return $"http://127.0.0.1:{Port}/api/"; } }

        public void Save()
        {
            File.WriteAllText(Path.Combine(Folder, "data.json"), JsonConvert.SerializeObject(Data));
        }

        /// <summary>Saves the data, starts the server and logs on.</summary>
        public Session Start()
        {
            Save();
            m_server = Ui.StartStub("weighbridge_server.py", $"{Port} \"{Path.Combine(Folder, "data.json")}\"");
            Session session = null;
            Ui.PumpUntil(() =>
            {
                try { session = Session.LogOn(Url, "operator", "secret"); }
                catch (Exception) { }
                return session != null;
            });
            return session;
        }

        public void Stop()
        {
            if (m_server != null && !m_server.HasExited)
            {
                m_server.Kill();
                m_server.WaitForExit();
            }
        }

        public void Dispose()
        {
            Stop();
        }

        /// <summary>Waits for every task to end, so none writes into the next test's database.</summary>
        public static bool WaitUntilIdle(DatasetDownloadManager manager, int timeoutMs)
        {
            return Ui.PumpUntil(() => manager.Items.All(t => t.Status != DownloadStatus.Downloading), timeoutMs);
        }

        public static void Download(DatasetDownloadTask task)
        {
            task.DownloadMinInterval = 0;
            task.StartDownload();
            Ui.PumpUntil(() => task.Status != DownloadStatus.Downloading, 60000);
        }
    }
}
