/*
 * Implements a support-assisted recovery flow for the admin account and a way to re-key encrypted
 * backup files. AdminRecovery.Request stores one pending challenge in the database.
 * AdminRecovery.Reset accepts a token only if RecoveryCrypto.Verify accepts it for that challenge;
 * Sign produces SHA-256 RSA signatures over the same normalized challenge text. Reset then
 * confirms the challenge is still the stored one and under 48 hours old, sets the new admin
 * password, and deletes the challenge so it works once. RewrapBackup uses the private key to
 * unwrap a backup's data keys, checks its HMAC, and writes a copy encrypted under keys derived
 * from a new password.
 */
using System;
using System.IO;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using System.Windows.Forms;

namespace billiard
{
    /// <summary>
    /// Static helpers for RSA key wrapping, challenge signing, exact-length stream reads, and AES
    /// and HMAC setup. They work over a 64-byte key block whose first 32 bytes are the AES key and
    /// last 32 the HMAC key.
    /// </summary>
    internal static class RecoveryCrypto
    {
        /// <summary>
        /// Reads the RSA public key XML from an embedded resource on every access; Verify and
        /// RewrapBackup both use it.
        /// </summary>
        internal static string PublicKey
        {
            get
            {
                using (Stream s = Assembly.GetExecutingAssembly()
                    .GetManifestResourceStream("billiard.LicensePublicKey.xml"))
                using (StreamReader r = new StreamReader(s)) return r.ReadToEnd();
            }
        }
        /// <summary>
        /// Encrypts secret with the RSA key in xml using OAEP padding (the true argument). With a
        /// 2048-bit key the result is 256 bytes, which RewrapBackup checks.
        /// </summary>
        internal static byte[] Wrap(byte[] secret, string xml)
        {
            using (RSACryptoServiceProvider rsa = new RSACryptoServiceProvider())
            {
                // PersistKeyInCsp = false keeps the imported key from being saved in a key
                // container when the provider is disposed.
                rsa.PersistKeyInCsp = false; rsa.FromXmlString(xml);
                return rsa.Encrypt(secret, true);
            }
        }
        /// <summary>
        /// Reverses Wrap; xml must contain the private key, and the call throws
        /// CryptographicException if the padding does not check out.
        /// </summary>
        internal static byte[] Unwrap(byte[] secret, string xml)
        {
            using (RSACryptoServiceProvider rsa = new RSACryptoServiceProvider())
            {
                rsa.PersistKeyInCsp = false; rsa.FromXmlString(xml);
                return rsa.Decrypt(secret, true);
            }
        }
        internal static string Sign(string challenge, string xml)
        {
            // CRLF-to-LF and Trim make the signed bytes the same as those Verify and Reset
            // compute, even after a Windows text box or the clipboard has changed the line breaks.
            challenge = (challenge ?? "").Replace("\r\n", "\n").Trim();
            // Only text with the expected first line and at most 2048 characters after
            // normalization is signed; anything else throws with a localized message.
            if (!challenge.StartsWith("OBLEDEX-ADMIN-RESET-1\n", StringComparison.Ordinal) ||
                challenge.Length > 2048) throw new InvalidOperationException("درخواست بازیابی مدیر معتبر نیست.");
            using (RSACryptoServiceProvider rsa = new RSACryptoServiceProvider())
            {
                rsa.PersistKeyInCsp = false; rsa.FromXmlString(xml);
                return Convert.ToBase64String(rsa.SignData(
                    Encoding.UTF8.GetBytes(challenge), CryptoConfig.MapNameToOID("SHA256")));
            }
        }
        /// <summary>
        /// Applies the same normalization as Sign before passing the bytes, the token and the
        /// embedded public key to OnlineServices.Verify.
        /// </summary>
        internal static bool Verify(string challenge, string token)
        {
            challenge = (challenge ?? "").Replace("\r\n", "\n").Trim();
            return OnlineServices.Verify(Encoding.UTF8.GetBytes(challenge), token, PublicKey);
        }
        /// <summary>
        /// Stream.Read may return fewer bytes than asked, so this loops until count bytes arrive. A
        /// return of zero ends the loop, and a short result throws InvalidDataException.
        /// </summary>
        internal static byte[] Read(Stream stream, int count)
        {
            byte[] data = new byte[count]; int done = 0;
            while (done < count)
            {
                int n = stream.Read(data, done, count - done);
                if (n <= 0) break; done += n;
            }
            if (done != count) throw new InvalidDataException("فایل ناقص است.");
            return data;
        }
        /// <summary>
        /// Fills size bytes from the system cryptographic random generator; used for the new salt
        /// and IV.
        /// </summary>
        internal static byte[] Random(int size)
        {
            byte[] b = new byte[size];
            using (RandomNumberGenerator rng = RandomNumberGenerator.Create()) rng.GetBytes(b);
            return b;
        }
        /// <summary>
        /// keys must hold at least 32 bytes, and the temporary key array is cleared after
        /// assignment. The caller disposes the returned Aes, which keeps the library defaults of
        /// CBC with PKCS7 padding.
        /// </summary>
        internal static Aes AesFor(byte[] keys, byte[] iv)
        {
            Aes aes = Aes.Create(); byte[] key = new byte[32];
            Array.Copy(keys, key, 32); aes.Key = key; Array.Clear(key, 0, 32); aes.IV = iv; return aes;
        }
        /// <summary>
        /// Computes HMAC-SHA256 over the first length bytes of the file at path, keyed with bytes
        /// 32 to 63 of keys. A file shorter than length throws EndOfStreamException, and the key
        /// copy is cleared even on failure.
        /// </summary>
        internal static byte[] Tag(string path, long length, byte[] keys)
        {
            byte[] auth = new byte[32]; Array.Copy(keys, 32, auth, 0, 32);
            try
            {
                using (HMACSHA256 hmac = new HMACSHA256(auth))
                using (FileStream input = File.OpenRead(path))
                {
                    byte[] buffer = new byte[65536];
                    while (length > 0)
                    {
                        // Reads no more than the remaining count, so bytes beyond length, such as
                        // a trailing tag, are never hashed.
                        int n = input.Read(buffer, 0, (int)Math.Min(buffer.Length, length));
                        if (n == 0) throw new EndOfStreamException();
                        hmac.TransformBlock(buffer, 0, n, null, 0); length -= n;
                    }
                    hmac.TransformFinalBlock(new byte[0], 0, 0);
                    return hmac.Hash;
                }
            }
            finally { Array.Clear(auth, 0, 32); }
        }
        /// <summary>
        /// File layout read and written here: an 8-byte "KARENBK2" marker, 16-byte salt, 16-byte
        /// IV, the 256-byte RSA-wrapped 64-byte key block, the AES ciphertext, then a 32-byte HMAC
        /// over everything before it. The fixed overhead is therefore 8+16+16+256+32 = 328 bytes.
        /// </summary>
        internal static void RewrapBackup(string input, string output, string newPassword, string privateXml)
        {
            // Rejects a missing password or a length outside 12 to 1024 before any file is
            // touched.
            if (newPassword == null || newPassword.Length < 12 || newPassword.Length > 1024)
                throw new InvalidOperationException("رمز جدید حداقل ۱۲ و حداکثر ۱۰۲۴ نویسه باشد.");
            // Paths are made absolute so that the same file named two ways is caught by the
            // comparison; case is ignored as in Windows file names.
            input = Path.GetFullPath(input); output = Path.GetFullPath(output);
            if (string.Equals(input, output, StringComparison.OrdinalIgnoreCase) ||
                !output.EndsWith(".karenbackup", StringComparison.OrdinalIgnoreCase))
                throw new InvalidOperationException("یک فایل جدید با پسوند .karenbackup انتخاب کنید.");
            // Output is written first to a uniquely named partial file next to the target, so a
            // failed run never leaves a half-written backup under the final name; the finally
            // block removes it.
            string partial = output + "." + Guid.NewGuid().ToString("N") + ".partial";
            byte[] old = null; byte[] target = null;
            try
            {
                using (FileStream src = new FileStream(input, FileMode.Open, FileAccess.Read, FileShare.Read))
                {
                    long length = src.Length;
                    // Requires at least 376 bytes (328 of overhead plus 48 of ciphertext), a
                    // ciphertext length that is a multiple of the 16-byte AES block, and the
                    // marker. Example: a 1,000-byte file leaves 672 bytes, which is 42 blocks, so
                    // it passes.
                    if (length < 376 || (length - 328) % 16 != 0 ||
                        Encoding.ASCII.GetString(Read(src, 8)) != "KARENBK2")
                        throw new InvalidOperationException("این فایل پشتیبان قدیمی یا نامعتبر است و بازیابی مالک را پشتیبانی نمی‌کند.");
                    // The old salt is skipped: the keys come from the RSA-wrapped block, not from
                    // the old password.
                    Read(src, 16);
                    byte[] oldIv = Read(src, 16);
                    // Unwrapping with the private key recovers the 64-byte key block without the
                    // old password; any other length is treated as a wrong key.
                    old = Unwrap(Read(src, 256), privateXml);
                    if (old.Length != 64) throw new CryptographicException();
                    // The tag is checked before decrypting: the stored tag is the last 32 bytes,
                    // and the HMAC is recomputed over all bytes before it with the recovered key.
                    src.Position = length - 32;
                    byte[] oldTag = Read(src, 32); byte[] calculated = Tag(input, length - 32, old);
                    // ORs every byte difference instead of returning at the first mismatch, so all
                    // 32 bytes are always examined.
                    int diff = 0;
                    for (int i = 0; i < 32; i++) diff |= calculated[i] ^ oldTag[i];
                    if (diff != 0) throw new CryptographicException("فایل تغییر کرده یا کلید نامعتبر است.");
                    // Fresh salt and IV, then PBKDF2-SHA256 with 600,000 iterations turns the new
                    // password into a new 64-byte key block.
                    byte[] salt = Random(16), iv = Random(16);
                    using (Rfc2898DeriveBytes kdf = new Rfc2898DeriveBytes(newPassword, salt, 600000,
                        HashAlgorithmName.SHA256)) target = kdf.GetBytes(64);
                    // The new key block is wrapped with the embedded public key, so the
                    // private-key holder can later recover this backup the same way.
                    byte[] wrapped = Wrap(target, PublicKey);
                    if (wrapped.Length != 256) throw new CryptographicException();
                    // CreateNew fails if the partial name already exists, rather than overwriting
                    // it.
                    using (FileStream dest = new FileStream(partial, FileMode.CreateNew,
                        FileAccess.Write, FileShare.None))
                    {
                        dest.Write(Encoding.ASCII.GetBytes("KARENBK2"), 0, 8);
                        dest.Write(salt, 0, 16); dest.Write(iv, 0, 16); dest.Write(wrapped, 0, 256);
                        // Seeks past the marker, salt, IV and wrapped key (8+32+256 = 296 bytes)
                        // to the start of the old ciphertext.
                        src.Position = 8 + 32 + 256;
                        // The encrypting CryptoStream is opened with leaveOpen true, so dest stays
                        // usable for the Flush(true) after the stream is disposed.
                        using (Aes from = AesFor(old, oldIv)) using (Aes to = AesFor(target, iv))
                        using (CryptoStream writer = new CryptoStream(dest, to.CreateEncryptor(), CryptoStreamMode.Write, true))
                        using (ICryptoTransform decryptor = from.CreateDecryptor())
                        {
                            // The ciphertext is the file minus the 328 bytes of header and tag.
                            // Chunks are 65536 bytes, a multiple of 16, and the total is
                            // block-aligned, so every chunk passed to TransformBlock holds whole
                            // blocks.
                            byte[] read = new byte[65536]; long remain = length - 328;
                            while (remain > 0)
                            {
                                int n = (int)Math.Min(read.Length, remain);
                                byte[] encrypted = Read(src, n); remain -= n;
                                // Only the last chunk goes through TransformFinalBlock, which
                                // strips the old padding and throws if it is invalid.
                                if (remain == 0)
                                {
                                    byte[] final = decryptor.TransformFinalBlock(encrypted, 0, n);
                                    writer.Write(final, 0, final.Length); Array.Clear(final, 0, final.Length);
                                }
                                else
                                {
                                    // Decrypted output reuses the read buffer, because the
                                    // ciphertext sits in the separate array returned by Read.
                                    // written can be less than n because the decryptor may hold
                                    // back a block until the final call. Plaintext is cleared
                                    // after each write.
                                    int written = decryptor.TransformBlock(encrypted, 0, n, read, 0);
                                    writer.Write(read, 0, written); Array.Clear(read, 0, read.Length);
                                }
                            }
                            // Adds the new padding and writes the last encrypted block.
                            writer.FlushFinalBlock();
                        }
                        // Flush(true) pushes the data to disk before the tag pass re-reads the
                        // file.
                        dest.Flush(true);
                    }
                    // The new tag covers every byte now in the partial file, matching the layout
                    // in which the HMAC covers everything but the trailing 32 bytes.
                    byte[] newTag = Tag(partial, new FileInfo(partial).Length, target);
                    using (FileStream dest = new FileStream(partial, FileMode.Append, FileAccess.Write,
                        FileShare.None))
                    {
                        dest.Write(newTag, 0, 32); dest.Flush(true);
                    }
                    // File.Replace swaps in an existing output file; otherwise Move renames. After
                    // either step the partial file is gone, so the finally block finds nothing to
                    // delete.
                    if (File.Exists(output)) File.Replace(partial, output, null); else File.Move(partial, output);
                }
            }
            finally
            {
                // Clears both key blocks and removes a leftover partial file whether the method
                // succeeds or throws.
                if (old != null) Array.Clear(old, 0, old.Length);
                if (target != null) Array.Clear(target, 0, target.Length);
                if (File.Exists(partial)) File.Delete(partial);
            }
        }
    }

    /// <summary>
    /// Keeps at most one pending recovery challenge in the database, and applies an admin password
    /// reset once a token for it is accepted.
    /// </summary>
    internal static class AdminRecovery
    {
        /// <summary>
        /// Creates the challenge table, whose CHECK(id=1) allows at most one row, and the recovery
        /// log table. IF NOT EXISTS makes repeated calls harmless.
        /// </summary>
        internal static void EnsureSchema(string connection)
        {
            using (Obledex.Storage.SQLiteConnection c = new Obledex.Storage.SQLiteConnection(connection))
            {
                c.Open();
                using (Obledex.Storage.SQLiteCommand cmd = new Obledex.Storage.SQLiteCommand(
                    "CREATE TABLE IF NOT EXISTS support_admin_reset(id INTEGER PRIMARY KEY CHECK(id=1),challenge TEXT NOT NULL,created TEXT NOT NULL);" +
                    "CREATE TABLE IF NOT EXISTS support_recovery_log(id INTEGER PRIMARY KEY AUTOINCREMENT,event_date TEXT NOT NULL,action TEXT NOT NULL)", c))
                    cmd.ExecuteNonQuery();
            }
        }
        /// <summary>
        /// Returns the pending challenge if it was created less than 48 hours ago; otherwise it
        /// generates and stores a new one. All of this runs inside one transaction.
        /// </summary>
        internal static string Request(string connection)
        {
            Licensing.Demand();
            EnsureSchema(connection);
            using (Obledex.Storage.SQLiteConnection c = new Obledex.Storage.SQLiteConnection(connection))
            {
                c.Open(); using (Obledex.Storage.SQLiteTransaction tr = c.BeginTransaction())
                {
                    // The reader's using covers only the if statement, so the reader is closed
                    // before the insert on the same connection.
                    using (Obledex.Storage.SQLiteCommand read = new Obledex.Storage.SQLiteCommand("SELECT challenge,created FROM support_admin_reset WHERE id=1", c, tr))
                    using (Microsoft.Data.Sqlite.SqliteDataReader r = read.ExecuteReader())
                        if (r.Read())
                        {
                            DateTime created = DateTime.Parse(Convert.ToString(r[1]), null,
                                System.Globalization.DateTimeStyles.RoundtripKind);
                            // A created time in the future, or one 48 hours old or more, is not
                            // reused. Example: a challenge created at 10:00 UTC is returned again
                            // 47 hours later, but at exactly 48 hours a new one is made.
                            if (DateTime.UtcNow >= created &&
                                DateTime.UtcNow - created < TimeSpan.FromHours(48))
                                return Convert.ToString(r[0]);
                        }
                    // The challenge lines are the prefix line Sign requires, a GUID in hex, 32
                    // random bytes in Base64, and the UTC creation time in round-trip format. The
                    // time is also stored on its own for the age check.
                    string time = DateTime.UtcNow.ToString("o");
                    byte[] entropy = new byte[32];
                    using (RandomNumberGenerator rng = RandomNumberGenerator.Create()) rng.GetBytes(entropy);
                    string challenge = "OBLEDEX-ADMIN-RESET-1\n" + Guid.NewGuid().ToString("N") + "\n" +
                        Convert.ToBase64String(entropy) + "\n" + time;
                    // INSERT OR REPLACE on id 1 overwrites any older challenge, so Reset stops
                    // accepting the older one.
                    using (Obledex.Storage.SQLiteCommand ins = new Obledex.Storage.SQLiteCommand("INSERT OR REPLACE INTO support_admin_reset(id,challenge,created) VALUES(1,@c,@time)", c, tr))
                    { ins.Parameters.AddWithValue("@c", challenge); ins.Parameters.AddWithValue("@time", time); ins.ExecuteNonQuery(); }
                    tr.Commit(); return challenge;
                }
            }
        }
        /// <summary>
        /// Order of steps: normalize the challenge, call Demand, check the password length, and
        /// verify the token. Then, in one transaction, confirm the challenge is the stored one and
        /// under 48 hours old, update the admin row, and delete the challenge.
        /// </summary>
        internal static void Reset(string connection, string challenge, string token, string password)
        {
            // Normalized the same way as in Sign and Verify, so the text matches both the
            // signature and the stored row, which was written with LF line breaks.
            challenge = (challenge ?? "").Replace("\r\n", "\n").Trim();
            Licensing.Demand();
            // Allows 8 to 1024 characters, unlike the 12-character minimum in RewrapBackup.
            if (password == null || password.Length < 8 || password.Length > 1024) throw new InvalidOperationException("رمز جدید بین ۸ تا ۱۰۲۴ نویسه باشد.");
            if (!RecoveryCrypto.Verify(challenge, token)) throw new InvalidOperationException("مجوز پشتیبانی معتبر نیست.");
            using (Obledex.Storage.SQLiteConnection c = new Obledex.Storage.SQLiteConnection(connection))
            {
                c.Open(); using (Obledex.Storage.SQLiteTransaction tr = c.BeginTransaction())
                {
                    using (Obledex.Storage.SQLiteCommand check = new Obledex.Storage.SQLiteCommand("SELECT created FROM support_admin_reset WHERE id=1 AND challenge=@c", c, tr))
                    {
                        check.Parameters.AddWithValue("@c", challenge); object v = check.ExecuteScalar();
                        // No row means the challenge was never issued here, was replaced by a
                        // newer one, or was already used.
                        if (v == null) throw new InvalidOperationException("درخواست متعلق به این نرم‌افزار نیست یا قبلاً استفاده شده است.");
                        DateTime created = DateTime.Parse(Convert.ToString(v), null, System.Globalization.DateTimeStyles.RoundtripKind);
                        if (DateTime.UtcNow < created || DateTime.UtcNow - created >= TimeSpan.FromHours(48)) throw new InvalidOperationException("درخواست منقضی شده است؛ درخواست جدید بسازید.");
                    }
                    string hash = UserManagement.Hash(password);
                    // Matches the username case-insensitively after trimming, and also reactivates
                    // the account and restores Admin access. Any count other than one row throws
                    // before the commit, leaving the transaction uncommitted.
                    using (Obledex.Storage.SQLiteCommand upd = new Obledex.Storage.SQLiteCommand("UPDATE users SET password_hash=@hash,is_active=1,access_level='Admin' WHERE lower(trim(username))='admin'", c, tr))
                    { upd.Parameters.AddWithValue("@hash", hash); if (upd.ExecuteNonQuery() != 1) throw new InvalidOperationException("حساب admin پیدا نشد."); }
                    // Deleting the challenge in the same transaction makes the token single-use;
                    // the log row records when the reset happened.
                    using (Obledex.Storage.SQLiteCommand cleanup = new Obledex.Storage.SQLiteCommand("DELETE FROM support_admin_reset;INSERT INTO support_recovery_log(event_date,action) VALUES(@time,'owner-authorized-admin-reset')", c, tr))
                    { cleanup.Parameters.AddWithValue("@time", DateTime.UtcNow.ToString("o")); cleanup.ExecuteNonQuery(); }
                    tr.Commit();
                }
            }
        }
    }

    /// <summary>
    /// Dialog that shows or creates the challenge, copies it for support, and takes the returned
    /// token and a new password to call Reset. It closes with DialogResult.OK on success.
    /// </summary>
    internal sealed class AdminRecoveryForm : Form
    {
        internal AdminRecoveryForm(string connection)
        {
            AccountUi.Form(this, "بازیابی رمز مدیر با پشتیبانی"); Size = new System.Drawing.Size(780, 680);
            TableLayoutPanel layout = AccountUi.Layout(this, "بازیابی حساب admin", "درخواست را برای پشتیبانی ارسال کنید؛ مجوز بازنشانی یک‌بارمصرف و ۴۸ ساعته است.");
            // Collapses rows 1 and 2 of the shared layout; the controls go into row 3.
            layout.RowStyles[1].Height = layout.RowStyles[2].Height = 0;
            FlowLayoutPanel p = new FlowLayoutPanel { Dock = DockStyle.Fill, FlowDirection = FlowDirection.TopDown, WrapContents = false, AutoScroll = true, Padding = new Padding(16) };
            layout.Controls.Add(p, 0, 3);
            TextBox request = new TextBox { Width = 660, Height = 90, Multiline = true, ReadOnly = true, RightToLeft = RightToLeft.No, ScrollBars = ScrollBars.Vertical };
            Button make = AccountUi.Button("ساخت / نمایش درخواست", null); p.Controls.Add(make);
            p.Controls.Add(request);
            // Each click calls Request, which returns the same challenge while it is still valid;
            // errors are shown in a message box rather than thrown.
            make.Click += (s, e) => { try { request.Text = AdminRecovery.Request(connection); } catch (Exception ex) { MessageBox.Show(this, ex.Message); } };
            Button copy = AccountUi.Button("کپی درخواست برای پشتیبانی", null); p.Controls.Add(copy);
            // Does nothing while no challenge is displayed.
            copy.Click += (s, e) => { if (request.Text.Length > 0) Clipboard.SetText(request.Text); };
            p.Controls.Add(AccountUi.Caption("مجوز دریافتی از پشتیبانی"));
            TextBox token = new TextBox { Width = 660, Height = 65, Multiline = true, RightToLeft = RightToLeft.No}; p.Controls.Add(token);
            p.Controls.Add(AccountUi.Caption("رمز جدید مدیر / تکرار رمز"));
            TextBox pass1 = new TextBox { Width = 400, UseSystemPasswordChar = true, MaxLength = 1024 }, pass2 = new TextBox { Width = 400, UseSystemPasswordChar = true, MaxLength = 1024 };
            p.Controls.Add(pass1); p.Controls.Add(pass2);
            Button reset = AccountUi.Button("بازنشانی رمز مدیر", System.Drawing.Color.SeaGreen); p.Controls.Add(reset);
            reset.Click += (s, e) =>
            {
                try
                {
                    if (pass1.Text != pass2.Text) throw new InvalidOperationException("تکرار رمز یکسان نیست.");
                    // Reset uses the challenge shown in the request box, so the box must first be
                    // filled with the make button; an empty box cannot match the stored row.
                    AdminRecovery.Reset(connection, request.Text, token.Text.Trim(), pass1.Text);
                    pass1.Clear(); pass2.Clear(); MessageBox.Show(this, "رمز مدیر تغییر کرد. اکنون با admin و رمز جدید وارد شوید."); DialogResult = DialogResult.OK; Close();
                }
                catch (Exception ex) { MessageBox.Show(this, ex.Message); }
            };
        }
    }
}
