/*
 * Holds one captured image together with its wall-clock time and the system uptime at creation,
 * which CameraRoll uses for expiry. The image is either supplied to the constructor or loaded
 * lazily from Filename on first access, and Dispose releases it.
 */
using System;
using System.Drawing;

using GenLib.Utils;

namespace GenLib.Camera
{
	//==============================================================
	public class Photo : IDisposable
	{
		private static string LogSource = "Photo";
		//--------------------------------------------------------------
		public String Id;
		public object Tag;
		public readonly DateTime Time;
		//--------------------------------------------------------------
		private Image m_image;
		public String Filename;
		//--------------------------------------------------------------
		public String Description;
		//==============================================================
		public Photo(DateTime time, Image image)
		{
			this.Time = time;
			// Taken at construction rather than from the time argument, so expiry counts from when
			// the Photo object was made.
			this.TimeSinceSystemUp = Device.GetSystemUpTime();
			m_image = image;
		}
		public TimeSpan TimeSinceSystemUp { get; private set; }
		//--------------------------------------------------------------
		public Image Image 
		{
			get
			{
				// Loads only when no image is held. A failed load is logged and leaves the image
				// null, so the next access tries again.
				if (m_image == null && !String.IsNullOrEmpty(Filename))
				{
					try
					{
						m_image = Image.FromFile(Filename);
					}
					catch (Exception ex)
					{
						Logger.Error(LogSource, String.Format("Error loading image from \"{0}\": {1}", Filename, ex.Message));
					}
				}
				return m_image;
			}
		}
		//--------------------------------------------------------------
		public void Dispose()
		{
			// Goes through the Image property, so a photo that has only a Filename loads the file
			// before disposing it.
			if (this.Image != null)
				this.Image.Dispose();
		}
		//--------------------------------------------------------------
		public override string ToString()
		{
			// Milliseconds are appended separately, for example 12:00:01.005.
			return String.Format("Photo taken at {0:yyyy-MM-dd HH:mm:ss}.{1:000}. Desc:{2}, Filename={3}"
				, this.Time, this.Time.Millisecond, this.Description, this.Filename);
		}
	}
}
