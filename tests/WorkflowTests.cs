using System;
using System.IO;
using Xunit;

namespace QuantumVault.Tests
{
    /// <summary>
    /// Encrypt, decrypt and share through Workflow, Qss and Storage, with the backend stand-in and
    /// the output folders that Desktop uses.
    /// </summary>
    public class WorkflowTests
    {
        private readonly string root = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"))).FullName;

        private string Run(Business api, string mode, string input, string email = null)
        {
            string destination = Directory.CreateDirectory(Path.Combine(root, api.Account, mode == "share" ? "分享给他人" : mode == "encrypt" ? "我的密文" : "已解密")).FullName;
            return new Workflow(api, root).Run(mode, input, destination, email);
        }

        private string Plain(byte[] data)
        {
            string path = Path.Combine(Directory.CreateDirectory(Path.Combine(root, "in")).FullName, "季度报告.txt");
            File.WriteAllBytes(path, data);
            return path;
        }

        [Fact]
        public void EncryptThenDecryptGivesBackTheFile()
        {
            string email;
            Business api = BackendTests.SignUp(out email);
            byte[] data = new byte[50000];
            new Random(3).NextBytes(data);
            string package = Run(api, "encrypt", Plain(data));
            Assert.True(Workflow.IsPackage(package));
            string plain = Run(api, "decrypt", package);
            Assert.Equal(Path.Combine(root, api.Account, "已解密", "季度报告.txt"), plain);
            Assert.Equal(data, File.ReadAllBytes(plain));
        }

        [Fact]
        public void ShareReachesOnlyTheRecipient()
        {
            string aliceMail, bobMail, carolMail;
            Business alice = BackendTests.SignUp(out aliceMail), bob = BackendTests.SignUp(out bobMail), carol = BackendTests.SignUp(out carolMail);
            byte[] data = { 1, 2, 3, 4 };
            string shared = Run(alice, "share", Plain(data), bobMail);
            Assert.Single(Directory.GetFiles(Path.Combine(root, alice.Account, "分享给他人", "本人密文")));
            Assert.Equal(data, File.ReadAllBytes(Run(bob, "decrypt", shared)));
            Assert.Equal("access_denied", Assert.Throws<ServiceError>(() => Run(alice, "decrypt", shared)).Code);
            Assert.Throws<ArgumentException>(() => Run(alice, "share", Plain(data), aliceMail));
            Assert.Equal("unknown_recipient", Assert.Throws<ServiceError>(() => Run(alice, "share", Plain(data), "nobody@example.com")).Code);
            // A package received from another account can't be shared on.
            Assert.Equal("private_source_required", Assert.Throws<ServiceError>(() => Run(bob, "share", shared, carolMail)).Code);
            Assert.Empty(Directory.GetFiles(Path.Combine(root, bob.Account, "分享给他人")));
        }
    }
}
