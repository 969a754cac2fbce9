using System;
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;
using System.Threading;

namespace EvviZa.Tests
{
    /// <summary>
    /// A program folder laid out as stubs/run lays it out: the built program and its libraries, the
    /// main-program stand-in as hWeFKYstcJ8=, the FFX marker file and old copies of the three files.
    /// </summary>
    sealed class ProgramRun : IDisposable
    {
        public static readonly string[] Files = { "k0mZCg8iWkA=", "6FnDnIvKKdo=", "KV4i1NgXmIc=" };
        public static readonly string Stubs = FindStubs();
        public readonly string Folder = FtpServer.Temporary("evviza-run-");
        private static readonly string Bin = AppDomain.CurrentDomain.BaseDirectory;

        /// <summary>
        /// One X connection held for the whole test run: Xvfb resets when its last client leaves,
        /// and a program that starts during the reset can't open the display.
        /// </summary>
        private static readonly IntPtr Display = XOpenDisplay(null);

        [DllImport("libX11.so.6")]
        private static extern IntPtr XOpenDisplay(string name);

        public ProgramRun()
        {
            foreach (string name in new[] { "EvviZa.exe", "EvviZa.exe.config", "Xceed.dll", "FluentFTP.dll" })
                File.Copy(Path.Combine(Bin, name), PathOf(name));
            File.Copy(Path.Combine(Bin, "Host.exe"), PathOf("hWeFKYstcJ8="));
            File.Copy(Path.Combine(Stubs, "ZIrJ9r2tBNI="), PathOf("ZIrJ9r2tBNI="));
            foreach (string name in Files)
                File.WriteAllText(PathOf(name), "old local copy of " + name);
        }

        /// <summary>
        /// Lays out the server's root path "update" from stubs/server with the control file and
        /// the logs folder.
        /// </summary>
        public static void LayOut(FtpServer server, string control)
        {
            string root = server.PathOf("update");
            Directory.CreateDirectory(Path.Combine(root, "LtlWrmuXdAU="));
            foreach (string name in Files)
                File.Copy(Path.Combine(Stubs, "server", "update", name), Path.Combine(root, name));
            File.WriteAllText(Path.Combine(root, "HLN9l91sQ+s="), control);
        }

        /// <summary>
        /// The configuration for that server, written by the main-program stand-in.
        /// </summary>
        public void Configure(FtpServer server)
        {
            Mono(Path.Combine(Bin, "Host.exe") + " config " + PathOf("v6BarfNdYQw=") +
                " MqM+jp+zLa0= 127.0.0.1 VSsN1UYqc/k= " + server.Port +
                " wT2sqfj6WzU= " + FtpServer.User + " iq2HKETi1J0= " + FtpServer.Password +
                " FigSh8owIYo= update 25h7IQoY4AA= / DB9/Wj50AP8= 30 tRLXMmomNXw= 0");
        }

        /// <summary>
        /// Starts the program from its folder, as the main program does, or from the working folder
        /// given, and waits for its exit.
        /// </summary>
        public int Start(string argument, string workingFolder = null)
        {
            return Mono(PathOf("EvviZa.exe") + " " + argument, workingFolder);
        }

        public string PathOf(string name)
        {
            return Path.Combine(Folder, name);
        }

        public string Read(string name)
        {
            return File.Exists(PathOf(name)) ? File.ReadAllText(PathOf(name)) : null;
        }

        /// <summary>
        /// Whether the main-program stand-in recorded its start within the time given: the program
        /// starts it without waiting and exits.
        /// </summary>
        public bool MainProgramStarted(int seconds)
        {
            for (int i = 0; i < seconds * 10 && Read("hWeFKYstcJ8=.started") == null; i++)
                Thread.Sleep(100);
            return Read("hWeFKYstcJ8=.started") != null;
        }

        public void Dispose()
        {
            Directory.Delete(Folder, true);
        }

        private int Mono(string arguments, string workingFolder = null)
        {
            ProcessStartInfo info = new ProcessStartInfo("mono", arguments);
            info.WorkingDirectory = workingFolder ?? Folder;
            info.UseShellExecute = false;
            using (Process process = Process.Start(info))
            {
                if (!process.WaitForExit(120000))
                {
                    process.Kill();
                    throw new TimeoutException("mono " + arguments);
                }
                return process.ExitCode;
            }
        }

        private static string FindStubs()
        {
            DirectoryInfo folder = new DirectoryInfo(AppDomain.CurrentDomain.BaseDirectory);
            while (!Directory.Exists(Path.Combine(folder.FullName, "stubs")))
                folder = folder.Parent;
            return Path.Combine(folder.FullName, "stubs");
        }
    }
}
