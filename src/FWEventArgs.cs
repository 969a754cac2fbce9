/*
 * Carries the data for one notification as a single mutable object: a type code from the nested
 * EventType enum plus optional fields, which the sender fills in as that type needs. The
 * constructor sets every field to a known default, so an unset sequence number (-1) or an empty
 * string can be told apart from a real value. No property checks or converts its value; each
 * setter stores what it is given, and each getter returns it.
 */
using System;
using System.Windows.Forms;
using Microsoft.Win32;





namespace EvviZa
{
    /// <summary>
    /// As a class it is passed by reference, so a handler that changes a property, such as StopJob,
    /// changes the object that every other holder of that reference sees.
    /// </summary>
    public class FWEventArgs
    {
        private EventType m_oType;
        private string sMinkus;
        private int m_iSeqNum;
        private int m_iRows;
        private int m_iCols;
        private int m_iIndex;
        private string sErrorMessage;
        private string sCountry;
        private string sStatusMessage;
        private bool bCountryOpen;
        private bool m_bStopJob;
        private long m_lBytesCurrent;
        private long m_lBytesTotal;
        private int m_iPercentComplete;

        /// <summary>
        /// An object built this way reads as a GetPage event with zero counts, empty strings and
        /// both flags false.
        /// </summary>
        public FWEventArgs()
        {
            m_oType = EventType.GetPage;
            sMinkus = string.Empty;
            bCountryOpen = false;
            // Unlike the other numeric fields, which start at 0, this one starts at -1, so code
            // can tell an unset sequence number from a real zero.
            m_iSeqNum = -1;
            sCountry = string.Empty;
            m_iRows = 0;
            m_iCols = 0;
            m_iIndex = 0;
            m_bStopJob = false;
            sErrorMessage = string.Empty;
            sStatusMessage = string.Empty;
            m_iPercentComplete = 0;
            m_lBytesCurrent = 0;
            m_lBytesTotal = 0;
        }

        public bool StopJob
        {
            get { return m_bStopJob; }
            set { m_bStopJob = value; }
        }

        public int Index
        {
            get { return m_iIndex; }
            set { m_iIndex = value; }
        }

        /// <summary>
        /// Nothing here derives this from BytesCurrent and BytesTotal or limits it to 0–100. For 50
        /// of 200 bytes it reads 25 only if the sender computes 50*100/200 itself.
        /// </summary>
        public int PercentComplete
        {
            get { return m_iPercentComplete; }
            set { m_iPercentComplete = value; }
        }

        /// <summary>
        /// These counts are long rather than int, so byte counts above 2,147,483,647 still fit.
        /// </summary>
        public long BytesCurrent
        {
            get { return m_lBytesCurrent; }
            set { m_lBytesCurrent = value;}
        }
        public long BytesTotal
        {
            get { return m_lBytesTotal; }
            set { m_lBytesTotal = value; }
        }

        public string ErrorMessage
        {
            get { return sErrorMessage; }
            set { sErrorMessage = value; }
        }
        public string Country
        {
            get { return sCountry; }
            set { sCountry = value; }
        }
        public string StatusMessage
        {
            get { return sStatusMessage; }
            set { sStatusMessage = value; }
        }

        public string Minkus
        {
            get { return sMinkus; }
            set { sMinkus = value; }
        }

        public int SeqNum
        {
            get { return m_iSeqNum; }
            set { m_iSeqNum = value; }
        }

        /// <summary>
        /// GetPage is the enum's first member and so its zero value, which means an object whose
        /// type nobody sets still reads as GetPage.
        /// </summary>
        public EventType Type
        {
            get { return m_oType; }
            set { m_oType = value; }
        }

        public int Rows
        {
            get { return m_iRows; }
            set { m_iRows = value; }
        }

        public int Cols
        {
            get { return m_iCols; }
            set { m_iCols = value; }
        }

        public bool CountryOpen
        {
            get { return bCountryOpen; }
            set { bCountryOpen = value; }
        }

        /// <summary>
        /// Outside code names this enum FWEventArgs.EventType. No member has an explicit value, so
        /// each equals its position, starting at 0 for GetPage. Inserting or reordering members
        /// shifts the numbers of every member after the change.
        /// </summary>
        public enum EventType
        {
            GetPage,
            NextPage,
            PrevPage,
            FirstPage,
            LastPage,
            Preferences,
            ShowInMain,
            ShowInMainKF,
            ShowInMainForce,
            ExecCommand,
            SaveStamp,
            ClearCustom,
            ShowError,
            StatusMessage,
            EditButtons,
            SwapStamp,
            FocusMain,
            CountryOpen,
            FloaterHide,
            UpdateDB,
            ShowInMainCloseTV,
            SearchReplace,
            SearchReplaceAll,
            LockMain,
            UnlockMain,
            UpdateGrandTotals,
            GetMainStamp,
            NextNavList,
            PrevNavList,
            ShowCurrent,
            ShowGlobal,
            LastGlobal,
            GlobalRME,
            GlobalRV,
            GlobalAgen,
            ShowGlobalNF,
            ShowInMainCloseGV,
            AddRemove,
            CloseNavList,
            FtpNewFile,
            FtpStatusMessage,
            FtpProgress,
            RefreshListsGV
        }

    }
}
