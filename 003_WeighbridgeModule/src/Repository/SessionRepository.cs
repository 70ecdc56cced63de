/*
 * Thin static stores over SQLiteDb. Values of any type are kept as JSON text in the GenericInfo
 * table under a string key. Waste inventory, prices and terms codes replace their whole tables, so
 * rows missing from a new list are deleted. Bookings, customers, trucks and trailers are saved
 * with OR REPLACE, so rows whose key matches are overwritten and all others stay.
 */
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json;
using WeighbridgeModule.Model;

namespace WeighbridgeModule.Repository
{
    static class SessionRepository
    {
        /// <summary>
        /// The value stored under the key; an unset key gives default(T).
        /// </summary>
        public static T GetGenericInfo<T>(string key)
        {
            var info = SQLiteDb.Conn.Find<GenericInfo>(key);
            // Find looks the row up by its primary key, so the T used here must match the type
            // that SetGenericInfo serialized under the same key.
            return info == null ? default(T) : JsonConvert.DeserializeObject<T>(info.Value);
        }

        public static void SetGenericInfo<T>(string key, T value)
        {
            // Goes through SaveAll, so writing a key that already exists overwrites its value.
            SQLiteDb.SaveAll(new[] { new GenericInfo { Key = key, Value = JsonConvert.SerializeObject(value) } });
        }

        public static void SaveWasteInventory(List<WasteInventory> inventories)
        {
            SQLiteDb.ReplaceAll(inventories);
        }

        public static void SavePrices(List<BillingInfo> prices, List<TermsCode> termsCodes)
        {
            SQLiteDb.ReplaceAll(prices);
            // Each list is replaced in its own transaction, not both in one.
            SQLiteDb.ReplaceAll(termsCodes);
        }

        public static List<TermsCode> GetTermsCodes()
        {
            return SQLiteDb.Conn.Table<TermsCode>().ToList();
        }

        public static void SaveBookings(List<Booking> bookings)
        {
            SQLiteDb.SaveAll(bookings);
        }
    }

    static class CustomerRepository
    {
        public static void SaveCustomers(List<Customer> customers)
        {
            SQLiteDb.SaveAll(customers);
        }

        public static int GetCustomersCount()
        {
            return SQLiteDb.Conn.Table<Customer>().Count();
        }
    }

    static class TruckRepository
    {
        public static void SaveTruckTrailers(List<TruckTrailer> trailers)
        {
            SQLiteDb.SaveAll(trailers);
        }

        public static void SaveTrucks(List<Truck> trucks)
        {
            SQLiteDb.SaveAll(trucks);
        }
    }
}
