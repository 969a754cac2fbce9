using System;
using System.IO;

namespace DirHelper
{
    /// <summary>
    /// One entry of a folder listing, as FtpWorker.LoadDirectory fills it.
    /// </summary>
    public class DirectoryItem
    {
        public string Name;
        public bool Folder;
        public long Size;
        public FileAttributes Attributes;
        public DateTime Modified;
        public DateTime Created;
        public DateTime Accessed;
        public bool Selected;
        public uint CRC;
    }
}
