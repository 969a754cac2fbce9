/*
 * Runs as a borderless, topmost splash form. When launched with exactly one accepted command-line
 * argument, it loads an encrypted settings file into FTP session settings and library license
 * keys, then refreshes a fixed set of local files from an FTP server. OnLoad validates the
 * argument and the settings, OnShown arms a timer, and the timer handler calls ProcessDirectory
 * and then records the outcome through CreateErrorFile. ProcessDirectory backs up the current
 * files, parses a local text file for identifying fields, downloads a control file and the
 * replacement files, and, if the control file starts with GO, writes and uploads one
 * caret-separated log line. Any failure restores the backups and returns an error code; on success
 * another program in the startup folder is launched before the application exits.
 */
using System;
using System.Collections.Generic;
using System.Windows.Forms;
using System.IO;
using System.Text;
using System.Drawing;
using Xceed.Ftp;
using App.Support;

namespace EvviZa
{
    /// <summary>
    /// Form whose only visible content is a centered bold label; all work happens in its load,
    /// shown and timer handlers, and _fsFtp and _asStoredSettings are filled by OnLoad before the
    /// timer-driven work reads them.
    /// </summary>
    public class MainForm : Form
    {
        // CONSTANTS ////////////////////////////

        private const string CVecX = "<ENCRYPTION_VECTOR>";

        // MEMBER VARIABLES /////////////////////

        private bool _bDisplayed = false;
        /// <summary>
        /// Full path of the status file, assigned each time CreateErrorFile runs; it stays null
        /// until then.
        /// </summary>
        private string _strErrorFile = null;
        /// <summary>
        /// Session settings given defaults in OnLoad and completed from tagged values in
        /// VerifyConfiguration; ProcessDirectory passes it to the worker's Connect and reads
        /// PathHost from it.
        /// </summary>
        private FtpWorker.FtpSession _fsFtp = null;
        /// <summary>
        /// Created in OnLoad only after the configuration verified; ProcessDirectory uses it
        /// without a null check.
        /// </summary>
        private FtpWorker _fwWorker = null;
        /// <summary>
        /// True while ProcessDirectory is running so OnClosing cancels any close request; every
        /// return path of ProcessDirectory sets it back to false.
        /// </summary>
        private bool _bExiting = false;
        private System.ComponentModel.IContainer components = null;
        private Panel _panelMain;
        private Label _labelMessage;
        /// <summary>
        /// Fires OnInitTimeout; it starts disabled and is enabled only in OnShown, so the work
        /// begins after the form has been displayed.
        /// </summary>
        private Timer _timerInit;
        /// <summary>
        /// Receives the four license-key values read by VerifyConfiguration before OnLoad hands
        /// them to the licensers.
        /// </summary>
        private AppSettings _asStoredSettings = new AppSettings();

        // CTOR /////////////////////////////////

        public MainForm()
        {
            // Builds the controls and wires the Load, Shown, FormClosing and timer handlers.
            InitializeComponent();
        }

        // CONTROL EVENTS ///////////////////////

        /// <summary>
        /// Loading
        /// </summary>
        private void OnLoad(object sender, System.EventArgs e)
        {
            // Initialize for exit conditions
            _bExiting = false;

            // Verify valid command
            string[] args = System.Environment.GetCommandLineArgs();
            // Tracks which stage failed; each stage sets it before it may throw, so the catch
            // reports the last stage entered. It is still NONE if an exception arises while the
            // session is being built, and then the catch only deletes the status file.
            Constants.ErrorCode uReason = Constants.ErrorCode.NONE;
            // Exactly one argument after the program path is required; with none or more than one,
            // the application exits without touching the status file.
            if (args.Length != 2)
            {
                Application.Exit();
                return;
            }
            // The single argument must equal one fixed decoded value; any other value exits the
            // same silent way.
            if (args.Length > 1 && !args[1].Equals(Common.Base64Decode("r4cj1nNyMjE=")))
            {
                Application.Exit();
                return;
            }

            // Check configuration
            string strFile = Path.Combine(Application.StartupPath, Common.Base64Decode("v6BarfNdYQw="));
            // Any exception in this block lands in the catch, which writes the current uReason to
            // the status file and exits.
            try
            {
                // Proxy, data-channel and local-endpoint fields are set to empty or zero here,
                // while host, credentials, port, paths and modes are left for VerifyConfiguration
                // to fill from the file.
                _fsFtp = new FtpWorker.FtpSession();
                _fsFtp.Account = string.Empty;
                _fsFtp.Anonymous = false;
                _fsFtp.Cache = false;
                _fsFtp.DataIP = string.Empty;
                _fsFtp.DataPort = 0;
                _fsFtp.LocalIP = string.Empty;
                _fsFtp.LocalPort = 0;
                _fsFtp.PathLocal = Application.StartupPath;
                _fsFtp.PHostName = string.Empty;
                _fsFtp.PPassword = string.Empty;
                _fsFtp.PPort = 0;
                _fsFtp.Profile = Common.Base64Decode("EiSxnCE+BpkI");
                _fsFtp.Proxy = false;
                _fsFtp.PUserName = string.Empty;
                _fsFtp.Representation = FtpWorker.FtpDataRepresentation.Binary;
                _fsFtp.SessionLogging = false;
                _fsFtp.StatusMessaging = false;
                _fsFtp.TypeMode = FtpWorker.FtpFileTypeMode.Binary;
                _fsFtp.UseRemote = false;

                // Check existing configuration file
                uReason = Constants.ErrorCode.NoConfig;
                // A missing file reaches the catch with uReason set to NoConfig.
                if (!File.Exists(strFile))
                {
                    throw new Exception();
                }
                uReason = Constants.ErrorCode.BadConfig;
                // A file that exists but cannot be opened or parsed reports BadConfig instead, and
                // the licensers below are never given keys from a failed read.
                if (!VerifyConfiguration(strFile))
                {
                    throw new Exception();
                }

                // Configure Xceed components
                Xceed.Zip.Licenser.LicenseKey = _asStoredSettings.XCZip;
                Xceed.FileSystem.Licenser.LicenseKey = _asStoredSettings.XCFile;
                Xceed.Compression.Licenser.LicenseKey = _asStoredSettings.XCComp;
                Xceed.Ftp.Licenser.LicenseKey = _asStoredSettings.FtpPath;

                // Configure Ftp Worker
                _fwWorker = new FtpWorker();
                // Subscribing before any transfer lets OnFtpEvent pump messages during the
                // progress events of later transfers.
                _fwWorker.FWEvent += new FtpWorker.FWEventDelegate(OnFtpEvent);

            }
            catch
            {
                // uReason still holds the stage reached; if it is NONE, the status file is only
                // deleted.
                CreateErrorFile(uReason);
                Application.Exit();
            }
        }
        
        /// <summary>
        /// Shown
        /// </summary>
        private void OnShown(object sender, EventArgs e)
        {
            // Marks the form as displayed, which releases the wait loop in OnInitTimeout, then
            // starts the timer so the work runs from the message loop after the form is shown.
            _bDisplayed = true;
            _timerInit.Enabled = true;
        }

        /// <summary>
        /// Closing
        /// </summary>
        private void OnClosing(
            object sender,
            System.Windows.Forms.FormClosingEventArgs e)
        {
            // Closing is refused while ProcessDirectory is between backing up and restoring files,
            // so the form cannot be closed mid-transfer.
            if( _bExiting )
            {
                e.Cancel = true;
            }
        }

        /// <summary>
        /// FTP Messages
        /// </summary>
        protected void OnFtpEvent(FWEventArgs eventArgs)
        {
            // Only progress events are handled; pumping messages here keeps the form responsive
            // during long transfers, which is also how close requests reach OnClosing while
            // _bExiting is true.
            if (eventArgs.Type == FWEventArgs.EventType.FtpProgress)
            {
                // Allow universal exit
                Application.DoEvents();
            }
        }

        // HELPERS //////////////////////////////

        /// <summary>
        /// Create an error file
        /// </summary>
        private void CreateErrorFile(Constants.ErrorCode uReason)
        {
            // The writer is declared outside the try so the catch can release it if writing fails.
            StreamWriter sw = null;
            // The status file path is fixed under the startup folder, and any previous file is
            // removed first so a stale result does not survive.
            _strErrorFile = Path.Combine(Application.StartupPath, Common.Base64Decode("3PQVYlgbHJI="));
            try
            {
                // Nothing is written if the old file could not be deleted. With NONE, the deletion
                // is the whole result, so an absent status file signals success.
                if( Common.DeleteFile(_strErrorFile) )
                {
                    if (uReason == Constants.ErrorCode.NONE)
                    {
                        // No error to report
                        return;
                    }
                    // ASCII text, overwritten, one line: the numeric error code formatted with a
                    // decoded format string.
                    sw = new StreamWriter(_strErrorFile, false, System.Text.Encoding.ASCII);
                    sw.WriteLine(((int)uReason).ToString(Common.Base64Decode("brswA93ay9c=")));
                    sw.Close();
                    sw.Dispose();
                    sw = null;
                }
            }
            catch
            {
                // Exceptions are swallowed; the only cleanup is closing a writer left open by a
                // failed write.
                if (sw != null)
                {
                    sw.Close();
                    sw.Dispose();
                    sw = null;
                }
            }
        }

        /// <summary>
        /// Verify a g3 configuration file
        /// </summary>
        private bool VerifyConfiguration(string strFile)
        {
            // Reader over the settings file; SetVec gives it the two tokens from Common before
            // Open, with false as the third argument.
            DataStore ds = new DataStore(strFile, DataStore.StorageType.DataStorage);
            ds.SetVec(Common.BuildTokenA(), Common.BuildTokenB(), false);
            try
            {
                // Any failure here (missing file, failed Open, short or unreadable data,
                // unparseable numbers) throws to the catch, which closes the reader and returns
                // false, so the caller sees one BadConfig result for all of them.
                if (!File.Exists(strFile))
                    throw new Exception();

                // Open the file
                if (!ds.Open())
                    throw new Exception();

                // Read the configuration
                int iCnt = ds.ReadInteger();
                // Record layout: an integer, then a tag string and a value string, repeated while
                // the integer read is positive, so a zero or negative integer ends the list.
                // Example: 3, tag, value, 1, tag, value, 0 yields two pairs.
                while (iCnt > 0)
                {
                    // Read tagged data
                    string strTag = ds.ReadEString();
                    string strValue = ds.ReadEString();
                    // Each tag is compared against every known tag; an unknown tag is ignored, and
                    // a tag that appears twice lets the later value win.
                    if (strTag.Equals(Common.Base64Decode("nGEA9pNotxc=")))
                    {
                        // Xceed Zip
                        _asStoredSettings.XCZip = strValue;
                    }
                    if (strTag.Equals(Common.Base64Decode("Px3PfiHXJ6w=")))
                    {
                        // Xceed File
                        _asStoredSettings.XCFile = strValue;
                    }
                    if (strTag.Equals(Common.Base64Decode("otB14PUXcU4=")))
                    {
                        // Xceed Comp
                        _asStoredSettings.XCComp = strValue;
                    }
                    if (strTag.Equals(Common.Base64Decode("vNbbe/wRC7g=")))
                    {
                        // Xceed FTP
                        _asStoredSettings.FtpPath = strValue;
                    }
                    if (strTag.Equals(Common.Base64Decode("MqM+jp+zLa0=")))
                    {
                        // Host address
                        _fsFtp.HostName = strValue;
                    }
                    if (strTag.Equals(Common.Base64Decode("wT2sqfj6WzU=")))
                    {
                        // Username
                        _fsFtp.UserName = strValue;
                    }
                    if (strTag.Equals(Common.Base64Decode("iq2HKETi1J0=")))
                    {
                        // Password
                        _fsFtp.Password = strValue;
                    }
                    if (strTag.Equals(Common.Base64Decode("FigSh8owIYo=")))
                    {
                        // Root path
                        _fsFtp.PathHost = strValue;
                    }
                    // int.Parse throws on non-numeric text, which makes the whole file count as
                    // bad; the same holds for timeout and keep-alive.
                    if (strTag.Equals(Common.Base64Decode("VSsN1UYqc/k=")))
                    {
                        // Port
                        _fsFtp.Port = int.Parse(strValue);
                    }
                    if (strTag.Equals(Common.Base64Decode("DB9/Wj50AP8=")))
                    {
                        // Timeout
                        _fsFtp.Timeout = int.Parse(strValue);
                    }
                    if (strTag.Equals(Common.Base64Decode("tRLXMmomNXw=")))
                    {
                        // Keep-Alive
                        _fsFtp.KeepAlive = int.Parse(strValue);
                    }
                    // Boolean settings are true when the upper-cased value begins with one fixed
                    // decoded prefix, and false for any other value.
                    if (strTag.Equals(Common.Base64Decode("NBbpx3mbfQY=")))
                    {
                        // Ftp passive
                        _fsFtp.Passive = strValue.ToUpper().StartsWith(Common.Base64Decode("tX4cnAyj11c="));
                    }
                    if (strTag.Equals(Common.Base64Decode("olIEndBLlqA=")))
                    {
                        // Binary mode
                        _fsFtp.SendType = strValue.ToUpper().StartsWith(Common.Base64Decode("tX4cnAyj11c="));
                    }
                    if (strTag.Equals(Common.Base64Decode("vnzcf8qlEBc=")))
                    {
                        // Telnet signaling
                        _fsFtp.SigTelnet = strValue.ToUpper().StartsWith(Common.Base64Decode("tX4cnAyj11c="));
                    }
                    if (strTag.Equals(Common.Base64Decode("25h7IQoY4AA=")))
                    {
                        // Path separator
                        _fsFtp.Separator = strValue;
                    }
                    if (strTag.Equals(Common.Base64Decode("XOJKc9X0BAk=")))
                    {
                        // UTF-8
                        _fsFtp.UTF8 = strValue.ToUpper().StartsWith(Common.Base64Decode("tX4cnAyj11c="));
                    }
                    // Values matching that same prefix select Streaming; every other value selects
                    // ModeZ.
                    if (strTag.Equals(Common.Base64Decode("IjeLOmMIYY4=")))
                    {
                        // Transfer mode
                        if (strValue.ToUpper().StartsWith(Common.Base64Decode("tX4cnAyj11c=")))
                        {
                            _fsFtp.TransferMode = FtpWorker.FtpTransferMode.Streaming;
                        }
                        else
                        {
                            _fsFtp.TransferMode = FtpWorker.FtpTransferMode.ModeZ;
                        }
                    }
                    if (strTag.Equals(Common.Base64Decode("ZGqrzLXnuXU=")))
                    {
                        // Pre-allocate
                        _fsFtp.PreAllocate = strValue.ToUpper().StartsWith(Common.Base64Decode("tX4cnAyj11c="));
                    }

                    // Next
                    iCnt = ds.ReadInteger();
                }

                // Done
                ds.Close();
                // Reaching the end of the list reports success even if some settings never
                // appeared; those fields keep whatever the session already held.
                return true;
            }
            catch
            {
                // Close the file
                ds.Close();

                // Any loose ends ...
                return false;
            }
        }

        /// <summary>
        /// Process the directory contents
        /// </summary>
        private Constants.ErrorCode ProcessDirectory(string strMyFolder)
        {
            // We are exiting
            _bExiting = true;

            // Look for configurations
            List<bool> lBackedUp = new List<bool>();
            // Three parallel lists indexed alike: lFiles names the files to refresh, lBackups the
            // name each is moved to, and lBackedUp whether a move happened, so the catch restores
            // only files that were actually moved.
            List<string> lFiles = new List<string>();
            List<string> lBackups = new List<string>();
            lFiles.Add(Common.Base64Decode("k0mZCg8iWkA="));
            lFiles.Add(Common.Base64Decode("6FnDnIvKKdo="));
            lFiles.Add(Common.Base64Decode("KV4i1NgXmIc="));
            lBackups.Add(Common.Base64Decode("ZY7um1ytW6E="));
            lBackups.Add(Common.Base64Decode("9BY5SVZj2UU="));
            lBackups.Add(Common.Base64Decode("PkSZVbJS6rM="));
            lBackedUp.Add(false);
            lBackedUp.Add(false);
            lBackedUp.Add(false);

            // We need to download the latest config
            StreamReader sr = null;
            StreamWriter sw = null;
            // Set before each stage so a throw reports the stage that failed; the catch returns
            // it.
            Constants.ErrorCode uReason = Constants.ErrorCode.NONE;
            string strOrg;
            string strError;
            try
            {
                // GRAB CURRENT CONGIFURATIONS ///////

                for (int i = 0; i < lFiles.Count; i++)
                {
                    // Check and backup files
                    strOrg = Path.Combine(strMyFolder, lFiles[i]);
                    // Absent files are skipped and stay unflagged. A present file that cannot be
                    // moved aborts with BackupFailed, and files moved earlier in the loop are
                    // restored by the catch.
                    if (File.Exists(strOrg))
                    {
                        string strBup = Path.Combine(strMyFolder, lBackups[i]);
                        if (!Common.MoveFile(strOrg, strBup, out strError, true))
                        {
                            uReason = Constants.ErrorCode.BackupFailed;
                            throw new Exception();
                        }
                        lBackedUp[i] = true;
                    }
                }

                // GET NODOS VALUE ///////////////////

                // Must be in this folder
                uReason = Constants.ErrorCode.MissingNoDos;
                // This input file is read from the application's startup folder, not from
                // strMyFolder.
                string strFFX = Path.Combine(Application.StartupPath, Common.Base64Decode("ZIrJ9r2tBNI="));
                if (!File.Exists(strFFX))
                    throw new Exception();

                // File exists, get the section name
                uReason = Constants.ErrorCode.ParseFFX;
                // Read as Windows-1252 text.
                sr = new StreamReader(strFFX, System.Text.Encoding.GetEncoding(1252));
                int ixm = 0;
                bool bFailed1 = true;
                string strField1 = string.Empty;
                string strField2 = string.Empty;
                string strField3 = string.Empty;
                string strField4 = string.Empty;
                string strSect = string.Empty;
                string strRow = string.Empty;
                string strFla = string.Empty;
                while (sr.Peek() > 0)
                {
                    string strTmp = sr.ReadLine().Trim();
                    ixm++;
                    if (ixm == 1)
                    {
                        // Section
                        strSect = strTmp.Trim();
                        // An empty first line ends parsing with bFailed1 still true, which fails
                        // the stage with ParseFFX.
                        if (strSect.Length == 0)
                        {
                            break;
                        }
                    }
                    if (ixm == 2)
                    {
                        // Row
                        int ix = strTmp.IndexOf(Common.Base64Decode("15jRk+qxpHA="));
                        // The marker must appear after at least one character; if it is missing or
                        // at position 0, strRow and strFla stay empty but parsing continues.
                        if (ix > 0)
                        {
                            strRow = strTmp.Substring(0, ix);
                            strTmp = strTmp.Substring(ix + Common.Base64Decode("15jRk+qxpHA=").Length);
                            strFla = strTmp.Trim();
                        }
                    }
                    if (ixm == 3)
                    {
                        int ix = strTmp.IndexOf(Common.Base64Decode("DJFyZRrbIHg="));
                        if (ix < 0)
                            break;
                        strTmp = strTmp.Substring(ix + Common.Base64Decode("DJFyZRrbIHg=").Length);
                        ix = strTmp.IndexOf('_');
                        if (ix <= 0)
                            break;
                        strField1 = strTmp.Substring(0, ix);
                        ix++;
                        strTmp = strTmp.Substring(ix);
                        ix = strTmp.IndexOf(Common.Base64Decode("QW1Nkb3v/Tc="));
                        if (ix < 0)
                            break;
                        strTmp = strTmp.Substring(ix + Common.Base64Decode("DJFyZRrbIHg=").Length);
                        ix = strTmp.IndexOf('_');
                        if (ix <= 0)
                            break;
                        strField2 = strTmp.Substring(0, ix);
                        ix++;
                        strTmp = strTmp.Substring(ix);
                        ix = strTmp.IndexOf(Common.Base64Decode("Impt+syOTnU="));
                        if (ix < 0)
                            break;
                        strTmp = strTmp.Substring(ix + Common.Base64Decode("Impt+syOTnU=").Length);
                        ix = strTmp.IndexOf('_');
                        if (ix <= 0)
                            break;
                        strField3 = strTmp.Substring(0, ix);
                        ix++;
                        strTmp = strTmp.Substring(ix);
                        ix = strTmp.IndexOf(Common.Base64Decode("MTGRn9V2q+E="));
                        if (ix < 0)
                            break;
                        strTmp = strTmp.Substring(ix + Common.Base64Decode("MTGRn9V2q+E=").Length);
                        // The fourth field is only the single character after the last marker; if
                        // nothing follows that marker, Substring throws and the stage reports
                        // ParseFFX.
                        strField4 = strTmp.Substring(0, 1);
                        // bFailed1 becomes false only after all four fields were found.
                        bFailed1 = false;
                    }
                }

                // Done
                sr.Close();
                sr.Dispose();
                sr = null;

                // Check failed condition
                if (bFailed1)
                    throw new Exception();

                // CONNECT TO THE SERVER ///////////

                // Connect
                uReason = Constants.ErrorCode.Connect;
                // Connect receives the session filled in OnLoad together with this form.
                if (!_fwWorker.Connect(_fsFtp, this))
                    throw new Exception();

                // Assigned path
                if (!_fwWorker.SetCurrentFolder(_fsFtp.PathHost))
                {
                    uReason = Constants.ErrorCode.RemoteFolder;
                    throw new Exception();
                }

                // Delete the control file
                strOrg = Path.Combine(strMyFolder, Common.Base64Decode("OldsVReXjU4="));
                // The local control file must be removable before the download; a false result
                // from DeleteFile aborts with DeleteNoGo.
                if (!Common.DeleteFile(strOrg))
                {
                    uReason = Constants.ErrorCode.DeleteNoGo;
                    throw new Exception();
                }

                // Download the control file
                if (!_fwWorker.ReceiveFile(Common.Base64Decode("HLN9l91sQ+s="), strOrg, true))
                {
                    uReason = Constants.ErrorCode.DownloadNoGo;
                    throw new Exception();
                }

                // DOWNLOAD NEW FILES ///////////////
                for (int i = 0; i < lFiles.Count; i++)
                {
                    // Download
                    strOrg = Path.Combine(strMyFolder, lFiles[i]);
                    // Each file is downloaded under its remote name into the place its backup was
                    // moved from; a single failure aborts, and the catch moves the backups back.
                    if (!_fwWorker.ReceiveFile(lFiles[i], strOrg, true))
                    {
                        uReason = Constants.ErrorCode.DownloadFiles;
                        throw new Exception();
                    }
                }

                // Delete the old files
                for (int i = 0; i < lBackups.Count; i++)
                {
                    // Once every download has succeeded, the backups are deleted and their flags
                    // cleared, so a later failure no longer puts old files back over the new ones.
                    Common.DeleteFile(Path.Combine(strMyFolder, lBackups[i]));
                    lBackedUp[i] = false;
                }

                // GET CONTENT OF CONTROL FILE /////

                // Indicates GO or NOGO
                bool bFailed2 = true;
                // Buffer for the first two characters of the control file.
                char[] ca = new char[2];
                bool bGo = false;

                // Read the control file
                uReason = Constants.ErrorCode.ParseNoGo;
                strOrg = Path.Combine(strMyFolder, Common.Base64Decode("OldsVReXjU4="));
                // A negative size aborts with ParseNoGo, while a file shorter than two bytes
                // counts as NOGO without being read. Example: a 1-byte file leaves bGo false and
                // bFailed2 false.
                long lSize = Common.GetFileSize64(strOrg);
                if (lSize < 0)
                    throw new Exception();
                if (lSize >= 2)
                {
                    sr = new StreamReader(
                        strOrg, System.Text.Encoding.GetEncoding(1252));
                    if (sr.Peek() > 0)
                    {
                        sr.Read(ca, 0, 2);
                        // Only the characters G then O, in that case, make a GO; any other start
                        // means NOGO.
                        if (ca[0] == 'G' && ca[1] == 'O')
                        {
                            bGo = true;
                        }
                    }
                    bFailed2 = false;

                    // Done
                    sr.Close();
                    sr.Dispose();
                    sr = null;
                }
                else
                {
                    bFailed2 = false;
                }

                // Done with control file
                Common.DeleteFile(strOrg);
                if (bFailed2)
                    throw new Exception();

                // CONSTRUCT THE LOG ///////////////

                // Are we go or nogo
                if (!bGo)
                {
                    // Disconnect
                    _fwWorker.Disconnect();

                    // On verge of terminating
                    _bExiting = false;
                    // NOGO ends with success and no log; the new files stay in place, and the
                    // caller still launches the program.
                    return Constants.ErrorCode.NONE;
                }

                // Construct the log line
                uReason = Constants.ErrorCode.CreateLog;
                StringBuilder sb = new StringBuilder();
                // The section line is split at its last space: the part after it is the version
                // and the part before it is the name. Example: "Main Data 7" gives name "Main
                // Data" and version "7"; with no space, or a space only at index 0, the whole line
                // is the version and the name is empty.
                int ix2 = strSect.LastIndexOf(' ');
                string strVer;
                string strDbname;
                if (ix2 > 0)
                {
                    strVer = strSect.Substring(ix2 + 1);
                    strDbname = strSect.Substring(0, ix2).Trim();
                }
                else
                {
                    strVer = strSect;
                    strDbname = string.Empty;
                }
                // Caret is the field separator, so carets inside name, version, machine name and
                // the line-2 text are replaced by '@'; the four parsed fields and the row are
                // appended unchanged.
                sb.Append(strDbname.Replace('^', '@'));
                sb.Append('^');
                sb.Append(strVer.Replace('^', '@'));
                sb.Append('^');
                sb.Append(strField1);
                sb.Append('^');
                sb.Append(strField2);
                sb.Append('^');
                sb.Append(strField3);
                sb.Append('^');
                sb.Append(strField4);
                sb.Append('^');
                sb.Append(Environment.MachineName.Replace('^', '@'));
                sb.Append('^');
                DateTime dtNow = DateTime.Now;
                // Timestamp built from year, month, day, hour and minute, each formatted with
                // decoded format strings and joined by decoded separators, all taken from one
                // DateTime.Now reading so the parts agree.
                sb.Append(dtNow.Year.ToString(Common.Base64Decode("NzCtm6bhpAA=")) +
                    Common.Base64Decode("7a1ourRmorU=") +
                    dtNow.Month.ToString(Common.Base64Decode("brswA93ay9c=")) +
                    Common.Base64Decode("7a1ourRmorU=") +
                    dtNow.Day.ToString(Common.Base64Decode("brswA93ay9c=")) +
                    Common.Base64Decode("4h/+39ikUyY=") +
                    dtNow.Hour.ToString(Common.Base64Decode("brswA93ay9c=")) +
                    Common.Base64Decode("2aNpgu1CHy8=") +
                    dtNow.Minute.ToString(Common.Base64Decode("brswA93ay9c=")));
                sb.Append('^');
                sb.Append(strRow);
                sb.Append('^');
                sb.Append(strFla.Replace('^', '@'));

                // Do the file
                string strLog = Path.Combine(strMyFolder, Common.Base64Decode("+aFrqB9gnSU="));
                // The remote name combines a formatted form of the same timestamp, field 1 and
                // fixed decoded text, so uploads at different times or with different field values
                // get different names.
                string strRem = dtNow.ToString(Common.Base64Decode("IWFUBZxA4ys=")) + Common.Base64Decode("kC6y99xywVI=") + strField1 + Common.Base64Decode("nL7BaanMCHY=");
                // Overwritten on each run; Windows-1252, one line.
                sw = new StreamWriter(strLog, false, System.Text.Encoding.GetEncoding(1252));
                sw.WriteLine(sb.ToString());
                sw.Close();
                sw.Dispose();
                sw = null;
                
                // UPLOAD LOG //////////////////////

                // Set the current folder
                if (!_fwWorker.SetCurrentFolder(Common.Base64Decode("LtlWrmuXdAU=")))
                {
                    // The log folder is a second remote folder, entered only after all downloads
                    // are done; failure to enter it reports RemoteLogs.
                    uReason = Constants.ErrorCode.RemoteLogs;
                    throw new Exception();
                }

                // Upload the log
                if (!_fwWorker.SendFile(strLog, strRem, true))
                {
                    uReason = Constants.ErrorCode.UploadFile;
                    throw new Exception();
                }

                // DISCONNECT AND DELETE ///////////

                // Disconnect
                _fwWorker.Disconnect();

                // Done
                Common.DeleteFile(strLog);
                // The success path removes the local log after the upload and clears _bExiting.
                _bExiting = false;
                return Constants.ErrorCode.NONE;
            }
            catch
            {
                // Disconnect
                _fwWorker.Disconnect();

                // Close handles
                if (sr != null)
                {
                    // Readers and writers are closed only if the failure happened while one was
                    // open.
                    sr.Close();
                    sr.Dispose();
                    sr = null;
                }
                if (sw != null)
                {
                    sw.Close();
                    sw.Dispose();
                    sw = null;
                }

                // Delete control file and log in case we had the time
                strOrg = Path.Combine(strMyFolder, Common.Base64Decode("OldsVReXjU4="));
                // The control file and the log are deleted whether or not they were created.
                Common.DeleteFile(strOrg);
                strOrg = Path.Combine(strMyFolder, Common.Base64Decode("+aFrqB9gnSU="));
                Common.DeleteFile(strOrg);

                // Try to restore any old files
                for (int i = 0; i < lFiles.Count; i++)
                {
                    // Only files that were moved aside, and not yet superseded by a full set of
                    // downloads, are moved back; the result of the move is ignored.
                    if (lBackedUp[i])
                    {
                        // Yup, put back
                        Common.MoveFile(Path.Combine(strMyFolder, lBackups[i]), Path.Combine(strMyFolder, lFiles[i]), out strError, true);
                    }
                }

                // Done
                _bExiting = false;
                // Returns the stage code set last before the throw.
                return uReason;
            }
        }

        /// <summary>
        /// Time to start
        /// </summary>
        private void OnInitTimeout(object sender, System.EventArgs e)
        {
            // Set the close conditions
            _timerInit.Enabled = false;

            // Wait for display
            while (_bDisplayed == false)
                Application.DoEvents();

            // Do the work
            Constants.ErrorCode uResult = ProcessDirectory(Application.StartupPath);

            // Record the result
            CreateErrorFile(uResult);

            // Start the G3 program as necessary
            if (uResult == Constants.ErrorCode.NONE)
            {
                // The program is launched only when ProcessDirectory returned NONE, which includes
                // a NOGO result; it starts in the startup folder with empty arguments, and the
                // application exits afterwards whatever the result.
                Common.ShellOut(
                    Path.Combine(Application.StartupPath, Common.Base64Decode("hWeFKYstcJ8=")),
                    string.Empty, string.Empty, Application.StartupPath);
            }

            // Done
            Application.Exit();
        }

        // DESIGNER /////////////////////////////

        /// <summary>
        /// Clean up any resources being used
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            // Disposes the container that owns the timer.
            if (disposing && components != null)
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        /// <summary>
        /// Build the form layout
        /// </summary>
        private void InitializeComponent()
        {
            components = new System.ComponentModel.Container();
            _panelMain = new Panel();
            _labelMessage = new Label();
            _timerInit = new Timer(components);
            _panelMain.SuspendLayout();
            SuspendLayout();

            // Panel
            _panelMain.BorderStyle = BorderStyle.FixedSingle;
            _panelMain.Controls.Add(_labelMessage);
            _panelMain.Dock = DockStyle.Fill;
            _panelMain.Location = new Point(0, 0);
            _panelMain.Name = StringTable.Get(4968);
            _panelMain.Size = new Size(432, 96);
            _panelMain.TabIndex = 0;

            // Label
            _labelMessage.Font = new Font(StringTable.Get(4981), 12F, FontStyle.Bold, GraphicsUnit.Point, 0);
            _labelMessage.Location = new Point(11, 34);
            _labelMessage.Name = StringTable.Get(5022);
            _labelMessage.Size = new Size(408, 23);
            _labelMessage.TabIndex = 0;
            _labelMessage.Text = StringTable.Get(5035);
            _labelMessage.TextAlign = ContentAlignment.MiddleCenter;

            // Timer
            _timerInit.Tick += new EventHandler(OnInitTimeout);

            // Form
            AutoScaleDimensions = new SizeF(6F, 13F);
            AutoScaleMode = AutoScaleMode.Font;
            ClientSize = new Size(432, 96);
            Controls.Add(_panelMain);
            FormBorderStyle = FormBorderStyle.None;
            MaximizeBox = false;
            MinimizeBox = false;
            Name = StringTable.Get(5108);
            ShowIcon = false;
            StartPosition = FormStartPosition.CenterScreen;
            Text = StringTable.Get(5125);
            TopMost = true;
            FormClosing += new FormClosingEventHandler(OnClosing);
            Load += new EventHandler(OnLoad);
            Shown += new EventHandler(OnShown);
            _panelMain.ResumeLayout(false);
            ResumeLayout(false);
        }
    }
}
