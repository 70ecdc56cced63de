using System;
using System.Configuration;
using System.Globalization;
using System.IO;
using System.Windows.Forms;
using GenLib.Utils;
using WeighbridgeModule.Model;
using WeighbridgeModule.Model.DownloadManager;
using WeighbridgeModule.Repository;

namespace WeighbridgeModule
{
    static class Program
    {
        private static readonly string LogSource = "Program";

        public static Settings Settings { get; set; } = Settings.Load<Settings>();

        public static InstallationSettings InstallationSettings { get; set; } = Settings.Load<InstallationSettings>();

        /// <summary>
        /// The program's data folder: the database, and the docket files that ship with the
        /// program.
        /// </summary>
        public static string AppDataPath { get; } = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "AppData");

        /// <summary>
        /// Logs on to the server with the settings' user, then downloads every dataset while the
        /// main window shows their status.
        /// </summary>
        [STAThread]
        static void Main()
        {
            Application.EnableVisualStyles();
            Logger.Info(LogSource, $"Database: {SQLiteDb.Conn.DatabasePath}");

            Session session;
            try
            {
                session = Session.LogOn(Settings.ServiceUrl, Settings.UserName, Settings.Password);
            }
            catch (Exception ex)
            {
                Logger.Error(LogSource, $"Log on failed: {ex.Message}");
                MessageBox.Show(ex.Message, "Log on failed", MessageBoxButtons.OK, MessageBoxIcon.Error);
                return;
            }

            var manager = new DatasetDownloadManager(session);
            var form = new MainForm(manager);
            form.Shown += (s, e) => manager.StartAll();
            Application.Run(form);
        }
    }

    /// <summary>
    /// The program's settings, read from the appSettings of its config file.
    /// </summary>
    class Settings
    {
        public string ServiceUrl { get; set; }
        public string UserName { get; set; }
        public string Password { get; set; }
        public bool TruckListAutoDownload { get; set; }
        public int TruckListAutoDownloadIntervalMin { get; set; }
        public int WasteInventoryAutoDownloadIntervalMin { get; set; }
        public int SearchBookingsInLastDays { get; set; }

        /// <summary>
        /// Fills each property from the appSetting of the same name; a missing key leaves the
        /// property at its default.
        /// </summary>
        public static T Load<T>() where T : new()
        {
            var settings = new T();
            foreach (var property in typeof(T).GetProperties())
            {
                var value = ConfigurationManager.AppSettings[property.Name];
                if (value != null)
                {
                    property.SetValue(settings, Convert.ChangeType(value, property.PropertyType, CultureInfo.InvariantCulture));
                }
            }
            return settings;
        }
    }

    class InstallationSettings
    {
        public string ScaleSiteName { get; set; }
        public string SiteNumber { get; set; }
    }
}
