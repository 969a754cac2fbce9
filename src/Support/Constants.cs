namespace App.Support
{
    public class Constants
    {
        /// <summary>
        /// The code the program writes to its error file, one for each step that can fail.
        /// </summary>
        public enum ErrorCode
        {
            NONE = 0,
            NoConfig,
            BadConfig,
            BackupFailed,
            MissingNoDos,
            ParseFFX,
            Connect,
            RemoteFolder,
            DeleteNoGo,
            DownloadNoGo,
            DownloadFiles,
            ParseNoGo,
            CreateLog,
            RemoteLogs,
            UploadFile
        }
    }
}
