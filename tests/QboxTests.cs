using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Xunit;

namespace QuantumVault.Tests
{
    public class QboxTests
    {
        private static readonly Dictionary<string, string> Sdk = new Dictionary<string, string> {
            { "orgCode", "org" }, { "orgKey", "key" }, { "authCode", "auth" }, { "appId", "YOUR_APP_ID" }, { "qdnsUrl", "https://cmsp.zdxlz.com:8552" } };
        private readonly string root = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"))).FullName;

        private byte[] Seal(byte[] data, string name, string owner, string peer)
        {
            using (Qss qss = new Qss(root, owner, Sdk))
            using (MemoryStream output = new MemoryStream())
            {
                string keyId;
                Func<byte[], byte[]> encrypt = qss.Create(peer, out keyId);
                Qbox.Seal(new MemoryStream(data), output, name, keyId, Guid.NewGuid().ToString(), encrypt);
                return output.ToArray();
            }
        }

        private string Unseal(byte[] package, string account, MemoryStream output)
        {
            using (Qss qss = new Qss(root, account, Sdk))
            {
                MemoryStream input = new MemoryStream(package);
                string keyId = Qbox.Header(input)[1];
                input.Position = 0;
                return Qbox.Unseal(input, output, qss.Query(keyId));
            }
        }

        [Fact]
        public void SealThenUnsealGivesBackNameAndBytes()
        {
            byte[] data = new byte[100000];
            new Random(1).NextBytes(data);
            foreach (byte[] content in new[] { data, new byte[0] })
            {
                MemoryStream output = new MemoryStream();
                Assert.Equal("报告 1.txt", Unseal(Seal(content, "报告 1.txt", "alice", "alice"), "alice", output));
                Assert.Equal(content, output.ToArray());
            }
        }

        [Fact]
        public void OnlyThePeerAccountGetsTheKey()
        {
            byte[] shared = Seal(new byte[] { 1, 2, 3 }, "a.txt", "alice", "bob");
            Assert.Throws<Qss.StatusError>(() => Unseal(shared, "alice", new MemoryStream()));
            Assert.Throws<Qss.StatusError>(() => Unseal(shared, "carol", new MemoryStream()));
            Unseal(shared, "bob", new MemoryStream());
        }

        [Fact]
        public void IntegrityChecksRefuseAlteredPackages()
        {
            byte[] data = new byte[70000];
            byte[] package = Seal(data, "a.txt", "alice", "alice");
            int head = 5 + 16 + 1 + 32 + 4 + 64;
            int name = 1 + 4 + 32 + 32, block = 1 + 4 + 32800 + 32;
            Assert.Equal(head + name + 2 * block + (1 + 4 + 4496 + 32) + 33, package.Length);
            byte[] changed = (byte[])package.Clone(); changed[head + name + 100] ^= 1;
            int first = head + name;
            byte[] removed = package.Take(first).Concat(package.Skip(first + block)).ToArray();
            byte[] repeated = package.Take(first + block).Concat(package.Skip(first)).ToArray();
            foreach (byte[] bad in new[] { changed, removed, repeated, package.Take(package.Length - 1).ToArray(), package.Concat(new byte[] { 0 }).ToArray() })
                Assert.Throws<InvalidDataException>(() => Unseal(bad, "alice", new MemoryStream()));
            foreach (string bad in new[] { "con.txt", "a?.txt", "end.", "" })
                Assert.Throws<InvalidDataException>(() => Seal(data, bad, "alice", "alice"));
        }
    }
}
