namespace App.Support
{
    /// <summary>
    /// The library keys and FTP path read from the configuration file.
    /// </summary>
    public class AppSettings
    {
        public string XCZip = string.Empty;
        public string XCFile = string.Empty;
        public string XCComp = string.Empty;
        public string FtpPath = string.Empty;
    }
}
