using System;
using System.Drawing;
using System.IO;
using System.Reflection;
using System.Windows.Forms;
using GenLib.Camera;
using GenLib.UI;
using RMSLib;
using RMSLib.UI;
using Xunit;

namespace Tests
{
    public class TakePhotoControlTests : IDisposable
    {
        readonly Form m_form = new Form { ClientSize = new Size(400, 300) };
        readonly TakePhotoControl m_control = new TakePhotoControl { Dock = DockStyle.Fill };
        readonly UsbCamera m_camera = new UsbCamera { KeepAllPhotosInPath = Ui.TempFolder() };

        public TakePhotoControlTests()
        {
            m_form.Controls.Add(m_control);
            m_form.Show();
            Ui.Pump(100);
        }

        public void Dispose()
        {
            m_form.Dispose();
            m_camera.Dispose();
        }

        T Find<T>(string name) where T : Control
        {
            return Ui.Find<T>(m_control, name);
        }

        void Click(string buttonName)
        {
            var button = Find<Button>(buttonName);
            typeof(Control).GetMethod("OnMouseDown", BindingFlags.Instance | BindingFlags.NonPublic)
                .Invoke(button, new object[] { new MouseEventArgs(MouseButtons.Left, 1, 5, 5, 0) });
            button.PerformClick();
            Ui.Pump(50);
        }

        void ConnectCamera(string devicePath)
        {
            m_control.Camera = m_camera;
            m_camera.Connect(devicePath);
            Ui.PumpUntil(() => m_camera.Status != CameraStatus.Connecting);
            Ui.Pump(100);
        }

        [Fact]
        public void ConnectedCameraShowsLiveVideoAndClock()
        {
            ConnectCamera(UsbCamera.GetLocalCameraList()[0].DevicePath);
            Assert.Equal(CameraStatus.Connected, m_camera.Status);
            Assert.Same(Find<PictureBox>("picCamera"), m_camera.VideoWindowControl);
            Assert.True(m_camera.VideoWindowVisible);
            Assert.True(Find<Button>("btnTakePicture").Enabled);
            Assert.False(Find<Label>("labErrorMsg").Visible);
            Assert.True(Ui.PumpUntil(() => Find<Label>("labTime").Text == $"{DateTime.Now:HH:mm:ss}", 2500));
        }

        [Fact]
        public void FailedCameraShowsCameraError()
        {
            ConnectCamera(@"@device:pnp:\\?\no-such-camera");
            Assert.Equal(CameraStatus.Error, m_camera.Status);
            Assert.Equal("CAMERA ERROR", Find<Label>("labErrorMsg").Text);
            Assert.False(Find<Button>("btnTakePicture").Enabled);
        }

        [Fact]
        public void TakenPhotosAreCountedShownAndPaged()
        {
            ConnectCamera(UsbCamera.GetLocalCameraList()[0].DevicePath);
            for (int i = 0; i < 3; i++)
                Click("btnTakePicture");
            Assert.Equal(3, m_control.Photos.Count);
            Assert.Equal("Photo (3)", Find<Button>("btnShowPhotoView").Text);
            Assert.Equal(2, m_control.SelectedImageIndex);

            Click("btnShowPhotoView");
            Assert.Equal(TakePhotoControl.ViewMode.PhotoView, m_control.CurrentViewMode);
            var picture = Find<PictureBox>("picImage");
            Assert.Same(m_control.Photos[2].Image, picture.Image);
            Assert.False(Find<Button>("btnNextImage").Enabled);
            Assert.True(Find<Button>("btnPrevImage").Enabled);

            Click("btnPrevImage");
            Click("btnPrevImage");
            Assert.Equal(0, m_control.SelectedImageIndex);
            Assert.Same(m_control.Photos[0].Image, picture.Image);
            Assert.False(Find<Button>("btnPrevImage").Enabled);
            Assert.True(Find<Button>("btnNextImage").Enabled);

            // The index badge is drawn over the photo: its white outline crosses the top edge.
            using (var shot = new Bitmap(picture.Width, picture.Height))
            {
                picture.DrawToBitmap(shot, new Rectangle(Point.Empty, picture.Size));
                var pixel = shot.GetPixel(16, 4);
                Assert.True(pixel.R > 200 && pixel.G > 200 && pixel.B > 200, pixel.ToString());
            }

            // In photo view the take-photo button only goes back to the camera.
            Click("btnShowCameraView");
            Assert.Equal(TakePhotoControl.ViewMode.CameraView, m_control.CurrentViewMode);
        }

        [Fact]
        public void JobPhotosComeFromTheFileManager()
        {
            Assert.Throws<InvalidOperationException>(() => m_control.LoadPhotosForJob("J1"));

            var root = Ui.TempFolder();
            // A job's photos are as wide as the numbers given.
            Func<string, int[], string> makeJob = (name, widths) =>
            {
                var folder = Directory.CreateDirectory(Path.Combine(root, name)).FullName;
                for (int i = 0; i < widths.Length; i++)
                    using (var bitmap = new Bitmap(widths[i], 10)) bitmap.Save(Path.Combine(folder, $"p{i}.png"));
                return folder;
            };
            var job = makeJob("J1", new[] { 20, 21, 22 });
            File.WriteAllText(Path.Combine(job, "notes.txt"), "not a photo");
            m_control.FileManager = new FileManager(root);

            m_control.LoadPhotosForJob("J1");
            Assert.Equal("J1", m_control.JobNumber);
            Assert.Equal(3, m_control.Photos.Count);
            Assert.Equal(TakePhotoControl.ViewMode.PhotoView, m_control.CurrentViewMode);
            Assert.Equal(0, m_control.SelectedImageIndex);
            Assert.Equal(20, Find<PictureBox>("picImage").Image.Width);

            using (var bitmap = new Bitmap(23, 10)) bitmap.Save(Path.Combine(job, "p3.png"));
            m_control.UpdateImageList();
            Assert.Equal(4, m_control.Photos.Count);
            Assert.Equal(1, m_control.SelectedImageIndex);
            Assert.Equal(21, Find<PictureBox>("picImage").Image.Width);

            // An unchanged index still shows the refreshed list and its count.
            using (var bitmap = new Bitmap(24, 10)) bitmap.Save(Path.Combine(job, "p4.png"));
            m_control.UpdateImageList();
            Assert.Equal(1, m_control.SelectedImageIndex);
            Assert.Same(m_control.Photos[1].Image, Find<PictureBox>("picImage").Image);
            Assert.Equal("Photo (5)", Find<Button>("btnShowPhotoView").Text);

            // A job of one photo shows it; the next job, at the same index, shows its own.
            makeJob("J2", new[] { 30 });
            m_control.LoadPhotosForJob("J2");
            Assert.Equal(30, Find<PictureBox>("picImage").Image.Width);
            makeJob("J3", new[] { 40, 41 });
            m_control.LoadPhotosForJob("J3");
            Assert.Equal(40, Find<PictureBox>("picImage").Image.Width);

            m_control.LoadPhotosForJob("NONE");
            Assert.Empty(m_control.Photos);
        }

        [Fact]
        public void DayColorSchemeIsAppliedOnLoad()
        {
            Assert.Equal(ColorScheme.Day.BackColor, m_control.BackColor);
            Assert.Equal(ColorScheme.Day.ForeColor, Find<Label>("labErrorMsg").ForeColor);
            Assert.Equal(ColorScheme.Day.ButtonCheckedBackground, Find<Button>("btnShowCameraView").BackColor);
            Assert.Equal(ColorScheme.Day.Button, Find<Button>("btnShowPhotoView").BackColor);
        }

        [Fact]
        public void DisposedControlNoLongerHearsTheCamera()
        {
            ConnectCamera(UsbCamera.GetLocalCameraList()[0].DevicePath);
            int heard = 0;
            m_camera.StatusChanged += (s, e) => heard++;
            m_control.Dispose();

            var handlers = (Delegate)typeof(CameraBase).GetField("StatusChanged", BindingFlags.Instance | BindingFlags.NonPublic).GetValue(m_camera);
            Assert.DoesNotContain(handlers.GetInvocationList(), h => h.Target == m_control);
            Assert.Null(m_camera.VideoWindowControl);
            m_camera.Disconnect();
            Assert.Equal(1, heard);
        }
    }
}
