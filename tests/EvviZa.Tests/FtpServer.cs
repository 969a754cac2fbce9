/*
 * Runs pyftpdlib through /usr/bin/python3 as a child process bound to 127.0.0.1. It serves a fresh
 * temporary folder to one user with write access, so tests can check uploads and deletions
 * straight on disk through PathOf. Start returns only once the port accepts connections, stderr is
 * gathered into Log, and Dispose kills the process and deletes the folder. Temporary and FreePort
 * also serve other tests for their own folders and ports.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;

namespace EvviZa.Tests
{
    /// <summary>
    /// Debian's pyftpdlib on a free loopback port, serving a temporary folder with one user.
    /// </summary>
    sealed class FtpServer : IDisposable
    {
        public const string User = "evviza";
        public const string Password = "evviza-secret";
        public readonly string Folder = Temporary("evviza-ftp-");
        public readonly int Port = FreePort();
        private readonly StringBuilder _log = new StringBuilder();
        private Process _process;

        public void Start()
        {
            ProcessStartInfo info = new ProcessStartInfo("/usr/bin/python3",
                string.Format("-m pyftpdlib -i 127.0.0.1 -p {0} -w -d {1} -u {2} -P {3}", Port, Folder, User, Password));
            info.UseShellExecute = false;
            info.RedirectStandardError = true;
            _process = Process.Start(info);
            // Lines arrive on a pool thread, hence the lock, which Log also takes.
            _process.ErrorDataReceived += (sender, e) => { lock (_log) _log.AppendLine(e.Data); };
            _process.BeginErrorReadLine();
            WaitFor(Port);
        }

        /// <summary>Waits until a server listens on the loopback port.</summary>
        public static void WaitFor(int port)
        {
            // 100 tries spaced 100 ms apart: about ten seconds before giving up.
            for (int i = 0; i < 100; i++)
            {
                try
                {
                    using (new TcpClient("127.0.0.1", port))
                        return;
                }
                catch (SocketException)
                {
                    Thread.Sleep(100);
                }
            }
            throw new Exception("nothing listens on port " + port);
        }

        /// <summary>The server's log: connections, logins and commands.</summary>
        public string Log
        {
            get { lock (_log) return _log.ToString(); }
        }

        public string PathOf(string relative)
        {
            return Path.Combine(Folder, relative);
        }

        public void Dispose()
        {
            if (_process != null && !_process.HasExited)
            {
                _process.Kill();
                _process.WaitForExit();
            }
            Directory.Delete(Folder, true);
        }

        public static string Temporary(string prefix)
        {
            string folder = Path.Combine(Path.GetTempPath(), prefix + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(folder);
            return folder;
        }

        public static int FreePort()
        {
            TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            // Port 0 lets the system pick a free port; the port is read back and released for the
            // server to take.
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }
    }
}
