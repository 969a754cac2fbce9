using System;
using System.IO;
using System.Text;
using System.Drawing;
using App.Support;

// This is a generic storage system that can be used for just
// about anything that can be stored as a binary stream.

//Data Files Format
//---------------------------
//"EZSTAMP"    (7 bytes)
//integer      (4 bytes)
//---------------------------
//short        (2 bytes)  
//byte Month   (1 byte)
//byte Day     (1 byte)
//byte Hour    (1 byte)
//byte Minute  (1 byte)
//---------------------------
//uint         (4 bytes)  
//---------------------------
//integer      (4 bytes)
//...data..
//---------------------------

namespace EvviZa
{


	public class DataStore
	{
		/// <summary>
		/// Header is 25 bytes: the 7-byte "EZSTAMP" tag, a 4-byte version, a 6-byte build date, a
		/// 4-byte CRC and a 4-byte storage type. Data starts at offset 25.
		/// </summary>
		public const int HEADER_SIZE = 25;
		private bool _NeedNewer;
		private string _FileName;
		private string _ErrorMsg;
		private bool _IsOpen;
		private System.IO.FileStream _FileData;
		private int _BufferSize;
		private const int DEF_BUFFSIZE = 65536;
		private bool _ReadOnly;
		/// <summary>
		/// CRC-32 lookup table for the reflected polynomial 0xEDB88320. It is built once per
		/// instance in Init.
		/// </summary>
		private uint[] _CrcTable;
		/// <summary>
		/// Running CRC state. It starts at 0xffffffff and is complemented when compared or stored.
		/// It is shared by the open checks, every write, and GC32.
		/// </summary>
		private uint _Crc;
		private const string _MyHeader = "EZSTAMP";
		private int _FileVersion;
		private bool _UsingCRC;
		private StorageType _StorageType;
		private CryptoEngine _Cipher;

		/// <summary>
		/// Offset of the 6-byte build date, which is 11 (after the tag and version). These fields
		/// cache the date last read or written there.
		/// </summary>
		private int _dtOffset, _build_yr, _build_mo, _build_day, _build_hr, _build_mi; //effective date

		public DataStore(string fileName, StorageType type, int bufferSize)
		{
			Init(fileName, type, bufferSize);
		}

		public DataStore(string fileName, StorageType type)
		{
			Init(fileName, type, DEF_BUFFSIZE);
		}

		//for use when using encryption
		public DataStore(string eKey, string eVec, bool encrypt)
		{
			Init(string.Empty, StorageType.Generic, DEF_BUFFSIZE);

			_Cipher = new CryptoEngine();
			_Cipher.Init(eKey, eVec);

			if (!_Cipher.SetEncrypt(encrypt))
				throw new Exception(_Cipher.ErrorMessage);
		}

		//use if SetEncoder created with no vector
		public void SetVec(string eKey, string eVec, bool encrypt)
		{
			if (_Cipher != null)
				throw new Exception("Already have Vector");
			_Cipher = new CryptoEngine();
			_Cipher.Init(eKey, eVec);

			if (!_Cipher.SetEncrypt(encrypt))
				throw new Exception(_Cipher.ErrorMessage);
		}

		public int Version
		{
			get { return _FileVersion; }
		}

		public FileStream DataFile
		{
			get { return _FileData; }
		}

		public DateTime EffectiveDate
		{
			get
			{
				if (!_IsOpen)
					throw new Exception("file not open");

                // Retains the file's position.
				long pos = _FileData.Position;
				_FileData.Position = _dtOffset;
				_build_yr = ReadShort();
				_build_mo = ReadByte();
				_build_day = ReadByte();
				_build_hr = ReadByte();
				_build_mi = ReadByte();
				_FileData.Position = pos;   

				return new DateTime(_build_yr, _build_mo, _build_day, 0, 0, 0);
			}
		}
		
		public DateTime EffectiveDateTime
		{
			get
			{
				if (!_IsOpen)
					throw new Exception("file not open");

				// Unlike EffectiveDate, this leaves the stream just past the date, at offset 17.
				_FileData.Position = _dtOffset;
				_build_yr = ReadShort();
				_build_mo = ReadByte();
				_build_day = ReadByte();
				_build_hr = ReadByte();
				_build_mi = ReadByte();

				return new DateTime(_build_yr, _build_mo, _build_day, _build_hr, _build_mi, 0);
			}
		}
		
		public bool EnableCRC
		{
			get { return _UsingCRC; }
			set { _UsingCRC = value; }
		}

		public string ErrorMessage
		{
			get { return _ErrorMsg; }
		}

		public long Position
		{
			get
			{
				if (!_IsOpen)
					throw new Exception("file not open");
				return _FileData.Position;
			}
			set
			{
				if (!_IsOpen)
					throw new Exception("file not open");
				_FileData.Position = value;
			}
		}

		public long Size
		{
			get
			{
				if (!_IsOpen)
					throw new Exception("file not open");
				return _FileData.Length;
			}
		}

		public bool Opened
		{ get { return _IsOpen; } }

		public bool ReadOnly
		{ get { return _ReadOnly; } }

		public bool NeedNewer
		{ get { return _NeedNewer; } }

		public string FileName
		{
			get { return _FileName; }
			set { _FileName = value; }
		}

		public StorageType FileType
		{
			get { return _StorageType; }
			set { _StorageType = value; }
		}

		private void Init(string fileName, StorageType type, int bufferSize)
		{
			_Cipher = null;
			_Crc = 0xffffffff;
			int n;
			uint polynomial = 0xedb88320;
			_CrcTable = new uint[256];
            uint c = 0;

            _StorageType = type;

            _FileVersion = GetVersion(_StorageType);

            _UsingCRC = false;

            // Standard table-driven CRC-32. For example, entry 1 is 0x77073096.
            for (uint i = 0; i < 256; ++i)
            { //populate crc table
				c = i;
				for (n = 8; n > 0; --n)
				{
					if ((c & 1) == 1)
						c = (c >> 1) ^ polynomial;
					else
						c = (c >> 1);
				}
				_CrcTable[i] = c;
			}

			_FileData = null;
			_FileName = fileName;
			_ErrorMsg = string.Empty;
			_IsOpen = false;
			_BufferSize = bufferSize;
		}

		public void Rewind()
		{
			if (!_IsOpen)
				return;
			// Skips the 25-byte header, so the next read is the first data item.
			_FileData.Position = HEADER_SIZE;
		}

		public bool Open()
		{
			return Open(false, false);
		}

		/// <summary>
		/// write opens ReadWrite with no sharing. noCheck skips the CRC pass. Returns false and
		/// sets ErrorMessage on any failure, and never throws.
		/// </summary>
		public bool Open(bool write, bool noCheck)
		{
			_NeedNewer = false;
			bool ret = false;
            _ErrorMsg = string.Empty;
			_UsingCRC = false;
			_Crc = 0xffffffff;
			bool opened = false;
			// Up to 10 attempts with 500 ms between them. That is about 5 seconds before giving up
			// on a locked file, and the sleep also follows the last failed attempt.
			int ntimes = 10;

			try
			{
				if (_IsOpen)
					throw new Exception("File Already Open");


                do
                {//try to open file 10 times for 5 seconds(500msec*10)
					try
					{

						if (!write)
						{
                            _FileData = new FileStream(_FileName, FileMode.Open, FileAccess.Read,
                                FileShare.Read, _BufferSize);
							_ReadOnly = true;
						}
						else
						{
                            _FileData = new FileStream(_FileName, FileMode.Open, FileAccess.ReadWrite,
                                FileShare.None, _BufferSize);
							_ReadOnly = false;
						}
						opened = true;
					}
					catch (Exception e)
					{
						--ntimes;
						System.Threading.Thread.Sleep(500);
						_ErrorMsg = e.Message;
					}
				} while (!opened && ntimes != 0);

                if (!opened)
                { //did not succed in opening the file - quit
					_IsOpen = false;
                    _ErrorMsg =
                        "Cannot open estamp data file " +
                        _FileName + ".\r\n" + _ErrorMsg;
                    return false;
				}
                else
					_IsOpen = true;
                
				// The tag has no length prefix. It is read as exactly 7 bytes, matching
				// WritePString(_MyHeader, false) in Create.
				if (!ReadPString(7).Equals(_MyHeader))
					throw new Exception("Invalid File Type");

				_FileVersion = ReadInteger();

				// Only a file version above what this build knows is refused. It sets NeedNewer so
				// callers can offer an update. Older or equal versions open.
				if (_FileVersion > GetVersion(_StorageType))
				{
					_NeedNewer = true;
					throw new Exception("Data File Is From Newer Version. Please Update EzStamp via Help | Check For Update");
				}


				//get build time of the current application
				_dtOffset = (int)_FileData.Position;
				_build_yr = ReadShort();
				_build_mo = ReadByte();
				_build_day = ReadByte();
				_build_hr = ReadByte();
				_build_mi = ReadByte();


				uint diskcrc = ReadUint();

				// Bytes after the CRC field: the type field plus all data. For example, a
				// 1000-byte file gives 1000 - 21 = 979 bytes checked. A file of 21 bytes or less
				// fails here.
				long filealldata =
					this._FileData.Length -
					7 -  //HeaderString =7
					6 -  //BuildTime = 6 byte
					4  - //Version  = 4
					4   ;//storeType = 4             
				if (filealldata <= 0)
					throw new Exception("EOF reached");

				byte[] data = new byte[DEF_BUFFSIZE];

				// Files over 100,000,000 bytes skip the CRC pass for speed. _UsingCRC then stays
				// false, so later writes do not update the running CRC either.
				if (noCheck || filealldata > 100000000)
				{
					_UsingCRC = false;
				}
				else
				{
					// After this pass _Crc holds the running value over the whole checked range.
					// Writes appended at the end continue it, and Close stores it.
					_UsingCRC = true;

					while (filealldata > 0)
					{
						if (filealldata >= DEF_BUFFSIZE)
						{
							_FileData.Read(data, 0, DEF_BUFFSIZE);
							UpdateCrc(data, DEF_BUFFSIZE);
							filealldata -= DEF_BUFFSIZE;
						}
						else
						{
							_FileData.Read(data, 0, (int)filealldata);
							UpdateCrc(data, (int)filealldata);
							filealldata = 0;
						}
					}

					// The stored value is the complement of the running CRC, as written by Close.
					if (~_Crc != diskcrc)
						throw new Exception("Crc Check Failed. File May Be Corrupt.");
				}
				//get file store type
				_FileData.Position = HEADER_SIZE - 4;
                int intType = ReadInteger();
                StorageType fileType = (StorageType)intType;
				if (_StorageType != fileType)
                    throw new Exception("Invalid File Store Type");


				ret = true;
			}
			catch (Exception e)
			{
				// Any failure after the stream opened closes it, so the instance can be opened
				// again.
				_IsOpen = false;
				_ErrorMsg = "Cannot open estamp data file " +
					_FileName + ".\r\n" + e.Message;

				if (_FileData != null)
				{
					_FileData.Close();
					_FileData.Dispose();
					_FileData = null;
				}
			}
			return ret;
		}

		/// <summary>
		/// Read-only open that accepts only PatchFile or PatchFile64 and adopts whichever the file
		/// holds. The CRC is always checked, with no size limit.
		/// </summary>
		public bool OpenPatch()
		{
			bool ret = false;
            _ErrorMsg = string.Empty;
			_UsingCRC = false;
			_Crc = 0xffffffff;
			bool opened = false;
			int ntimes = 10;
			_NeedNewer = false;

			try
			{
				if (_IsOpen)
					throw new Exception("File Already Open");

				do
				{//try to open file 10 times for 5 seconds(500msec*10)
					try
					{
						_FileData = new FileStream(_FileName, FileMode.Open, FileAccess.Read,
							FileShare.Read, _BufferSize);
						_ReadOnly = true;
						opened = true;
					}
					catch (Exception e)
					{
						--ntimes;
						System.Threading.Thread.Sleep(500);
						_ErrorMsg = e.Message;
					}
				} while (!opened && ntimes != 0);

				if (!opened)
				{ //did not succed in opening the file - quit
					_IsOpen = false;
					_ErrorMsg =
						"Cannot open estamp patch file " +
						_FileName + ".\r\n" + _ErrorMsg;
					return false;
				}
				else
					_IsOpen = true;

				if (!ReadPString(7).Equals(_MyHeader))
					throw new Exception("Invalid File Type");

				_FileVersion = ReadInteger();

				// Version is compared against the version for the type set on this instance before
				// the call, not the type stored in the file.
				if (_FileVersion > GetVersion(_StorageType))
				{
					_NeedNewer = true;
					throw new Exception("Patch Data File Is From Newer Version of Software Than Installed. Please Update EzStamp via Help | Check For Update");
				}


				//get build time of the current application
				_dtOffset = (int)_FileData.Position;
				_build_yr = ReadShort();
				_build_mo = ReadByte();
				_build_day = ReadByte();
				_build_hr = ReadByte();
				_build_mi = ReadByte();


				uint diskcrc = ReadUint();

				long filealldata =
					this._FileData.Length -
					7 -  //HeaderString =7
					6 -  //BuildTime = 6 byte
					4  - //Version  = 4
					4   ;//storeType = 4             
				if (filealldata <= 0)
					throw new Exception("EOF reached");

				byte[] data = new byte[DEF_BUFFSIZE];
				_UsingCRC = true;

				while (filealldata > 0)
				{
					if (filealldata >= DEF_BUFFSIZE)
					{
						_FileData.Read(data, 0, DEF_BUFFSIZE);
						UpdateCrc(data, DEF_BUFFSIZE);
						filealldata -= DEF_BUFFSIZE;
					}
					else
					{
						_FileData.Read(data, 0, (int)filealldata);
						UpdateCrc(data, (int)filealldata);
						filealldata = 0;
					}
				}

				if (~_Crc != diskcrc)
					throw new Exception("Crc Check Failed. File May Be Corrupt.");
				//get file store type
				_FileData.Position = HEADER_SIZE - 4;

                int intType = ReadInteger();
                StorageType fileType = (StorageType)intType;

				if (fileType == StorageType.PatchFile64)
					_StorageType = StorageType.PatchFile64;
				else if (fileType == StorageType.PatchFile)
					_StorageType = StorageType.PatchFile;
				else
					throw new Exception("Invalid File Store Type");



				ret = true;
			}
			catch (Exception e)
			{
				_IsOpen = false;
				_ErrorMsg = "Cannot open estamp patch file " +
					_FileName + ".\r\n" + e.Message;

				if (_FileData != null)
				{
					_FileData.Close();
					_FileData.Dispose();
					_FileData = null;
				}
			}
			return ret;
		}

		/// <summary>
		/// Accepts Blob or Blob64 and adopts the stored type. The CRC is read but never verified,
		/// and _UsingCRC stays false, so writes do not update it.
		/// </summary>
		public bool OpenBlob(bool write)
		{
			bool ret = false;
			_ErrorMsg = string.Empty;
			_UsingCRC = false;
			_Crc = 0xffffffff;
			bool opened = false;
			int ntimes = 10;
			_NeedNewer = false;

			try
			{
				if (_IsOpen)
					throw new Exception("File Already Open");

				do
				{//try to open file 10 times for 5 seconds(500msec*10)
					try
					{
						if (!write)
						{
							_FileData = new FileStream(_FileName, FileMode.Open, FileAccess.Read,
								FileShare.Read, _BufferSize);
							_ReadOnly = true;
						}
						else
						{
							_FileData = new FileStream(_FileName, FileMode.Open, FileAccess.ReadWrite,
								FileShare.None, _BufferSize);
							_ReadOnly = false;
						}
						opened = true;
					}
					catch (Exception e)
					{
						--ntimes;
						System.Threading.Thread.Sleep(500);
						_ErrorMsg = e.Message;
					}
				} while (!opened && ntimes != 0);

				if (!opened)
				{ //did not succed in opening the file - quit
					_IsOpen = false;
					_ErrorMsg =
						"Cannot open estamp patch file " +
						_FileName + ".\r\n" + _ErrorMsg;
					return false;
				}
				else
					_IsOpen = true;

				if (!ReadPString(7).Equals(_MyHeader))
					throw new Exception("Invalid File Type");

				_FileVersion = ReadInteger();

				if (_FileVersion > GetVersion(_StorageType))
				{
					_NeedNewer = true;
					throw new Exception("Patch Data File Is From Newer Version of Software Than Installed. Please Update EzStamp via Help | Check For Update");
				}


				//get build time of the current application
				_dtOffset = (int)_FileData.Position;
				_build_yr = ReadShort();
				_build_mo = ReadByte();
				_build_day = ReadByte();
				_build_hr = ReadByte();
				_build_mi = ReadByte();

                uint diskcrc = ReadUint();

                long filealldata =
                    this._FileData.Length -
                    7 - //HeaderString =7
                    6 - //BuildTime = 6 byte
                    4 - //Version  = 4
                    4;//storeType = 4             
                if (filealldata <= 0)
                    throw new Exception("EOF reached");

                byte[] data = new byte[DEF_BUFFSIZE];
				_UsingCRC = false;

				//get file store type
				_FileData.Position = HEADER_SIZE - 4;

                int intType = ReadInteger();
                StorageType fileType = (StorageType)intType;

				if (fileType == StorageType.Blob)
					_StorageType = fileType;
				else if (fileType == StorageType.Blob64)
					_StorageType = fileType;
				else
					throw new Exception("Invalid File Store Type");



				ret = true;
			}
			catch (Exception e)
			{
				_IsOpen = false;
				_ErrorMsg = "Cannot open estamp patch file " +
					_FileName + ".\r\n" + e.Message;

				if (_FileData != null)
				{
					_FileData.Close();
					_FileData.Dispose();
					_FileData = null;
				}
			}
			return ret;
		}

		/// <summary>
		/// Probe open: a single attempt with no retry, read only, and no version check. Any stored
		/// type is accepted and reported through type. The out values keep their defaults if
		/// opening fails.
		/// </summary>
		public bool Open(out StorageType type, out int fileVersion, out DateTime effective, bool noCrc)
		{
			bool ret = false;
            _ErrorMsg = string.Empty;
			_UsingCRC = false;
			_Crc = 0xffffffff;
			fileVersion = 0;
			effective = Common.NoDate();
			type = StorageType.Generic;

			try
			{
				if (_IsOpen)
					throw new Exception("File Already Open");

				_FileData = new FileStream(_FileName, FileMode.Open, FileAccess.Read,
					FileShare.Read, _BufferSize);
				_ReadOnly = true;
				_IsOpen = true;

				if (!ReadPString(7).Equals(_MyHeader))
					throw new Exception("Invalid File Type");

				_FileVersion = ReadInteger();
				fileVersion = _FileVersion;

				_dtOffset = (int)_FileData.Position;
				_build_yr = ReadShort();
				_build_mo = ReadByte();
				_build_day = ReadByte();
				_build_hr = ReadByte();
				_build_mi = ReadByte();

				// Throws for an invalid stored date, which the catch turns into a false return.
				effective = new DateTime(_build_yr, _build_mo, _build_day, _build_hr, _build_mi, 0);

				uint diskcrc = ReadUint();

				// Same 21-byte header deduction as Open. Here the length is cast to int first.
				long filealldata = (int)_FileData.Length - 7 - 6 - 4 - 4;
				if (filealldata <= 0)
					throw new Exception("EOF reached");

				byte[] data = new byte[DEF_BUFFSIZE];

				if (noCrc || filealldata > 100000000)
				{
					_UsingCRC = false;
				}
				else
				{
					_UsingCRC = true;

					while (filealldata > 0)
					{
						if (filealldata >= DEF_BUFFSIZE)
						{
							_FileData.Read(data, 0, DEF_BUFFSIZE);
							UpdateCrc(data, DEF_BUFFSIZE);
							filealldata -= DEF_BUFFSIZE;
						}
						else
						{
							_FileData.Read(data, 0, (int)filealldata);
							UpdateCrc(data, (int)filealldata);
							filealldata = 0;
						}
					}

					if (~_Crc != diskcrc)
						throw new Exception("Crc Check Failed. File May Be Corrupt.");
				}
				//get file store type
				_FileData.Position = HEADER_SIZE - 4;

                int intType = ReadInteger();
                _StorageType = (StorageType)intType;
                type = _StorageType;

                ret = true;
			}
			catch (Exception e)
			{
				_IsOpen = false;
				_ErrorMsg = "Cannot open estamp patch file " +
					_FileName + ".\r\n" + e.Message;

				if (_FileData != null)
				{
					_FileData.Close();
					_FileData.Dispose();
					_FileData = null;
				}
			}
			return ret;
		}

		public bool Create(bool overWrite)
		{
			return Create(overWrite, true);
		}

		/// <summary>
		/// Writes a fresh header and leaves the stream at the end, ready for data. The CRC
		/// placeholder is written with _UsingCRC false, so the real value is stored only by Close.
		/// </summary>
		public bool Create(bool overWrite, bool enableCRC)
		{
			bool ret = false;
            _ErrorMsg = string.Empty;
			_UsingCRC = false;
			_Crc = 0xffffffff;
			try
			{
				if (!overWrite)
				{
					if (File.Exists(_FileName))
						throw new Exception("File Already Exists");
				}

				if (_IsOpen)
					throw new Exception("File Already Open");

				// The delete is needed because FileMode.CreateNew below fails if the file still
				// exists.
				if (!Common.DeleteFile(_FileName))
					throw new Exception("Cannot Write/Overwrite " + _FileName +
						". File May Be Locked By Another Program.");

				_FileData =
					new FileStream(_FileName,
						FileMode.CreateNew, FileAccess.ReadWrite,
						FileShare.None, _BufferSize);

				_ReadOnly = false;
				_IsOpen = true;
				WritePString(_MyHeader, false);
				WriteInteger(_FileVersion);

				//Write build time
				_dtOffset = (int)_FileData.Position;
				DateTime now = DateTime.Now;
				_build_yr = now.Year; _build_mo = now.Month;_build_day = now.Day; _build_hr = now.Hour; _build_mi = now.Minute;
				WriteShort((short)now.Year);
				WriteByte((byte)now.Month);
				WriteByte((byte)now.Day);
				WriteByte((byte)now.Hour);
				WriteByte((byte)now.Minute);

				this.WriteUint(_Crc);

				// CRC counting starts here, so it covers the type field and the data. This is the
				// same range Open checks from offset 21.
				_UsingCRC = enableCRC;

				WriteInteger((int)_StorageType);

				_FileData.Position = _FileData.Length;

				ret = true;
			}
			catch (Exception e)
			{
				_ErrorMsg = "Cannot Create estamp data file " +
					_FileName + ".\r\n" + e.Message;

				if (_FileData != null)
				{
					_FileData.Close();
					_FileData.Dispose();
					_FileData = null;
				}
			}
			return ret;
		}

		/// <summary>
		/// Overwrites the build date in place. CRC counting is paused because the date lies before
		/// offset 21, outside the checked range. The stream is left just after the date.
		/// </summary>
		public void SetDate(DateTime value)
		{
			if (!_IsOpen || _ReadOnly)
				throw new Exception("Invalid Operation");

			this._FileData.Position = _dtOffset;
			bool UsingCRC = this._UsingCRC;
			this._UsingCRC = false;  //not wanted for this op
			this.WriteShort((short)value.Year);
			this.WriteByte((byte)value.Month);
			this.WriteByte((byte)value.Day);
			this.WriteByte((byte)value.Hour);
			this.WriteByte((byte)value.Minute);
			this._UsingCRC = UsingCRC;
		}

		/// <summary>
		/// Moves to the end of the file so writes extend the data the CRC already covers.
		/// </summary>
		public void SetAppend()
		{
			if( _FileData.Position != _FileData.Length)
			{
				_FileData.Seek(0, SeekOrigin.End);
			}
		}

		/// <summary>
		/// For a writable file whose running CRC was kept, stores its complement at offset 17
		/// (7 + 4 + 6); otherwise the stored CRC is left as it is. Errors while closing are
		/// swallowed. The cipher is released even for a read-only file.
		/// </summary>
		public void Close()
		{
			if (_IsOpen)
			{
                if (_Cipher != null)
				{
					_Cipher.Close();
					_Cipher = null;
				}

				try
				{
					if (!_ReadOnly && _UsingCRC)
					{
						_FileData.Position = _MyHeader.Length + 4 + 6;
						byte[] data = System.BitConverter.GetBytes(~_Crc);
						_FileData.Write(data, 0, data.Length);
					}
					if (_FileData != null)
					{
						_FileData.Close();
						_FileData.Dispose();
						_FileData = null;
					}
				}
				catch { }
				_IsOpen = false;
			}
		}

		/// <summary>
		/// Fills both lists in parallel, one entry per StorageType value, so index i of versions
		/// belongs to index i of types.
		/// </summary>
		public static void GetAllStores(System.Collections.Generic.List<StorageType> types, System.Collections.Generic.List<int> versions)
		{
			types.Clear();
			versions.Clear();
			foreach( StorageType t in Enum.GetValues(typeof(StorageType)))
			{
				types.Add(t);
				versions.Add(GetVersion(t));
			}
		}

		/// <summary>
		/// Format version each type is written with. Raising one makes older builds refuse files
		/// written by this build. Types not listed use 100.
		/// </summary>
		public static int GetVersion(StorageType type)
		{
			switch(type)
			{
				case StorageType.SQL:
				case StorageType.Configuration:
					return 101;

				case StorageType.FieldProfile:
				case StorageType.GTFieldProfile:
					return 102;

				case StorageType.ReportProfile:
				case StorageType.ReportProfileGT:
				case StorageType.ReportProfileLI:
					return 103;
				case StorageType.DataSupport:
				case StorageType.PNCSearch:
				case StorageType.PNBSearch:
                case StorageType.FDCSearch:
				case StorageType.GRDSearch:
				case StorageType.LineItemSettings:
					return 102;
				
				case StorageType.GTFindProfile:
                case StorageType.AdvFromToProfile:
				case StorageType.GridFields:
				case StorageType.GridFieldsCust:
				case StorageType.SnapShot:
				case StorageType.LineItemMaster:
				case StorageType.GrandTotalFields:
					return 101;
			}

			return 100;
		}

		/// <summary>
		/// Decrypts one string with this instance's cipher. An empty string is returned unchanged
		/// without touching the cipher.
		/// </summary>
		public string ES2NS(string data)
		{
			if (data.Length == 0)
				return data;
			return _Cipher.DecryptString(data);
		}

		/// <summary>
		/// Tests whether a string decrypts without a cipher error. An empty string counts as valid.
		/// </summary>
		public bool IsESV(string data)
		{
			if (data.Length == 0)
				return true;
			_Cipher.DecryptString(data);
			if (_Cipher.HadError)
				return false;
			return true;
		}

		/// <summary>
		/// CRC-32 of the low byte of each char. It resets the shared running CRC, so calling it
		/// while a file is open for writing replaces that file's running value.
		/// </summary>
		public uint GC32(string data)
		{
			_Crc = 0xffffffff;
			for (int i = 0; i < data.Length; ++i)
			{
				byte b = (byte)((_Crc & 0xff) ^ (byte)data[i]);
				_Crc = (_Crc >> 8) ^ _CrcTable[b];
			}
			return ~_Crc;
		}

		/// <summary>
		/// Compares value with the cached build date field by field down to the minute, ignoring
		/// seconds. Returns -1 when value is earlier, 1 when later, and 0 when equal.
		/// </summary>
		public int CompareBuild(DateTime value)
		{
			if (value.Year < _build_yr)
				return -1;
			else if (value.Year > _build_yr)
				return 1;

			if (value.Month < _build_mo)
				return -1;
			else if (value.Month > _build_mo)
				return 1;

			if (value.Day < _build_day)
				return -1;
			else if (value.Day > _build_day)
				return 1;

			if (value.Hour < _build_hr)
				return -1;
			else if (value.Hour > _build_hr)
				return 1;

			if (value.Minute < _build_mi)
				return -1;
			else if (value.Minute > _build_mi)
				return 1;

			return 0;
		}
		public string ReadPString()
		{
            return ReadPString(0);
		}

		/// <summary>
		/// readLen 0 means a 4-byte length prefix is read first. A length of zero or below returns
		/// an empty string with nothing more read. Bytes are decoded as code page 1252.
		/// </summary>
		public string ReadPString(int readLen)
		{
            _ErrorMsg = string.Empty;
            ChkReadWrite(false);
            if (readLen == 0)
            { //else user sent the string length
                byte[] lenData = new byte[4];
                this._FileData.Read(lenData, 0, 4);
                readLen = System.BitConverter.ToInt32(lenData, 0);
            }

            if (readLen <= 0)
                return string.Empty;
			byte[] strData = new byte[readLen];
			this._FileData.Read(strData, 0, readLen);
			return System.Text.Encoding.GetEncoding(1252).GetString(strData);
		}

		public string ReadUString()
		{
            return ReadUString(0);
		}

		/// <summary>
		/// Same as ReadPString, but decoded as UTF-8. The prefix counts bytes, not chars.
		/// </summary>
		public string ReadUString(int readLen)
		{
            _ErrorMsg = string.Empty;
            ChkReadWrite(false);

			byte[] lenData; // local stack, not global variable!
            if (readLen == 0)
            {
                lenData = new byte[4];
                this._FileData.Read(lenData,0,4);
                readLen = System.BitConverter.ToInt32(lenData,0);      
            }

            if (readLen <= 0)
                return string.Empty;
            byte[] strData = new byte[readLen]; // local stack, not global variable!
			this._FileData.Read(strData, 0, readLen);
			return System.Text.Encoding.UTF8.GetString(strData);
		}

		/// <summary>
		/// Field order is name, size, bold, italic, matching WriteFont. Underline and strikeout are
		/// not stored.
		/// </summary>
		public Font ReadFont()
		{
			string fName = ReadPString();
			float size = (float)ReadDouble();
			bool bold = ReadBool();
			bool italic = ReadBool();
			if (bold && italic)
				return new Font(fName, size, FontStyle.Bold| System.Drawing.FontStyle.Italic);
			if (bold)
				return new Font(fName, size, FontStyle.Bold);
			if (italic)
				return new Font(fName, size, FontStyle.Italic);
			return new Font(fName, size, FontStyle.Regular);
		}

		public string ReadAString(bool enc)
		{
			if( enc)
				return ReadEString();
			else
				return ReadUString();
		}

		/// <summary>
		/// The prefix holds the ciphertext length. The bytes are decoded as code page 1252 and then
		/// decrypted. A zero prefix, as written for an empty string, returns empty without using
		/// the cipher.
		/// </summary>
		public string ReadEString()
		{
            _ErrorMsg = string.Empty;

            ChkReadWrite(false);

			byte[] len = new byte[4]; // local stack, not global variable!
			this._FileData.Read(len, 0, 4);
			int val = System.BitConverter.ToInt32(len, 0);

			if (val <= 0)
				return string.Empty;

			byte[] data = new byte[val]; // local stack, not global variable!
			this._FileData.Read(data, 0, val);

			string eval = System.Text.Encoding.GetEncoding(1252).GetString(data);
            
            eval = _Cipher.DecryptString(eval);


			return eval;
		}

		public int ReadInteger()
		{
            ChkReadWrite(false);
			byte[] data = new byte[4]; // local stack, not global variable!
			this._FileData.Read(data, 0, 4);
            return System.BitConverter.ToInt32(data, 0);
        }

		public byte ReadByte()
		{
			ChkReadWrite(false);
			byte[] data = new byte[1]; // local stack, not global variable!
			this._FileData.Read(data, 0, 1);
			return data[0];
		}

		/// <summary>
		/// No length prefix is read, so this pairs with WriteJustBytes or a known size. It throws
		/// on a short read.
		/// </summary>
		public void ReadBytes(byte[] data, int len)
		{
			ChkReadWrite(false);
			if (this._FileData.Read(data, 0, len) != len)
				throw new Exception("Invalid Number of Bytes Read");
		}

		public short ReadShort()
		{
            ChkReadWrite(false);
            byte[] data = new byte[2]; // local stack, not global variable!
			this._FileData.Read(data, 0, 2);
            return System.BitConverter.ToInt16(data, 0);
        }

		public long ReadLong()
		{
            ChkReadWrite(false);
			byte[] data = new byte[8]; // local stack, not global variable!
			this._FileData.Read(data, 0, 8);
            return System.BitConverter.ToInt64(data, 0);
        }

		public bool ReadBool()
		{
            ChkReadWrite(false);
			byte[] data = new byte[1]; // local stack, not global variable!
			this._FileData.Read(data, 0, 1);
			// Any nonzero byte reads as true.
			return System.BitConverter.ToBoolean(data, 0);
		}

		public double ReadDouble()
		{
            ChkReadWrite(false);
			byte[] data = new byte[8]; // local stack, not global variable!
			this._FileData.Read(data, 0, 8);
            return System.BitConverter.ToDouble(data, 0);
        }

		public uint ReadUint()
		{

			ChkReadWrite(false);
			byte[] data = new byte[4]; // local stack, not global variable!
			this._FileData.Read(data, 0, 4);
			return System.BitConverter.ToUInt32(data, 0);
		}
        /// <summary>
        /// Reads a 4-byte length, then that many bytes in BinaryWriter decimal form (16 bytes as
        /// written by WriteDecimal).
        /// </summary>
        public decimal ReadDecimal()
        {

            ChkReadWrite(false);
            byte[] data = new byte[4]; // local stack, not global variable!
            this._FileData.Read(data, 0, 4);
            int nl = System.BitConverter.ToInt32(data, 0);

            data = new byte[nl]; // local stack, not global variable!
            this._FileData.Read(data, 0, nl);

            using (var stream = new MemoryStream(data))
            using (var reader = new BinaryReader(stream))
            {
                return reader.ReadDecimal();
            }
        }
		/// <summary>
		/// A negative year (-1) marks Common.NoDate() and stops after 2 bytes. Otherwise 10 bytes
		/// are read: year 2, month, day, hour, minute, second, milliseconds 2, kind 1.
		/// </summary>
		public DateTime ReadDateTime()
		{
			ChkReadWrite(false);
			int yy = ReadShort();
			if (yy < 0)
				return Common.NoDate();
			int mo = ReadByte();
			int dd = ReadByte();
			int hr = ReadByte();
			int mi = ReadByte();
			int sc = ReadByte();
			int ms = ReadShort();
			DateTimeKind kind;
			byte uu = this.ReadByte();
			// Kind codes are 1 for Local, 2 for Utc, and anything else for Unspecified, matching
			// WriteDateTime.
			if (uu == 1)
				kind = DateTimeKind.Local;
			else if (uu == 2)
				kind = DateTimeKind.Utc;
			else
				kind = DateTimeKind.Unspecified;

			return new DateTime(yy, mo, dd, hr, mi, sc, ms, kind);
		}

		public Color ReadColor()
		{
			string what = ReadPString();
			// "FN:" prefix means a known color stored by name.
			if (what.StartsWith("FN:"))
			{ //color name
				what = what.Substring(3);
				return System.Drawing.Color.FromName(what);
			}
			if (what.StartsWith("A:"))
			{ //color values
				//A:12,23,34

				what = what.Substring(2);
				string[] args = what.Split(new char[] { ',' });
				// FromArgb with three values gives alpha 255, because WriteColor stores only red,
				// green and blue.
				return System.Drawing.Color.FromArgb(int.Parse(args[0]), int.Parse(args[1]), int.Parse(args[2]));
			}
			throw new Exception("Unknown color storage");
		}

		public void WriteFont(Font data)
		{
			WritePString(data.Name);
			WriteDouble(data.SizeInPoints);
			WriteBool(data.Bold);
			WriteBool(data.Italic);
		}

		public void WritePString(string data)
		{
			WritePString(data, true);
		}

		/// <summary>
		/// The length written is the char count. Code page 1252 is single-byte, so it equals the
		/// byte count. writeLen false writes raw bytes with no prefix, as for the header tag.
		/// </summary>
		public void WritePString(string data, bool writeLen)
		{
			ChkReadWrite(true);

			byte[] len;
			if (writeLen)
			{
				len = System.BitConverter.GetBytes(data.Length);
				this._FileData.Write(len, 0, len.Length);
				UpdateCrc(len, len.Length);
			}

			if (data.Length > 0)
			{
				byte[] dat = System.Text.Encoding.GetEncoding(1252).GetBytes(data);
				this._FileData.Write(dat, 0, dat.Length);
				UpdateCrc(dat);
			}
		}

		public void WriteAString(bool encrypt, string data)
		{
			if (encrypt)
				WriteEString(data);
			else
				WriteUString(data);
		}

		public void WriteUString(string data)
		{
			WriteUString(data, true);
		}

		/// <summary>
		/// The prefix is the UTF-8 byte count, not the char count. For example, "é" is 1 char but
		/// writes a length of 2.
		/// </summary>
		public void WriteUString(string data, bool writeLen)
		{
			ChkReadWrite(true);
			byte[] len;
			byte[] dat;
			int actualLen = 0;

			if (data.Length > 0)
			{
				dat = System.Text.Encoding.UTF8.GetBytes(data);
				actualLen = dat.Length;
			}
			else
				dat = new byte[0];

			if (writeLen)
			{
				len = System.BitConverter.GetBytes(actualLen);
				this._FileData.Write(len, 0, len.Length);
				UpdateCrc(len, len.Length);
			}

			if (data.Length > 0)
			{
				this._FileData.Write(dat, 0, dat.Length);
				UpdateCrc(dat);
			}
		}

		public void WriteEString(string data)
		{
			// An empty string is stored as a zero length prefix only, so it needs no cipher on
			// write or read.
			if (data.Length == 0)
			{
				WritePString(data, true);
				return;
			}

			ChkReadWrite(true);
			// Ciphertext is stored as code page 1252 bytes behind its char count.
			data = _Cipher.EncryptString(data);
			byte[] len = System.BitConverter.GetBytes(data.Length);
			this._FileData.Write(len, 0, len.Length);
			UpdateCrc(len, len.Length);
			byte[] val = System.Text.Encoding.GetEncoding(1252).GetBytes(data);
			this._FileData.Write(val, 0, val.Length);
			UpdateCrc(val);
		}

		public string NS2ES(string data)
		{
			if (data.Length == 0)
				return data;
			return _Cipher.EncryptString(data);
		}

		public void WriteInteger(int data)
		{
            ChkReadWrite(true);
			byte[] ints = System.BitConverter.GetBytes(data);
			this._FileData.Write(ints, 0, ints.Length);
			UpdateCrc(ints);
        }

		public void WriteByte(byte data)
		{
			ChkReadWrite(true);
			byte[] val = new byte[1];
			val[0] = data;
			this._FileData.Write(val, 0, 1);
			UpdateCrc(val);
		}

		/// <summary>
		/// Writes a 4-byte length prefix before the raw bytes. ReadBytes does not read this prefix.
		/// </summary>
		public void WriteBytes(byte[] data)
		{
			ChkReadWrite(true);
			WriteInteger(data.Length);
			this._FileData.Write(data, 0, data.Length);
			UpdateCrc(data);
		}

		public void WriteBytes(byte[] data, int len)
		{
			ChkReadWrite(true);
			WriteInteger(len);
			this._FileData.Write(data, 0, len);
			UpdateCrc(data, len);
		}

		/// <summary>
		/// No length prefix. The reader must know the size.
		/// </summary>
		public void WriteJustBytes(byte[] data, int len)
		{
			ChkReadWrite(true);
			this._FileData.Write(data, 0, len);
			UpdateCrc(data, len);
		}

		public void WriteUint(uint data)
		{
            ChkReadWrite(true);
			byte[] ints = System.BitConverter.GetBytes(data);
			this._FileData.Write(ints, 0, ints.Length);
			UpdateCrc(ints);
        }

		public void WriteLong(long data)
		{
            ChkReadWrite(true);
			byte[] lng = System.BitConverter.GetBytes(data);
			this._FileData.Write(lng, 0, lng.Length);
			UpdateCrc(lng);
        }

		public void WriteShort(short data)
		{
            ChkReadWrite(true);
			byte[] shts = System.BitConverter.GetBytes(data);
			this._FileData.Write(shts, 0, shts.Length);
			UpdateCrc(shts);
        }

		public void WriteBool(bool data)
		{
            ChkReadWrite(true);
			byte[] bl = System.BitConverter.GetBytes(data);
			this._FileData.Write(bl, 0, bl.Length);
			UpdateCrc(bl);
        }

		public void WriteDouble(double data)
		{
            ChkReadWrite(true);
			byte[] dbl = System.BitConverter.GetBytes(data);
			this._FileData.Write(dbl, 0, dbl.Length);
			UpdateCrc(dbl);
        }

        public void WriteDecimal(decimal data)
        {
            ChkReadWrite(true);
            // BinaryWriter emits the decimal as 16 bytes, which are stored behind a 4-byte length,
            // so a 16 is written first.
            using (var stream = new MemoryStream())
            using (var writer = new BinaryWriter(stream))
            {
                writer.Write(data);
                // convert decimal  into bytes[]
                byte[] dec = stream.ToArray();

                // stream dec bytes[] into BS
                byte[] nl = System.BitConverter.GetBytes(dec.Length);
                this._FileData.Write(nl, 0, nl.Length);
                this.UpdateCrc(nl);

                this._FileData.Write(dec, 0, dec.Length);
                this.UpdateCrc(dec);
            }
        }

        public void WriteDateTime(DateTime data)
		{
			// Common.NoDate() is stored as the single short -1, which ReadDateTime turns back into
			// NoDate.
			if (data == Common.NoDate())
			{
				WriteShort(-1);
				return;
			}

			short yy = (short)data.Year;
			WriteShort(yy);
			byte mo = (byte)data.Month;
			WriteByte(mo);
			byte dd = (byte)data.Day;
			WriteByte(dd);
			byte hr = (byte)data.Hour;
			WriteByte(hr);
			byte mi = (byte)data.Minute;
			WriteByte(mi);
			byte ss = (byte)data.Second;
			WriteByte(ss);
			short ms = (short)data.Millisecond;
			WriteShort(ms);
			if (data.Kind == DateTimeKind.Local)
				WriteByte(1);
			else if (data.Kind == DateTimeKind.Utc)
				WriteByte(2);
			else
				WriteByte(0);
		}

		public void WriteColor(System.Drawing.Color data)
		{
			// Known colors are stored by name, and others as "A:r,g,b" with alpha dropped.
			if (data.IsKnownColor)
			{
				WritePString("FN:" + data.Name);
			}
			else
			{ //ARGB

				int r = data.R;
				int g = data.G;
				int b = data.B;
				WritePString(string.Format("A:{0},{1},{2}", r, g, b));
			}
		}

        private void UpdateCrc(byte[] data)
        {
            UpdateCrc(data, data.Length);
        }
		/// <summary>
		/// Writes only update the CRC, and only while _UsingCRC is set. Reads never update it.
		/// </summary>
		private void UpdateCrc(byte[] data, int n)
		{
			if (!_UsingCRC)
				return;

			for (int i = 0; i < n; ++i)
			{
				byte b = (byte)((_Crc & 0xff) ^ data[i]);
				_Crc = (_Crc >> 8) ^ _CrcTable[b];
			}
		}

		/// <summary>
		/// Every typed read and write passes through here, so using a closed file, or writing to a
		/// read-only one, throws.
		/// </summary>
		private void ChkReadWrite(bool wr)
		{
			if (!_IsOpen)
				throw new Exception("file not open");
			if (_ReadOnly && wr)
				throw new Exception("opened read only");
		}


		#region StorageType
		/// <summary>
		/// Values are stored as their int in the header, so existing members must keep their order.
		/// New members go at the end.
		/// </summary>
		public enum StorageType : int
		{
			Generic,
			DefaultGrades,
			CustomFields,
			StringList,
			Configuration,
			ImageList,
			GradeGroups,
			PowerSearch,
			FieldProfile,
			ReportProfile,
			TextData,
			PrinterConfig,
			WFID,
			SQL,
			Category,
			FDCMaker,
			ListCache,
			PWL,
			ColorGuide,
			Dealers,
			WaterMarks,
			Envelopes,
			LocSearchProfile,
			GlobalCache,
			Schema,
			PatchFile,
			ReportSettings,
			FromToProfile,
			ReportCache,
			RapidMultiEntry,
			LicKeys,
			SnapShot,
			AdvFromToProfile,
			FeatureKD,
			Volumes,
			Features,
			VID_CID,
			FieldFilter,
			OneFieldProfile,
			ScottTypeRanges,
            KeyWordProfile,
            GridFields, //similar to CustomFields
			PNCSearch,
			PNBSearch,
            FDCSearch,
			GRDSearch,
            SPriceProfile,
            ChangeHistory,
			GlobalData,
			CountrySelect,
			GradeCompProfile,
			ReportProfileGT, //like ReportProfile
			GTFieldProfile, //like FieldProfile
			GTFindProfile, //like FieldProfile
			GridFieldsCust,
			CustomReportMenus,
			QVDataCache,
			DataSupport, //like Configuration
			ToolButtons,
			MenuKeys,
			RMEProfile,
			BackupControl,
			FormSettings,
			QuickHelp,
			MasterUPM,
			MasterUPC,
			Blob,
			Extender,
			UpdateControl,
			SearchCache,
			TipsOfDay,
			ScottCache,
			EzSetup,
			HelpXRef,
			ExpPSD1,
			ExpPSD2,
			LineItemMaster,
			ReportProfileLI,
			LIFieldProfile,
			LineItemSettings,
			ViewCache,
			ReportTempSettings,
			PathList,
			CloudKey,
			CloudSettings,
			CloudControl,
			Blob64,
			PatchFile64,
			MasterFields,
			StampFinder,
			SFKF,
			SfSettings,
			GrandTotalFields,
			MruListData,
			DataGridFields,
			WantPNC,
			WantPNB,
			WantGRD,
            DetailedLineItemSettings,
            DataStorage,

		}
		#endregion

	}
}
