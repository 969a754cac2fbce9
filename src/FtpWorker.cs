/*
 * Wraps an Xceed FtpClient in a stateful worker that a Windows Forms screen drives. Connect copies
 * an FtpSession profile into a private copy, applies it to the client and logs in. The folder,
 * file and transfer methods then check the m_Connected flag before each library call. Library
 * errors in these operations are caught and become a false return plus text in ErrorMessage, and
 * several operations retry with a pause. Client events are turned into FWEvent callbacks for
 * status lines, new-file notices and progress, and are also written to the log file that
 * SetLogging opens. Progress percentages span a batch of files, so SetForTransfer and
 * UpdateTransfer must bracket the transfers.
 */
using System;
using System.Collections.Generic;
using System.Windows.Forms;
using System.Runtime;
using System.IO;
using System.Text;
using System.Net;
using DirHelper;
using Xceed.Ftp;
using Xceed.Utils;
using App.Support;

namespace EvviZa {
  public class FtpWorker {

    ///////////////////////////////////////////////////////////////////////////
    // Enums
    ///////////////////////////////////////////////////////////////////////////

    public enum FtpDataRepresentation { Binary, Ascii }
    /// <summary>
    /// How Connect maps this choice onto the client is not shown; it is stored and copied with the
    /// profile.
    /// </summary>
    public enum FtpFileTypeMode { UseExtensions, Binary, Text }
    /// <summary>
    /// Connect maps Streaming to the client's Stream mode and any other value to ZCompressed.
    /// </summary>
    public enum FtpTransferMode { Streaming, ModeZ }

    ///////////////////////////////////////////////////////////////////////////
    // Delegates
    ///////////////////////////////////////////////////////////////////////////

    public delegate void FWEventDelegate(FWEventArgs eventArgs);

    ///////////////////////////////////////////////////////////////////////////
    // Classes
    ///////////////////////////////////////////////////////////////////////////

    public class FtpSession {
      /// <summary>
      /// Sort uses this profile name to order sessions, and the comparer reads it without a null
      /// check.
      /// </summary>
      public string Profile;
      public string HostName;
      public string UserName;
      public string Account;
      public string Password;
      public int Port;
      public string PHostName;
      public string PUserName;
      public string PPassword;
      public int PPort;
      public bool Anonymous;
      public bool Proxy;
      public bool Cache;
      public bool Passive;
      public bool PreAllocate;
      public bool SigTelnet;
      public bool SendType;
      public bool UseRemote;
      /// <summary>
      /// Connect treats a negative value as 0 when it sets the client's keep-alive interval.
      /// </summary>
      public int KeepAlive;
      /// <summary>
      /// Connect passes only the first character to the client, so this must hold at least one
      /// character or Connect fails.
      /// </summary>
      public string Separator;
      public bool UTF8;
      public int Timeout;
      /// <summary>
      /// LocalIP and DataIP are applied only when non-empty, and each must parse as an IP address
      /// or Connect fails.
      /// </summary>
      public string LocalIP;
      public int LocalPort;
      public string DataIP;
      public int DataPort;
      public FtpDataRepresentation Representation;
      public FtpTransferMode TransferMode;
      public string PathLocal;
      public string PathHost;
      public bool SessionLogging;
      /// <summary>
      /// When true, each server reply line is also raised as a status event, not just written to
      /// the log.
      /// </summary>
      public bool StatusMessaging;
      public FtpFileTypeMode TypeMode;
    }

    /// <summary>
    /// Orders profiles so that the one named Strings.DEFAULT comes first and the rest follow by
    /// string.Compare. Equal names give 0 first, so two default entries compare as equal. Both
    /// Profile values must be non-null, or Equals throws.
    /// </summary>
    private class SessionComparer : IComparer<FtpSession> {
      public int Compare(FtpSession x, FtpSession y) {
        if (x.Profile.Equals(y.Profile)) return 0;
        if (x.Profile.Equals(Strings.DEFAULT)) return -1;
        if (y.Profile.Equals(Strings.DEFAULT)) return 1;
        return string.Compare(x.Profile, y.Profile);
      }
    }

    ///////////////////////////////////////////////////////////////////////////
    // Fields
    ///////////////////////////////////////////////////////////////////////////

    private string m_ErrorMessage;
    /// <summary>
    /// Set true only at the very end of a successful Connect, so a failed Connect leaves it false.
    /// </summary>
    private bool m_Connected;
    private FtpClient m_Ftp;
    /// <summary>
    /// Private copy of the profile made by Connect, so later edits to the caller's instance do not
    /// affect the live session.
    /// </summary>
    private FtpSession m_Session;
    /// <summary>
    /// Byte count of the whole batch, set by SetForTransfer; zero turns progress events off.
    /// </summary>
    private long m_BytesTotal;
    /// <summary>
    /// Bytes of files already finished in the batch, added to the current file's count for
    /// progress.
    /// </summary>
    private long m_TransferredBytes;
    /// <summary>
    /// Null whenever logging is off; every handler checks it before writing.
    /// </summary>
    private StreamWriter m_LogWriter;
    private const int MAX_RETRIES = 6; // FTP wait 3 seconds between retries...
    /// <summary>
    /// Pause in milliseconds after each failed attempt, so six failures sleep 18 seconds in all
    /// before false is returned.
    /// </summary>
    private const int RETRY_WAIT = 3000;
    private FWEventDelegate m_FWEvent;

    ///////////////////////////////////////////////////////////////////////////
    // Constructor
    ///////////////////////////////////////////////////////////////////////////

    public FtpWorker() {
      m_BytesTotal = 0;
      m_TransferredBytes = 0;
      m_ErrorMessage = string.Empty;
      m_Connected = false;
      m_Session = new FtpSession();
      // Every handler is attached once here, for the life of the worker, so they also fire across
      // repeated Connect and Disconnect calls.
      m_Ftp = new FtpClient();
      m_Ftp.CertificateReceived += new CertificateReceivedEventHandler(OnCertificateReceived);
      m_Ftp.CertificateRequired += new CertificateRequiredEventHandler(OnCertificateRequired);
      m_Ftp.CommandSent += new CommandSentEventHandler(OnCommandSent);
      m_Ftp.Disconnected += new EventHandler(OnDisconnected);
      m_Ftp.FileTransferStatus += new FileTransferStatusEventHandler(OnFileTransferStatus);
      m_Ftp.MultipleFileTransferError += new MultipleFileTransferErrorEventHandler(OnMultipleFileTransferError);
      m_Ftp.ParsingListingLine += new ParsingListingLineEventHandler(OnParsingListingLine);
      m_Ftp.ReceivingFile += new TransferringFileEventHandler(OnReceivingFile);
      m_Ftp.ReplyReceived += new ReplyReceivedEventHandler(OnReplyReceived);
      m_Ftp.SendingFile += new TransferringFileEventHandler(OnSendingFile);
      m_Ftp.StateChanged += new EventHandler(OnStateChanged);
    }
    /// <summary>
    /// A true flag is checked against the client and cleared if the server side has dropped. Once
    /// cleared, it stays false until the next successful Connect.
    /// </summary>
    public bool Connected {
      get {
        if (m_Connected) {
          if (!m_Ftp.Connected) m_Connected = false;
        }
        return m_Connected;
      }
    }
    public string ErrorMessage {
      get { return m_ErrorMessage; }
    }
    public event FWEventDelegate FWEvent {
      add { m_FWEvent += value; }
      remove { m_FWEvent -= value; }
    }
    /// <summary>
    /// Reflects the first character of the profile's Separator after Connect has applied it.
    /// </summary>
    public char PathSeparator {
      get { return m_Ftp.ServerFolderSeparator; }
    }
    /// <summary>
    /// DataTransferBufferSize is static on FtpClient, so a set here changes the buffer for every
    /// client in the process.
    /// </summary>
    public int BufferSize {
      get { return FtpClient.DataTransferBufferSize; }
      set { FtpClient.DataTransferBufferSize = value; }
    }
    /// <summary>
    /// Enabling closes any open log and reopens the named file for appending in code page 1252,
    /// then stamps the start time. If opening fails, logging stays off with no error reported.
    /// Disabling stamps the end time and closes the file, and does nothing if no log is open.
    /// </summary>
    public void SetLogging(bool enable, string fileName) {
      if (enable) {
        if (m_LogWriter != null) {
          m_LogWriter.Close();
          m_LogWriter.Dispose();
          m_LogWriter = null;
        }
        try {
          Encoding encode = Encoding.GetEncoding(1252);
          m_LogWriter = new StreamWriter(fileName, true, encode);
          m_LogWriter.WriteLine(Strings.LOG_START_SESSION + DateTime.Now.ToString("MM/dd/yyyy HH:mm:ss"));
        } catch {
          if (m_LogWriter != null) {
            m_LogWriter.Close();
            m_LogWriter.Dispose();
            m_LogWriter = null;
          }
        }
      } else if (m_LogWriter != null) {
        m_LogWriter.WriteLine(Strings.LOG_END_SESSION + DateTime.Now.ToString("MM/dd/yyyy HH:mm:ss"));
        m_LogWriter.Close();
        m_LogWriter.Dispose();
        m_LogWriter = null;
      }
    }
    /// <summary>
    /// Call before a batch with its total size. This resets the finished-bytes counter so the
    /// percentages restart at zero.
    /// </summary>
    public void SetForTransfer(long totalBytes) {
      m_BytesTotal = totalBytes;
      m_TransferredBytes = 0;
    }
    /// <summary>
    /// Call after each file in the batch completes, with that file's size, so the next file's
    /// progress starts from the right base.
    /// </summary>
    public void UpdateTransfer(long fileBytes) {
      m_TransferredBytes += fileBytes;
    }
    /// <summary>
    /// Settings are applied to the client in a fixed order: encoding, keep-alive, local endpoints,
    /// passive and pre-allocation, proxy, representation, then the remaining options. Connect and
    /// Login come next, and the transfer mode is changed only after login. Any exception, including
    /// an empty Separator, is caught and reported through ErrorMessage.
    /// </summary>
    public bool Connect(FtpSession source, Form form) {
      try {
        // Thrown inside the try, so a second call returns false and the existing connection is
        // kept, because the catch skips Disconnect while m_Connected is true.
        if (m_Connected) throw new Exception(Strings.ALREADY_CONNECTED);
        // Copy the settings to the session instance for safekeeping.
        Copy(source, m_Session);
        if (!m_Session.UTF8) {
          m_Ftp.Encoding = Encoding.GetEncoding(1252);
        } else {
          m_Ftp.Encoding = Encoding.UTF8;
        }
        // For example, the default KeepAlive of -1 becomes an interval of 0.
        if (m_Session.KeepAlive >= 0) {
          m_Ftp.KeepAliveInterval = m_Session.KeepAlive;
        } else {
          m_Ftp.KeepAliveInterval = 0;
        }
        IPAddress adr;
        if (!string.IsNullOrEmpty(m_Session.LocalIP)) {
          if (!IPAddress.TryParse(source.LocalIP, out adr)) throw new Exception(Strings.INVALID_IP);
          m_Ftp.LocalAddress = new IPEndPoint(adr, m_Session.LocalPort);
        } else if (m_Ftp.LocalAddress != null) {
          m_Ftp.LocalAddress = null;
        }
        if (!string.IsNullOrEmpty(m_Session.DataIP)) {
          if (!IPAddress.TryParse(source.DataIP, out adr)) throw new Exception(Strings.INVALID_IP);
          m_Ftp.LocalDataAddress = new IPEndPoint(adr, m_Session.DataPort);
        } else if (m_Ftp.LocalDataAddress != null) {
          m_Ftp.LocalDataAddress = null;
        }
        m_Ftp.PassiveTransfer = m_Session.Passive;
        m_Ftp.PreAllocateStorage = m_Session.PreAllocate;
        // The proxy is replaced only while the client is fully disconnected, and is cleared when
        // the profile does not use one.
        if (m_Ftp.State == FtpClientState.Disconnected) {
          if (m_Session.Proxy) {
            HttpProxyClient proxy = new HttpProxyClient(
              m_Session.PHostName, m_Session.PPort,
              m_Session.PUserName, m_Session.PPassword);
            m_Ftp.Proxy = proxy;
          } else {
            m_Ftp.Proxy = null;
          }
        }
        if (m_Session.Representation == FtpDataRepresentation.Ascii) {
          m_Ftp.RepresentationType = RepresentationType.ASCII;
        } else {
          m_Ftp.RepresentationType = RepresentationType.Binary;
        }
        m_Ftp.SendTelnetInterruptSignal = m_Session.SigTelnet;
        m_Ftp.SendTypeCommand = m_Session.SendType;
        m_Ftp.ServerFolderSeparator = m_Session.Separator[0];
        // Passing the form lets the client raise its events through it, so the handlers and
        // FWEvent subscribers run in step with that form.
        m_Ftp.SynchronizingObject = form;
        m_Ftp.Timeout = m_Session.Timeout;
        m_Ftp.UseRemoteAddress = m_Session.UseRemote;
        m_Ftp.Connect(m_Session.HostName, m_Session.Port);
        if (!string.IsNullOrEmpty(m_Session.Account)) {
          m_Ftp.Login(m_Session.UserName, m_Session.Password, m_Session.Account);
        } else {
          m_Ftp.Login(m_Session.UserName, m_Session.Password);
        }
        if (m_Session.TransferMode == FtpTransferMode.Streaming) {
          m_Ftp.ChangeTransferMode(Xceed.Ftp.TransferMode.Stream);
        } else {
          m_Ftp.ChangeTransferMode(Xceed.Ftp.TransferMode.ZCompressed);
        }
        m_Connected = true;
        return true;
      }
      catch (Exception X) {
        m_ErrorMessage = Strings.ERROR_CONNECT + X.Message;
        // A failure after the library connected, such as a refused login, closes its connection,
        // so a later Connect can start again.
        if (!m_Connected && m_Ftp.State != FtpClientState.Disconnected) {
          try {
            m_Ftp.Disconnect();
          } catch {
          }
        }
        return false;
      }
    }
    public bool GetCurrentFolder(out string path) {
      path = null;
      try {
        CheckSession();
        path = m_Ftp.GetCurrentFolder();
        return true;
      }
      catch (Exception X) {
        m_ErrorMessage = Strings.ERROR_GETCURRFOLDER + X.Message;
        return false;
      }
    }
    /// <summary>
    /// Each attempt changes to the parent folder and then reads the new path. A failed path read
    /// returns false at once, because GetCurrentFolder catches its own error and is not retried.
    /// </summary>
    public bool SetParentFolder(out string path) {
      int cnt = 0;
      path = null;
      while (cnt < MAX_RETRIES) {
        cnt++;
        try {
          CheckSession();
          m_Ftp.ChangeToParentFolder();
          return GetCurrentFolder(out path);
        }
        catch (Exception X) {
          m_ErrorMessage = Strings.ERROR_SETPARENT + X.Message;
          System.Threading.Thread.Sleep(RETRY_WAIT);
        }
      }
      return false;
    }
    /// <summary>
    /// Retries up to six times, except that a message containing Strings.BADCOMMAND returns false
    /// at once without a wait. CheckSession runs inside the loop, so a disconnected worker also
    /// goes through all six attempts.
    /// </summary>
    public bool SetCurrentFolder(string path) {
      int cnt = 0;
      while (cnt < MAX_RETRIES) {
        cnt++;
        try {
          CheckSession();
          m_Ftp.ChangeCurrentFolder(path);
          return true;
        }
        catch (Exception X) {
          m_ErrorMessage = Strings.ERROR_SETCURRENT + X.Message;
          if (X.Message.IndexOf(Strings.BADCOMMAND) >= 0) return false;
          System.Threading.Thread.Sleep(RETRY_WAIT);
        }
      }
      return false;
    }
    /// <summary>
    /// The flag is cleared before the client call, so a failing Disconnect still leaves the worker
    /// marked as disconnected.
    /// </summary>
    public void Disconnect() {
      if (m_Connected) {
        m_Connected = false;
        try {
          m_Ftp.Disconnect();
        } catch {
        }
      }
    }
    public void Sort(List<FtpSession> list) {
      SessionComparer sorter = new SessionComparer();
      list.Sort(sorter);
    }
    /// <summary>
    /// Fills items with one entry per folder or file in path, skipping entries whose type is
    /// Unknown or Link. Folders get size 0 and the Directory attribute. A missing server date
    /// becomes Common.NoDate(), and the created and accessed times copy the modified time. The list
    /// is cleared first; when not connected it stays empty and the call still returns true.
    /// </summary>
    public bool LoadDirectory(string path, List<DirectoryItem> items) {
      m_ErrorMessage = string.Empty;
      bool success = true;
      DirectoryItem item = new DirectoryItem();
      items.Clear();
      int count = 0;
      if (!m_Connected) return true;
      try {
        // The folder change's own message is rethrown, so ErrorMessage ends up as ERROR_LOADLIST
        // followed by the ERROR_SETCURRENT text.
        if (!SetCurrentFolder(path)) throw new Exception(m_ErrorMessage);
        FtpItemInfoList list = m_Ftp.GetFolderContents();
        for (int i = 0; i < list.Count; ++i) {
          FtpItemInfo iteminfo = list[i];
          if (iteminfo.Type != FtpItemType.Unknown && iteminfo.Type != FtpItemType.Link) {
            item.Name = iteminfo.Name;
            item.Folder = iteminfo.Type == FtpItemType.Folder;
            if (!item.Folder) {
              item.Size = iteminfo.Size;
            } else {
              item.Size = 0;
            }
            item.Attributes = FileAttributes.Normal;
            if (item.Folder) item.Attributes |= FileAttributes.Directory;
            if (iteminfo.DateTime == DateTime.MinValue) {
              item.Modified = Common.NoDate();
            } else {
              item.Modified = iteminfo.DateTime;
            }
            item.Created = item.Modified;
            item.Accessed = item.Modified;
            if (iteminfo.Type == FtpItemType.Folder) {
              items.Add(new DirectoryItem());
              // Reading the new entry, filling it and writing it back by index keeps the values
              // whether DirectoryItem is a value type or a reference type. count always equals the
              // number of entries added.
              DirectoryItem place = items[count];
              place.Accessed = item.Accessed;
              place.Attributes = item.Attributes;
              place.Created = item.Created;
              place.Folder = item.Folder;
              place.Modified = item.Modified;
              place.Name = item.Name;
              place.Selected = false;
              place.Size = item.Size;
              place.CRC = 0;
              items[count++] = place;
            } else {
              items.Add(new DirectoryItem());
              DirectoryItem place = items[count];
              place.Accessed = item.Accessed;
              place.Attributes = item.Attributes;
              place.Created = item.Created;
              place.Folder = item.Folder;
              place.Modified = item.Modified;
              place.Name = item.Name;
              place.Selected = false;
              place.Size = item.Size;
              place.CRC = 0;
              items[count++] = place;
            }
          }
        }
      }
      catch (Exception X) {
        success = false;
        m_ErrorMessage = Strings.ERROR_LOADLIST + X.Message;
      }
      return success;
    }
    public bool CreateFolder(string path) {
      try {
        CheckSession();
        m_Ftp.CreateFolder(path);
        return true;
      }
      catch (Exception X) {
        m_ErrorMessage = Strings.ERROR_CREATEFOLDER + X.Message;
        return false;
      }
    }
    public bool DeleteFolder(string path, bool recursive) {
      try {
        CheckSession();
        m_Ftp.DeleteFolder(path, recursive);
        return true;
      }
      catch (Exception X) {
        m_ErrorMessage = Strings.ERROR_DELETEFOLDER + X.Message;
        return false;
      }
    }
    public bool DeleteFile(string file) {
      try {
        CheckSession();
        m_Ftp.DeleteFile(file);
        // Raises a new-file event with the deleted name, the same event type that the send and
        // receive handlers use.
        DoEvent(FWEventArgs.EventType.FtpNewFile, file);
        return true;
      }
      catch (Exception X) {
        m_ErrorMessage = Strings.ERROR_DELETEFILE + X.Message;
        return false;
      }
    }
    /// <summary>
    /// Makes up to six attempts with a three-second pause after each failure. silent picks a short
    /// message; otherwise the message names both files. Only the last attempt's message remains in
    /// ErrorMessage.
    /// </summary>
    public bool SendFile(string srcFile, string tarFile, bool silent) {
      int cnt = 0;
      while (cnt < MAX_RETRIES) {
        cnt++;
        try {
          CheckSession();
          m_Ftp.SendFile(srcFile, tarFile);
          return true;
        }
        catch (Exception X) {
          if (silent) {
            m_ErrorMessage = Strings.ERROR_GENSEND + X.Message;
          } else {
            m_ErrorMessage = Strings.ERROR_SENDING + srcFile + Strings.TO + tarFile + Strings.COLONSPACE + X.Message;
          }
          System.Threading.Thread.Sleep(RETRY_WAIT);
        }
      }
      return false;
    }
    /// <summary>
    /// Strips the folder part at the last server separator, then cuts at the last dot. For example,
    /// with '/' as separator, "/pub/a.tar.gz" gives "a.tar" and "/pub/README" gives "README".
    /// </summary>
    public string GetFileNameWithoutExtension(string fileName) {
      int i = fileName.Length - 1;
      char split = m_Ftp.ServerFolderSeparator;

      for (; i >= 0; i--) {
        if (fileName[i] == split) break;
      }
      if (i >= 0) fileName = fileName.Substring(i + 1);
      i = fileName.Length - 1;
      for (; i >= 0; i--) {
        if (fileName[i] == '.') break;
      }
      if (i < 0) return fileName;
      return fileName.Substring(0, i);
    }
    /// <summary>
    /// Scans backward and returns the text from the last dot, dot included, unless a separator
    /// comes first. For example, "/pub/a.tar.gz" gives ".gz", while "/pub.d/readme" gives an empty
    /// string.
    /// </summary>
    public string GetExtension(string fileName) {
      int i = fileName.Length - 1;
      char split = m_Ftp.ServerFolderSeparator;

      for (; i >= 0; i--) {
        char chr = fileName[i];
        if (chr == split) return string.Empty;
        if (chr == '.') break;
      }
      if (i < 0) return string.Empty;
      return fileName.Substring(i);
    }
    /// <summary>
    /// The root path is not doubled. With '/' as separator, a path matching Strings.SLASH or
    /// Strings.ROOT gives "/a.txt", and "/pub" gives "/pub/a.txt". A path that already ends in a
    /// separator gets a second one.
    /// </summary>
    public string PathCombine(string path, string file) {
      if (path.Equals(Strings.SLASH) || path.Equals(Strings.ROOT)) {
        return m_Ftp.ServerFolderSeparator.ToString() + file;
      } else {
        return path + m_Ftp.ServerFolderSeparator.ToString() + file;
      }
    }

    /// <summary>
    /// Same retry and message rules as SendFile, in the download direction.
    /// </summary>
    public bool ReceiveFile(string srcFile, string tarFile, bool silent) {
      int cnt = 0;
      while (cnt < MAX_RETRIES) {
        cnt++;
        try {
          CheckSession();
          m_Ftp.ReceiveFile(srcFile, tarFile);
          return true;
        }
        catch (Exception X) {
          if (silent) {
            m_ErrorMessage = Strings.ERROR_GENRECVE + X.Message;
          } else {
            m_ErrorMessage = Strings.ERROR_RECEIVE + srcFile + Strings.TO + tarFile + Strings.COLONSPACE + X.Message;
          }
          System.Threading.Thread.Sleep(RETRY_WAIT);
        }
      }
      return false;
    }
    public bool Rename(string oldName, string newName) {
      try {
        CheckSession();
        m_Ftp.RenameFile(oldName, newName);
        return true;
      }
      catch (Exception X) {
        m_ErrorMessage = Strings.ERROR_RENAME + X.Message;
        return false;
      }
    }

    private void CheckSession() {
      if (!m_Connected) throw new Exception(Strings.NOT_CONNECTED);
    }

    /// <summary>
    /// Only a certificate whose status is ValidCertificate is trusted; any other status rejects it.
    /// </summary>
    private void OnCertificateReceived(object sender, CertificateReceivedEventArgs e) {
      if (e.Status == VerificationStatus.ValidCertificate) {
        e.Action = VerificationAction.Trust;
      } else {
        e.Action = VerificationAction.Reject;
      }
    }
    public void OnCertificateRequired(object sender, CertificateRequiredEventArgs e) {
    }

    private void OnCommandSent(object sender, CommandSentEventArgs e) {
      if (m_LogWriter != null) {
        // THIS COMMAND CONTAINS THE PASSWORD AND IS GENERALLY NOT LOGGED.
        if (e.Command.ToUpper().StartsWith(Strings.PASS)) {
          m_LogWriter.WriteLine(Strings.PASSWORD_REDACTED);
        } else {
          m_LogWriter.WriteLine(Strings.PIPE + e.Command);
        }
      }
      DoEvent(FWEventArgs.EventType.FtpStatusMessage, Strings.COMMAND + e.Command);
    }

    private void OnDisconnected(object sender, EventArgs e) {
      if (m_LogWriter != null) {
        m_LogWriter.WriteLine(Strings.LOGMSG + Strings.DISCONNECTED);
      }
      DoEvent(FWEventArgs.EventType.FtpStatusMessage, Strings.DISCONNECTED);
    }
    /// <summary>
    /// The percentage covers the whole batch: finished bytes plus the current file's bytes, over
    /// the total. For example, total 1000, finished 400 and 150 into this file gives 55. The result
    /// is clamped to 0..100, and nothing is raised while the total is 0 or less, which also avoids
    /// dividing by zero.
    /// </summary>
    private void OnFileTransferStatus(object sender, FileTransferStatusEventArgs e) {
      if (m_BytesTotal > 0) {
        long counter = e.BytesTransferred;
        double current = counter + m_TransferredBytes;
        double each = m_BytesTotal;
        int percent = (int)Math.Round((current * 100.0) / each, 0);
        if (percent < 0) percent = 0;
        if (percent > 100) percent = 100;
        DoEvent(percent, counter + m_TransferredBytes, m_BytesTotal);
      }
    }
    /// <summary>
    /// A subscriber that sets StopJob on this status event aborts the rest of the multi-file
    /// transfer; otherwise the failed item is skipped.
    /// </summary>
    private void OnMultipleFileTransferError(object sender, MultipleFileTransferErrorEventArgs e) {
      if (DoEvent(FWEventArgs.EventType.FtpStatusMessage, Strings.ERROR_IN_TRANSFER + e.RemoteItemName)) {
        e.Action = MultipleFileTransferErrorAction.Abort;
      } else {
        e.Action = MultipleFileTransferErrorAction.Ignore;
      }
    }
    private void OnReceivingFile(object sender, TransferringFileEventArgs e) {
      DoEvent(FWEventArgs.EventType.FtpNewFile, e.RemoteFilename);
    }
    private void OnSendingFile(object sender, TransferringFileEventArgs e) {
      DoEvent(FWEventArgs.EventType.FtpNewFile, e.LocalFilename);
    }
    private void OnReplyReceived(object sender, ReplyReceivedEventArgs e) {
      if (m_LogWriter != null) {
        foreach (string msg in e.Reply.Lines) {
          m_LogWriter.WriteLine(Strings.RESPOND + msg);
        }
      }
      // Reads the private copy, so this follows the StatusMessaging value from the last Connect.
      if (m_Session.StatusMessaging) {
        foreach (string msg in e.Reply.Lines) {
          DoEvent(FWEventArgs.EventType.FtpStatusMessage, Strings.RESPOND + msg);
        }
      }
    }
    private void OnStateChanged(object sender, EventArgs e) {
      if (m_LogWriter != null) {
        m_LogWriter.WriteLine(Strings.CHANGED + StateName());
      }
      DoEvent(FWEventArgs.EventType.FtpStatusMessage, Strings.CHANGED + StateName());
    }

    /// <summary>
    /// Entries for the current and the parent folder are marked invalid, so they never reach
    /// GetFolderContents.
    /// </summary>
    public void OnParsingListingLine(Object sender, ParsingListingLineEventArgs e) {
      if (e.Item.Name == Strings.CURRENT_FOLDER || e.Item.Name == Strings.PARENT_FOLDER) {
        e.Valid = false;
      }
    }
    /// <summary>
    /// Returns the state's enum name only for the listed numeric values. For any other state it
    /// stays empty, and the log and status line carry only the CHANGED prefix.
    /// </summary>
    private string StateName() {
      string name = string.Empty;
      switch ((int)m_Ftp.State) {
        case 0:
        case 1:
        case 6:
        case 11:
        case 15:
        case 19:
        case 23:
        case 27:
        case 31:
        case 35:
        case 39:
        case 43:
        case 47:
        case 51:
        case 55:
        case 59:
        case 63:
        case 67:
        case 71:
        case 75:
        case 79:
        case 83:
        case 87:
        case 91:
        case 95:
          name = m_Ftp.State.ToString();
          break;
      }
      return name;
    }
    // Special event used for status messages only and stopping when requested.
    private bool DoEvent(FWEventArgs.EventType type, string status) {
      if (m_FWEvent != null) {
        FWEventArgs fws = new FWEventArgs();
        fws.Type = type;
        fws.StatusMessage = status;
        m_FWEvent(fws);
        return fws.StopJob;
      }
      return false;
    }
    // Event that handles support for progress.
    private bool DoEvent(int percent, long bytes, long total) {
      if (m_FWEvent != null) {
        FWEventArgs fws = new FWEventArgs();
        fws.Type = FWEventArgs.EventType.FtpProgress;
        fws.BytesCurrent = bytes;
        fws.BytesTotal = total;
        fws.PercentComplete = percent;
        m_FWEvent(fws);
        return fws.StopJob;
      }
      return false;
    }
    /// <summary>
    /// Assigns every FtpSession field from src to tar. The enums and numbers are copied by value,
    /// and the strings share their immutable references.
    /// </summary>
    public static void Copy(FtpSession src, FtpSession tar) {
      tar.Anonymous = src.Anonymous;
      tar.Account = src.Account;
      tar.Cache = src.Cache;
      tar.DataIP = src.DataIP;
      tar.DataPort = src.DataPort;
      tar.UTF8 = src.UTF8;
      tar.HostName = src.HostName;
      tar.KeepAlive = src.KeepAlive;
      tar.LocalIP = src.LocalIP;
      tar.LocalPort = src.LocalPort;
      tar.Passive = src.Passive;
      tar.Password = src.Password;
      tar.PathHost = src.PathHost;
      tar.PathLocal = src.PathLocal;
      tar.PHostName = src.PHostName;
      tar.Port = src.Port;
      tar.PPassword = src.PPassword;
      tar.PPort = src.PPort;
      tar.PreAllocate = src.PreAllocate;
      tar.Profile = src.Profile;
      tar.Proxy = src.Proxy;
      tar.PUserName = src.PUserName;
      tar.Representation = src.Representation;
      tar.SendType = src.SendType;
      tar.Separator = src.Separator;
      tar.SessionLogging = src.SessionLogging;
      tar.SigTelnet = src.SigTelnet;
      tar.StatusMessaging = src.StatusMessaging;
      tar.Timeout = src.Timeout;
      tar.TransferMode = src.TransferMode;
      tar.TypeMode = src.TypeMode;
      tar.UseRemote = src.UseRemote;
      tar.UserName = src.UserName;
    }
    /// <summary>
    /// Gives every field a starting value: an anonymous login on port 21, passive binary streaming
    /// transfers, UTF-8, and logging and status messages off. The -1 values for KeepAlive,
    /// LocalPort and DataPort mean unset; Connect turns a negative keep-alive into 0 and uses the
    /// ports only when the matching IP is filled in.
    /// </summary>
    public static void DefaultSession(FtpSession defaultSession, string profile) {
      defaultSession.Account = string.Empty;
      defaultSession.Anonymous = true;
      defaultSession.Cache = true;
      defaultSession.DataIP = string.Empty;
      defaultSession.DataPort = -1;
      defaultSession.UTF8 = true;
      defaultSession.HostName = string.Empty;
      defaultSession.KeepAlive = -1;
      defaultSession.LocalIP = string.Empty;
      defaultSession.LocalPort = -1;
      defaultSession.Passive = true;
      defaultSession.Password = Strings.MAGICWORD;
      defaultSession.PathHost = string.Empty;
      defaultSession.PathLocal = string.Empty;
      defaultSession.PHostName = string.Empty;
      defaultSession.Port = 21;
      defaultSession.PPassword = string.Empty;
      defaultSession.PPort = 8080;
      defaultSession.PreAllocate = false;
      defaultSession.Profile = profile;
      defaultSession.Proxy = false;
      defaultSession.PUserName = string.Empty;
      defaultSession.Representation = FtpDataRepresentation.Binary;
      defaultSession.SendType = true;
      defaultSession.Separator = Strings.SLASH;
      defaultSession.SessionLogging = false;
      defaultSession.SigTelnet = true;
      defaultSession.StatusMessaging = false;
      defaultSession.Timeout = 30;
      defaultSession.TransferMode = FtpTransferMode.Streaming;
      defaultSession.TypeMode = FtpFileTypeMode.Binary;
      defaultSession.UseRemote = false;
      defaultSession.UserName = Strings.ANONYMOUS;
    }
  }
}
