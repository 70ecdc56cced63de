/*
 * Hosts GenLib's TakePhotoControl in a bare form with a USB camera, for a photos folder and a job
 * number given on the command line. The local USB cameras are listed on the console first so that
 * a device path can be chosen. The camera is connected and the job's photos are loaded once the
 * form is shown, and the camera is disposed when the form closes.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using GenLib.Camera;
using RMSLib;
using RMSLib.UI;

namespace TakePhotoExample
{
    /// <summary>
    /// A form holding a TakePhotoControl with a USB camera, showing the photos of one job.
    /// Usage: TakePhotoExample.exe PHOTOS_FOLDER JOB_NUMBER [DEVICE_PATH]
    /// </summary>
    static class Program
    {
        [STAThread]
        static void Main(string[] args)
        {
            if (args.Length < 2)
            {
                Console.WriteLine("Usage: TakePhotoExample.exe PHOTOS_FOLDER JOB_NUMBER [DEVICE_PATH]");
                return;
            }
            foreach (var camera in UsbCamera.GetLocalCameraList())
            {
                Console.WriteLine($"{camera.DeviceName}: {camera.DevicePath}");
            }

            var form = new Form { Text = "TakePhotoControl example", ClientSize = new Size(640, 480) };
            // Photos are stored and looked up under PHOTOS_FOLDER.
            var control = new TakePhotoControl { Dock = DockStyle.Fill, FileManager = new FileManager(args[0]) };
            form.Controls.Add(control);
            var usbCamera = new UsbCamera();
            control.Camera = usbCamera;
            form.Shown += (s, e) =>
            {
                // Runs after the form and control have their window handles. Without a
                // DEVICE_PATH, Connect gets null.
                usbCamera.Connect(args.Length > 2 ? args[2] : null);
                control.LoadPhotosForJob(args[1]);
            };
            form.FormClosed += (s, e) => usbCamera.Dispose();
            Application.Run(form);
        }
    }
}
