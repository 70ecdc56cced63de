using System;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Threading;
using GenLib.Camera;
using Xunit;

namespace Tests
{
    public class UsbCameraTests
    {
        static string DevicePath(int index)
        {
            return UsbCamera.GetLocalCameraList()[index].DevicePath;
        }

        static bool RowsEqual(Bitmap image, int y1, int y2)
        {
            for (int x = 0; x < image.Width; x++)
                if (image.GetPixel(x, y1) != image.GetPixel(x, y2)) return false;
            return true;
        }

        [Fact]
        public void LocalCameraListHoldsTheDevices()
        {
            var list = UsbCamera.GetLocalCameraList();
            Assert.Equal(new[] { "Stand-in Camera 0", "Stand-in Camera 1" }, list.Select(c => c.DeviceName));
            Assert.Equal(2, list.Select(c => c.DevicePath).Distinct().Count());
        }

        [Fact]
        public void ConnectGivesChangingFramesOfTheChosenDevice()
        {
            using (var camera = new UsbCamera { KeepAllPhotosInPath = Ui.TempFolder() })
            {
                Assert.Equal(CameraStatus.Connected, camera.Connect(DevicePath(1)));
                Assert.Equal(DevicePath(1), camera.DevicePath);
                Assert.Equal("Stand-in Camera 1", camera.DeviceName);
                var first = (Bitmap)camera.TakePhoto(false).Image;
                Assert.Equal(new Size(640, 480), first.Size);
                Assert.True(Ui.PumpUntil(() =>
                {
                    var next = (Bitmap)camera.TakePhoto(false).Image;
                    return Enumerable.Range(0, 640).Any(x => first.GetPixel(x, 200) != next.GetPixel(x, 200));
                }));

                camera.Disconnect();
                Assert.Equal(CameraStatus.Disconnected, camera.Status);
                Assert.Null(camera.TakePhoto(false));
            }
        }

        [Fact]
        public void UnknownDeviceGivesErrorAndLogsIt()
        {
            using (var camera = new UsbCamera { KeepAllPhotosInPath = Ui.TempFolder() })
            {
                CameraStatusEventArgs last = null;
                camera.StatusChanged += (s, e) => last = e;
                var log = Ui.CaptureLog(() => camera.Connect(@"@device:pnp:\\?\no-such-camera"));
                Assert.Equal(CameraStatus.Error, camera.Status);
                Assert.Equal(CameraStatus.Error, last.Status);
                Assert.Contains("Failed to init video capture device", last.ErrorMessage);
                Assert.Contains("ERROR [CameraBase] Failed to init video capture device", log);
            }
        }

        [Fact]
        public void OverlayIsBurnedIntoThePhotoAndPhotosAreKeptOnDisk()
        {
            var archive = Ui.TempFolder();
            using (var camera = new UsbCamera { KeepAllPhotosInPath = archive })
            {
                camera.Connect(DevicePath(0));
                // The test pattern's bars are vertical, so without text the top rows equal a
                // lower one; the name overlay of a camera with no name adds none.
                camera.CameraNameOnPhoto = true;
                var plain = (Bitmap)camera.TakePhoto(false).Image;
                Assert.True(RowsEqual(plain, 8, 200));

                camera.TimestampOnPhoto = true;
                camera.DisplayName = "GATE 1";
                camera.KeepAllPhotosOnDisk = true;
                Photo photo = null;
                camera.PhotoTaken += (s, e) => photo = e.Photo;
                var taken = camera.TakePhoto(false);
                Assert.Same(taken, photo);
                Assert.Contains(taken, camera.CameraRoll.Photos);
                Assert.Contains(Enumerable.Range(0, 36), y => !RowsEqual((Bitmap)taken.Image, y, 200));

                var day = Directory.GetDirectories(archive).Single();
                Assert.Equal($"{DateTime.Now:yyyy-MM-dd}", Path.GetFileName(day));
                var minute = Directory.GetDirectories(day).Single();
                Assert.StartsWith(Path.GetFileName(day) + "_", Path.GetFileName(minute));
                var file = Directory.GetFiles(minute).Single();
                Assert.Matches(@"Image_\d{4}-\d\d-\d\d_\d\d-\d\d-\d\d_\d+\.jpg$", file);
                using (var saved = Image.FromFile(file))
                    Assert.Equal(new Size(640, 480), saved.Size);
            }
        }

        [Fact]
        public void ConnectRemovesArchiveFoldersOlderThan30Days()
        {
            var archive = Ui.TempFolder();
            var old = Directory.CreateDirectory(Path.Combine(archive, "old")).FullName;
            var recent = Directory.CreateDirectory(Path.Combine(archive, "recent")).FullName;
            Directory.SetLastWriteTime(old, DateTime.Now.AddDays(-31));
            Directory.SetLastWriteTime(recent, DateTime.Now.AddDays(-29));
            using (var camera = new UsbCamera { KeepAllPhotosInPath = archive })
                camera.Connect(@"@device:pnp:\\?\no-such-camera");
            Assert.False(Directory.Exists(old));
            Assert.True(Directory.Exists(recent));
        }

        [Fact]
        public void AutoShutterFillsTheRollWhichDropsOldPhotos()
        {
            using (var camera = new UsbCamera { KeepAllPhotosInPath = Ui.TempFolder() })
            {
                camera.CameraRoll.LengthInSecond = 2;
                int removed = 0;
                camera.CameraRoll.PhotoRemoved += (s, e) => Interlocked.Add(ref removed, e.Photos.Count);
                camera.Connect(DevicePath(0));
                camera.CameraRoll.Clear();
                // A failing handler neither ends the process nor stops the shots.
                camera.PhotoTaken += (s, e) => throw new InvalidOperationException("handler failed");

                var log = Ui.CaptureLog(() =>
                {
                    camera.StartAutoShutter(200);
                    Assert.True(camera.AutoShutterHasStarted);
                    Assert.True(Ui.PumpUntil(() => camera.CameraRoll.Photos.Length >= 3));
                });
                Assert.Contains("Auto shutter error: handler failed", log);

                camera.StopAutoShutter();
                Assert.True(Ui.PumpUntil(() => camera.CameraRoll.Photos.Length == 0, 4000));
                Assert.True(removed >= 3);
            }
        }

        [Fact]
        public void AutoShutterAndRollArgumentsAreChecked()
        {
            using (var camera = new UsbCamera())
            {
                Assert.Throws<ArgumentOutOfRangeException>(() => camera.StartAutoShutter(99));
                // The roll keeps 5 s, so an interval of 5 s would leave it empty between shots.
                Assert.Throws<ArgumentOutOfRangeException>(() => camera.StartAutoShutter(5000));
                Assert.Throws<ArgumentOutOfRangeException>(() => camera.CameraRoll.LengthInSecond = 0);
                Assert.Throws<ArgumentOutOfRangeException>(() => camera.CameraRoll.LengthInSecond = 31);
                camera.CameraRoll.LengthInSecond = 30;
                Assert.False(camera.AutoShutterHasStarted);
            }
        }

        [Fact]
        public void PhotoLoadsItsImageLazilyFromFile()
        {
            var file = Path.Combine(Ui.TempFolder(), "a.png");
            using (var bitmap = new Bitmap(30, 20)) bitmap.Save(file);
            var photo = new Photo(DateTime.Now, null) { Filename = file };
            Assert.Equal(new Size(30, 20), photo.Image.Size);

            var missing = new Photo(DateTime.Now, null) { Filename = file + ".none" };
            Image image = null;
            var log = Ui.CaptureLog(() => image = missing.Image);
            Assert.Null(image);
            Assert.Contains("Error loading image", log);
        }
    }
}
