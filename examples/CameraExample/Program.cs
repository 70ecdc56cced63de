/*
 * Command-line test of GenLib's camera classes. An argument containing "://" picks an IpCamera,
 * and anything else picks a UsbCamera. The camera is set to stamp the time and its name on each
 * photo and to keep every photo under the output folder, then connected. The program waits for the
 * connection, takes one photo, and reports the newest .jpg found in that folder. It exits with 1
 * on wrong usage (after listing the local USB cameras), 2 when the camera does not reach
 * Connected, and 0 otherwise.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows.Forms;
using GenLib.Camera;

namespace CameraExample
{
    /// <summary>
    /// Connects a USB camera (by device path) or an IP camera (by URL), takes one photo with the
    /// timestamp and camera name on it, keeps it on disk in the output folder, and disconnects.
    /// Usage: CameraExample.exe DEVICE_PATH|URL OUTPUT_FOLDER [USERNAME PASSWORD]
    /// </summary>
    static class Program
    {
        static int Main(string[] args)
        {
            if (args.Length < 2)
            {
                Console.WriteLine("Usage: CameraExample.exe DEVICE_PATH|URL OUTPUT_FOLDER [USERNAME PASSWORD]");
                foreach (var info in UsbCamera.GetLocalCameraList())
                    Console.WriteLine($"USB camera \"{info.DeviceName}\": {info.DevicePath}");
                return 1;
            }
            bool isUrl = args[0].Contains("://");
            // ElementAtOrDefault gives null for a missing username or password, so both are
            // optional.
            CameraBase camera = isUrl
                ? new IpCamera { Username = args.ElementAtOrDefault(2), Password = args.ElementAtOrDefault(3) }
                : (CameraBase)new UsbCamera();
            using (camera)
            {
                camera.DisplayName = args[0];
                camera.TimestampOnPhoto = true;
                camera.CameraNameOnPhoto = true;
                camera.KeepAllPhotosOnDisk = true;
                camera.KeepAllPhotosInPath = Path.GetFullPath(args[1]);

                camera.Connect(args[0]);
                // Polls at most 300 times, 50 ms apart, which is about 15 seconds. Windows
                // messages are pumped between checks, and the loop stops as soon as the status
                // leaves Connecting.
                for (int i = 0; i < 300 && camera.Status == CameraStatus.Connecting; i++)
                {
                    Application.DoEvents();
                    Thread.Sleep(50);
                }
                if (camera.Status != CameraStatus.Connected)
                {
                    Console.WriteLine($"Camera status: {camera.Status}");
                    return 2;
                }

                Photo photo = camera.TakePhoto(false);
                // The newest .jpg anywhere under the folder, by write time, is reported as the
                // photo just kept. Last throws if the folder holds no .jpg.
                var file = new DirectoryInfo(camera.KeepAllPhotosInPath).GetFiles("*.jpg", SearchOption.AllDirectories)
                    .OrderBy(f => f.LastWriteTime).Last();
                Console.WriteLine($"Photo {photo.Image.Width}x{photo.Image.Height} saved to {file.FullName} ({file.Length} bytes)");
                camera.Disconnect();
            }
            return 0;
        }
    }
}
