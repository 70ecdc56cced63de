using System;
using System.Collections.Generic;
using System.Linq;
using GenLib.Periphery.Scale;
using GenLib.Utils;
using WeighbridgeModule.Repository;
using WeighbridgeModule.Service;

namespace WeighbridgeModule.Model
{
    /// <summary>
    /// A user's session with the weighbridge server: the service client, the log-on token, and
    /// the Load methods that download each dataset into the database.
    /// </summary>
    class Session
    {
        private static readonly string LogSource = "Session";

        private Session(WeighbridgeService service, Token token)
        {
            this.Service = service;
            this.Token = token;
        }

        public WeighbridgeService Service { get; }

        public Token Token { get; }

        /// <summary>
        /// A refused log-on throws with the server's message.
        /// </summary>
        public static Session LogOn(string serviceUrl, string userName, string password)
        {
            var service = new WeighbridgeService(serviceUrl);
            var token = service.LogOn(userName, password);
            Logger.Info(LogSource, $"Logged on to {serviceUrl} as \"{token.User.UserName}\".");
            return new Session(service, token);
        }

        public void LoadContainerTypes(bool reload) => Load(reload, this.Service.GetContainerTypes);
        public void LoadWasteTypes(bool reload) => Load(reload, this.Service.GetWasteTypes);
        public void LoadVendors(bool reload) => Load(reload, this.Service.GetVendors);
        public void LoadSuburbs(bool reload) => Load(reload, this.Service.GetSuburbs);

        public void LoadRouteSummaryList(string customer, DateTime start, DateTime end, bool reload)
        {
            Load(reload, () => this.Service.GetRouteSummaryList(customer, start, end));
        }

        /// <summary>
        /// Downloads the prices, with the terms codes that come with them.
        /// </summary>
        public void LoadPrices()
        {
            var prices = this.Service.GetPrices();
            SessionRepository.SavePrices(prices.Prices, prices.TermsCodes);
        }

        /// <summary>
        /// The vendors that are sub-locations.
        /// </summary>
        public List<Vendor> SubLocations => SQLiteDb.Conn.Table<Vendor>().ToList().FindAll(v => v.IsSubLocation);

        /// <summary>
        /// The waste types that have a price.
        /// </summary>
        public List<WasteType> WasteTypesWithPrice
        {
            get
            {
                var priced = new HashSet<string>(SQLiteDb.Conn.Table<BillingInfo>().ToList().Select(p => p.WasteType));
                return SQLiteDb.Conn.Table<WasteType>().ToList().FindAll(w => priced.Contains(w.Code));
            }
        }

        /// <summary>
        /// The ticket's density (net tonnes per m3 of its container type) and the part of the
        /// swing rate it falls in; Error tells why it can't be worked out.
        /// </summary>
        public SwingRateInfo GetSwingRateInfo(Ticket ticket, BillingInfo rate)
        {
            var info = new SwingRateInfo { Container = SQLiteDb.Conn.Find<ContainerType>(ticket.ContainerType ?? "") };
            if (info.Container == null || info.Container.VolumeM3 <= 0)
            {
                info.Error = $"No volume is known for container type \"{ticket.ContainerType}\".";
                return info;
            }
            info.Density = ticket.WeightNetCombined.ConvertTo(UnitOfMessure.Tonnes).Value / info.Container.VolumeM3;
            info.Name = info.Density > rate.SwingDensity ? "Excess weight" : "Volume";
            return info;
        }

        /// <summary>
        /// Downloads the whole dataset into its table; without reload, what the table already
        /// holds is used instead.
        /// </summary>
        private static void Load<T>(bool reload, Func<List<T>> download) where T : new()
        {
            if (!reload && SQLiteDb.Conn.Table<T>().Count() > 0)
            {
                return;
            }
            SQLiteDb.ReplaceAll(download());
        }
    }

    class SwingRateInfo
    {
        public string Error { get; set; }
        public string Name { get; set; }
        public double Density { get; set; }
        public ContainerType Container { get; set; }
    }

    class Token
    {
        public string Value { get; set; }
        public User User { get; set; }
    }

    class User
    {
        public string UserName { get; set; }
    }
}
