using System;
using System.ComponentModel;
using System.IO;
using Xunit;

namespace QuantumVault.Tests
{
    public class StorageTests
    {
        private readonly string folder = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"))).FullName;

        [Fact]
        public void CommitKeepsTheWholeFileAfterANormalWrite()
        {
            string path = Path.Combine(folder, "已解密 文件.bin");
            byte[] data = new byte[200000];
            new Random(2).NextBytes(data);
            Storage.Commit(path, stream => { stream.Write(data, 0, data.Length); Assert.Equal(64, Storage.Digest(stream).Length); });
            Assert.Equal(data, File.ReadAllBytes(path));
        }

        [Fact]
        public void CommitLeavesNothingWhenWriteThrows()
        {
            string path = Path.Combine(folder, "半成品.qbox");
            Assert.Throws<InvalidDataException>(() => Storage.Commit(path, stream => { stream.Write(new byte[4096], 0, 4096); stream.Flush(true); throw new InvalidDataException(); }));
            Assert.False(File.Exists(path));
            Assert.Empty(Directory.GetFileSystemEntries(folder));
        }

        [Fact]
        public void CommitNeverOverwrites()
        {
            string path = Path.Combine(folder, "a.txt");
            File.WriteAllText(path, "old");
            bool called = false;
            Win32Exception error = Assert.Throws<Win32Exception>(() => Storage.Commit(path, stream => called = true));
            Assert.Equal(80, error.NativeErrorCode);
            Assert.False(called);
            Assert.Equal("old", File.ReadAllText(path));
        }
    }
}
