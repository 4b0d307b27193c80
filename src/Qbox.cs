/*
 * Reads and writes a sealed container format. The header holds a magic value, a 16-byte file id
 * and an ASCII key id, followed by a framed, encrypted copy of a random 32-byte key. After that
 * come records: one name record ('N'), any number of data records ('D'), and an end record ('E').
 * Each record is followed by a 32-byte HMAC-SHA256 tag that chains from the tag before it, and the
 * chain starts from a MAC over the header bytes. Seal and Unseal rebuild the same header bytes and
 * record bytes, so any change to the header, the records or their order breaks the chain.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;

namespace QuantumVault
{
    internal static class Qbox
    {
        /// <summary>
        /// Written as the first five bytes of every container. Header checks them, and
        /// Workflow.IsPackage uses them to recognise a container by its content.
        /// </summary>
        internal static readonly byte[] Magic = { 81, 66, 79, 88, 1 };
        /// <summary>
        /// No byte order mark, and it throws on invalid sequences. A name that cannot round-trip
        /// through UTF-8 therefore raises an exception instead of being silently replaced.
        /// </summary>
        private static readonly UTF8Encoding Utf8 = new UTF8Encoding(false, true);
        private const int Block = 32768;

        /// <summary>
        /// Every format, length and tag failure in this class raises this same exception, so a
        /// caller cannot tell which check failed.
        /// </summary>
        private static InvalidDataException Invalid() { return new InvalidDataException("文件格式或完整性校验失败。"); }

        /// <summary>
        /// Loops because Stream.Read may return fewer bytes than asked. Reaching end of stream
        /// before size bytes arrive is treated as a corrupt file, not a short read.
        /// </summary>
        private static byte[] Take(Stream input, int size)
        {
            byte[] data = new byte[size];
            int offset = 0;
            while (offset < size)
            {
                int n = input.Read(data, offset, size - offset);
                if (n == 0) throw Invalid();
                offset += n;
            }
            return data;
        }

        /// <summary>
        /// ORs together the XOR of every byte pair instead of returning at the first mismatch, so
        /// the whole array is always scanned once the lengths match.
        /// </summary>
        private static bool Equal(byte[] a, byte[] b)
        {
            if (a.Length != b.Length) return false;
            int diff = 0;
            for (int i = 0; i < a.Length; i++) diff |= a[i] ^ b[i];
            return diff == 0;
        }

        private static byte[] Join(params byte[][] parts)
        {
            using (MemoryStream output = new MemoryStream())
            {
                foreach (byte[] part in parts) output.Write(part, 0, part.Length);
                return output.ToArray();
            }
        }

        private static void Write(Stream target, byte[] data) { target.Write(data, 0, data.Length); }

        /// <summary>
        /// Prefixes a 4-byte big-endian length. For example, 48 bytes of data get the prefix 00 00
        /// 00 30.
        /// </summary>
        private static byte[] Frame(byte[] data)
        {
            int length = data.Length;
            return Join(new byte[] { (byte)(length >> 24), (byte)(length >> 16), (byte)(length >> 8), (byte)length }, data);
        }

        /// <summary>
        /// Accepts only lengths that are multiples of 16, from 16 up to maximum. The callers'
        /// maxima (64, 288, 32800) match the largest ciphertext Protected lets through for a
        /// 32-byte key, a 255-byte name and a full block.
        /// </summary>
        private static byte[] ReadFrame(Stream input, int maximum)
        {
            byte[] prefix = Take(input, 4);
            long length = ((long)prefix[0] << 24) | ((long)prefix[1] << 16) | ((long)prefix[2] << 8) | prefix[3];
            if (length < 16 || length > maximum || length % 16 != 0) throw Invalid();
            return Take(input, (int)length);
        }

        /// <summary>
        /// Rejects names that are empty, longer than 255 UTF-8 bytes, end in a dot or space,
        /// contain reserved or control characters, or whose part before the first dot is a reserved
        /// device name. For example, "con.txt" gives "con" and is rejected.
        /// </summary>
        private static string CheckName(string name)
        {
            if (string.IsNullOrEmpty(name) || Utf8.GetByteCount(name) > 255 || name.EndsWith(".", StringComparison.Ordinal) || name.EndsWith(" ", StringComparison.Ordinal) ||
                name.IndexOfAny("<>:\"/\\|?*".ToCharArray()) >= 0 || Array.Exists(name.ToCharArray(), delegate(char x) { return x < 32; }) ||
                Regex.IsMatch(name.Split('.')[0].TrimEnd(' '), "^(CON|PRN|AUX|NUL|COM[1-9¹²³]|LPT[1-9¹²³])$", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant))
                throw Invalid();
            return name;
        }

        /// <summary>
        /// The GUID's hex digits are stored in textual order, not in Guid.ToByteArray order. For
        /// example, an id starting "00112233-" yields raw bytes 00 11 22 33. The key id must be 1
        /// to 128 printable ASCII characters, which fit in the single length byte.
        /// </summary>
        private static byte[] Head(string id, string keyId)
        {
            if (string.IsNullOrEmpty(keyId) || keyId.Length > 128 ||
                Array.Exists(keyId.ToCharArray(), delegate(char c) { return c < 33 || c > 126; })) throw Invalid();
            string hex = Guid.ParseExact(id, "D").ToString("N");
            byte[] raw = new byte[16];
            for (int i = 0; i < raw.Length; i++) raw[i] = Convert.ToByte(hex.Substring(i * 2, 2), 16);
            return Join(Magic, raw, new byte[] { (byte)keyId.Length }, Encoding.ASCII.GetBytes(keyId));
        }

        /// <summary>
        /// Reverses Head and leaves the stream positioned just after the key id, which is where the
        /// framed encrypted key begins.
        /// </summary>
        internal static string[] Header(Stream input)
        {
            if (!Equal(Take(input, Magic.Length), Magic)) throw Invalid();
            string fileId = Guid.ParseExact(BitConverter.ToString(Take(input, 16)).Replace("-", ""), "N").ToString("D");
            int length = input.ReadByte(); if (length < 1 || length > 128) throw Invalid();
            byte[] keyBytes = Take(input, length); if (Array.Exists(keyBytes, delegate(byte c) { return c < 33 || c > 126; })) throw Invalid();
            return new[] { fileId, Encoding.ASCII.GetString(keyBytes) };
        }

        /// <summary>
        /// Puts 16 random bytes in front of the first size bytes of data before calling encrypt,
        /// and wipes that combined buffer whatever the outcome. The ciphertext length limit of size
        /// + 32 keeps the output within the ReadFrame maxima.
        /// </summary>
        private static byte[] Protected(RandomNumberGenerator rng, Func<byte[], byte[]> encrypt, byte[] data, int size)
        {
            byte[] plain = new byte[16 + size], nonce = new byte[16];
            rng.GetBytes(nonce);
            Buffer.BlockCopy(nonce, 0, plain, 0, 16);
            Buffer.BlockCopy(data, 0, plain, 16, size);
            try
            {
                byte[] ciphertext = encrypt(plain);
                if (ciphertext == null || ciphertext.Length < 16 || ciphertext.Length > size + 32 || ciphertext.Length % 16 != 0) throw Invalid();
                return ciphertext;
            }
            finally { Array.Clear(plain, 0, plain.Length); }
        }

        /// <summary>
        /// An 'E' record is just the kind byte, with no frame. The returned tag becomes the
        /// previous value for the next record.
        /// </summary>
        private static byte[] Emit(Stream dst, HMAC mac, byte[] previous, byte kind, byte[] ciphertext)
        {
            byte[] record = ciphertext == null ? new[] { kind } : Join(new[] { kind }, Frame(ciphertext));
            byte[] tag = mac.ComputeHash(Join(previous, record)); // tag = HMAC-SHA256(previous-tag || record), key=key
            Write(dst, record); Write(dst, tag);
            return tag;
        }

        /// <summary>
        /// Order matters: the header and encrypted key are written first, the chain is seeded with
        /// the MAC of exactly those bytes, then the name, the data in 32768-byte blocks, and
        /// finally 'E'. The random key is both the encrypted payload and the HMAC key, and it is
        /// wiped in the finally.
        /// </summary>
        internal static void Seal(Stream src, Stream dst, string name, string keyId, string fileId, Func<byte[], byte[]> encrypt)
        {
            byte[] nameBytes = Utf8.GetBytes(CheckName(name));
            byte[] key = new byte[32];
            byte[] block = new byte[Block];
            using (RandomNumberGenerator rng = RandomNumberGenerator.Create())
            {
                rng.GetBytes(key);
                try
                {
                    byte[] head = Join(Head(fileId, keyId), Frame(Protected(rng, encrypt, key, key.Length)));
                    Write(dst, head);
                    using (HMACSHA256 mac = new HMACSHA256(key))
                    {
                        byte[] previous = Emit(dst, mac, mac.ComputeHash(head), (byte)'N', Protected(rng, encrypt, nameBytes, nameBytes.Length));
                        int n;
                        while ((n = src.Read(block, 0, block.Length)) != 0) previous = Emit(dst, mac, previous, (byte)'D', Protected(rng, encrypt, block, n));
                        Emit(dst, mac, previous, (byte)'E', null);
                    }
                }
                finally { Array.Clear(key, 0, key.Length); Array.Clear(block, 0, block.Length); }
            }
        }

        internal static string Unseal(Stream src, Stream dst, Func<byte[], byte[]> decrypt)
        {
            string[] head = Header(src);
            // The decrypted key record must be exactly 48 bytes: the 16-byte random prefix from
            // Protected, which is dropped, followed by the 32-byte key.
            byte[] protectedKey = ReadFrame(src, 64), plain = decrypt(protectedKey);
            if (plain == null || plain.Length != 48) throw Invalid();
            byte[] key = new byte[32];
            Buffer.BlockCopy(plain, 16, key, 0, 32);
            Array.Clear(plain, 0, plain.Length);
            try
            {
                using (HMACSHA256 mac = new HMACSHA256(key))
                {
                    // Rebuilds the header bytes from the parsed fields rather than reusing what
                    // was read. This works because Head is deterministic for the same id and key
                    // id.
                    byte[] previous = mac.ComputeHash(Join(Head(head[0], head[1]), Frame(protectedKey)));
                    string name = null;
                    for (;;)
                    {
                        // The first record must be 'N'. After that only 'D' or 'E' are allowed, so
                        // a second name, a missing name or end of stream (-1) all fail.
                        int kind = src.ReadByte(); if (name == null ? kind != 'N' : (kind != 'E' && kind != 'D')) throw Invalid();
                        byte[] ciphertext = kind == 'E' ? null : ReadFrame(src, kind == 'N' ? 288 : 32800);
                        byte[] record = ciphertext == null ? new[] { (byte)kind } : Join(new[] { (byte)kind }, Frame(ciphertext));
                        previous = mac.ComputeHash(Join(previous, record));
                        // Each record's tag is checked before its ciphertext is decrypted. Data is
                        // written to dst record by record, so blocks from an earlier record are
                        // already in dst when a later record fails.
                        if (!Equal(previous, Take(src, 32))) throw Invalid();
                        // Bytes after the end record are rejected, so both truncation and appended
                        // data are detected.
                        if (kind == 'E') { if (src.ReadByte() != -1) throw Invalid(); return name; }
                        byte[] block = decrypt(ciphertext);
                        if (block == null || block.Length <= 16 || block.Length > 32784) throw Invalid();
                        try { if (kind == 'N') name = CheckName(Utf8.GetString(block, 16, block.Length - 16)); else dst.Write(block, 16, block.Length - 16); }
                        finally { Array.Clear(block, 0, block.Length); }
                    }
                }
            }
            finally { Array.Clear(key, 0, key.Length); }
        }
    }
}
