/*
 * Runs the user-facing encrypt, share and decrypt actions using the Business API and Qss key
 * services together with the container and storage helpers. Publishing seals a stream into a new
 * container and registers its file id, recipient and SHA-256 with the server before the file is
 * kept. Opening copies the input to a temp snapshot, gets server authorization for that snapshot's
 * hash, and unseals through Stage. The plaintext is then either saved or republished to a
 * recipient. Failures and successful opens are reported back to the server.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography;

namespace QuantumVault
{
    internal sealed class Workflow
    {
        private readonly Business api;
        private readonly string appDir;

        internal Workflow(Business business, string directory)
        {
            api = business;
            appDir = directory;
        }

        /// <summary>
        /// A file counts as a package either by its .qbox extension or by its first five bytes. A
        /// file shorter than the magic returns false, because ReadByte gives -1.
        /// </summary>
        internal static bool IsPackage(string path)
        {
            if (string.Equals(Path.GetExtension(path), ".qbox", StringComparison.OrdinalIgnoreCase)) return true;
            using (FileStream stream = File.OpenRead(path))
            {
                foreach (byte value in Qbox.Magic)
                    if (stream.ReadByte() != value) return false;
                return true;
            }
        }

        /// <summary>
        /// The output file is named after the new file id, which lets a caller recover the id with
        /// GetFileNameWithoutExtension.
        /// </summary>
        private string Publish(Stream original, string name, string folder, string user, string peer, string source)
        {
            string fileId = Guid.NewGuid().ToString("D");
            string output = Path.Combine(folder, fileId + ".qbox");
            // Everything, including the publish post, runs inside Commit. If sealing or
            // registration throws, the file is still marked delete-on-close and is removed.
            Storage.Commit(output, delegate(FileStream stream)
            {
                using (Qss qss = new Qss(appDir, api.Account, api.Sdk))
                {
                    string keyId;
                    Func<byte[], byte[]> enc = qss.Create(peer, out keyId);
                    Qbox.Seal(original, stream, name, keyId, fileId, enc);
                }
                stream.Flush(true);
                var fields = new Dictionary<string, string> {
                    { "fileId", fileId },
                    { "recipientId", user },
                    { "sha256", Storage.Digest(stream) }
                };
                if (source != null) fields["sourceId"] = source;
                api.Post("publish", fields, true);
            });
            return output;
        }

        /// <summary>
        /// encrypt seals for the current user. share looks up the recipient, rejects sending to
        /// oneself, and either seals a plain file twice or reopens an existing package. decrypt
        /// reopens a package and saves its plaintext.
        /// </summary>
        internal string Run(string action, string input, string folder, string email)
        {
            if (!api.Active) throw new InvalidOperationException("请先登录。");
            if (!Directory.Exists(folder)) throw new DirectoryNotFoundException("请选择已有的输出目录。");
            if (action == "encrypt")
            {
                using (FileStream original = File.OpenRead(input))
                    return Publish(original, Path.GetFileName(input), folder, api.UserId, api.Account, null);
            }

            string user = null, peer = null;
            if (action == "share")
            {
                var recipient = api.Post("recipient", new { email = email }, true);
                user = Business.IdOf(recipient);
                peer = Business.AccountOf(recipient);
                if (user == api.UserId) throw new ArgumentException("请选择另一位已注册的收件人。");
                if (!IsPackage(input))
                {
                    using (FileStream raw = File.OpenRead(input))
                    {
                        string ownerDir = Path.Combine(folder, "本人密文");
                        Directory.CreateDirectory(ownerDir);
                        // A plain file being shared is first sealed for the owner in the 本人密文
                        // subfolder. The recipient package then records that owner package's id as
                        // its source.
                        string ownerPackage = Publish(raw, Path.GetFileName(input), ownerDir, api.UserId, api.Account, null);
                        try
                        {
                            // Seal consumed the stream, so it is rewound before the second publish
                            // reads it again.
                            raw.Position = 0;
                            return Publish(raw, Path.GetFileName(input), folder, user, peer, Path.GetFileNameWithoutExtension(ownerPackage));
                        }
                        catch (Exception exception)
                        {
                            // The owner package stays on disk in this case, and the message gives
                            // its path.
                            throw new IOException("本人密文已保存到 " + ownerPackage + "。分享未完成：" + exception.Message, exception);
                        }
                    }
                }
            }
            else if (action != "decrypt") throw new ArgumentException("未知文件操作。");

            string result = null, keyId = null, fileId = null;
            // A package being shared falls through to here and is re-encrypted for the recipient.
            // Working from a snapshot means the bytes that are hashed, authorized and decrypted
            // are the same bytes.
            using (FileStream snapshot = Storage.Temp())
            {
                using (FileStream source = File.OpenRead(input))
                    source.CopyTo(snapshot);
                string binding = Storage.Digest(snapshot);
                string[] head = Qbox.Header(snapshot);
                fileId = head[0];
                keyId = head[1];
                // Authorization is tied to both the file id from the header and the hash of the
                // exact snapshot.
                api.Post("authorize", new { fileId = fileId, sha256 = binding }, true);
                try
                {
                    // Header left the snapshot just after the key id, but Unseal reads the header
                    // itself, so it must start at 0.
                    snapshot.Position = 0;
                    Storage.Stage(delegate(Stream output)
                    {
                        using (Qss qss = new Qss(appDir, api.Account, api.Sdk))
                            return Qbox.Unseal(snapshot, output, qss.Query(keyId));
                    }, delegate(string name, Stream plain)
                    {
                        if (action == "share")
                        {
                            result = Publish(plain, name, folder, user, peer, fileId);
                        }
                        else
                        {
                            // Accepts only a bare file name, so the restored file cannot land
                            // outside folder. Commit then fails if a file with that name already
                            // exists.
                            if (string.IsNullOrEmpty(name) || name != Path.GetFileName(name) ||
                                name.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0)
                                throw new InvalidDataException("还原文件名无效。");
                            result = Path.Combine(folder, name);
                            Storage.Commit(result, delegate(FileStream dst) { plain.CopyTo(dst); });
                        }
                    });
                }
                catch (Exception ex)
                {
                    // The original exception is rethrown only after the failure report is
                    // acknowledged. If reporting fails, it is wrapped in an IOException with a
                    // note that the audit report was not confirmed.
                    try { api.Post("report", new { fileId = fileId, @event = "failed" }, true); }
                    catch { throw new IOException(ex.Message + " 失败审计上报未确认。", ex); }
                    throw;
                }
            }
            // The file has already been saved by this point, so a failed report raises an error
            // that names its path instead of removing it.
            try { api.Post("report", new { fileId = fileId, @event = "opened" }, true); }
            catch { throw new IOException("文件已保存到 " + result + "，但审计回执未确认。"); }
            return result;
        }
    }
}
