/*
 * Encrypts database snapshots into one file and restores them only after checking. Export copies
 * the live database to a temporary file, derives 64 key bytes from the password and a fresh salt,
 * and writes the header and encrypted body to a partial file. It then appends the HMAC tag and
 * moves the partial file over the target. Restore checks the length and magic, derives the same
 * keys from the stored salt and compares tags before decrypting anything. It then runs SQLite's
 * integrity check and only after that swaps the result in. Both methods check the password first
 * and clear the key bytes in their finally blocks.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using Microsoft.Data.Sqlite;
using Obledex.Storage;

namespace billiard
{
    /// <summary>
    /// Encrypted backups in the layout RecoveryCrypto.RewrapBackup reads: "KARENBK2", salt (16),
    /// IV (16), the 64 key bytes wrapped with the embedded public key (256), the database under
    /// AES-256-CBC with the first 32 key bytes, and an HMAC-SHA256 under the last 32 over all
    /// before it.
    /// </summary>
    static class SecureBackup
    {
        /// <summary>
        /// Eight ASCII bytes; Restore rejects any file whose first eight bytes differ.
        /// </summary>
        const string Magic = "KARENBK2";

        /// <summary>
        /// Raised by DatabaseBackupForm during a restore; the licence timer and automatic backup
        /// wait while it is set.
        /// </summary>
        internal static volatile bool Restoring;

        internal static void Password(string password)
        {
            // Accepts 12 to 1024 characters and rejects null; both entry points call it before
            // touching any file.
            if (password == null || password.Length < 12 || password.Length > 1024)
                throw new InvalidOperationException("رمز پشتیبان باید حداقل ۱۲ و حداکثر ۱۰۲۴ نویسه باشد.");
        }

        static byte[] Keys(string password, byte[] salt)
        {
            // PBKDF2 is deterministic, so the same password and salt always give the same 64
            // bytes. This is how Restore rebuilds the keys from the salt stored in the header, and
            // why the iteration count and hash must never differ between Export and Restore.
            using (var kdf = new Rfc2898DeriveBytes(password, salt, 600000, HashAlgorithmName.SHA256)) return kdf.GetBytes(64);
        }

        /// <summary>
        /// The snapshot is an online backup of the live database, so it is consistent while the
        /// program keeps writing.
        /// </summary>
        internal static void Export(string database, string target, string password)
        {
            Password(password);
            // A full path puts the partial file in the target's folder, so the final Replace or
            // Move stays within one volume.
            target = Path.GetFullPath(target);
            string snapshot = Path.Combine(Path.GetTempPath(), "billiard-snapshot-" + Guid.NewGuid().ToString("N") + ".db");
            // The random suffix keeps two exports from sharing a partial file, and CreateNew below
            // fails rather than overwrite one.
            string partial = target + "." + Guid.NewGuid().ToString("N") + ".partial";
            byte[] keys = null;
            try
            {
                using (var source = new SQLiteConnection("Data Source=" + Path.GetFullPath(database)))
                using (var copy = new SQLiteConnection("Data Source=" + snapshot + ";Pooling=False"))
                {
                    // Passing -1 pages copies the whole database at once; Pooling=False means the
                    // snapshot file is released when the connection is disposed, so the finally
                    // block can delete it.
                    source.Open(); copy.Open(); source.BackupDatabase(copy, "main", "main", -1, null, 0);
                }
                byte[] salt = RecoveryCrypto.Random(16), iv = RecoveryCrypto.Random(16);
                keys = Keys(password, salt);
                byte[] wrapped = RecoveryCrypto.Wrap(keys, RecoveryCrypto.PublicKey);
                // The header reserves exactly 256 bytes for the wrapped keys, so any other length
                // would shift every offset Restore uses.
                if (wrapped.Length != 256) throw new CryptographicException();
                using (var output = new FileStream(partial, FileMode.CreateNew, FileAccess.Write, FileShare.None))
                {
                    output.Write(Encoding.ASCII.GetBytes(Magic), 0, 8);
                    output.Write(salt, 0, 16); output.Write(iv, 0, 16); output.Write(wrapped, 0, 256);
                    using (Aes aes = RecoveryCrypto.AesFor(keys, iv))
                    using (var writer = new CryptoStream(output, aes.CreateEncryptor(), CryptoStreamMode.Write, true))
                    using (var input = File.OpenRead(snapshot))
                    {
                        // The CryptoStream leaves output open, so output can still be flushed to
                        // disk after the final cipher block is written.
                        input.CopyTo(writer); writer.FlushFinalBlock();
                    }
                    output.Flush(true);
                }
                // The tag covers every byte written so far, from the magic through the ciphertext.
                byte[] tag = RecoveryCrypto.Tag(partial, new FileInfo(partial).Length, keys);
                using (var output = new FileStream(partial, FileMode.Append, FileAccess.Write, FileShare.None)) { output.Write(tag, 0, 32); output.Flush(true); }
                // The target is touched only once the file is complete; until then a failure
                // leaves any old backup in place.
                if (File.Exists(target)) File.Replace(partial, target, null); else File.Move(partial, target);
            }
            finally
            {
                if (keys != null) Array.Clear(keys, 0, keys.Length);
                // On success the partial file has been renamed away, so this deletes only a
                // leftover from a failure.
                if (File.Exists(partial)) File.Delete(partial);
                if (File.Exists(snapshot)) File.Delete(snapshot);
            }
        }

        /// <summary>
        /// Nothing changes until the file's layout, tag and integrity check pass. The current
        /// database is kept beside it as database.before-restore-time.bak.
        /// </summary>
        internal static void Restore(string path, string database, string password)
        {
            Password(password);
            database = Path.GetFullPath(database);
            string restored = database + "." + Guid.NewGuid().ToString("N") + ".restore";
            byte[] keys = null;
            try
            {
                using (var source = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read))
                {
                    long length = source.Length;
                    // A file needs 328 bytes of header and tag plus whole 16-byte blocks, at least
                    // 48 of them: 4424 bytes (328 + 4096) passes and 4430 fails.
                    if (length < 376 || (length - 328) % 16 != 0 || Encoding.ASCII.GetString(RecoveryCrypto.Read(source, 8)) != Magic)
                        throw new InvalidOperationException("فایل پشتیبان معتبر نیست.");
                    byte[] salt = RecoveryCrypto.Read(source, 16), iv = RecoveryCrypto.Read(source, 16);
                    keys = Keys(password, salt);
                    source.Position = length - 32;
                    byte[] stored = RecoveryCrypto.Read(source, 32), calculated = RecoveryCrypto.Tag(path, length - 32, keys);
                    int difference = 0;
                    // The OR of XORs visits all 32 bytes with no early exit, so the time taken
                    // does not depend on where the tags differ.
                    for (int i = 0; i < 32; i++) difference |= stored[i] ^ calculated[i];
                    if (difference != 0) throw new InvalidOperationException("رمز پشتیبان اشتباه است یا فایل تغییر کرده است.");
                    // Skips the magic, salt, IV and wrapped keys (296 bytes); a password restore
                    // never reads the wrapped keys.
                    source.Position = 8 + 32 + 256;
                    using (Aes aes = RecoveryCrypto.AesFor(keys, iv))
                    using (var output = new FileStream(restored, FileMode.CreateNew, FileAccess.Write, FileShare.None))
                    using (var writer = new CryptoStream(output, aes.CreateDecryptor(), CryptoStreamMode.Write))
                    {
                        // Copies in 64 KiB pieces; for example, 150000 bytes of ciphertext go as
                        // 65536, 65536 and 18928.
                        for (long remain = length - 328; remain > 0;)
                        {
                            byte[] block = RecoveryCrypto.Read(source, (int)Math.Min(65536, remain));
                            writer.Write(block, 0, block.Length); remain -= block.Length;
                        }
                    }
                }
                using (var check = new SQLiteConnection("Data Source=" + restored + ";Pooling=False"))
                {
                    check.Open();
                    using (var command = new SQLiteCommand("PRAGMA integrity_check", check))
                        if (Convert.ToString(command.ExecuteScalar()) != "ok") throw new InvalidOperationException("پایگاه‌داده داخل پشتیبان سالم نیست.");
                }
                // Pooled connections to the live database would keep its file open and make the
                // Replace below fail.
                SqliteConnection.ClearAllPools();
                // The timestamp, down to milliseconds, keeps repeated restores from overwriting an
                // earlier safety copy.
                if (File.Exists(database)) File.Replace(restored, database, database + ".before-restore-" + DateTime.Now.ToString("yyyyMMddHHmmssfff") + ".bak");
                else File.Move(restored, database);
            }
            finally
            {
                if (keys != null) Array.Clear(keys, 0, keys.Length);
                // Deleted only when a check or the swap failed; after success the file has already
                // been renamed into place.
                if (File.Exists(restored)) File.Delete(restored);
            }
        }
    }
}
