using System;
using System.Diagnostics;
using System.Drawing;
using System.Linq;
using GenLib.Camera;
using Xunit;

namespace Tests
{
    public class IpCameraTests : IDisposable
    {
        readonly int m_port = Ui.FreePort();
        readonly Process m_standIn;
        readonly IpCamera m_camera = new IpCamera { KeepAllPhotosInPath = Ui.TempFolder() };

        public IpCameraTests()
        {
            m_standIn = Ui.StartStub("ipcamera.sh", m_port.ToString());
            Assert.True(Ui.PumpUntil(() => Ui.Listening(m_port), 15000));
        }

        public void Dispose()
        {
            m_camera.Dispose();
            Ui.StopStub(m_standIn);
        }

        string Url { get { return $"http://127.0.0.1:{m_port}/cam.mjpg"; } }

        CameraStatus Connect(string url)
        {
            var status = m_camera.Connect(url);
            Ui.PumpUntil(() => m_camera.Status != CameraStatus.Connecting, 15000);
            return status;
        }

        [Fact]
        public void StreamConnectsAndPhotosCarryTheOverlay()
        {
            var statuses = new System.Collections.Generic.List<CameraStatus>();
            m_camera.StatusChanged += (s, e) => statuses.Add(e.Status);
            m_camera.TimestampOnPhoto = true;
            Assert.Equal(CameraStatus.Connecting, Connect(Url));
            Assert.Equal(CameraStatus.Connected, m_camera.Status);
            Assert.Equal(new[] { CameraStatus.Connecting, CameraStatus.Connected }, statuses.Skip(statuses.Count - 2).ToArray());

            var plain = (Bitmap)m_camera.PlayerControl.GetCurrentFrame();
            var photo = (Bitmap)m_camera.TakePhoto(false).Image;
            Assert.Equal(new Size(640, 480), photo.Size);
            // The test pattern's first rows are alike; the timestamp changes them.
            Assert.True(Enumerable.Range(0, 30).Sum(y => Enumerable.Range(0, 200).Count(x => photo.GetPixel(x, y) != photo.GetPixel(x, 0)))
                > Enumerable.Range(0, 30).Sum(y => Enumerable.Range(0, 200).Count(x => plain.GetPixel(x, y) != plain.GetPixel(x, 0))));

            m_camera.Disconnect();
            Assert.Equal(CameraStatus.Disconnected, m_camera.Status);
            Assert.Null(m_camera.PlayerControl);
            Assert.Null(m_camera.TakePhoto(false));
        }

        [Fact]
        public void CredentialsAreEscapedIntoTheUriAndKeptOutOfTheLog()
        {
            m_camera.Username = "gate user";
            m_camera.Password = "p@ss:w/rd";
            var log = Ui.CaptureLog(() => Connect(Url));
            Assert.Equal(CameraStatus.Connected, m_camera.Status);
            Assert.Contains($">>> Connecting to IP camera: \"{Url}\"", log);
            Assert.DoesNotContain("p@ss", log);
            Assert.DoesNotContain(Uri.EscapeDataString(m_camera.Password), log);

            // Credentials written in the URL itself stay out of the log too.
            m_camera.Disconnect();
            Assert.True(Ui.PumpUntil(() => Ui.Listening(m_port), 15000));
            log = Ui.CaptureLog(() =>
            {
                Connect($"http://admin:secret@127.0.0.1:{m_port}/cam.mjpg");
                Assert.Equal(CameraStatus.Connected, m_camera.Status);
                m_camera.Disconnect();
            });
            Assert.Contains($"Initing IP camera: \"{Url}\"", log);
            Assert.Contains($"Stopped streaming from: {Url}", log);
            Assert.DoesNotContain("secret", log);
        }

        [Fact]
        public void BadAddressesEndInError()
        {
            string error = null;
            m_camera.StatusChanged += (s, e) => error = e.ErrorMessage;
            Assert.Equal(CameraStatus.Error, Connect("not a url"));
            Assert.StartsWith("Error occured when parsing URI:", error);

            Connect($"http://127.0.0.1:{Ui.FreePort()}/cam.mjpg");
            Assert.Equal(CameraStatus.Error, m_camera.Status);
            Assert.StartsWith("Error:", error);
            Assert.Contains("refused", error, StringComparison.OrdinalIgnoreCase);
        }
    }
}
