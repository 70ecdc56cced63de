/*
 * Downloads bookings page by page through the session's service when the task's work runs, and
 * saves them with SessionRepository.SaveBookings.
 */
using WeighbridgeModule.Repository;

namespace WeighbridgeModule.Model.DownloadManager
{
    class BookingDatasetDownloader : DatasetDownloadTask
    {
        public BookingDatasetDownloader(Session session)
        {
            this.Session = session;
            this.DoWork += () =>
            {
                this.PagedDownload<Booking>(this.Session.Service.GetBookings, SessionRepository.SaveBookings);
            };
        }

        public Session Session { get; private set; }
    }
}
