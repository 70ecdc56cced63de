using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows.Forms;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Tests
{
    /// <summary>Message pumping, temporary folders and log capture for the tests.</summary>
    static class Ui
    {
        public static bool PumpUntil(Func<bool> done, int timeoutMs = 10000)
        {
            var watch = Stopwatch.StartNew();
            while (!done() && watch.ElapsedMilliseconds < timeoutMs)
            {
                Application.DoEvents();
                Thread.Sleep(20);
            }
            return done();
        }

        public static void Pump(int ms)
        {
            PumpUntil(() => false, ms);
        }

        public static T Find<T>(Control parent, string name) where T : Control
        {
            return (T)parent.Controls.Find(name, true)[0];
        }

        public static int FreePort()
        {
            var listener = new System.Net.Sockets.TcpListener(System.Net.IPAddress.Loopback, 0);
            listener.Start();
            int port = ((System.Net.IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }

        /// <summary>Whether something listens on the loopback port, read without connecting to it.</summary>
        public static bool Listening(int port)
        {
            return File.ReadLines("/proc/net/tcp").Select(l => l.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries))
                .Any(f => f[1] == $"0100007F:{port:X4}" && f[3] == "0A");
        }

        /// <summary>Stops a script of stubs/ with SIGTERM, which its trap handles, and waits until it has ended.</summary>
        public static void StopStub(Process process)
        {
            if (!process.HasExited)
                Process.Start("kill", "-TERM " + process.Id).WaitForExit();
            process.WaitForExit();
        }

        /// <summary>Starts a script of stubs/ with its arguments; the caller stops it.</summary>
        public static Process StartStub(string script, string arguments)
        {
            var root = AppDomain.CurrentDomain.BaseDirectory;
            while (!File.Exists(Path.Combine(root, "Weighbridge.slnx")))
                root = Path.GetDirectoryName(root.TrimEnd('/'));
            return Process.Start(new ProcessStartInfo(Path.Combine(root, "stubs", script), arguments) { UseShellExecute = false });
        }

        public static string TempFolder()
        {
            var path = Path.Combine(Path.GetTempPath(), "wbtest-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(path);
            return path;
        }

        static StringWriter s_log;
        static TextWriter s_writer;

        /// <summary>What the running CaptureLog has logged so far.</summary>
        public static string LogSoFar { get { lock (s_writer) return s_log.ToString(); } }

        public static string CaptureLog(Action action)
        {
            var old = Console.Out;
            s_log = new StringWriter();
            s_writer = TextWriter.Synchronized(s_log);
            Console.SetOut(s_writer);
            try { action(); }
            finally { Console.SetOut(old); }
            return s_log.ToString();
        }
    }
}
