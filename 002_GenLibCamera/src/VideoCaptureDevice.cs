/*
 * Builds and runs a DirectShow capture graph for one video input device, so still frames can be
 * grabbed as bitmaps while a live preview shows inside a Windows Forms control. Init picks the
 * device and asks it for the requested resolution. It then wires the capture pin to an RGB24
 * sample grabber and the preview pin to a renderer, reads back the negotiated frame size and runs
 * the graph. CaptureAsBitmap depends on that stored size and on HasInited. A failure anywhere in
 * Init disposes the partial graph and hands the exception back through the out parameter.
 */
using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.Runtime.InteropServices;
using System.Windows.Forms;

using DirectShowLib;

namespace GenLib.Camera
{
	//==============================================================
	/// <summary>
	/// A DirectShow capture graph on one video input device: the capture pin feeds a sample
	/// grabber that keeps the latest RGB24 frame, the preview pin the graph's video window, which
	/// is shown inside a control.
	/// </summary>
	public class VideoCaptureDevice : IDisposable
	{
		/// <summary>
		/// These are the requested size and depth; the frame size actually connected is read back
		/// into m_frameWidth and m_frameHeight and used for capture.
		/// </summary>
		private readonly int m_width;
		private readonly int m_height;
		/// <summary>
		/// A bpp of zero or less leaves the device's own bit count in place.
		/// </summary>
		private readonly short m_bpp;
		private Control m_control;
		private int m_frameWidth;
		private int m_frameHeight;
		//--------------------------------------------------------------
		private IFilterGraph2 m_graph;
		private IBaseFilter m_source;
		private ISampleGrabber m_grabber;
		private IMediaControl m_mediaControl;
		private IVideoWindow m_videoWindow;
		//==============================================================
		public VideoCaptureDevice(int width, int height, short bpp, Control control)
		{
			m_width = width;
			m_height = height;
			m_bpp = bpp;
			m_control = control;
		}
		//--------------------------------------------------------------
		public DsDevice DsDevice { get; private set; }
		public String DeviceName { get { return DsDevice == null ? null : DsDevice.Name; } }
		public bool HasInited { get; private set; }
		//--------------------------------------------------------------
		public bool Init(String devicePath, out Exception error)
		{
			error = null;
			try
			{
				DsDevice[] devices = DsDevice.GetDevicesOfCat(FilterCategory.VideoInputDevice);
				// A null or empty path takes the first device found; otherwise the device path
				// must match case-insensitively, or DsDevice stays null and Init fails.
				DsDevice = String.IsNullOrEmpty(devicePath)
					? (devices.Length > 0 ? devices[0] : null)
					: Array.Find(devices, d => String.Equals(d.DevicePath, devicePath, StringComparison.OrdinalIgnoreCase));
				if (DsDevice == null)
				{
					throw new ArgumentException(String.Format("No video input device \"{0}\"", devicePath));
				}

				m_graph = (IFilterGraph2)new FilterGraph();
				ICaptureGraphBuilder2 builder = (ICaptureGraphBuilder2)new CaptureGraphBuilder2();
				Marshal.ThrowExceptionForHR(builder.SetFiltergraph(m_graph));
				Marshal.ThrowExceptionForHR(m_graph.AddSourceFilterForMoniker(DsDevice.Mon, null, DsDevice.Name, out m_source));
				// The format is set before any RenderStream call, because the capture pin's format
				// has to be fixed before the pin is connected.
				SetResolution(builder);

				m_grabber = (ISampleGrabber)new SampleGrabber();
				AMMediaType media = new AMMediaType();
				media.majorType = MediaType.Video;
				media.subType = MediaSubType.RGB24;
				media.formatType = FormatType.VideoInfo;
				// Only the major type, subtype and format type are set, so the grabber accepts
				// RGB24 at any size; RenderStream inserts any converter needed to reach it.
				Marshal.ThrowExceptionForHR(m_grabber.SetMediaType(media));
				DsUtils.FreeAMMediaType(media);
				Marshal.ThrowExceptionForHR(m_graph.AddFilter((IBaseFilter)m_grabber, "Sample Grabber"));

				// The capture stream ends at the grabber with no sink after it. The preview stream
				// gets a default renderer, which provides the graph's video window.
				Marshal.ThrowExceptionForHR(builder.RenderStream(PinCategory.Capture, MediaType.Video, m_source, null, (IBaseFilter)m_grabber));
				Marshal.ThrowExceptionForHR(builder.RenderStream(PinCategory.Preview, MediaType.Video, m_source, null, null));
				// With buffering on, the grabber keeps a copy of the latest sample for
				// GetCurrentBuffer.
				Marshal.ThrowExceptionForHR(m_grabber.SetBufferSamples(true));
				// This must come after RenderStream, because the grabber's connected media type
				// exists only once its pin is connected.
				ReadFrameSize();

				m_mediaControl = (IMediaControl)m_graph;
				m_videoWindow = (IVideoWindow)m_graph;
				// m_videoWindow is assigned first because ConfigVideoWindow returns without doing
				// anything while it is null.
				ConfigVideoWindow(m_control);
				Marshal.ThrowExceptionForHR(m_mediaControl.Run());
				HasInited = true;
				return true;
			}
			catch (Exception ex)
			{
				error = ex;
				// Dispose tears down whatever part of the graph was built and leaves HasInited
				// false.
				Dispose();
				return false;
			}
		}
		//--------------------------------------------------------------
		private void SetResolution(ICaptureGraphBuilder2 builder)
		{
			object found;
			// A non-zero HRESULT means the pin offers no IAMStreamConfig, and the device then
			// keeps its default format.
			if (builder.FindInterface(PinCategory.Capture, MediaType.Video, m_source, typeof(IAMStreamConfig).GUID, out found) != 0)
				return;
			IAMStreamConfig config = (IAMStreamConfig)found;
			AMMediaType media;
			Marshal.ThrowExceptionForHR(config.GetFormat(out media));
			try
			{
				// The header is copied out as a struct, edited, and written back into the format
				// block before SetFormat sees it.
				VideoInfoHeader info = (VideoInfoHeader)Marshal.PtrToStructure(media.formatPtr, typeof(VideoInfoHeader));
				info.BmiHeader.Width = m_width;
				info.BmiHeader.Height = m_height;
				if (m_bpp > 0)
					info.BmiHeader.BitCount = m_bpp;
				Marshal.StructureToPtr(info, media.formatPtr, false);
				Marshal.ThrowExceptionForHR(config.SetFormat(media));
			}
			finally
			{
				DsUtils.FreeAMMediaType(media);
			}
		}
		//--------------------------------------------------------------
		private void ReadFrameSize()
		{
			AMMediaType media = new AMMediaType();
			Marshal.ThrowExceptionForHR(m_grabber.GetConnectedMediaType(media));
			try
			{
				VideoInfoHeader info = (VideoInfoHeader)Marshal.PtrToStructure(media.formatPtr, typeof(VideoInfoHeader));
				m_frameWidth = info.BmiHeader.Width;
				m_frameHeight = info.BmiHeader.Height;
			}
			finally
			{
				DsUtils.FreeAMMediaType(media);
			}
		}
		//--------------------------------------------------------------
		public void ConfigVideoWindow(Control control)
		{
			m_control = control;
			if (m_videoWindow == null)
				return;
			// A null control hides the video window and detaches it from its owner; Dispose relies
			// on this.
			if (control == null)
			{
				m_videoWindow.put_Visible(OABool.False);
				m_videoWindow.put_Owner(IntPtr.Zero);
				return;
			}
			m_videoWindow.put_Owner(control.Handle);
			m_videoWindow.put_WindowStyle(WindowStyle.Child | WindowStyle.ClipChildren | WindowStyle.ClipSiblings);
			m_videoWindow.SetWindowPosition(0, 0, control.ClientSize.Width, control.ClientSize.Height);
		}
		//--------------------------------------------------------------
		public bool VideoWindowVisible
		{
			get
			{
				OABool visible;
				return m_videoWindow != null && m_videoWindow.get_Visible(out visible) == 0 && visible == OABool.True;
			}
			set
			{
				if (m_videoWindow != null)
					m_videoWindow.put_Visible(value ? OABool.True : OABool.False);
			}
		}
		//--------------------------------------------------------------
		public Bitmap CaptureAsBitmap()
		{
			if (!HasInited)
				return null;
			int size = 0;
			// This first call passes no buffer and only asks for the size of the latest sample; it
			// fails until a frame has arrived.
			if (m_grabber.GetCurrentBuffer(ref size, IntPtr.Zero) != 0 || size <= 0)
				return null;
			IntPtr buffer = Marshal.AllocCoTaskMem(size);
			try
			{
				if (m_grabber.GetCurrentBuffer(ref size, buffer) != 0)
					return null;
				// RGB24 rows are padded to 4 bytes and stored bottom-up.
				int stride = (m_frameWidth * 3 + 3) & ~3;
				Bitmap image = new Bitmap(m_frameWidth, m_frameHeight, PixelFormat.Format24bppRgb);
				BitmapData bits = image.LockBits(new Rectangle(0, 0, m_frameWidth, m_frameHeight), ImageLockMode.WriteOnly, PixelFormat.Format24bppRgb);
				// Only width*3 bytes per row are copied, which drops the padding: for a width of
				// 641 the stride is (1923 + 3) & ~3 = 1924, so 1 pad byte per row is skipped.
				byte[] row = new byte[m_frameWidth * 3];
				for (int y = 0; y < m_frameHeight; y++)
				{
					// Source row height-1-y becomes destination row y, which turns the bottom-up
					// buffer into the bitmap's top-down order; each side is stepped by its own
					// stride.
					Marshal.Copy(buffer + (m_frameHeight - 1 - y) * stride, row, 0, row.Length);
					Marshal.Copy(row, 0, bits.Scan0 + y * bits.Stride, row.Length);
				}
				image.UnlockBits(bits);
				return image;
			}
			finally
			{
				Marshal.FreeCoTaskMem(buffer);
			}
		}
		//--------------------------------------------------------------
		public void Dispose()
		{
			// This runs after a partial Init too: Stop is guarded by a null check and
			// ConfigVideoWindow returns early without a window.
			HasInited = false;
			if (m_mediaControl != null)
				m_mediaControl.Stop();
			ConfigVideoWindow(null);
			m_mediaControl = null;
			m_videoWindow = null;
			m_grabber = null;
			m_source = null;
			m_graph = null;
		}
	}
}
