using System;
using System.Diagnostics;
using System.IO;

namespace GenLib.Utils
{
	//==============================================================
	public static class General
	{
		/// <summary>
		/// Deletes, with their contents, the sub-folders of path last written more than the given
		/// number of days ago.
		/// </summary>
		public static void RemoveOldSubDirectory(String path, int days)
		{
			DateTime limit = DateTime.Now.AddDays(-days);
			foreach (String folder in Directory.GetDirectories(path))
			{
				if (Directory.GetLastWriteTime(folder) < limit)
				{
					Directory.Delete(folder, true);
					Logger.Info("General", String.Format("Removed old folder \"{0}\".", folder));
				}
			}
		}
	}

	//==============================================================
	public static class Device
	{
		/// <summary>
		/// Time since the system started, from the monotonic clock.
		/// </summary>
		public static TimeSpan GetSystemUpTime()
		{
			return TimeSpan.FromSeconds((double)Stopwatch.GetTimestamp() / Stopwatch.Frequency);
		}
	}

	//==============================================================
	public static class Shared
	{
		/// <summary>
		/// The innermost of the exception's inner exceptions, or the exception itself.
		/// </summary>
		public static Exception FindInnerMostException(Exception ex)
		{
			while (ex.InnerException != null)
			{
				ex = ex.InnerException;
			}
			return ex;
		}
	}
}
