/*
 * Connects to a network stream through a StreamPlayerControl and adapts it to CameraBase.
 * DoConnect builds the stream URI, adding Username and Password when the URI carries none, starts
 * playback and returns Connecting. The player's StreamStarted, StreamFailed and StreamStopped
 * events then set Connected, Error or Disconnected. Frames are cloned from the player's current
 * frame, and DoDisconnect stops and releases the player so the next connect creates a fresh one.
 */
using System;
using System.IO.Ports;
using System.Windows.Forms;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.Timers;
using System.Text.RegularExpressions;

using WebEye.Controls.WinForms.StreamPlayerControl;

using GenLib.Utils;

namespace GenLib.Camera
{
	//==============================================================
	public class IpCamera : CameraBase
	{
		private static readonly String LogSource = "IpCamera";
		//--------------------------------------------------------------
		private StreamPlayerControl m_player = new StreamPlayerControl();

		//--------------------------------------------------------------
		private int m_frameCount = 0;
		//==============================================================
		public IpCamera()
		{
		}

		//--------------------------------------------------------------
		public String Username { get; set; }
		public String Password { get; set; }

		//--------------------------------------------------------------
		public StreamPlayerControl PlayerControl
		{
			get
			{
				return m_player;
			}
		}

		//--------------------------------------------------------------
		// The path for the log: user info is left out, so a password in the URL is not written.
		private static String WithoutUserInfo(String devicePath)
		{
			return Regex.Replace(devicePath ?? String.Empty, "(?<=//)[^/]*@", String.Empty);
		}

		//--------------------------------------------------------------
		protected override CameraStatus DoConnect(string devicePath, out string error)
		{
			error = null;
			// Set before parsing, so it holds the caller's string even when parsing fails.
			DevicePath = devicePath;

			Logger.Info(LogSource, String.Format("Initing IP camera: \"{0}\"", WithoutUserInfo(devicePath)));

			Uri uri;
			try
			{
				uri = new Uri(DevicePath);
			}
			catch (Exception ex)
			{
				// Returned as Error, which Connect records and the reconnect timer retries every
				// two seconds.
				error = String.Format("Error occured when parsing URI: {0}", ex.Message);
				return CameraStatus.Error;
			}

			var username = Uri.EscapeDataString(this.Username ?? String.Empty);
			var password = Uri.EscapeDataString(this.Password ?? String.Empty);
			if (String.IsNullOrEmpty(uri.UserInfo) && !String.IsNullOrEmpty(username))
			{
				uri = new Uri(String.Format("{0}://{1}:{2}@{3}:{4}{5}",
					uri.Scheme, username, password, uri.Host, uri.Port, uri.PathAndQuery));
			}

			

			// A new control is created each time, and its handlers are attached before StartPlay.
			m_player = new StreamPlayerControl();
			m_player.StreamFailed += OnPlayerStreamFailed;
			m_player.StreamStarted += OnPlayerStreamStarted;
			m_player.StreamStopped += OnPlayerStreamStopped;
			m_player.StartPlay(uri);

			// HttpRequestUrl leaves out the user info, so the credentials added above stay out of
			// the log.
			Logger.Info(LogSource, String.Format(">>> Connecting to IP camera: \"{0}\"",
				uri.GetComponents(UriComponents.HttpRequestUrl, UriFormat.UriEscaped)));

			// Tells Connect to leave the status at Connecting; the reconnect timer then waits
			// until one of the player events below settles it.
			return CameraStatus.Connecting;
		}

		//--------------------------------------------------------------
		private void OnPlayerStreamStopped(object sender, EventArgs e)
		{
			UpdateCameraStatus(CameraStatus.Disconnected);
		}

		//--------------------------------------------------------------
		private void OnPlayerStreamStarted(object sender, EventArgs e)
		{
			Logger.Info(LogSource, String.Format("Starts playing stream. Size: {0}", m_player.VideoSize));
			UpdateCameraStatus(CameraStatus.Connected);
		}

		//--------------------------------------------------------------
		private void OnPlayerStreamFailed(object sender, StreamFailedEventArgs e)
		{
			UpdateCameraStatus(CameraStatus.Error, String.Format("Error:{0}", e.Error));
		}

		//--------------------------------------------------------------
		protected override Bitmap DoCaptureFrame()
		{
			if (m_player != null && m_player.IsPlaying)
			{
				try
				{
					using (var frame = m_player.GetCurrentFrame())
					{
						// m_frameCount advances for every frame obtained, valid or not.
						Logger.Info(LogSource, String.Format("Captured frame #{0}: W:{1}, H:{2}, PixFormat:{3}", m_frameCount++, frame.Width, frame.Height, frame.PixelFormat));

						if (frame.Width > 0 && frame.Height > 0 && frame.PixelFormat != PixelFormat.Undefined)
							return frame.Clone(new Rectangle(0, 0, frame.Width, frame.Height), frame.PixelFormat);

						// A frame with zero size or an undefined pixel format yields null, just
						// like a player that is not playing or a thrown error.
						Logger.Warn(LogSource, "Invalid frame.");
					}

				}
				catch (Exception ex)
				{
					Logger.Warn(LogSource, String.Format("Error occured capturing frame: {0}", ex.Message));
				}
			}
			return null;
		}


		//--------------------------------------------------------------
		protected override void DoDisconnect()
		{
			if (m_player != null)
			{
				if (m_player.IsPlaying)
				{
					m_player.Stop();
				}
				m_player.Dispose();
				// Null afterwards, which DoCaptureFrame checks for.
				m_player = null;
				
				// Logs the requested path, not DevicePath, with the user info stripped.
				Logger.Info(LogSource, String.Format("<<< Stopped streaming from: {0}", WithoutUserInfo(TargetDevicePath)));
			}
		}
	}
}
