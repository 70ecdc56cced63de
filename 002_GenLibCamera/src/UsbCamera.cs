/*
 * Drives a local DirectShow capture device through VideoCaptureDevice and can render its live
 * video into a WinForms control. GetLocalCameraList enumerates video input devices for the caller
 * to pick a path. Connect with a path and a control stores the control; the base Connect then
 * calls DoConnect, which builds the device from Resolution, BitPerPix and that control and, on
 * success, records the device's path, name and class ID. The VideoWindowControl setter and the
 * control's SizeChanged handler keep the device's video window tied to the current control.
 */
using System;
using System.IO.Ports;
using System.Collections.Generic;
using System.Windows.Forms;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.Timers;
using System.Runtime.InteropServices;

using DirectShowLib;

using GenLib.Utils;

namespace GenLib.Camera
{
	//==============================================================
	public class UsbCamera : CameraBase
	{
		private static readonly String LogSource = "UsbCamera";
		//--------------------------------------------------------------
		private VideoCaptureDevice m_device;
		private Control m_control;
		//--------------------------------------------------------------
		private volatile bool m_initInProgress;
		//==============================================================
		public UsbCamera()
		{
		}
		//--------------------------------------------------------------
		public static List<CameraInfo> GetLocalCameraList()
		{
			List<CameraInfo> list = new List<CameraInfo>();

			// Yields an empty list when no video input device is present.
			DsDevice[] videoInputDevices = DsDevice.GetDevicesOfCat(FilterCategory.VideoInputDevice);
			Logger.Info(LogSource, String.Format("{0} devices found.", videoInputDevices.Length));

			for (int i = 0; i < videoInputDevices.Length; i++)
			{
				DsDevice device = videoInputDevices[i];

				CameraInfo info = new CameraInfo();
				info.DeviceName = device.Name;
				info.DevicePath = device.DevicePath;
				info.ClassID = device.ClassID;

				list.Add(info);
			}
			return list;
		}
		//--------------------------------------------------------------
		protected override void Dispose(bool disposing)
		{
			// Disconnects before base disposal; base Dispose then disconnects again and finds
			// m_device already null.
			Disconnect();
			base.Dispose(disposing);
		}
		//--------------------------------------------------------------
		protected override void DoDisconnect()
		{
			if (m_device != null)
			{
				m_device.Dispose();
				m_device = null;
			}
		}
		//--------------------------------------------------------------
		public CameraStatus Connect()
		{
			// Reuses the last target path and the current video control.
			return Connect(TargetDevicePath, VideoWindowControl);
		}

		//--------------------------------------------------------------
		public CameraStatus Connect(String devicePath, Control control)
		{
			// The control is set before connecting because DoConnect passes it into the new
			// device.
			VideoWindowControl = control;
			return Connect(devicePath);
		}

		//--------------------------------------------------------------
		public Guid ClassID { get; private set; }
		//--------------------------------------------------------------
		protected override CameraStatus DoConnect(string targetDevicePath, out string error)
		{
			error = null;

			if (m_initInProgress)
			{
				error = "Init in progress.";
				return CameraStatus.Connecting;
			}
			m_initInProgress = true;
			bool result = false;
			try
			{
				Logger.Info(LogSource, String.Format("Init video capture device...(Width:{0}, Height:{1}, BPP:{2}, Control:{3}).", Resolution.Width, Resolution.Height, BitPerPix, m_control));

				if (Status == CameraStatus.Connected)
				{
					Logger.Info(LogSource, "Camera is already connected. Ignoring this call.");
					return CameraStatus.Connected;
				}
				// Resolution and BitPerPix must be set before Connect, because they are read only
				// here.
				m_device = new VideoCaptureDevice(Resolution.Width, Resolution.Height, BitPerPix, m_control);
				Exception lastError;
				if (!m_device.Init(targetDevicePath, out lastError))
				{
					error = String.Format(
						 "Failed to init video capture device: {0}."
						, lastError.Message ?? "Unknown Error");

					//Remove NewLine characters for cleaner logcat/log file
					error = error.Replace(Environment.NewLine, "");

					// A failed init releases the half-built device, so m_device stays null unless
					// the camera is connected.
					m_device.Dispose();
					m_device = null;
				}
				else
				{

					Logger.Info(LogSource, String.Format("Successfully connected to video device \"{0}\".", m_device.DeviceName));
					// DevicePath and DeviceName come from the opened device, while
					// TargetDevicePath keeps the requested string.
					DevicePath = this.m_device.DsDevice.DevicePath;
					DeviceName = m_device.DsDevice.Name;
					ClassID = this.m_device.DsDevice.ClassID;

					result = true;
				}
			}
			catch (Exception ex)
			{
				error = String.Format("Error occured when init video capture device: {0}.", ex.Message);
				Logger.Error(LogSource, error);
				if (m_device != null)
				{
					m_device.Dispose();
					m_device = null;
				}
			}
			finally
			{
				m_initInProgress = false;
			}

			// Any exception or failed Init ends here as Error, with m_device released and
			// null.
			if (!result)
				return CameraStatus.Error;
			return CameraStatus.Connected;
		}

		//--------------------------------------------------------------
		public Control VideoWindowControl
		{
			get
			{
				return m_control;
			}
			set
			{
				Control oldControl = m_control;
				if (oldControl != null)
				{
					// The SizeChanged subscription always follows the current control, even before
					// a device exists.
					oldControl.SizeChanged -= this.OnVideoWindowSizeChanged;
				}
				m_control = value;
				if (m_control != null)
				{
					m_control.SizeChanged += this.OnVideoWindowSizeChanged;
				}

				// With an initialized device, the window is reconfigured only when the control
				// actually changed. It receives null first if there was an old control, then the
				// new control, which may itself be null.
				if (m_device != null && m_device.HasInited == true)
				{
					if (oldControl == m_control)
						return;
					if (oldControl != null)
					{
						m_device.ConfigVideoWindow(null);
					}
					m_device.ConfigVideoWindow(m_control);
				}
			}
		}

        //--------------------------------------------------------------
		private void OnVideoWindowSizeChanged(object sender, EventArgs e)
		{
			Control modifiedControl = sender as Control;

			if (m_device != null && m_device.HasInited == true)
			{
				// Passes the resized control back to the device on every size change once the
				// device is initialized.
				m_device.ConfigVideoWindow(modifiedControl);
			}
		}

		//--------------------------------------------------------------
		public bool VideoWindowVisible
		{
			get
			{
				// Reads false, and ignores writes, while no device exists.
				return m_device != null && m_device.VideoWindowVisible;
			}
			set
			{
				if (m_device == null)
					return;
				m_device.VideoWindowVisible = value;
			}
		}

		//--------------------------------------------------------------
		protected override Bitmap DoCaptureFrame()
		{
			// Called only from the base class under its frame lock; the bitmap comes straight from
			// the device.
			return m_device.CaptureAsBitmap();
		}
	}
}
