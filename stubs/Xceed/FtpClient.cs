// Stand-in for the FtpClient of the Xceed FTP for .NET library, which no registry serves (see
// Types.cs). Each call hands the FTP protocol on to FluentFTP. Mode Z compression is done by no
// served package: ChangeTransferMode keeps the chosen mode and every transfer goes on in stream
// mode. SendTelnetInterruptSignal and SendTypeCommand are kept but change nothing: this client
// never aborts a transfer, and FluentFTP sends TYPE itself when the data type changes.
using System;
using System.ComponentModel;
using System.IO;
using System.Net;
using System.Text;
using Fluent = FluentFTP;
using FluentFTP.Exceptions;
using FluentFTP.Proxy.SyncProxy;

namespace Xceed.Ftp
{
    public class FtpClient
    {
        private const string COMMAND_LOG = "Command:  ";
        private const string REPLY_LOG = "Response: ";

        private Fluent.FtpClient m_Client;
        private FtpClientState m_State = FtpClientState.Disconnected;
        private TransferMode m_TransferMode = TransferMode.Stream;

        public static int DataTransferBufferSize = 65536;

        public Encoding Encoding = Encoding.UTF8;
        /// <summary>Seconds between keep-alive NOOPs; 0 turns keep-alive off.</summary>
        public int KeepAliveInterval;
        public IPEndPoint LocalAddress;
        public IPEndPoint LocalDataAddress;
        /// <summary>False means active (PORT) data connections.</summary>
        public bool PassiveTransfer = true;
        /// <summary>Passive data connections go to the control connection's address, not the one in the reply.</summary>
        public bool UseRemoteAddress;
        /// <summary>Sends ALLO with the file's size before each upload.</summary>
        public bool PreAllocateStorage;
        public bool SendTelnetInterruptSignal;
        public bool SendTypeCommand = true;
        public HttpProxyClient Proxy;
        public RepresentationType RepresentationType = RepresentationType.Binary;
        public ISynchronizeInvoke SynchronizingObject;
        /// <summary>Seconds.</summary>
        public int Timeout = 120;
        public char ServerFolderSeparator = '/';

        public event CommandSentEventHandler CommandSent;
        public event ReplyReceivedEventHandler ReplyReceived;
        public event EventHandler StateChanged;
        public event EventHandler Disconnected;
        public event TransferringFileEventHandler ReceivingFile;
        public event TransferringFileEventHandler SendingFile;
        public event FileTransferStatusEventHandler FileTransferStatus;
        public event ParsingListingLineEventHandler ParsingListingLine;
        public event CertificateReceivedEventHandler CertificateReceived;
        public event CertificateRequiredEventHandler CertificateRequired;
        public event MultipleFileTransferErrorEventHandler MultipleFileTransferError;

        public FtpClientState State
        {
            get { return m_State; }
        }

        public bool Connected
        {
            get { return m_Client != null && m_Client.IsConnected; }
        }

        /// <summary>
        /// Sets up the session for this server. FluentFTP opens the connection and logs in as one
        /// step, so the connection is opened by Login.
        /// </summary>
        public void Connect(string hostName, int port)
        {
            if (m_Client != null)
                throw new InvalidOperationException("The client is already connected.");
            SetState(FtpClientState.Connecting);
            if (Proxy == null)
            {
                m_Client = new Fluent.FtpClient();
            }
            else
            {
                Fluent.FtpProxyProfile profile = new Fluent.FtpProxyProfile();
                profile.ProxyHost = Proxy.HostName;
                profile.ProxyPort = Proxy.Port;
                if (!string.IsNullOrEmpty(Proxy.UserName))
                    profile.ProxyCredentials = new NetworkCredential(Proxy.UserName, Proxy.Password);
                m_Client = new FtpClientHttp11Proxy(profile);
            }
            m_Client.Host = hostName;
            m_Client.Port = port;
            m_Client.Encoding = Encoding;
            m_Client.LegacyLogger = OnLog;
            Fluent.FtpConfig config = m_Client.Config;
            config.LogDurations = false;
            config.LogUserName = true;
            config.LogPassword = true;
            config.SocketKeepAlive = KeepAliveInterval > 0;
            config.Noop = KeepAliveInterval > 0;
            config.NoopInterval = KeepAliveInterval * 1000;
            if (LocalAddress != null)
                config.SocketLocalIp = LocalAddress.Address;
            if (LocalDataAddress != null)
            {
                string address = LocalDataAddress.Address.ToString();
                config.AddressResolver = () => address;
                if (LocalDataAddress.Port > 0)
                    config.ActivePorts = new int[] { LocalDataAddress.Port };
            }
            if (!PassiveTransfer)
                config.DataConnectionType = Fluent.FtpDataConnectionType.PORT;
            else if (UseRemoteAddress)
                config.DataConnectionType = Fluent.FtpDataConnectionType.PASVUSE;
            else
                config.DataConnectionType = Fluent.FtpDataConnectionType.PASV;
            Fluent.FtpDataType type = RepresentationType == RepresentationType.ASCII ? Fluent.FtpDataType.ASCII : Fluent.FtpDataType.Binary;
            config.DownloadDataType = type;
            config.UploadDataType = type;
            config.TransferChunkSize = DataTransferBufferSize;
            if (Timeout > 0)
            {
                config.ConnectTimeout = Timeout * 1000;
                config.ReadTimeout = Timeout * 1000;
                config.DataConnectionConnectTimeout = Timeout * 1000;
                config.DataConnectionReadTimeout = Timeout * 1000;
            }
        }

        public void Login(string userName, string password)
        {
            Login(userName, password, string.Empty);
        }

        /// <summary>
        /// Opens the connection set up by Connect and logs in (USER, PASS, and ACCT when asked). A
        /// refused login leaves the connection open, as an FTP server keeps it for another USER.
        /// </summary>
        public void Login(string userName, string password, string account)
        {
            Run(FtpClientState.LoggingIn, delegate
            {
                m_Client.Credentials = new NetworkCredential(userName, password, account);
                m_Client.Connect();
                return null;
            });
        }

        /// <summary>
        /// Keeps the mode; transfers go on in stream mode (see the top of this file).
        /// </summary>
        public void ChangeTransferMode(TransferMode mode)
        {
            // No MODE command reaches the server in this stub, unlike the Xceed client, whose
            // ChangeTransferMode sends one.
            Run(FtpClientState.ChangingTransferMode, delegate
            {
                m_TransferMode = mode;
                return null;
            });
        }

        public string GetCurrentFolder()
        {
            return (string)Run(FtpClientState.GettingCurrentFolder, delegate
            {
                return m_Client.GetWorkingDirectory();
            });
        }

        public void ChangeCurrentFolder(string path)
        {
            Run(FtpClientState.ChangingCurrentFolder, delegate
            {
                m_Client.SetWorkingDirectory(path);
                return null;
            });
        }

        public void ChangeToParentFolder()
        {
            Command(FtpClientState.ChangingToParentFolder, "CWD ..");
        }

        /// <summary>
        /// The current folder's items; each passes ParsingListingLine first, and those it marks
        /// invalid are left out.
        /// </summary>
        public FtpItemInfoList GetFolderContents()
        {
            return (FtpItemInfoList)Run(FtpClientState.GettingFolderContents, delegate
            {
                FtpItemInfoList list = new FtpItemInfoList();
                foreach (Fluent.FtpListItem entry in m_Client.GetListing())
                {
                    FtpItemInfo item = new FtpItemInfo();
                    item.Name = entry.Name;
                    item.Size = entry.Size;
                    item.DateTime = entry.Modified;
                    if (entry.Type == Fluent.FtpObjectType.File)
                        item.Type = FtpItemType.File;
                    else if (entry.Type == Fluent.FtpObjectType.Directory)
                        item.Type = FtpItemType.Folder;
                    else if (entry.Type == Fluent.FtpObjectType.Link)
                        item.Type = FtpItemType.Link;
                    else
                        item.Type = FtpItemType.Unknown;
                    ParsingListingLineEventArgs args = new ParsingListingLineEventArgs();
                    args.Item = item;
                    Raise(ParsingListingLine, args);
                    if (args.Valid)
                        list.Add(item);
                }
                return list;
            });
        }

        public void CreateFolder(string path)
        {
            Command(FtpClientState.CreatingFolder, "MKD " + path);
        }

        public void DeleteFolder(string path, bool recursive)
        {
            if (!recursive)
            {
                Command(FtpClientState.DeletingFolder, "RMD " + path);
                return;
            }
            Run(FtpClientState.DeletingFolder, delegate
            {
                m_Client.DeleteDirectory(path);
                return null;
            });
        }

        public void DeleteFile(string path)
        {
            Command(FtpClientState.DeletingFile, "DELE " + path);
        }

        public void RenameFile(string oldName, string newName)
        {
            Run(FtpClientState.RenamingFile, delegate
            {
                m_Client.Rename(oldName, newName);
                return null;
            });
        }

        public void SendFile(string localFile, string remoteFile)
        {
            Run(FtpClientState.SendingFile, delegate
            {
                Raise(SendingFile, Transferring(localFile, remoteFile));
                if (PreAllocateStorage)
                    Check(m_Client.Execute("ALLO " + new FileInfo(localFile).Length));
                Fluent.FtpStatus status = m_Client.UploadFile(localFile, remoteFile,
                    Fluent.FtpRemoteExists.NoCheck, false, Fluent.FtpVerify.None, OnProgress);
                if (status != Fluent.FtpStatus.Success)
                    throw new FtpCommandException(m_Client.LastReply);
                return null;
            });
        }

        public void ReceiveFile(string remoteFile, string localFile)
        {
            Run(FtpClientState.ReceivingFile, delegate
            {
                Raise(ReceivingFile, Transferring(localFile, remoteFile));
                Fluent.FtpStatus status = m_Client.DownloadFile(localFile, remoteFile,
                    Fluent.FtpLocalExists.Overwrite, Fluent.FtpVerify.None, OnProgress);
                if (status != Fluent.FtpStatus.Success)
                    throw new FtpCommandException(m_Client.LastReply);
                return null;
            });
        }

        /// <summary>
        /// Sends QUIT and closes the connection.
        /// </summary>
        public void Disconnect()
        {
            if (m_Client == null)
                return;
            SetState(FtpClientState.Disconnecting);
            try
            {
                m_Client.Disconnect();
            }
            finally
            {
                Close();
            }
        }

        private void Close()
        {
            m_Client.Dispose();
            m_Client = null;
            SetState(FtpClientState.Disconnected);
            Raise(Disconnected, EventArgs.Empty);
        }

        private void Command(FtpClientState state, string command)
        {
            Run(state, delegate
            {
                Check(m_Client.Execute(command));
                return null;
            });
        }

        private static void Check(Fluent.FtpReply reply)
        {
            if (!reply.Success)
                throw new FtpCommandException(reply);
        }

        /// <summary>
        /// Runs one operation in the given state. A failure throws with the server's reply (code
        /// and text) in its message; a lost connection leaves the client disconnected.
        /// </summary>
        private object Run(FtpClientState state, Func<object> operation)
        {
            if (m_Client == null)
                throw new InvalidOperationException("The client is not connected.");
            SetState(state);
            try
            {
                object result = operation();
                SetState(FtpClientState.Ready);
                return result;
            }
            catch (Exception e)
            {
                if (m_Client.IsConnected)
                    SetState(FtpClientState.Ready);
                else
                    Close();
                throw Failure(e);
            }
        }

        /// <summary>
        /// Failures come out as a plain System.Exception in this stub, unlike the Xceed client,
        /// which throws its own FtpException types.
        /// </summary>
        private static Exception Failure(Exception e)
        {
            while (e.InnerException != null && !(e is FtpCommandException))
                e = e.InnerException;
            return new Exception(e.Message, e);
        }

        private static TransferringFileEventArgs Transferring(string localFile, string remoteFile)
        {
            TransferringFileEventArgs args = new TransferringFileEventArgs();
            args.LocalFilename = localFile;
            args.RemoteFilename = remoteFile;
            return args;
        }

        private void OnProgress(Fluent.FtpProgress progress)
        {
            FileTransferStatusEventArgs args = new FileTransferStatusEventArgs();
            args.BytesTransferred = progress.TransferredBytes;
            Raise(FileTransferStatus, args);
        }

        /// <summary>
        /// FluentFTP logs each command it sends and each reply it reads; they become CommandSent
        /// and ReplyReceived.
        /// </summary>
        private void OnLog(Fluent.FtpTraceLevel level, string message)
        {
            if (message.StartsWith(COMMAND_LOG))
            {
                CommandSentEventArgs args = new CommandSentEventArgs();
                args.Command = message.Substring(COMMAND_LOG.Length);
                Raise(CommandSent, args);
            }
            else if (message.StartsWith(REPLY_LOG))
            {
                ReplyReceivedEventArgs args = new ReplyReceivedEventArgs();
                args.Reply = new FtpReply();
                args.Reply.Lines = message.Split(new string[] { "\r\n", "\n" }, StringSplitOptions.None);
                for (int i = 0; i < args.Reply.Lines.Length; i++)
                {
                    if (args.Reply.Lines[i].StartsWith(REPLY_LOG))
                        args.Reply.Lines[i] = args.Reply.Lines[i].Substring(REPLY_LOG.Length);
                }
                Raise(ReplyReceived, args);
            }
        }

        private void SetState(FtpClientState state)
        {
            if (m_State == state)
                return;
            m_State = state;
            Raise(StateChanged, EventArgs.Empty);
        }

        /// <summary>
        /// Calls the handlers through SynchronizingObject when it needs Invoke.
        /// </summary>
        private void Raise(Delegate handler, EventArgs args)
        {
            if (handler == null)
                return;
            object[] parameters = new object[] { this, args };
            if (SynchronizingObject != null && SynchronizingObject.InvokeRequired)
                SynchronizingObject.Invoke(handler, parameters);
            else
                handler.DynamicInvoke(parameters);
        }
    }
}
