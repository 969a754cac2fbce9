/*
 * Runs FtpWorker against a real pyftpdlib server started fresh for each test. It checks return
 * values and ErrorMessage, the FWEvent stream, the session log and the files that land on both
 * sides. Each test starts with docs/readme.txt ("hello") and an empty docs/sub on the server.
 * Session gives a DefaultSession profile pointed at that server's port with its user and password.
 * Dispose disconnects, stops the server and deletes the local folder.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using App.Support;
using DirHelper;
using EvviZa;
using Xunit;

namespace EvviZa.Tests
{
    /// <summary>
    /// FtpWorker through the Xceed stand-in and FluentFTP, against pyftpdlib.
    /// </summary>
    public class FtpWorkerTests : IDisposable
    {
        private readonly FtpServer _server = new FtpServer();
        private readonly FtpWorker _worker = new FtpWorker();
        private readonly List<FWEventArgs> _events = new List<FWEventArgs>();
        private readonly string _local = FtpServer.Temporary("evviza-local-");

        public FtpWorkerTests()
        {
            // The tree is made before Start: the root then lists only docs, and docs holds exactly
            // two items.
            Directory.CreateDirectory(_server.PathOf("docs/sub"));
            File.WriteAllText(_server.PathOf("docs/readme.txt"), "hello");
            _server.Start();
            // Every event is kept so tests can look for command, reply, progress and new-file
            // messages.
            _worker.FWEvent += e => _events.Add(e);
        }

        public void Dispose()
        {
            // Called whether or not the test connected or already disconnected.
            _worker.Disconnect();
            _server.Dispose();
            Directory.Delete(_local, true);
        }

        private FtpWorker.FtpSession Session()
        {
            FtpWorker.FtpSession session = new FtpWorker.FtpSession();
            FtpWorker.DefaultSession(session, "test");
            session.HostName = "127.0.0.1";
            session.Port = _server.Port;
            session.Anonymous = false;
            session.UserName = FtpServer.User;
            session.Password = FtpServer.Password;
            return session;
        }

        private List<DirectoryItem> List(string path)
        {
            List<DirectoryItem> items = new List<DirectoryItem>();
            Assert.True(_worker.LoadDirectory(path, items), _worker.ErrorMessage);
            return items;
        }

        [Theory]
        [InlineData(true)]
        [InlineData(false)]
        public void ConnectsPassiveOrActiveAndDisconnects(bool passive)
        {
            FtpWorker.FtpSession session = Session();
            session.Passive = passive;
            // The active case also passes loopback local and data addresses with port 0, UTF8 off,
            // a 30-second keep-alive and ModeZ through Connect. The listing must still work.
            if (!passive)
            {
                session.LocalIP = "127.0.0.1";
                session.LocalPort = 0;
                session.DataIP = "127.0.0.1";
                session.DataPort = 0;
                session.UTF8 = false;
                session.KeepAlive = 30;
                session.TransferMode = FtpWorker.FtpTransferMode.ModeZ;
            }

            Assert.True(_worker.Connect(session, null), _worker.ErrorMessage);
            Assert.True(_worker.Connected);
            Assert.Equal(new[] { "docs" }, List("/").Select(i => i.Name));
            // A second Connect on an open session fails and reports ALREADY_CONNECTED.
            Assert.False(_worker.Connect(session, null));
            Assert.Contains(Strings.ALREADY_CONNECTED, _worker.ErrorMessage);
            // In active mode, the PORT argument starts with the address as decimal bytes,
            // 127,0,0,1, followed by the two port bytes.
            Assert.Contains(_events, e => e.StatusMessage.StartsWith(Strings.COMMAND + (passive ? "PASV" : "PORT 127,0,0,1,")));
            // With StatusMessaging as DefaultSession leaves it, commands raise events but replies
            // don't. The transfer test turns it on and sees them.
            Assert.DoesNotContain(_events, e => e.StatusMessage.StartsWith(Strings.RESPOND));

            _worker.Disconnect();
            Assert.False(_worker.Connected);
        }

        [Fact]
        public void ABadLoginOrLocalAddressComesBackFalse()
        {
            FtpWorker.FtpSession session = Session();
            session.Password = "wrong";
            Assert.False(_worker.Connect(session, null));
            // 530 is the FTP reply for a refused login; the server's code reaches ErrorMessage.
            Assert.Contains("530", _worker.ErrorMessage);
            Assert.False(_worker.Connected);

            session = Session();
            session.LocalIP = "not an address";
            Assert.False(_worker.Connect(session, null));
            Assert.Contains(Strings.INVALID_IP, _worker.ErrorMessage);

            // After both failures, the same worker still connects.
            Assert.True(_worker.Connect(Session(), null), _worker.ErrorMessage);
        }

        [Fact]
        public void GoesThroughAnHttpProxy()
        {
            int port = FtpServer.FreePort();
            string config = Path.Combine(_local, "tinyproxy.conf");
            string log = Path.Combine(_local, "tinyproxy.log");
            // tinyproxy listens on a free loopback port and logs each CONNECT to a file. -d keeps
            // it in the foreground so it can be killed.
            File.WriteAllText(config, "Port " + port + "\nListen 127.0.0.1\nAllow 127.0.0.1\nLogLevel Connect\nLogFile \"" + log + "\"\n");
            using (Process proxy = Process.Start("tinyproxy", "-d -c " + config))
            {
                try
                {
                    FtpServer.WaitFor(port);
                    FtpWorker.FtpSession session = Session();
                    session.Proxy = true;
                    session.PHostName = "127.0.0.1";
                    session.PPort = port;
                    Assert.True(_worker.Connect(session, null), _worker.ErrorMessage);
                    Assert.Equal(2, List("/docs").Count);
                    // readme.txt exists only under docs, so the relative name resolves only
                    // because LoadDirectory("/docs") left the current folder there.
                    Assert.True(_worker.ReceiveFile("readme.txt", Path.Combine(_local, "readme.txt"), false), _worker.ErrorMessage);
                    Assert.Equal("hello", File.ReadAllText(Path.Combine(_local, "readme.txt")));
                    _worker.Disconnect();
                }
                finally
                {
                    proxy.Kill();
                    proxy.WaitForExit();
                }
            }
            // The proxy's log, read after the proxy has exited, must show a tunnel to the FTP
            // server's control port.
            Assert.Contains("CONNECT 127.0.0.1:" + _server.Port + " ", File.ReadAllText(log));
        }

        [Fact]
        public void ListsCreatesDeletesAndMovesBetweenFolders()
        {
            Assert.True(_worker.Connect(Session(), null), _worker.ErrorMessage);
            List<DirectoryItem> items = List("/docs");
            DirectoryItem file = items.Single(i => i.Name == "readme.txt");
            DirectoryItem folder = items.Single(i => i.Name == "sub");
            Assert.Equal(2, items.Count);
            Assert.False(file.Folder);
            Assert.Equal(5, file.Size);
            // The file was written moments ago, so its time must be within a day of now in UTC.
            Assert.True(Math.Abs((file.Modified - DateTime.UtcNow).TotalDays) < 1);
            Assert.True(folder.Folder);
            Assert.Equal(FileAttributes.Normal | FileAttributes.Directory, folder.Attributes);

            string path;
            // "sub" is relative to /docs, where the listing above left the current folder.
            Assert.True(_worker.SetCurrentFolder("sub"));
            Assert.True(_worker.GetCurrentFolder(out path));
            Assert.Equal("/docs/sub", path);
            Assert.True(_worker.SetParentFolder(out path));
            Assert.Equal("/docs", path);

            Assert.True(_worker.CreateFolder("made"), _worker.ErrorMessage);
            Assert.True(Directory.Exists(_server.PathOf("docs/made")));
            Assert.True(_worker.DeleteFolder("made", false), _worker.ErrorMessage);
            Assert.False(Directory.Exists(_server.PathOf("docs/made")));
            // Recursive deletion removes docs along with sub and readme.txt.
            Assert.True(_worker.DeleteFolder("/docs", true), _worker.ErrorMessage);
            Assert.False(Directory.Exists(_server.PathOf("docs")));
        }

        [Fact]
        public void FolderAndFileErrorsComeBackFalseWithTheReply()
        {
            // Before any Connect, the error is the operation's prefix followed by NOT_CONNECTED,
            // with nothing else.
            Assert.False(_worker.CreateFolder("early"));
            Assert.Equal(Strings.ERROR_CREATEFOLDER + Strings.NOT_CONNECTED, _worker.ErrorMessage);
            Assert.True(_worker.Connect(Session(), null), _worker.ErrorMessage);

            // 550 is the server's reply for a missing file or folder. /docs is not empty, so a
            // plain RMD on it fails too.
            Assert.False(_worker.DeleteFolder("/missing", false));
            Assert.Contains("550", _worker.ErrorMessage);
            Assert.False(_worker.DeleteFolder("/docs", false));
            Assert.StartsWith(Strings.ERROR_DELETEFOLDER, _worker.ErrorMessage);
            Assert.False(_worker.CreateFolder("/docs"));
            Assert.StartsWith(Strings.ERROR_CREATEFOLDER, _worker.ErrorMessage);
            Assert.False(_worker.DeleteFile("/missing.txt"));
            Assert.Contains("550", _worker.ErrorMessage);
            Assert.False(_worker.Rename("/missing.txt", "/other.txt"));
            Assert.StartsWith(Strings.ERROR_RENAME, _worker.ErrorMessage);
            // None of the failed calls touched the existing tree.
            Assert.True(Directory.Exists(_server.PathOf("docs/sub")));
        }

        [Fact]
        public void FilesTravelBothWaysWithEventsAndASessionLog()
        {
            // Seeded with 7, the 300000 bytes are the same on every run.
            byte[] data = new byte[300000];
            new Random(7).NextBytes(data);
            string source = Path.Combine(_local, "source.bin");
            string target = Path.Combine(_local, "target.bin");
            string log = Path.Combine(_local, "session.log");
            File.WriteAllBytes(source, data);
            FtpWorker.FtpSession session = Session();
            session.StatusMessaging = true;
            // Logging starts before Connect, so the file records the login.
            _worker.SetLogging(true, log);
            Assert.True(_worker.Connect(session, null), _worker.ErrorMessage);

            // SetForTransfer gets the file's size before each transfer. The progress events must
            // then end at 100 and never fall.
            _worker.SetForTransfer(data.Length);
            Assert.True(_worker.SendFile(source, "/up.bin", false), _worker.ErrorMessage);
            Assert.Equal(data, File.ReadAllBytes(_server.PathOf("up.bin")));
            int[] percents = _events.Where(e => e.Type == FWEventArgs.EventType.FtpProgress).Select(e => e.PercentComplete).ToArray();
            Assert.Equal(100, percents.Last());
            Assert.Equal(percents.OrderBy(p => p), percents);
            // The new-file event for an upload carries the local path; for a download (below) it
            // carries the remote one.
            Assert.Contains(_events, e => e.Type == FWEventArgs.EventType.FtpNewFile && e.StatusMessage == source);

            _events.Clear();
            _worker.SetForTransfer(data.Length);
            Assert.True(_worker.ReceiveFile("/up.bin", target, false), _worker.ErrorMessage);
            Assert.Equal(data, File.ReadAllBytes(target));
            Assert.Equal(100, _events.Last(e => e.Type == FWEventArgs.EventType.FtpProgress).PercentComplete);
            Assert.Contains(_events, e => e.Type == FWEventArgs.EventType.FtpNewFile && e.StatusMessage == "/up.bin");
            Assert.Contains(_events, e => e.StatusMessage == Strings.COMMAND + "RETR /up.bin");
            // 226 is the FTP reply that closes a completed transfer.
            Assert.Contains(_events, e => e.StatusMessage.StartsWith(Strings.RESPOND + "226"));

            Assert.True(_worker.Rename("/up.bin", "/moved.bin"), _worker.ErrorMessage);
            Assert.Equal(new[] { "docs", "moved.bin" }, List("/").Select(i => i.Name).OrderBy(n => n));
            Assert.True(_worker.DeleteFile("/moved.bin"), _worker.ErrorMessage);
            Assert.Equal(new[] { "docs" }, List("/").Select(i => i.Name));

            // Turning logging off ends the file with the LOG_END_SESSION line, so the file is read
            // only after this.
            _worker.SetLogging(false, log);
            string[] lines = File.ReadAllLines(log);
            Assert.StartsWith(Strings.LOG_START_SESSION, lines.First());
            Assert.StartsWith(Strings.LOG_END_SESSION, lines.Last());
            Assert.Contains(Strings.PIPE + "USER " + FtpServer.User, lines);
            Assert.Contains(Strings.PASSWORD_REDACTED, lines);
            Assert.Contains(lines, l => l.StartsWith(Strings.RESPOND + "230"));
            // The USER line is logged as sent, the PASS line only as PASSWORD_REDACTED, and the
            // password text appears nowhere.
            Assert.DoesNotContain(lines, l => l.Contains(FtpServer.Password));
        }

        [Fact]
        public void SortsCopiesSessionsAndSplitsPaths()
        {
            List<FtpWorker.FtpSession> sessions = new List<FtpWorker.FtpSession>();
            foreach (string profile in new[] { "beta", Strings.DEFAULT, "alpha" })
            {
                FtpWorker.FtpSession session = new FtpWorker.FtpSession();
                FtpWorker.DefaultSession(session, profile);
                sessions.Add(session);
            }
            _worker.Sort(sessions);
            // DEFAULT comes first whatever its place in the list, then the others alphabetically.
            Assert.Equal(new[] { Strings.DEFAULT, "alpha", "beta" }, sessions.Select(s => s.Profile));

            FtpWorker.FtpSession source = new FtpWorker.FtpSession();
            FtpWorker.FtpSession copy = new FtpWorker.FtpSession();
            // Every public field gets a distinct non-default value, so any field that Copy leaves
            // out fails the comparison below. Fields that are neither string, bool nor int are
            // taken to be enums, and Enum.ToObject throws on any other type.
            FieldInfo[] fields = typeof(FtpWorker.FtpSession).GetFields();
            for (int i = 0; i < fields.Length; i++)
            {
                Type type = fields[i].FieldType;
                if (type == typeof(string))
                    fields[i].SetValue(source, "v" + i);
                else if (type == typeof(bool))
                    fields[i].SetValue(source, true);
                else if (type == typeof(int))
                    fields[i].SetValue(source, i + 1);
                else
                    fields[i].SetValue(source, Enum.ToObject(type, 1));
            }
            FtpWorker.Copy(source, copy);
            foreach (FieldInfo field in fields)
                Assert.Equal(field.GetValue(source), field.GetValue(copy));

            // A root path gives "/f", not "//f".
            Assert.Equal("/f", _worker.PathCombine("/", "f"));
            Assert.Equal("a/f", _worker.PathCombine("a", "f"));
            // Only the last segment counts. The final dot gives ".gz", while a dot in a folder
            // name, or no dot at all, gives empty.
            Assert.Equal(".gz", _worker.GetExtension("a/b.tar.gz"));
            Assert.Equal(string.Empty, _worker.GetExtension("dir.x/file"));
            Assert.Equal(string.Empty, _worker.GetExtension("/"));
            Assert.Equal(string.Empty, _worker.GetExtension("name"));
            Assert.Equal("b.tar", _worker.GetFileNameWithoutExtension("a/b.tar.gz"));
            Assert.Equal("file", _worker.GetFileNameWithoutExtension("dir.x/file"));
            Assert.Equal(string.Empty, _worker.GetFileNameWithoutExtension("/"));
            Assert.Equal("name", _worker.GetFileNameWithoutExtension("name"));
        }
    }
}
