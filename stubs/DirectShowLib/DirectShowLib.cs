// Stand-in for the DirectShowLib package (not served here) and for a USB camera together.
// It keeps DirectShowLib's names for the members that GenLib calls, and builds no real
// DirectShow graph: its device list holds two stand-in cameras, whose capture filter draws a
// moving test pattern at the size asked, hands each frame to the sample grabber and paints it
// into the video window's control while that window is visible.
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;
using System.Windows.Forms;

namespace DirectShowLib
{
	public static class FilterCategory
	{
		public static readonly Guid VideoInputDevice = new Guid("860BB310-5D01-11d0-BD3B-00A0C911CE86");
	}

	public static class MediaType
	{
		public static readonly Guid Video = new Guid("73646976-0000-0010-8000-00AA00389B71");
	}

	public static class MediaSubType
	{
		public static readonly Guid RGB24 = new Guid("e436eb7d-524f-11ce-9f53-0020af0ba770");
	}

	public static class FormatType
	{
		public static readonly Guid VideoInfo = new Guid("05589f80-c356-11ce-bf01-00aa0055595a");
	}

	public static class PinCategory
	{
		public static readonly Guid Capture = new Guid("fb6c4281-0353-11d1-905f-0000c0cc16ba");
		public static readonly Guid Preview = new Guid("fb6c4282-0353-11d1-905f-0000c0cc16ba");
	}

	[Flags]
	public enum WindowStyle { Child = 0x40000000, ClipSiblings = 0x04000000, ClipChildren = 0x02000000 }

	public enum OABool { False = 0, True = -1 }

	public class DsDevice
	{
		const string CameraClassId = "17CCA71B-ECD7-11D0-B908-00A0C9223196";

		public string Name { get; private set; }
		public string DevicePath { get; private set; }
		public Guid ClassID { get; private set; }
		/// <summary>The device's moniker; here the device itself.</summary>
		public object Mon { get { return this; } }

		public static DsDevice[] GetDevicesOfCat(Guid category)
		{
			if (category != FilterCategory.VideoInputDevice)
				return new DsDevice[0];
			var list = new List<DsDevice>();
			for (int i = 0; i < 2; i++)
			{
				list.Add(new DsDevice
				{
					Name = "Stand-in Camera " + i,
					DevicePath = @"@device:pnp:\\?\usb#vid_0000&pid_000" + i + @"#stand-in-" + i + @"#{65e8773d-8f56-11d0-a3b9-00a0c9223196}\global",
					ClassID = new Guid(CameraClassId)
				});
			}
			return list.ToArray();
		}
	}

	[StructLayout(LayoutKind.Sequential)]
	public struct BitmapInfoHeader
	{
		public int Width;
		public int Height;
		public short BitCount;
		public int ImageSize;
	}

	[StructLayout(LayoutKind.Sequential)]
	public class VideoInfoHeader
	{
		public BitmapInfoHeader BmiHeader;
	}

	public class AMMediaType
	{
		public Guid majorType;
		public Guid subType;
		public Guid formatType;
		public int formatSize;
		public IntPtr formatPtr;
	}

	public static class DsUtils
	{
		public static void FreeAMMediaType(AMMediaType mediaType)
		{
			if (mediaType.formatPtr != IntPtr.Zero)
				Marshal.FreeCoTaskMem(mediaType.formatPtr);
			mediaType.formatPtr = IntPtr.Zero;
			mediaType.formatSize = 0;
		}

		internal static void SetVideoInfo(AMMediaType mediaType, int width, int height)
		{
			var info = new VideoInfoHeader();
			info.BmiHeader = new BitmapInfoHeader { Width = width, Height = height, BitCount = 24, ImageSize = Stride(width) * height };
			FreeAMMediaType(mediaType);
			mediaType.majorType = MediaType.Video;
			mediaType.subType = MediaSubType.RGB24;
			mediaType.formatType = FormatType.VideoInfo;
			mediaType.formatSize = Marshal.SizeOf(typeof(VideoInfoHeader));
			mediaType.formatPtr = Marshal.AllocCoTaskMem(mediaType.formatSize);
			Marshal.StructureToPtr(info, mediaType.formatPtr, false);
		}

		internal static int Stride(int width)
		{
			return (width * 3 + 3) & ~3;
		}
	}

	public interface IBaseFilter { }

	public interface IGraphBuilder
	{
		int AddFilter(IBaseFilter filter, string name);
	}

	public interface IFilterGraph2 : IGraphBuilder
	{
		int AddSourceFilterForMoniker(object moniker, object bindContext, string name, out IBaseFilter filter);
	}

	public interface ICaptureGraphBuilder2
	{
		int SetFiltergraph(IGraphBuilder graph);
		int RenderStream(Guid category, Guid type, object source, IBaseFilter compressor, IBaseFilter renderer);
		int FindInterface(Guid category, Guid type, IBaseFilter filter, Guid riid, out object found);
	}

	public interface IAMStreamConfig
	{
		int GetFormat(out AMMediaType mediaType);
		int SetFormat(AMMediaType mediaType);
	}

	public interface ISampleGrabber
	{
		int SetMediaType(AMMediaType mediaType);
		int GetConnectedMediaType(AMMediaType mediaType);
		int SetBufferSamples(bool bufferThem);
		int GetCurrentBuffer(ref int bufferSize, IntPtr buffer);
	}

	public interface IMediaControl
	{
		int Run();
		int Stop();
	}

	public interface IVideoWindow
	{
		int put_Owner(IntPtr owner);
		int put_WindowStyle(WindowStyle style);
		int SetWindowPosition(int left, int top, int width, int height);
		int put_Visible(OABool visible);
		int get_Visible(out OABool visible);
	}

	static class HResult
	{
		public const int S_OK = 0;
		public const int E_FAIL = unchecked((int)0x80004005);
		public const int VFW_E_WRONG_STATE = unchecked((int)0x80040227);
	}

	public class FilterGraph : IFilterGraph2, IMediaControl, IVideoWindow
	{
		readonly List<IBaseFilter> m_filters = new List<IBaseFilter>();
		Control m_owner;
		Rectangle m_position;
		bool m_visible;

		public int AddFilter(IBaseFilter filter, string name)
		{
			m_filters.Add(filter);
			return HResult.S_OK;
		}

		/// <summary>
		/// The real call binds a COM moniker. Here the moniker must be a stub DsDevice, and
		/// anything else gives E_FAIL.
		/// </summary>
		public int AddSourceFilterForMoniker(object moniker, object bindContext, string name, out IBaseFilter filter)
		{
			filter = null;
			var device = moniker as DsDevice;
			if (device == null)
				return HResult.E_FAIL;
			filter = new CaptureFilter(device);
			m_filters.Add(filter);
			return HResult.S_OK;
		}

		public int Run()
		{
			foreach (var source in m_filters.OfType<CaptureFilter>())
				source.Start();
			return HResult.S_OK;
		}

		public int Stop()
		{
			foreach (var source in m_filters.OfType<CaptureFilter>())
				source.Stop();
			return HResult.S_OK;
		}

		/// <summary>
		/// The real video window is a child window of the owner. Here frames are painted straight
		/// onto the owner control with CreateGraphics, at the rectangle from SetWindowPosition.
		/// </summary>
		public int put_Owner(IntPtr owner)
		{
			m_owner = owner == IntPtr.Zero ? null : Control.FromHandle(owner);
			return HResult.S_OK;
		}

		public int put_WindowStyle(WindowStyle style)
		{
			// The style is ignored here, while the real IVideoWindow applies it to its window.
			return HResult.S_OK;
		}

		public int SetWindowPosition(int left, int top, int width, int height)
		{
			m_position = new Rectangle(left, top, width, height);
			return HResult.S_OK;
		}

		public int put_Visible(OABool visible)
		{
			m_visible = visible == OABool.True;
			return HResult.S_OK;
		}

		public int get_Visible(out OABool visible)
		{
			visible = m_visible ? OABool.True : OABool.False;
			return HResult.S_OK;
		}

		/// <summary>The preview stream: paints the frame into the owner control.</summary>
		internal void ShowFrame(Bitmap frame)
		{
			Control owner = m_owner;
			if (!m_visible || owner == null || owner.IsDisposed || !owner.IsHandleCreated)
				return;
			Bitmap copy = new Bitmap(frame);
			Rectangle position = m_position;
			try
			{
				owner.BeginInvoke((MethodInvoker)delegate
				{
					using (copy)
					{
						if (m_visible && !owner.IsDisposed && owner.Visible)
						{
							using (Graphics g = owner.CreateGraphics())
								g.DrawImage(copy, position);
						}
					}
				});
			}
			catch (InvalidOperationException)
			{
				copy.Dispose();
			}
		}
	}

	public class CaptureGraphBuilder2 : ICaptureGraphBuilder2
	{
		FilterGraph m_graph;

		public int SetFiltergraph(IGraphBuilder graph)
		{
			m_graph = graph as FilterGraph;
			return m_graph == null ? HResult.E_FAIL : HResult.S_OK;
		}

		/// <summary>
		/// Only two routes are accepted: Capture into a SampleGrabber, and Preview with a null
		/// renderer. The real RenderStream connects whatever filters the graph can build.
		/// </summary>
		public int RenderStream(Guid category, Guid type, object source, IBaseFilter compressor, IBaseFilter renderer)
		{
			var filter = source as CaptureFilter;
			if (filter == null || type != MediaType.Video)
				return HResult.E_FAIL;
			if (category == PinCategory.Capture && renderer is SampleGrabber)
			{
				filter.Grabber = (SampleGrabber)renderer;
				filter.Grabber.Source = filter;
				return HResult.S_OK;
			}
			if (category == PinCategory.Preview && renderer == null)
			{
				filter.Window = m_graph;
				return HResult.S_OK;
			}
			return HResult.E_FAIL;
		}

		/// <summary>
		/// Returns the filter itself when it implements IAMStreamConfig, whereas the real call
		/// searches the filter's pins and the filters next to it.
		/// </summary>
		public int FindInterface(Guid category, Guid type, IBaseFilter filter, Guid riid, out object found)
		{
			found = null;
			if (riid == typeof(IAMStreamConfig).GUID && filter is IAMStreamConfig)
				found = filter;
			return found == null ? HResult.E_FAIL : HResult.S_OK;
		}
	}

	public class SampleGrabber : ISampleGrabber, IBaseFilter
	{
		readonly object m_lock = new object();
		byte[] m_buffer;
		bool m_bufferSamples;

		internal CaptureFilter Source { get; set; }

		public int SetMediaType(AMMediaType mediaType)
		{
			// Only RGB24 is accepted here, whereas the real sample grabber accepts other media
			// types.
			return mediaType.subType == MediaSubType.RGB24 ? HResult.S_OK : HResult.E_FAIL;
		}

		public int GetConnectedMediaType(AMMediaType mediaType)
		{
			if (Source == null)
				return HResult.VFW_E_WRONG_STATE;
			DsUtils.SetVideoInfo(mediaType, Source.Width, Source.Height);
			return HResult.S_OK;
		}

		public int SetBufferSamples(bool bufferThem)
		{
			m_bufferSamples = bufferThem;
			return HResult.S_OK;
		}

		public int GetCurrentBuffer(ref int bufferSize, IntPtr buffer)
		{
			lock (m_lock)
			{
				if (m_buffer == null)
					return HResult.VFW_E_WRONG_STATE;
				if (buffer != IntPtr.Zero)
					Marshal.Copy(m_buffer, 0, buffer, Math.Min(bufferSize, m_buffer.Length));
				bufferSize = m_buffer.Length;
				return HResult.S_OK;
			}
		}

		/// <summary>Keeps the frame as a bottom-up RGB24 sample, as DirectShow delivers it.</summary>
		internal void Receive(Bitmap frame)
		{
			if (!m_bufferSamples)
				return;
			int stride = DsUtils.Stride(frame.Width);
			var data = new byte[stride * frame.Height];
			BitmapData bits = frame.LockBits(new Rectangle(Point.Empty, frame.Size), ImageLockMode.ReadOnly, PixelFormat.Format24bppRgb);
			try
			{
				for (int y = 0; y < frame.Height; y++)
					Marshal.Copy(bits.Scan0 + y * bits.Stride, data, (frame.Height - 1 - y) * stride, frame.Width * 3);
			}
			finally
			{
				frame.UnlockBits(bits);
			}
			lock (m_lock)
				m_buffer = data;
		}
	}

	/// <summary>The stand-in camera's capture filter: a test pattern that moves with time.</summary>
	class CaptureFilter : IBaseFilter, IAMStreamConfig
	{
		readonly DsDevice m_device;
		System.Threading.Timer m_timer;
		int m_frameCount;

		public CaptureFilter(DsDevice device)
		{
			m_device = device;
			Width = 640;
			Height = 480;
		}

		public int Width { get; private set; }
		public int Height { get; private set; }
		public SampleGrabber Grabber { get; set; }
		public FilterGraph Window { get; set; }

		public int GetFormat(out AMMediaType mediaType)
		{
			mediaType = new AMMediaType();
			DsUtils.SetVideoInfo(mediaType, Width, Height);
			return HResult.S_OK;
		}

		public int SetFormat(AMMediaType mediaType)
		{
			var info = (VideoInfoHeader)Marshal.PtrToStructure(mediaType.formatPtr, typeof(VideoInfoHeader));
			if (info.BmiHeader.Width <= 0 || info.BmiHeader.Height <= 0)
				return HResult.E_FAIL;
			Width = info.BmiHeader.Width;
			Height = info.BmiHeader.Height;
			return HResult.S_OK;
		}

		public void Start()
		{
			if (m_timer != null)
				return;
			// The first frame is there as soon as the graph runs.
			OnFrame(null);
			m_timer = new System.Threading.Timer(OnFrame, null, 100, 100);
		}

		public void Stop()
		{
			if (m_timer != null)
				m_timer.Dispose();
			m_timer = null;
		}

		void OnFrame(object state)
		{
			try
			{
				using (Bitmap frame = DrawFrame())
				{
					if (Grabber != null)
						Grabber.Receive(frame);
					if (Window != null)
						Window.ShowFrame(frame);
				}
			}
			catch (Exception ex)
			{
				// A frame that can't be drawn is dropped, as a real camera drops frames.
				Console.Error.WriteLine("Stand-in camera dropped a frame: " + ex.Message);
			}
		}

		Bitmap DrawFrame()
		{
			int frame = Interlocked.Increment(ref m_frameCount);
			var bitmap = new Bitmap(Width, Height, PixelFormat.Format24bppRgb);
			Color[] bars = { Color.White, Color.Yellow, Color.Cyan, Color.Lime, Color.Magenta, Color.Red, Color.Blue, Color.Black };
			using (Graphics g = Graphics.FromImage(bitmap))
			{
				int barWidth = Math.Max(1, Width / bars.Length);
				int shift = (frame * 4) % Math.Max(1, Width);
				for (int i = -1; i <= bars.Length; i++)
				{
					using (var brush = new SolidBrush(bars[(i + bars.Length) % bars.Length]))
						g.FillRectangle(brush, i * barWidth + shift % barWidth, 0, barWidth, Height);
				}
				string text = String.Format("{0}\n{1:HH:mm:ss.f}  frame {2}", m_device.Name, DateTime.Now, frame);
				g.FillRectangle(Brushes.Black, 0, Height - 40, Width, 40);
				g.DrawString(text, SystemFonts.DefaultFont, Brushes.White, 4, Height - 38);
			}
			return bitmap;
		}
	}
}
