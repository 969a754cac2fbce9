using System;
using System.IO;
using App.Support;
using EvviZa;
using Xunit;

namespace EvviZa.Tests
{
    public class DataStoreTests : IDisposable
    {
        private readonly string _folder = Path.Combine(Path.GetTempPath(), "evviza-ds-" + Guid.NewGuid().ToString("N"));
        private readonly string _file;

        public DataStoreTests()
        {
            Directory.CreateDirectory(_folder);
            _file = Path.Combine(_folder, "store.bin");
        }

        public void Dispose()
        {
            Directory.Delete(_folder, true);
        }

        [Fact]
        public void EncryptedStringsReadBackWithADecryptingStore()
        {
            DataStore writer = new DataStore(_file, DataStore.StorageType.DataStorage);
            writer.SetVec(Common.BuildTokenA(), Common.BuildTokenB(), true);
            Assert.True(writer.Create(true));
            writer.WriteEString("secret value");
            writer.WriteEString(string.Empty);
            writer.Close();

            DataStore reader = new DataStore(_file, DataStore.StorageType.DataStorage);
            reader.SetVec(Common.BuildTokenA(), Common.BuildTokenB(), false);
            Assert.True(reader.Open(), reader.ErrorMessage);
            Assert.Equal("secret value", reader.ReadEString());
            Assert.Equal(string.Empty, reader.ReadEString());
            reader.Close();
        }
    }
}
