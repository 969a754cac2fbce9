/*
 * Holds the fixed texts FtpWorker builds its results from: error prefixes that get the failure's
 * message appended, prefixes for status events and session log lines, and profile and folder
 * names. Callers join them by plain concatenation, so each prefix carries its own trailing colon
 * and space.
 */
namespace App.Support
{
    /// <summary>
    /// Messages and fixed values of FtpWorker.
    /// </summary>
    public class Strings
    {
        /// <summary>
        /// Connect fails with this in ErrorMessage when a session is already open.
        /// </summary>
        public const string ALREADY_CONNECTED = "Already connected.";
        public const string ANONYMOUS = "anonymous";
        /// <summary>
        /// 500 is the FTP reply code for a command the server does not recognise.
        /// </summary>
        public const string BADCOMMAND = "500";
        public const string CHANGED = "State: ";
        public const string COLONSPACE = ": ";
        /// <summary>
        /// Status events read "Command: RETR /up.bin" for a sent command, and "Reply: 226 ..."
        /// (RESPOND) for a reply.
        /// </summary>
        public const string COMMAND = "Command: ";
        public const string CURRENT_FOLDER = ".";
        /// <summary>
        /// Sort places the session with this profile ahead of all others, which follow
        /// alphabetically.
        /// </summary>
        public const string DEFAULT = "DEFAULT";
        public const string DISCONNECTED = "Disconnected.";
        public const string ERROR_CONNECT = "Cannot connect: ";
        public const string ERROR_CREATEFOLDER = "Cannot create the folder: ";
        public const string ERROR_DELETEFILE = "Cannot delete the file: ";
        public const string ERROR_DELETEFOLDER = "Cannot delete the folder: ";
        public const string ERROR_GENRECVE = "Cannot receive the file: ";
        public const string ERROR_GENSEND = "Cannot send the file: ";
        public const string ERROR_GETCURRFOLDER = "Cannot get the current folder: ";
        public const string ERROR_IN_TRANSFER = "Error in the transfer of ";
        public const string ERROR_LOADLIST = "Cannot list the folder: ";
        public const string ERROR_RECEIVE = "Cannot receive ";
        public const string ERROR_RENAME = "Cannot rename: ";
        public const string ERROR_SENDING = "Cannot send ";
        public const string ERROR_SETCURRENT = "Cannot change the folder: ";
        public const string ERROR_SETPARENT = "Cannot change to the parent folder: ";
        public const string INVALID_IP = "Invalid IP address.";
        public const string LOGMSG = "Message: ";
        public const string LOG_END_SESSION = "Session ended ";
        /// <summary>
        /// The session log's first line starts with this, and its last line starts with
        /// LOG_END_SESSION.
        /// </summary>
        public const string LOG_START_SESSION = "Session started ";
        public const string MAGICWORD = "guest@";
        public const string NOT_CONNECTED = "Not connected.";
        public const string PARENT_FOLDER = "..";
        public const string PASS = "PASS";
        /// <summary>
        /// The session log writes this line in place of the PASS command. Other commands are logged
        /// behind PIPE, as "| USER name".
        /// </summary>
        public const string PASSWORD_REDACTED = "| PASS ********";
        public const string PIPE = "| ";
        public const string RESPOND = "Reply: ";
        public const string ROOT = "\\";
        public const string SLASH = "/";
        public const string TO = " to ";
    }
}
