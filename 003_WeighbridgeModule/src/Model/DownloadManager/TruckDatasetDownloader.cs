/*
 * Downloads truck trailers and then trucks through the base PagedDownload, in pages of 1000,
 * saving each page through TruckRepository. Re-download settings come from the program settings,
 * with the interval given in minutes and converted to seconds.
 */
using GenLib.Utils;
using WeighbridgeModule.Repository;

namespace WeighbridgeModule.Model.DownloadManager
{
    class TruckDatasetDownloader : DatasetDownloadTask
    {
        private static readonly string LogSource = "TruckListDownloader";

        public TruckDatasetDownloader(Session session)
        {
            this.AutoReDownload = Program.Settings.TruckListAutoDownload;
            this.AutoReDownloadIntervalSec = Program.Settings.TruckListAutoDownloadIntervalMin * 60;
            this.Session = session;
            this.DoWork += () =>
            {
                // Trailers are fully downloaded first. If their download throws, trucks are not
                // fetched in that run.
                this.PagedDownload<TruckTrailer>(this.Session.Service.GetTruckTrailers, TruckRepository.SaveTruckTrailers);
                this.PagedDownload<Truck>(this.Session.Service.GetTrucks, TruckRepository.SaveTrucks);
            };
        }

        public Session Session { get; private set; }
    }
}
