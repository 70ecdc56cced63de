using System;
using System.Diagnostics;
using System.IO;

namespace GenLib.Utils
{
	//==============================================================
	public static class AutoRunScript
	{
		/// <summary>
		/// Runs the batch script with the parameters in the script's folder: through cmd on
		/// Windows, through sh elsewhere (Mono), waiting for it to end when asked.
		/// </summary>
		public static void CallBatchScript(String script, String parameters, bool wait)
		{
			ProcessStartInfo info = Environment.OSVersion.Platform == PlatformID.Win32NT
				? new ProcessStartInfo("cmd.exe", String.Format("/c \"\"{0}\" {1}\"", script, parameters))
				: new ProcessStartInfo("sh", String.Format("\"{0}\" {1}", script, parameters));
			info.UseShellExecute = false;
			info.CreateNoWindow = true;
			info.WorkingDirectory = Path.GetDirectoryName(script);

			Logger.Info("AutoRunScript", String.Format("Running \"{0}\" {1}", script, parameters));
			using (Process process = Process.Start(info))
			{
				if (wait)
				{
					process.WaitForExit();
					Logger.Info("AutoRunScript", String.Format("\"{0}\" exited with code {1}.", Path.GetFileName(script), process.ExitCode));
				}
			}
		}
	}
}
