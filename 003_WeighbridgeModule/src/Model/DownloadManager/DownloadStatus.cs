/*
 * The states a dataset download task can report.
 */
namespace WeighbridgeModule.Model.DownloadManager
{
    enum DownloadStatus
    {
        Pending,
        Downloading,
        Completed,
        Warning,
        ErrorOccured
    }
}
