/*
 * Keeps a short, time-limited buffer of recent photos in a queue, guarded by locking on the queue
 * itself. CameraBase appends each new photo, and its auto shutter callback periodically calls
 * RemoveOldPhotos. That call dequeues from the front every photo whose uptime age has reached
 * LengthInSecond. Subscribers hear about changes through PhotoAdded and PhotoRemoved; removed
 * photos are handed out but not disposed here.
 */
using System;
using System.IO.Ports;
using System.Collections.Generic;
using System.Windows.Forms;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.Timers;

using GenLib.Utils;

namespace GenLib.Camera
{
	//==============================================================
	public class CameraRoll
	{
		//--------------------------------------------------------------
		private int m_lengthInSecond = 5;
		//--------------------------------------------------------------
		private long m_imageCount = 0;
		/// <summary>
		/// Photos are only ever enqueued, so the queue runs oldest first, and expiry relies on that
		/// order.
		/// </summary>
		private Queue<Photo> m_photos = new Queue<Photo>();
		//==============================================================
		public CameraRoll()
		{
		}
		//--------------------------------------------------------------
		public int LengthInSecond
		{
			get
			{
				return m_lengthInSecond;
			}
			set
			{
				// Accepts 1 to 30 seconds inclusive. CameraBase.StartAutoShutter requires its
				// interval to be shorter than this length.
				if (value <= 0 || value > 30)
				{
					throw new ArgumentOutOfRangeException("HistoryDurationInSecond must > 0 and < 30");
				}
				m_lengthInSecond = value;
			}
		}
		//--------------------------------------------------------------
		public event EventHandler<PhotoEventArgs> PhotoAdded;
		//--------------------------------------------------------------
		private void OnPhotoAdded(Photo image)
		{
			// Counts only photos that were actually enqueued.
			m_imageCount++;
			if (PhotoAdded != null)
			{
				PhotoEventArgs arg = new PhotoEventArgs(image);
				PhotoAdded(this, arg);
			}
		}
		//--------------------------------------------------------------
		internal bool RemoveOldPhotos()
		{
			bool result = false;
			List<Photo> removedPhotos = new List<Photo>();
			lock (m_photos)
			{
				while (m_photos.Count > 0)
				{
					Photo photo = m_photos.Peek();

					// Age is measured in system uptime. For example, with a length of 5, a photo
					// taken at uptime 100 s has age 5 at 105 s; that is not below 5, so it is
					// removed.
					TimeSpan timespan = Device.GetSystemUpTime() - photo.TimeSinceSystemUp;
					if ((timespan.TotalSeconds) < m_lengthInSecond)
					{
						// Stops at the first photo that is still young, because every photo behind
						// it is newer.
						break;
					}
					else
					{
						removedPhotos.Add(m_photos.Dequeue());
						result = true;
					}
				}
			}
			// Raised outside the lock, and raised even when nothing was removed, in which case the
			// list is empty.
			if(PhotoRemoved != null)
			{
				MultiplePhotoEventArgs arg = new MultiplePhotoEventArgs(removedPhotos);
				PhotoRemoved(this, arg);
			}
			return result;
		}
		//--------------------------------------------------------------
		public event EventHandler<MultiplePhotoEventArgs> PhotoRemoved;
		//--------------------------------------------------------------
		public Photo[] Photos
		{
			get
			{
				lock (m_photos)
				{
					// Returns a snapshot, so callers can enumerate it while photos are added or
					// expired.
					return m_photos.ToArray();
				}
			}
		}
		//--------------------------------------------------------------
		public void Clear()
		{
			// Drops the references only; the photos' images are not disposed.
			lock (m_photos)
			{
				m_photos.Clear();
			}
		}

		public void Dispose()
		{
			lock (m_photos)
			{
				m_photos.Clear();
			}
		}
		//--------------------------------------------------------------
		internal void Append(Photo item)
		{
			if (item == null)
				return;

			lock (m_photos)
			{
				// The same instance is never queued twice; the check is a linear scan.
				if (m_photos.Contains(item))
					return;
				m_photos.Enqueue(item);
			}

			OnPhotoAdded(item);
		}
	}
}
