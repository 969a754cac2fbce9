/*
 * Drives DataStore files on disk: each test writes a store, closes it, reopens it, and checks the
 * values, header fields and refusals that come back. Failures come from rewriting single bytes of
 * the file behind DataStore's back (Change) and from opening with the wrong type. xUnit builds a
 * new instance for each test, so every test gets its own temporary folder, which Dispose removes
 * with everything in it.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using App.Support;
using EvviZa;
using Xunit;

namespace EvviZa.Tests
{
    /// <summary>
    /// DataStore as the larger program calls it, with the real CryptoEngine.
    /// </summary>
    public class DataStoreTests : IDisposable
    {
        private readonly string _folder = FtpServer.Temporary("evviza-ds-");
        private readonly string _file;

        public DataStoreTests()
        {
            _file = Path.Combine(_folder, "store.bin");
        }

        public void Dispose()
        {
            Directory.Delete(_folder, true);
        }

        /// <summary>
        /// Creates a store of the given type and writes 12345 as its payload. Later tests read it
        /// back, and it puts a byte at HEADER_SIZE for Change to alter; without it, that offset
        /// would be past the end of the file.
        /// </summary>
        private DataStore Created(DataStore.StorageType type)
        {
            DataStore store = new DataStore(_file, type);
            Assert.True(store.Create(true), store.ErrorMessage);
            store.WriteInteger(12345);
            return store;
        }

        private void Change(int offset, byte value)
        {
            byte[] data = File.ReadAllBytes(_file);
            data[offset] = value;
            File.WriteAllBytes(_file, data);
        }

        [Fact]
        public void EveryTypedValueReadsBackAfterCloseAndOpen()
        {
            // Milliseconds and DateTimeKind.Utc are set so the read-back check covers both, not
            // only the whole seconds.
            DateTime when = new DateTime(2026, 3, 4, 5, 6, 7, 890, DateTimeKind.Utc);
            Font font = new Font(FontFamily.GenericSansSerif, 10.5F, FontStyle.Bold | FontStyle.Italic);
            DataStore store = new DataStore(_file, DataStore.StorageType.Configuration);
            Assert.True(store.Create(true));
            store.WritePString("café 1252");
            store.WriteUString("ünïcødé €");
            store.WriteInteger(-7);
            store.WriteShort(-300);
            // 1L << 40 is 1099511627776, beyond 32 bits, so both halves of the long must survive.
            store.WriteLong(1L << 40);
            store.WriteByte(200);
            // 0xFFFFFFF0 is 4294967280, above int.MaxValue, so a read that sign-extends or
            // truncates would fail.
            store.WriteUint(0xFFFFFFF0);
            store.WriteBool(true);
            store.WriteDouble(3.25);
            // The digits are decimal.MaxValue's with a scale of 3, so both the full 96-bit value
            // and the scale are checked.
            store.WriteDecimal(79228162514264337593543950.335m);
            store.WriteDateTime(when);
            store.WriteDateTime(Common.NoDate());
            store.WriteColor(Color.Red);
            store.WriteColor(Color.FromArgb(12, 23, 34));
            store.WriteFont(font);
            store.WriteBytes(new byte[] { 1, 2, 3 });
            store.Close();

            Assert.True(store.Open(), store.ErrorMessage);
            Assert.Equal("café 1252", store.ReadPString());
            Assert.Equal("ünïcødé €", store.ReadUString());
            Assert.Equal(-7, store.ReadInteger());
            Assert.Equal(-300, store.ReadShort());
            Assert.Equal(1L << 40, store.ReadLong());
            Assert.Equal(200, store.ReadByte());
            Assert.Equal(0xFFFFFFF0, store.ReadUint());
            Assert.True(store.ReadBool());
            Assert.Equal(3.25, store.ReadDouble());
            Assert.Equal(79228162514264337593543950.335m, store.ReadDecimal());
            DateTime read = store.ReadDateTime();
            Assert.Equal(when, read);
            Assert.Equal(DateTimeKind.Utc, read.Kind);
            Assert.Equal(Common.NoDate(), store.ReadDateTime());
            // Equal on Color.Red passes only if ReadColor returns a colour equal to the named
            // colour, while the custom colour is compared by its ARGB value alone.
            Assert.Equal(Color.Red, store.ReadColor());
            Assert.Equal(Color.FromArgb(12, 23, 34).ToArgb(), store.ReadColor().ToArgb());
            Font readFont = store.ReadFont();
            Assert.Equal(font.Name, readFont.Name);
            Assert.Equal(10.5F, readFont.Size);
            Assert.Equal(FontStyle.Bold | FontStyle.Italic, readFont.Style);
            byte[] block = new byte[3];
            // WriteBytes put the count 3 ahead of the bytes. ReadBytes takes only the bytes, so
            // the count is read first.
            Assert.Equal(3, store.ReadInteger());
            store.ReadBytes(block, 3);
            Assert.Equal(new byte[] { 1, 2, 3 }, block);
            store.Close();
        }

        [Fact]
        public void AChangedByteFailsTheCrcCheckUnlessTheCheckIsSkipped()
        {
            Created(DataStore.StorageType.DataStorage).Close();
            DataStore store = new DataStore(_file, DataStore.StorageType.DataStorage);
            // Written with the check skipped, the file keeps its CRC.
            Assert.True(store.Open(true, true), store.ErrorMessage);
            store.Close();
            Assert.True(store.Open(), store.ErrorMessage);
            store.Close();
            // HEADER_SIZE is the first byte after the header, inside the 12345 written by Created,
            // so the stored CRC no longer matches.
            Change(DataStore.HEADER_SIZE, 0x99);

            Assert.False(store.Open());
            Assert.False(store.Opened);
            Assert.Contains("Crc Check Failed", store.ErrorMessage);

            // The same second argument that skipped the check above lets the changed file open.
            Assert.True(store.Open(false, true), store.ErrorMessage);
            store.Close();
        }

        [Fact]
        public void ANewerVersionOrAnotherTypeIsRefused()
        {
            Created(DataStore.StorageType.DataStorage).Close();
            DataStore other = new DataStore(_file, DataStore.StorageType.Generic);
            // The type is what's wrong here, not the version, so NeedNewer stays false.
            Assert.False(other.Open());
            Assert.Contains("Invalid File Store Type", other.ErrorMessage);
            Assert.False(other.NeedNewer);

            // Byte 7 is treated as the header's version: DataStorage's 100 becomes 101 on disk,
            // one above GetVersion, so Open fails with NeedNewer set.
            Change(7, (byte)(DataStore.GetVersion(DataStore.StorageType.DataStorage) + 1));
            DataStore store = new DataStore(_file, DataStore.StorageType.DataStorage);
            Assert.False(store.Open());
            Assert.True(store.NeedNewer);
        }

        [Fact]
        public void EncryptedStringsReadBackWithADecryptingStore()
        {
            DataStore writer = new DataStore(_file, DataStore.StorageType.DataStorage);
            // Writer and reader get the same two tokens; only the last argument differs between
            // them.
            writer.SetVec(Common.BuildTokenA(), Common.BuildTokenB(), true);
            Assert.True(writer.Create(true));
            writer.WriteEString("secret value");
            writer.WriteEString(string.Empty);
            // NS2ES gives the encrypted text as a string without writing it to the file. The
            // token-only DataStore below recognises it with IsESV and turns it back with ES2NS.
            string cipher = writer.NS2ES("another secret");
            writer.Close();

            DataStore reader = new DataStore(_file, DataStore.StorageType.DataStorage);
            reader.SetVec(Common.BuildTokenA(), Common.BuildTokenB(), false);
            Assert.True(reader.Open(), reader.ErrorMessage);
            Assert.Equal("secret value", reader.ReadEString());
            Assert.Equal(string.Empty, reader.ReadEString());
            reader.Close();

            DataStore decrypter = new DataStore(Common.BuildTokenA(), Common.BuildTokenB(), false);
            Assert.NotEqual("another secret", cipher);
            Assert.True(decrypter.IsESV(cipher));
            Assert.Equal("another secret", decrypter.ES2NS(cipher));
            Assert.False(decrypter.IsESV("plain text"));
        }

        [Theory]
        [InlineData(DataStore.StorageType.PatchFile)]
        [InlineData(DataStore.StorageType.PatchFile64)]
        public void OpenPatchTakesEitherPatchTypeAndRefusesOthers(DataStore.StorageType type)
        {
            Created(type).Close();
            DataStore store = new DataStore(_file, DataStore.StorageType.PatchFile);
            // OpenPatch takes a file of either patch type, and FileType reports the one actually
            // on disk, whatever type the constructor was given.
            Assert.True(store.OpenPatch(), store.ErrorMessage);
            Assert.Equal(type, store.FileType);
            Assert.Equal(12345, store.ReadInteger());
            store.Close();

            Created(DataStore.StorageType.Blob).Close();
            Assert.False(new DataStore(_file, DataStore.StorageType.PatchFile).OpenPatch());
        }

        [Theory]
        [InlineData(DataStore.StorageType.Blob)]
        [InlineData(DataStore.StorageType.Blob64)]
        public void OpenBlobTakesEitherBlobTypeWithoutACrcCheck(DataStore.StorageType type)
        {
            Created(type).Close();
            // The payload byte is changed, yet OpenBlob(false) opens the file, and the Generic
            // type given to the constructor doesn't stop it.
            Change(DataStore.HEADER_SIZE, 0x99);
            DataStore store = new DataStore(_file, DataStore.StorageType.Generic);
            Assert.True(store.OpenBlob(false), store.ErrorMessage);
            Assert.Equal(type, store.FileType);
            store.Close();

            Created(DataStore.StorageType.PatchFile).Close();
            Assert.False(new DataStore(_file, DataStore.StorageType.Blob).OpenBlob(false));
        }

        [Fact]
        public void TheProbeOpenReportsTypeVersionAndDate()
        {
            DataStore created = Created(DataStore.StorageType.SQL);
            // SetDate before Close stores the date in the header. The probe Open below reads it
            // back along with the type and version.
            created.SetDate(new DateTime(2025, 6, 7, 8, 9, 0));
            created.Close();

            DataStore.StorageType type;
            int version;
            DateTime date;
            DataStore store = new DataStore(_file, DataStore.StorageType.Generic);
            Assert.True(store.Open(out type, out version, out date, false), store.ErrorMessage);
            Assert.Equal(DataStore.StorageType.SQL, type);
            Assert.Equal(101, version);
            Assert.Equal(new DateTime(2025, 6, 7, 8, 9, 0), date);
            store.Close();
        }

        [Fact]
        public void SetDateGivesTheEffectiveDateAndCompareBuild()
        {
            DataStore store = Created(DataStore.StorageType.DataStorage);
            store.SetDate(new DateTime(2024, 2, 29, 13, 45, 0));
            store.Close();

            Assert.True(store.Open(), store.ErrorMessage);
            // EffectiveDate drops the time of day; EffectiveDateTime, read after the payload,
            // still keeps 13:45.
            Assert.Equal(new DateTime(2024, 2, 29), store.EffectiveDate);
            Assert.Equal(12345, store.ReadInteger());
            Assert.Equal(new DateTime(2024, 2, 29, 13, 45, 0), store.EffectiveDateTime);
            // 13:44:59 is before the stored 13:45 (-1), 13:45:30 in the same minute counts as
            // equal (0), and the next day is after (1).
            Assert.Equal(-1, store.CompareBuild(new DateTime(2024, 2, 29, 13, 44, 59)));
            Assert.Equal(0, store.CompareBuild(new DateTime(2024, 2, 29, 13, 45, 30)));
            Assert.Equal(1, store.CompareBuild(new DateTime(2024, 3, 1)));
            store.Close();
        }

        [Fact]
        public void GC32IsTheCrc32AndGetAllStoresPairsTypesWithVersions()
        {
            // 0xCBF43926 is the standard CRC-32 check value for the ASCII text "123456789".
            Assert.Equal(0xCBF43926, new DataStore(_file, DataStore.StorageType.Generic).GC32("123456789"));

            List<DataStore.StorageType> types = new List<DataStore.StorageType>();
            List<int> versions = new List<int>();
            DataStore.GetAllStores(types, versions);
            // GetAllStores fills two parallel lists with one entry per StorageType value, putting
            // each type's version at the same index.
            Assert.Equal(Enum.GetValues(typeof(DataStore.StorageType)).Length, types.Count);
            Assert.Equal(103, versions[types.IndexOf(DataStore.StorageType.ReportProfileLI)]);
            Assert.Equal(100, versions[types.IndexOf(DataStore.StorageType.DataStorage)]);
        }
    }
}
