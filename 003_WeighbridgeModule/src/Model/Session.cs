using System;
using System.Collections.Generic;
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
