// Stand-in for the Xceed FTP for .NET library, which no registry serves: the types that FtpWorker
// and MainForm name, written from their calls. FtpClient.cs does the work through FluentFTP.
// The vendor's licensing is not rebuilt: each Licenser only holds the key it is handed.
using System;
using System.Collections.Generic;

namespace Xceed.Ftp
{
    public static class Licenser
    {
        public static string LicenseKey;
    }

    /// <summary>
    /// The states FtpClient passes through; their values are the ones FtpWorker.StateName names.
    /// </summary>
    public enum FtpClientState
    {
        Disconnected = 0,
        Connecting = 1,
        Ready = 6,
        LoggingIn = 11,
        ChangingCurrentFolder = 15,
        ChangingToParentFolder = 19,
        GettingCurrentFolder = 23,
        GettingFolderContents = 27,
        CreatingFolder = 31,
        DeletingFolder = 35,
        DeletingFile = 39,
        RenamingFile = 43,
        SendingFile = 47,
        ReceivingFile = 51,
        ChangingTransferMode = 55,
        Disconnecting = 59
    }

    public enum FtpItemType { File, Folder, Link, Unknown }
    public enum RepresentationType { ASCII, Binary }
    public enum TransferMode { Stream, ZCompressed }
    public enum MultipleFileTransferErrorAction { Abort, Ignore }

    public class FtpItemInfo
    {
        public string Name;
        public FtpItemType Type;
        public long Size;
        /// <summary>DateTime.MinValue when the listing gives no date.</summary>
        public DateTime DateTime;
    }

    public class FtpItemInfoList : List<FtpItemInfo>
    {
    }

    public class FtpReply
    {
        public string[] Lines;
    }

    public delegate void CommandSentEventHandler(object sender, CommandSentEventArgs e);
    public delegate void ReplyReceivedEventHandler(object sender, ReplyReceivedEventArgs e);
    public delegate void TransferringFileEventHandler(object sender, TransferringFileEventArgs e);
    public delegate void FileTransferStatusEventHandler(object sender, FileTransferStatusEventArgs e);
    public delegate void ParsingListingLineEventHandler(object sender, ParsingListingLineEventArgs e);
    public delegate void CertificateReceivedEventHandler(object sender, CertificateReceivedEventArgs e);
    public delegate void CertificateRequiredEventHandler(object sender, CertificateRequiredEventArgs e);
    public delegate void MultipleFileTransferErrorEventHandler(object sender, MultipleFileTransferErrorEventArgs e);

    public class CommandSentEventArgs : EventArgs
    {
        public string Command;
    }

    public class ReplyReceivedEventArgs : EventArgs
    {
        public FtpReply Reply;
    }

    public class TransferringFileEventArgs : EventArgs
    {
        public string RemoteFilename;
        public string LocalFilename;
    }

    public class FileTransferStatusEventArgs : EventArgs
    {
        /// <summary>Bytes moved so far of the current file.</summary>
        public long BytesTransferred;
    }

    public class ParsingListingLineEventArgs : EventArgs
    {
        public FtpItemInfo Item;
        /// <summary>A handler sets it false to leave the item out of the listing.</summary>
        public bool Valid = true;
    }

    /// <summary>Raised by no flow of this stand-in, which makes no secure connections.</summary>
    public class CertificateReceivedEventArgs : EventArgs
    {
        public Xceed.Utils.VerificationStatus Status;
        public Xceed.Utils.VerificationAction Action;
    }

    /// <summary>Raised by no flow of this stand-in, which makes no secure connections.</summary>
    public class CertificateRequiredEventArgs : EventArgs
    {
    }

    /// <summary>Raised by no flow of this stand-in, which has no multiple-file transfers.</summary>
    public class MultipleFileTransferErrorEventArgs : EventArgs
    {
        public string RemoteItemName;
        public MultipleFileTransferErrorAction Action;
    }

    /// <summary>
    /// An HTTP 1.1 proxy that the FTP session goes through with CONNECT.
    /// </summary>
    public class HttpProxyClient
    {
        public readonly string HostName;
        public readonly int Port;
        public readonly string UserName;
        public readonly string Password;

        public HttpProxyClient(string hostName, int port, string userName, string password)
        {
            HostName = hostName;
            Port = port;
            UserName = userName;
            Password = password;
        }
    }
}

namespace Xceed.Utils
{
    public enum VerificationStatus { ValidCertificate, InvalidCertificate }
    public enum VerificationAction { Trust, Reject }
}

namespace Xceed.Zip
{
    public static class Licenser
    {
        public static string LicenseKey;
    }
}

namespace Xceed.FileSystem
{
    public static class Licenser
    {
        public static string LicenseKey;
    }
}

namespace Xceed.Compression
{
    public static class Licenser
    {
        public static string LicenseKey;
    }
}
