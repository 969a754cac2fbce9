/*
 * Holds event data (a file name, a byte count and a stop flag), all readable and writable,
 * starting as an empty name, zero bytes and false.
 */
using System;

namespace EvviZa
{
    public class DirHelperEventArgs : EventArgs
    {
        private Boolean _StopProcess;
        private String _FileName;
        private Int64 _ByteCount;

        public DirHelperEventArgs()
        {
            _ByteCount = 0;
            _StopProcess = false;
            _FileName = String.Empty;
        }

        public Int64 ByteCount
        {
            get { return _ByteCount; }
            set { _ByteCount = value; }
        }

        public String FileName
        {
            get { return _FileName; }
            set { _FileName = value; }
        }

        /// <summary>
        /// Any code holding this same object sees a value set here, since the class is a reference
        /// type.
        /// </summary>
        public Boolean StopProcess
        {
            get { return _StopProcess; }
            set { _StopProcess = value; }
        }
    }
}
