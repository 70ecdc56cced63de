using System;

namespace GenLib.Utils
{
	//==============================================================
	/// <summary>
	/// The one log of every part: a line per message on the console, with time, level and source.
	/// </summary>
	public static class Logger
	{
		public static void Info(String source, String message) { Write("INFO", source, message); }
		public static void Warn(String source, String message) { Write("WARN", source, message); }
		public static void Error(String source, String message) { Write("ERROR", source, message); }
		public static void Debug(String source, String message) { Write("DEBUG", source, message); }
		//--------------------------------------------------------------
		private static void Write(String level, String source, String message)
		{
			Console.WriteLine("{0:yyyy-MM-dd HH:mm:ss.fff} {1,-5} [{2}] {3}", DateTime.Now, level, source, message);
		}
	}

	//==============================================================
	public static class CrashReporter
	{
		public static void TrackEvent(String name)
		{
			Logger.Info("CrashReporter", name);
		}
	}
}
