using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;

namespace QuantumVault
{
    /// <summary>
    /// One session of the quantum key soft module for one account. Keys never leave this class:
    /// Create and Query hand out only the encrypt or decrypt function, and Dispose wipes the keys
    /// and ends the session.
    /// </summary>
    internal sealed class Qss : IDisposable
    {
        /// <summary>
        /// A non-zero soft-module status; Status keeps the module's own code.
        /// </summary>
        internal sealed class StatusError : Exception
        {
            internal readonly int Status;
            internal StatusError(int status, string message) : base(message + "（状态码 0x" + status.ToString("X8") + "）") { Status = status; }
        }
        [DllImport("qss")]
        private static extern int qss_open(string root, string account, string orgCode, string orgKey, string authCode, string appId, string qdnsUrl, out IntPtr session);
        [DllImport("qss")]
        private static extern int qss_create(IntPtr session, string peer, byte[] keyId, byte[] key);
        [DllImport("qss")]
        private static extern int qss_query(IntPtr session, string keyId, byte[] key);
        [DllImport("qss")]
        private static extern int qss_close(IntPtr session);
        private readonly List<byte[]> keys = new List<byte[]>();
        private IntPtr session;
        internal Qss(string root, string account, Dictionary<string, string> sdk)
        {
            Check(qss_open(root, account, sdk["orgCode"], sdk["orgKey"], sdk["authCode"], sdk["appId"], sdk["qdnsUrl"], out session), "量子密钥软模块未能打开会话。");
        }
        private static void Check(int status, string message) { if (status != 0) throw new StatusError(status, message); }
        internal Func<byte[], byte[]> Create(string peer, out string keyId)
        {
            byte[] id = new byte[129], key = new byte[32];
            keys.Add(key);
            Check(qss_create(session, peer, id, key), "量子密钥软模块未能生成密钥。");
            keyId = Encoding.ASCII.GetString(id, 0, Array.IndexOf(id, (byte)0));
            return data => Apply(key, data, true);
        }
        internal Func<byte[], byte[]> Query(string keyId)
        {
            byte[] key = new byte[32];
            keys.Add(key);
            Check(qss_query(session, keyId, key), "量子密钥软模块未能取得密钥。");
            return data => Apply(key, data, false);
        }
        /// <summary>
        /// AES-256-CBC with PKCS#7 padding and a zero IV: n bytes give whole blocks of at most
        /// n + 16 bytes. The zero IV is safe here because Qbox puts 16 random bytes in front of
        /// every input.
        /// </summary>
        private static byte[] Apply(byte[] key, byte[] data, bool encrypt)
        {
            using (Aes aes = Aes.Create())
            {
                aes.Mode = CipherMode.CBC; aes.Padding = PaddingMode.PKCS7;
                using (ICryptoTransform transform = encrypt ? aes.CreateEncryptor(key, new byte[16]) : aes.CreateDecryptor(key, new byte[16]))
                    return transform.TransformFinalBlock(data, 0, data.Length);
            }
        }
        public void Dispose()
        {
            foreach (byte[] key in keys) Array.Clear(key, 0, key.Length);
            if (session == IntPtr.Zero) return;
            IntPtr open = session; session = IntPtr.Zero;
            Check(qss_close(open), "量子密钥软模块退出失败。");
        }
    }
}
