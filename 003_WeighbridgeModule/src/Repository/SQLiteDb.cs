using System.Collections.Generic;
using System.IO;
using SQLite;
using WeighbridgeModule.Model;

namespace WeighbridgeModule.Repository
{
    /// <summary>
    /// The program's SQLite database, a file under AppDataPath, opened on first use.
    /// </summary>
    static class SQLiteDb
    {
        private static readonly object s_lock = new object();
        private static SQLiteConnection s_conn;

        public static SQLiteConnection Conn
        {
            get
            {
                lock (s_lock)
                {
                    if (s_conn == null)
                    {
                        Open(Path.Combine(Program.AppDataPath, "Weighbridge.db"));
                    }
                    return s_conn;
                }
            }
        }

        /// <summary>
        /// Opens the database file, creating it and its tables as needed.
        /// </summary>
        public static void Open(string filename)
        {
            lock (s_lock)
            {
                s_conn?.Close();
                Directory.CreateDirectory(Path.GetDirectoryName(filename));
                s_conn = new SQLiteConnection(filename);
                s_conn.CreateTables(CreateFlags.None, typeof(ContainerType), typeof(WasteType), typeof(Vendor),
                    typeof(BillingInfo), typeof(TermsCode), typeof(RouteSummary), typeof(Suburb), typeof(Truck));
                s_conn.CreateTables(CreateFlags.None, typeof(TruckTrailer), typeof(Customer), typeof(WasteInventory),
                    typeof(Booking), typeof(GenericInfo));
            }
        }

        /// <summary>
        /// Replaces the whole table with the items, in one transaction.
        /// </summary>
        public static void ReplaceAll<T>(IEnumerable<T> items)
        {
            lock (s_lock)
            {
                Conn.RunInTransaction(() =>
                {
                    Conn.DeleteAll<T>();
                    Conn.InsertAll(items);
                });
            }
        }

        /// <summary>
        /// Inserts the items, replacing those with the same key, in one transaction.
        /// </summary>
        public static void SaveAll<T>(IEnumerable<T> items)
        {
            lock (s_lock)
            {
                Conn.InsertAll(items, "OR REPLACE");
            }
        }
    }
}
