/*
 * Manages one camera's connection lifecycle, still capture, overlay drawing and optional disk
 * archiving, and leaves device specifics to subclasses through DoConnect, DoDisconnect and
 * DoCaptureFrame. Connect resets the device, records the status DoConnect reports and arms a
 * two-second WinForms timer. That timer reconnects whenever the status is not Connected, and
 * otherwise probes the device by grabbing and discarding a frame. TakePhoto captures under a lock
 * shared with that probe, stamps text on the bitmap, appends it to the CameraRoll, optionally
 * writes it as JPEG and raises PhotoTaken. A separate thread-pool timer drives auto shutter and
 * expires old roll entries, while status changes are logged and raised as StatusChanged through
 * ThreadMarshaller.
 */
using System;
using System.IO;
using System.IO.Ports;
using System.Collections.Generic;
using System.Windows.Forms;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.Timers;
using System.Threading;
using System.Runtime.InteropServices;

using DirectShowLib;

using GenLib.Utils;

namespace GenLib.Camera
{
	//==============================================================
	public abstract class CameraBase : IDisposable
	{
		private static readonly string LogSource = "CameraBase";
		/// <summary>
		/// Ticks on the UI thread every 2000 ms. Connect enables it; Disconnect and its own handler
		/// disable it while they run.
		/// </summary>
		private System.Windows.Forms.Timer m_reconnectTimer;
		/// <summary>
		/// Default capture size is 640x480, exposed through Resolution; UsbCamera passes it to the
		/// device when connecting.
		/// </summary>
		private int m_width = 640;
		private int m_height = 480;
		private short m_bpp;
		/// <summary>
		/// Set once mains power is seen as not Online, so that a later tick can detect the power
		/// coming back.
		/// </summary>
		private bool m_powerWentOffline;
		private CameraStatus m_status;
		/// <summary>
		/// Holds the last non-empty error that was logged. UpdateCameraStatus compares against it
		/// to suppress repeated logging and events.
		/// </summary>
		private String m_lastError;
		/// <summary>
		/// Serializes DoCaptureFrame between the UI-thread reconnect probe and the thread-pool auto
		/// shutter callback.
		/// </summary>
		private object m_frameLock = new object();
		//--------------------------------------------------------------
		private System.Threading.Timer m_autoShutterTimer;
		/// <summary>
		/// Delay between auto shutter shots. It is also compared so that a restart with the same
		/// interval can be skipped.
		/// </summary>
		private int m_intervalInMillisecond;
		private bool m_autoShutterHasStarted;
		//--------------------------------------------------------------
		private CameraRoll m_cameraRoll = new CameraRoll();
		private bool m_keepAllPhotosOnDisk;
		/// <summary>
		/// Counts save attempts, including failed writes; it only numbers the debug log lines.
		/// </summary>
		private long m_photoRecordedCount = 0;
		/// <summary>
		/// Null until first read; the KeepAllPhotosInPath getter fills in the default.
		/// </summary>
		private String m_keepAllPhotosInPath;

		//--------------------------------------------------------------
		protected abstract CameraStatus DoConnect(String devicePath, out String error);
		/// <summary>
		/// Subclass contract: DoConnect returns Connected or Error, or returns Connecting when it
		/// will report the outcome later through UpdateCameraStatus. DoDisconnect releases the
		/// device. DoCaptureFrame returns a new bitmap that the caller owns, or null on failure.
		/// </summary>
		protected abstract void DoDisconnect();
		protected abstract Bitmap DoCaptureFrame();
		//--------------------------------------------------------------



		//==============================================================
		public CameraBase()
		{
			// Only sets up the reconnect timer; nothing connects until Connect is called.
			InitializeComponent();



		}
		//--------------------------------------------------------------
		private void InitializeComponent()
		{
			m_reconnectTimer = new System.Windows.Forms.Timer();
			m_reconnectTimer.Interval = 2000;
			m_reconnectTimer.Tick += OnReconnectTimerTick;
		}
		//--------------------------------------------------------------
		public String TargetDevicePath { get; set; }
		/// <summary>
		/// Set by the subclass's DoConnect, while TargetDevicePath keeps what the caller asked for.
		/// </summary>
		public String DevicePath { get; protected set; }
		public String DeviceName { get; set; }
		//--------------------------------------------------------------
		public CameraStatus Connect(String targetDevicePath)
		{
			if (IsDisposed)
			{
				throw new ObjectDisposedException("CameraBase");
			}
			// Stored so that reconnect ticks and UsbCamera.Connect() can reuse it.
			TargetDevicePath = targetDevicePath;

			
			// Reading KeepAllPhotosInPath here also fixes its default. The folder is checked and
			// pruned on every Connect, including reconnects driven by the timer.
			if (!Directory.Exists(KeepAllPhotosInPath))
			{
				Directory.CreateDirectory(KeepAllPhotosInPath);
			}

			General.RemoveOldSubDirectory(KeepAllPhotosInPath, 30);


			// Releases any current device first, so Connect also serves as reconnect. This
			// disables the timer, which is re-enabled below.
			Disconnect();
			UpdateCameraStatus(CameraStatus.Connecting);

			String connectError;
			CameraStatus result = DoConnect(targetDevicePath, out connectError);
			// Connecting means the subclass will report the outcome itself, so the Connecting
			// status set above is left as it is.
			if (result != CameraStatus.Connecting)
			{
				UpdateCameraStatus(result, connectError);
			}
			// Re-armed even after an Error so that the next tick retries.
			m_reconnectTimer.Enabled = true;
			return result;
		}
		//--------------------------------------------------------------
		public void Disconnect()
		{
			m_reconnectTimer.Enabled = false;
			DoDisconnect();
			UpdateCameraStatus(CameraStatus.Disconnected);
		}
		//--------------------------------------------------------------
		public bool IsDisposed { get; protected set; }

		//--------------------------------------------------------------
		public void Dispose()
		{
			Dispose(true);
		}
		//--------------------------------------------------------------
		protected virtual void Dispose(bool disposing)
		{
			if (IsDisposed)
			{
				return;
			}

			// Set before Disconnect so that nested calls to Dispose return at once and a later
			// Connect throws.
			IsDisposed = true;

			Disconnect();

			// Subscribers are removed only after Disconnect has reported Disconnected.
			EventHelper.RemoveAllEventHandlers(this);

			m_reconnectTimer.Enabled = false;
			m_reconnectTimer.Dispose();

			// The auto shutter timer re-arms itself, so it is disposed here to stop it for good.
			if (m_autoShutterTimer != null)
			{
				m_autoShutterTimer.Dispose();
			}
		}
		//--------------------------------------------------------------
		public short BitPerPix
		{
			get
			{
				return m_bpp;
			}
			set
			{
				m_bpp = value;
			}
		}
		//--------------------------------------------------------------
		public Size Resolution
		{
			get
			{
				return new Size(m_width, m_height);
			}
			// Only subclasses change the size; each read builds a new Size from the stored width
			// and height.
			protected set
			{
				m_width = value.Width;
				m_height = value.Height;
			}
		}

		//--------------------------------------------------------------
		public String DisplayName { get; set; }
		//--------------------------------------------------------------
		private void OnReconnectTimerTick(object sender, EventArgs e)
		{
			// While a connect is pending the tick does nothing and the timer stays enabled, so it
			// keeps polling until the subclass reports a result.
			if (Status == CameraStatus.Connecting)
			{
				return;
			}

			// Disabled during the handler so a slow Connect or capture cannot overlap the next
			// tick; the finally block turns it back on.
			m_reconnectTimer.Enabled = false;
			try
			{
				// Any state other than Online, including Unknown, counts as offline. The log line
				// and the flag are set only on the transition.
				if (System.Windows.Forms.SystemInformation.PowerStatus.PowerLineStatus != PowerLineStatus.Online
					&& !m_powerWentOffline)
				{
					Logger.Info(LogSource, "Power cable is now offline.");
					m_powerWentOffline = true;
				}

				if (m_powerWentOffline == true && SystemInformation.PowerStatus.PowerLineStatus == PowerLineStatus.Online)
				{
					// Forcing Error here makes the check below reconnect in this same tick.
					m_powerWentOffline = false;
					UpdateCameraStatus(CameraStatus.Error
						, "Power cable is back online, needs to re-init camera.");
				}

				// Covers both Disconnected and Error. For example, after a failed TakePhoto sets
				// Error, the next tick, about two seconds later, calls Connect again.
				if (Status != CameraStatus.Connected)
				{
					Connect(TargetDevicePath);
				}
				else
				{
					// Health probe: a frame is grabbed only to prove the device still answers,
					// then it is disposed.
					Bitmap image = CaptureFrameSafely();
					if (image == null)
					{
						UpdateCameraStatus(CameraStatus.Error, "Lost connection with video capture device.");
					}
					else
					{
						image.Dispose();
					}
				}
			}
			catch (Exception ex)
			{
				// Errors from Connect or capture are logged and swallowed, so the timer keeps
				// running.
				Logger.Warn(LogSource, String.Format("Timer error: {0}", ex.Message));
			}
			finally
			{
				m_reconnectTimer.Enabled = true;
			}
		}

		//--------------------------------------------------------------
		private Bitmap CaptureFrameSafely()
		{

			lock (m_frameLock)
			{
				return DoCaptureFrame();
			}
		}

		//--------------------------------------------------------------
		public Photo TakePhoto(bool shutterClickSound)
		{
			// Returns null without touching the status when not connected. The caller owns the
			// returned Photo and its bitmap.
			if (Status != CameraStatus.Connected)
			{
				return null;
			}

			Bitmap bmp = CaptureFrameSafely();
			if (bmp == null)
			{
				// Marks the camera Error, which the reconnect timer then turns into a reconnect
				// attempt.
				UpdateCameraStatus(CameraStatus.Error, "Error occured while taking photo.");
				return null;
			}

			if (shutterClickSound)
			{
				PlayShutterClickSound();
			}

			// The overlay is drawn into the captured bitmap itself, so the roll copy, the saved
			// file and PhotoTaken subscribers all see it.
			DrawOverlay(bmp);

			// Time is wall-clock time for display; the Photo also records system uptime, which the
			// roll uses for expiry.
			Photo photo = new Photo(DateTime.Now, bmp);
			OnPhotoTaken(photo);

			return photo;
		}

		//--------------------------------------------------------------
		private void DrawOverlay(Bitmap image)
		{
			// Builds up to two lines: the camera name, then the date and time. With only the
			// timestamp enabled, the joined string starts with a newline, which Trim removes. For
			// example, name "Door" gives "Door", a newline, then the short date and 14:05:09.
			String text = String.Empty;
			if (CameraNameOnPhoto)
				text = DisplayName ?? String.Empty;

			if (TimestampOnPhoto)
			{
				DateTime now = DateTime.Now;
				text = String.Join("\n",
					new String[]{
						text,
						String.Format("{0} {1:HH:mm:ss}", now.ToShortDateString(), now)
					});
			}
			text = text.Trim();

			// With both options off, or with the name option on but an empty name, nothing is
			// drawn.
			if (String.IsNullOrEmpty(text))
				return;

			using (Graphics g = Graphics.FromImage(image))
			{
				using (GraphicsPath path = new GraphicsPath())
				{
					using (StringFormat format = StringFormat.GenericDefault)
					{
						using (Pen pen = new Pen(Color.Black))
						{
							g.SmoothingMode = SmoothingMode.HighQuality;

							format.Alignment = StringAlignment.Near;
							format.LineAlignment = StringAlignment.Near;
							format.Trimming = StringTrimming.EllipsisCharacter;

							Rectangle rect = new Rectangle(0, 0, image.Width, image.Height);
							Font font = SystemFonts.DefaultFont;
							// The text becomes a path at a fixed 14-unit size in the default
							// font's family and style. It is laid out from the top-left within the
							// whole image and ellipsized if it overflows.
							path.AddString(text, font.FontFamily, (int)font.Style, 14f, rect, format);
    						path.CloseAllFigures();

							// The black outline is drawn before the white fill, so the fill sits
							// on top and the outline shows around the glyph edges.
							pen.Width = 2F;
							pen.Alignment = PenAlignment.Outset;
							pen.LineJoin = LineJoin.Round;
							g.DrawPath(pen, path);
							g.FillPath(Brushes.White, path);
						}
					}
				}
			}
		}

		//--------------------------------------------------------------
		public bool TimestampOnPhoto { get; set; }
		//--------------------------------------------------------------
		public bool CameraNameOnPhoto { get; set; }
		//--------------------------------------------------------------
		public Photo TakePhoto()
		{
			// Plays the shutter sound; the auto shutter calls the other overload with false.
			return TakePhoto(true);
		}
		//--------------------------------------------------------------
		public event EventHandler<PhotoEventArgs> PhotoTaken;
		//--------------------------------------------------------------
		protected void OnPhotoTaken(Photo item)
		{
			// The photo enters the roll, and is saved if enabled, before PhotoTaken subscribers
			// see it.
			m_cameraRoll.Append(item);

			if (KeepAllPhotosOnDisk)
			{
				SavePhotoOnDisk(item);
			}
			if (PhotoTaken != null)
			{
				PhotoEventArgs arg = new PhotoEventArgs(item);
				PhotoTaken(this, arg);
			}
		}
		//--------------------------------------------------------------
		protected void PlayShutterClickSound()
		{
			try
			{
				// The sound comes from an embedded resource. Any failure to play is ignored, so it
				// never stops a capture.
				using(System.Media.SoundPlayer player = new System.Media.SoundPlayer(Properties.Resources.Camera_Shutter_Click))
				{
					player.Play();
				}
			}
			catch (Exception)
			{}
		}
		//--------------------------------------------------------------
		public CameraStatus Status
		{
			get
			{
				return m_status;
			}
		}
		//--------------------------------------------------------------
		public event EventHandler<CameraStatusEventArgs> StatusChanged;
		//--------------------------------------------------------------
		protected void UpdateCameraStatus(CameraStatus newStatus)
		{
			UpdateCameraStatus(newStatus, null);
		}
		//--------------------------------------------------------------
		protected void UpdateCameraStatus(CameraStatus newStatus, String error)
		{
			// Repeated identical errors are logged once. m_lastError changes only when a new
			// non-empty error arrives, and a null error never clears it.
			if (m_lastError != error && !String.IsNullOrEmpty(error))
			{
				Logger.Error(LogSource, error);
				m_lastError = error;
			}
			// An event is raised when the status changes or the error differs from the stored one.
			// For example, after (Error, M), a call with (Error, M) raises nothing, while
			// (Connected, null) raises. A second (Connected, null) raises again, because null
			// still differs from M.
			if (m_status != newStatus || error != m_lastError)
			{
				Logger.Info(LogSource, String.Format("Status:{0}, Error:{1}", newStatus, error));

				CrashReporter.TrackEvent(String.Format("Camera status: {0}", newStatus));

				m_status = newStatus;
				// Routed through ThreadMarshaller because status changes come from both the UI
				// timer and the thread-pool auto shutter.
				ThreadMarshaller.InvokeOnMainThread(StatusChanged, this, new CameraStatusEventArgs(m_status, error));
			}
		}
		//--------------------------------------------------------------
		public CameraRoll CameraRoll
		{
			get
			{
				return m_cameraRoll;
			}
		}
		//--------------------------------------------------------------
		public void StartAutoShutter(int intervalInMillisecond)
		{
			//Since setting the camera's resolution takes a while, therefore dont allow X value is too small, 
			//as the camera roll size we created is small and the photo will be removed.
			if (intervalInMillisecond < 100)
			{
				// 100 itself is accepted; only smaller values throw.
				throw new ArgumentOutOfRangeException("intervalInMillisecond must be greater than 100");
			}

			//Make sure whatever's in the camera roll is sufficient to cover the required duration
			if (m_cameraRoll.LengthInSecond * 1000 <= intervalInMillisecond)
			{
				// With the default five-second roll, an interval of 5000 ms or more is rejected,
				// because 5 * 1000 <= 5000.
				throw new ArgumentOutOfRangeException("CameraRoll.LengthInSecond must > intervalInMillisecond");
			}

			// Calling again with the same interval while running does nothing. A different
			// interval restarts the cycle with an immediate shot.
			if (m_intervalInMillisecond == intervalInMillisecond && AutoShutterHasStarted)
			{
				return;
			}
			m_intervalInMillisecond = intervalInMillisecond;

			if (m_autoShutterTimer == null)
			{
				// Created without a schedule. Change below fires it once right away, and the
				// callback re-arms it as a one-shot each time.
				m_autoShutterTimer = new System.Threading.Timer(AutoShutterCallback);
			}
			m_autoShutterTimer.Change(0, Timeout.Infinite);

			AutoShutterHasStarted = true;

		}
		//--------------------------------------------------------------
		public void StopAutoShutter()
		{
			// Only clears the flag and raises AutoShutterStopped; the timer keeps ticking to
			// expire roll photos.
			AutoShutterHasStarted = false;
		}
		//--------------------------------------------------------------
		public bool AutoShutterHasStarted
		{
			get
			{
				return m_autoShutterHasStarted;
			}
			private set
			{
				// Events fire only on a real change, so repeated Start or Stop calls raise
				// nothing.
				if (m_autoShutterHasStarted == value)
				{
					return;
				}
				m_autoShutterHasStarted = value;

				if (m_autoShutterHasStarted && AutoShutterStarted != null)
				{
					AutoShutterStarted(this, EventArgs.Empty);
				}
				if (!m_autoShutterHasStarted && AutoShutterStopped != null)
				{
					AutoShutterStopped(this, EventArgs.Empty);
				}
			}
		}
		//--------------------------------------------------------------
		public  event EventHandler AutoShutterStarted;
		//--------------------------------------------------------------
		public event EventHandler AutoShutterStopped;
		//--------------------------------------------------------------
		private void AutoShutterCallback(Object param)
		{
			// Parked while this callback runs so that a slow capture cannot overlap the next tick.
			m_autoShutterTimer.Change(Timeout.Infinite, Timeout.Infinite);

			// Expiry runs on every tick, even when stopped or disconnected, so the roll still
			// empties over time. An error is logged, so it neither ends the process nor the timer.
			try
			{
				m_cameraRoll.RemoveOldPhotos();
				if (m_autoShutterHasStarted && Status == CameraStatus.Connected)
				{
					TakePhoto(false);
				}
			}
			catch (Exception ex)
			{
				Logger.Warn(LogSource, String.Format("Auto shutter error: {0}", ex.Message));
			}

			// Keeps firing after StopAutoShutter; the flag check above only skips the shot. Dispose
			// ends the timer.
			if (!IsDisposed)
			{
				m_autoShutterTimer.Change(m_intervalInMillisecond, Timeout.Infinite);
			}
		}

		//--------------------------------------------------------------
		public bool KeepAllPhotosOnDisk
		{
			get
			{
				return m_keepAllPhotosOnDisk;
			}
			set
			{
				m_keepAllPhotosOnDisk = value;
			}
		}
		//--------------------------------------------------------------
		public String KeepAllPhotosInPath
		{
			get
			{
				// A null or empty value falls back to ImageRecorded under the startup folder, and
				// that fallback is stored.
				if (String.IsNullOrEmpty(m_keepAllPhotosInPath))
				{
					m_keepAllPhotosInPath = Application.StartupPath + @"\ImageRecorded\";
				}
				return m_keepAllPhotosInPath;
			}
			set
			{
				m_keepAllPhotosInPath = value;
			}
		}
		//--------------------------------------------------------------
		private void SavePhotoOnDisk(Photo photo)
		{
			m_photoRecordedCount++;
			
			DateTime time = DateTime.Now;
			// Files go into one folder per day, with one subfolder per minute beneath it. The time
			// comes from the moment of saving, not from photo.Time.
			String yearMonthDayFolder = String.Format("{0:yyyy-MM-dd}", time);
			yearMonthDayFolder = Path.Combine(KeepAllPhotosInPath, yearMonthDayFolder);
			if (!Directory.Exists(yearMonthDayFolder))
			{
				Directory.CreateDirectory(yearMonthDayFolder);
			}

			String timePath = String.Format("{0:yyyy-MM-dd_HH-mm}", time);
			timePath = Path.Combine(yearMonthDayFolder, timePath);
			if (!Directory.Exists(timePath))
			{
				Directory.CreateDirectory(timePath);
			}

			// Milliseconds are padded to three digits, so 12:00:01.005 becomes ..._12-00-01_005.jpg;
			// two photos in the same millisecond share a name and the later one overwrites.
			String filePath = String.Format("Image_{0:yyyy-MM-dd_HH-mm-ss}_{1:000}.jpg", time, time.Millisecond);
			filePath = Path.Combine(timePath, filePath);

			String msg;

			try
			{
				photo.Image.Save(filePath, ImageFormat.Jpeg);
				msg = String.Format("[# {0}] Image captured and saved to \"{1}\"", m_photoRecordedCount, filePath);
			}
			catch (Exception ex)
			{
				// A failed write is logged at debug level only and never reaches TakePhoto's
				// caller.
				msg = String.Format("Error when writing image file (\"{0}\": {1}", filePath, ex.Message);
			}

			Logger.Debug(LogSource, msg);
		}
	}
	//==============================================================
	public class PhotoEventArgs : EventArgs
	{
		public PhotoEventArgs(Photo image)
		{
			this.Photo = image;
		}

		public readonly Photo Photo;
	}
	//==============================================================
	public class MultiplePhotoEventArgs : EventArgs
	{
		public MultiplePhotoEventArgs(List<Photo> photos)
		{
			// Keeps the list that was passed in, not a copy.
			this.Photos = photos;
		}

		public readonly List<Photo> Photos;
	}
	//==============================================================
	public class CameraStatusEventArgs : EventArgs
	{
		public CameraStatusEventArgs(CameraStatus status, String error)
		{
			this.Status = status;
			this.ErrorMessage = error;
		}
		public readonly CameraStatus Status;
		public readonly String ErrorMessage;
	}
	//==============================================================
	public class CameraInfo
	{
		/// <summary>
		/// Describes one enumerated capture device, as filled in by UsbCamera.GetLocalCameraList.
		/// </summary>
		public String DeviceName { get; set; }
		public String DevicePath { get; set; }
		public Guid ClassID { get; set; }
	}
}
