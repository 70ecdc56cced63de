/*
 * Calls the weighbridge server over HTTP with JSON bodies and replies. Every public method goes
 * through Request, which builds the address from the base URI and adds a Bearer header once LogOn
 * has stored a token. It sends a POST when there is a body and a GET otherwise, then parses the
 * reply as T. Paged lists go through GetPage, which appends offset and count to a query that
 * already ends in ? or &, and returns the page's items along with its HasMore flag.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Text;
using Newtonsoft.Json;
using WeighbridgeModule.Model;

namespace WeighbridgeModule.Service
{
    /// <summary>
    /// The weighbridge server's client: JSON over HTTP at the address in the settings, with the
    /// log-on token sent on every call after LogOn.
    /// </summary>
    class WeighbridgeService
    {
        private readonly Uri m_baseUri;
        private string m_token;

        public WeighbridgeService(string serviceUrl)
        {
            this.m_baseUri = new Uri(serviceUrl.EndsWith("/") ? serviceUrl : serviceUrl + "/");
        }

        /// <summary>
        /// A refused log-on throws with the server's message.
        /// </summary>
        public Token LogOn(string userName, string password)
        {
            var token = this.Request<Token>("logon", new { UserName = userName, Password = password });
            // Kept for every later Request. The log-on call itself carries a header only if an
            // earlier LogOn already set a token.
            this.m_token = token.Value;
            return token;
        }

        public List<ContainerType> GetContainerTypes() => this.Request<List<ContainerType>>("ContainerTypes");
        public List<WasteType> GetWasteTypes() => this.Request<List<WasteType>>("WasteTypes");
        public List<Vendor> GetVendors() => this.Request<List<Vendor>>("Vendors");
        public PriceList GetPrices() => this.Request<PriceList>("Prices");
        public List<Suburb> GetSuburbs() => this.Request<List<Suburb>>("Suburbs");
        public List<WasteInventory> GetWasteInventory() => this.Request<List<WasteInventory>>("WasteInventory");

        public List<RouteSummary> GetRouteSummaryList(string customer, DateTime start, DateTime end)
        {
            // A null customer is sent as an empty value. Both dates are sent as day only, so their
            // time of day is dropped.
            return this.Request<List<RouteSummary>>($"Routes?customer={Uri.EscapeDataString(customer ?? "")}&from={start:yyyy-MM-dd}&to={end:yyyy-MM-dd}");
        }

        /// <summary>
        /// Each query ends in "?" because GetPage appends "offset=…&amp;count=…" directly.
        /// </summary>
        public List<Booking> GetBookings(int offset, int count, out bool hasMore) => this.GetPage<Booking>("Bookings?", offset, count, out hasMore);
        public List<Truck> GetTrucks(int offset, int count, out bool hasMore) => this.GetPage<Truck>("Trucks?", offset, count, out hasMore);
        public List<TruckTrailer> GetTruckTrailers(int offset, int count, out bool hasMore) => this.GetPage<TruckTrailer>("TruckTrailers?", offset, count, out hasMore);

        /// <summary>
        /// The customers created or updated after the given time, a page at a time.
        /// </summary>
        public List<Customer> GetCustomers(DateTime since, int offset, int count, out bool hasMore)
        {
            // The time is sent to the microsecond with no zone, and the trailing "&" lets GetPage
            // append its paging parameters.
            return this.GetPage<Customer>($"Customers?since={since:yyyy-MM-ddTHH:mm:ss.ffffff}&", offset, count, out hasMore);
        }

        private List<T> GetPage<T>(string query, int offset, int count, out bool hasMore)
        {
            // For example, ("Trucks?", 200, 100) requests "Trucks?offset=200&count=100".
            var page = this.Request<Page<T>>($"{query}offset={offset}&count={count}");
            hasMore = page.HasMore;
            return page.Items;
        }

        private T Request<T>(string path, object body = null)
        {
            var request = (HttpWebRequest)WebRequest.Create(new Uri(this.m_baseUri, path));
            // Thirty seconds, in milliseconds. This limit covers both GetRequestStream and
            // GetResponse.
            request.Timeout = 30000;
            if (this.m_token != null)
            {
                request.Headers[HttpRequestHeader.Authorization] = "Bearer " + this.m_token;
            }
            if (body != null)
            {
                request.Method = "POST";
                request.ContentType = "application/json";
                var data = Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(body));
                using (var stream = request.GetRequestStream())
                {
                    stream.Write(data, 0, data.Length);
                }
            }
            // Only WebExceptions that carry a reply, such as an HTTP error status, are turned into
            // ApplicationException. Failures with no reply, such as a timeout or an unreachable
            // host, propagate as WebException.
            try
            {
                using (var response = request.GetResponse())
                {
                    return JsonConvert.DeserializeObject<T>(ReadText(response));
                }
            }
            catch (WebException ex) when (ex.Response != null)
            {
                // The server's own message, such as why a log-on was refused.
                var error = JsonConvert.DeserializeObject<ErrorReply>(ReadText(ex.Response));
                // If the error JSON has no Message, the WebException's own message is used
                // instead.
                throw new ApplicationException(error?.Message ?? ex.Message);
            }
        }

        private static string ReadText(WebResponse response)
        {
            // The body is always read as UTF-8, whatever charset the reply declares.
            using (var reader = new StreamReader(response.GetResponseStream(), Encoding.UTF8))
            {
                return reader.ReadToEnd();
            }
        }

        /// <summary>
        /// The shape of every paged reply: the items of this page, and whether more follow after
        /// them.
        /// </summary>
        private class Page<T>
        {
            public List<T> Items { get; set; }
            public bool HasMore { get; set; }
        }

        private class ErrorReply
        {
            public string Message { get; set; }
        }
    }

    /// <summary>
    /// The Prices reply, which carries both lists in one response.
    /// </summary>
    class PriceList
    {
        public List<BillingInfo> Prices { get; set; }
        public List<TermsCode> TermsCodes { get; set; }
    }
}
