/*
 * Provides file helpers used by the workflow: an atomic-style commit that deletes the target
 * unless writing finishes, self-deleting temp files, SHA-256 digests of whole streams, and a
 * staging round-trip. Stage passes decoded plaintext through a temp file encrypted with a random
 * AES-256 key and IV. It checks an HMAC over that temp file before handing a decrypting stream to
 * the consumer.
 */
using System;
using System.ComponentModel;
using System.IO;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using Microsoft.Win32.SafeHandles;

namespace QuantumVault
{
    internal static class Storage
    {
        /// <summary>
        /// Win32 access rights, creation disposition and attribute values for CreateFileW. The
        /// DELETE right is required to change the delete-on-close disposition later.
        /// </summary>
        private const uint Write = 0x40000000, Read = 0x80000000, Delete = 0x00010000, CreateNew = 1, Normal = 128;
        [DllImport("kernel32", SetLastError = true, CharSet = CharSet.Unicode)]
        private static extern SafeFileHandle CreateFileW(string path, uint access, uint share, IntPtr sa, uint mode, uint flags, IntPtr template);
        [DllImport("kernel32", SetLastError = true)]
        private static extern bool SetFileInformationByHandle(SafeFileHandle file, int info, ref byte data, uint length);
        /// <summary>
        /// Information class 4 is FileDispositionInfo. Setting it to 1 makes the file delete when
        /// the last handle closes, and 0 cancels that.
        /// </summary>
        private static void DeleteOnClose(SafeFileHandle h, bool enabled)
        {
            byte value = enabled ? (byte)1 : (byte)0;
            if (!SetFileInformationByHandle(h, 4, ref value, 1)) throw new Win32Exception(Marshal.GetLastWin32Error());
        }
        /// <summary>
        /// Uses CREATE_NEW with no sharing, so an existing path fails instead of being overwritten.
        /// The file is marked for deletion before write runs and unmarked only after a flush to
        /// disk. If write throws, closing the handle removes the partial file.
        /// </summary>
        internal static void Commit(string path, Action<FileStream> write)
        {
            using (SafeFileHandle h = CreateFileW(path, Read | Write | Delete, 0, IntPtr.Zero, CreateNew, Normal, IntPtr.Zero))
            {
                if (h.IsInvalid) throw new Win32Exception(Marshal.GetLastWin32Error());
                DeleteOnClose(h, true);
                using (FileStream stream = new FileStream(h, FileAccess.ReadWrite))
                {
                    write(stream);
                    stream.Flush(true);
                    DeleteOnClose(h, false);
                }
            }
        }
        /// <summary>
        /// Uses a random name in the user temp folder, opened exclusively. It is deleted when the
        /// stream is disposed.
        /// </summary>
        internal static FileStream Temp()
        {
            string path = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N") + ".tmp");
            return new FileStream(path, FileMode.CreateNew, FileAccess.ReadWrite, FileShare.None, 65536, FileOptions.DeleteOnClose);
        }
        /// <summary>
        /// Rewinds before and after hashing, so callers can read the stream again from the start.
        /// The digest is returned as lowercase hex.
        /// </summary>
        internal static string Digest(Stream input)
        {
            input.Position = 0;
            byte[] hash;
            using (SHA256 sha = SHA256.Create()) hash = sha.ComputeHash(input);
            input.Position = 0;
            return BitConverter.ToString(hash).Replace("-", "").ToLowerInvariant();
        }
        /// <summary>
        /// A write-only pass-through that feeds every written byte into the HMAC before writing it
        /// to the file. The MAC therefore covers exactly the bytes stored on disk.
        /// </summary>
        private sealed class MacWriter : Stream
        {
            private readonly Stream file;
            private readonly HMAC mac;
            internal MacWriter(Stream f, HMAC m) { file = f; mac = m; }
            public override void Write(byte[] b, int o, int n) { mac.TransformBlock(b, o, n, b, o); file.Write(b, o, n); }
            public override void Flush() { file.Flush(); }
            public override bool CanRead { get { return false; } }
            public override bool CanWrite { get { return true; } }
            public override bool CanSeek { get { return false; } }
            public override long Length { get { throw new NotSupportedException(); } }
            public override long Position { get { throw new NotSupportedException(); } set { throw new NotSupportedException(); } }
            public override long Seek(long o, SeekOrigin s) { throw new NotSupportedException(); }
            public override void SetLength(long n) { throw new NotSupportedException(); }
            public override int Read(byte[] b, int o, int n) { throw new NotSupportedException(); }
        }
        // Staging round-trip: decode into an encrypted DeleteOnClose file
        // guarded by a whole-file HMAC, verify the MAC, then decrypt back.
        internal static void Stage(Func<Stream, string> decode, Action<string, Stream> consume)
        {
            using (FileStream tmp = Temp())
            using (Aes aes = Aes.Create())
            using (HMACSHA256 mac = new HMACSHA256())
            {
                // The default HMACSHA256 constructor also generates a random key, so both keys
                // exist only for the duration of this call.
                aes.KeySize = 256; aes.GenerateKey(); aes.GenerateIV();
                byte[] expected;
                string name;
                using (CryptoStream cs = new CryptoStream(new MacWriter(tmp, mac),
                    aes.CreateEncryptor(), CryptoStreamMode.Write))
                {
                    // The closing brace disposes the CryptoStream, which writes the final padded
                    // block through MacWriter. The MAC can only be finalized after that point.
                    name = decode(cs);
                }
                mac.TransformFinalBlock(new byte[0], 0, 0);
                expected = mac.Hash;
                tmp.Position = 0; // MAC verified before any plaintext use
                // Recomputes the MAC over the whole file from position 0 with the same key, and
                // compares every byte before any decryption.
                using (HMACSHA256 check = new HMACSHA256(mac.Key))
                {
                    byte[] actual = check.ComputeHash(tmp);
                    int diff = 0;
                    for (int i = 0; i < actual.Length; i++) diff |= actual[i] ^ expected[i];
                    if (diff != 0) throw new InvalidDataException("临时文件完整性校验失败。");
                }
                tmp.Position = 0;
                using (CryptoStream cs = new CryptoStream(tmp, aes.CreateDecryptor(), CryptoStreamMode.Read))
                    consume(name, cs);
            }
        }
    }
}
