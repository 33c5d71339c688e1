using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace billiard
{
    /// <summary>
    /// Keeps the scheduled-backup settings beside the database, protected with DPAPI under the
    /// current Windows user, so only that user on that machine can read them back.
    /// </summary>
    internal static class AutomaticBackup
    {
        /// <summary>
        /// Extra entropy passed to both Protect and Unprotect; changing it makes every existing
        /// settings file unreadable.
        /// </summary>
        private static readonly byte[] Entropy = Encoding.UTF8.GetBytes("Obledex.AutomaticBackup.v1");

        private static string ConfigPath(string database)
        {
            return Path.GetFullPath(database) + ".autobackup";
        }

        internal static bool Configured(string database)
        {
            return File.Exists(ConfigPath(database));
        }

        internal static bool Busy { get; private set; }

        private static event Action<string> ConfigurationSaved;

        /// <summary>
        /// Returns { folder, password }. The first Int32 must be 1, matching the layout Configure
        /// writes; the decrypted buffer is cleared once both strings are read.
        /// </summary>
        private static string[] Settings(string database)
        {
            byte[] encrypted = File.ReadAllBytes(ConfigPath(database));
            byte[] decrypted = ProtectedData.Unprotect(encrypted, Entropy, DataProtectionScope.CurrentUser);
            try
            {
                using (MemoryStream input = new MemoryStream(decrypted))
                using (BinaryReader reader = new BinaryReader(input, Encoding.UTF8))
                {
                    if (reader.ReadInt32() != 1) throw new InvalidDataException("تنظیمات پشتیبان معتبر نیست.");
                    return new[] { reader.ReadString(), reader.ReadString() };
                }
            }
            finally { Array.Clear(decrypted, 0, decrypted.Length); }
        }

        /// <summary>
        /// The millisecond timestamp plus eight GUID characters keeps names unique even when two
        /// backups start in the same second, so an earlier file is never overwritten.
        /// </summary>
        internal static string Create(string database, string folder, string password)
        {
            folder = Path.GetFullPath(folder);
            if (!Directory.Exists(folder)) throw new IOException("مسیر پشتیبان در دسترس نیست؛ اتصال حافظه یا شبکه را بررسی کنید.");
            string target = Path.Combine(folder, "Obledex-" + DateTime.Now.ToString("yyyyMMdd-HHmmssfff") + "-" + Guid.NewGuid().ToString("N").Substring(0, 8) + ".karenbackup");
            SecureBackup.Export(database, target, password);
            return target;
        }

        /// <summary>
        /// Checks the password with SecureBackup first, then makes one real backup before any
        /// settings are saved. A bad folder or password therefore throws before a configuration
        /// exists.
        /// </summary>
        internal static void Configure(string database, string folder, string password)
        {
            SecureBackup.Password(password);
            folder = Path.GetFullPath(folder);
            // Both paths get one trailing separator before the prefix test, so a sibling folder
            // such as "app2" is not taken for a subfolder of "app".
            string app = Path.GetDirectoryName(Path.GetFullPath(database)).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
            if ((folder.TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar).StartsWith(app, StringComparison.OrdinalIgnoreCase)) throw new InvalidOperationException("پشتیبان را خارج از پوشه نصب برنامه ذخیره کنید؛ حافظه یا دیسک جداگانه بهتر است.");
            Create(database, folder, password);
            byte[] settings;
            using (MemoryStream output = new MemoryStream())
            using (BinaryWriter writer = new BinaryWriter(output, Encoding.UTF8, true))
            {
                writer.Write(1); writer.Write(folder); writer.Write(password);
                settings = output.ToArray();
            }
            string destination = ConfigPath(database);
            // Writes to a temporary file in the same folder and then replaces or moves it over the
            // target, so a crash never leaves a half-written settings file. The finally block
            // removes the temporary file if that step failed.
            string temporary = Path.Combine(Path.GetDirectoryName(destination), ".auto-" + Guid.NewGuid().ToString("N") + ".tmp");
            try
            {
                File.WriteAllBytes(temporary, ProtectedData.Protect(settings, Entropy, DataProtectionScope.CurrentUser));
                if (File.Exists(destination)) File.Replace(temporary, destination, null); else File.Move(temporary, destination);
            }
            finally { Array.Clear(settings, 0, settings.Length); if (File.Exists(temporary)) File.Delete(temporary); }
            // Copies the event to a local first so that an unsubscribe between the null check and
            // the call cannot cause a null invocation.
            var changed = ConfigurationSaved;
            if (changed != null) changed(Path.GetFullPath(database));
        }

        internal static string Run(string database)
        {
            string[] settings = Settings(database);
            return Create(database, settings[0], settings[1]);
        }

        /// <summary>
        /// Adds a status bar to the main form and starts a one-minute timer that makes a backup
        /// once the next due time has passed. It only runs while the form is open.
        /// </summary>
        internal static void Attach(Form main, string database = null)
        {
            database = Path.GetFullPath(database ?? Path.Combine(Application.StartupPath, "billiard.db"));
            StatusStrip bar = new StatusStrip { RightToLeft = RightToLeft.Yes };
            ToolStripStatusLabel status = new ToolStripStatusLabel { Spring = true, TextAlign = System.Drawing.ContentAlignment.MiddleRight };
            bar.Items.Add(status); main.Controls.Add(bar); bar.BringToFront();
            Action refresh = delegate
            {
                status.Text = Configured(database) ? "پشتیبان خودکار: آماده بررسی" : "پشتیبان خودکار تنظیم نشده — برای جلوگیری از گم‌شدن اطلاعات، مدیر اینجا کلیک کند.";
                status.ForeColor = Configured(database) ? System.Drawing.Color.DarkGreen : System.Drawing.Color.Firebrick;
            };
            refresh(); status.IsLink = true; status.Click += delegate { if (AppSecurity.CheckAdmin()) using (DatabaseBackupForm form = new DatabaseBackupForm(false)) form.ShowDialog(main); };
            Timer timer = new Timer { Interval = 60000 };
            // MinValue makes the first tick after Shown run a backup at once. A success moves the
            // next one 15 minutes ahead and a failure retries after 1 minute.
            DateTime next = DateTime.MinValue;
            Action<string> configured = null;
            Action showSuccess = delegate
            {
                next = DateTime.UtcNow.AddMinutes(15);
                status.ForeColor = System.Drawing.Color.DarkGreen;
                status.Text = "آخرین پشتیبان خودکار: " + DateTime.Now.ToString("HH:mm") + " — فاصله پشتیبان‌ها ۱۵ دقیقه";
            };
            // The event is static and may be raised from any thread. The handler ignores other
            // databases and forms that are gone, marshals onto the UI thread, and swallows the
            // error raised if the handle is destroyed during BeginInvoke.
            configured = delegate (string path)
            {
                if (!string.Equals(path, database, StringComparison.OrdinalIgnoreCase) || main.IsDisposed || !main.IsHandleCreated) return;
                Action update = () => { if (!main.IsDisposed) showSuccess(); };
                try
                {
                    if (main.InvokeRequired) main.BeginInvoke(update); else update();
                }
                catch (InvalidOperationException) { }
            };
            ConfigurationSaved += configured;
            timer.Tick += async delegate
            {
                // Busy stops overlapping runs while a slow backup spans several ticks, and no
                // backup is taken while a restore is in progress.
                if (Busy || SecureBackup.Restoring || DateTime.UtcNow < next) return;
                if (!Configured(database)) { refresh(); return; }
                Busy = true; status.Text = "در حال تهیه پشتیبان خودکار…";
                try { await Task.Run(() => Run(database)); if (!main.IsDisposed) showSuccess(); }
                catch (Exception) { next = DateTime.UtcNow.AddMinutes(1); if (!main.IsDisposed) { status.ForeColor = System.Drawing.Color.Firebrick; status.Text = "پشتیبان خودکار ناموفق — مسیر، فضای خالی و اتصال حافظه را بررسی کنید؛ برای تنظیمات کلیک کنید."; } }
                finally { Busy = false; }
            };
            main.Shown += delegate { timer.Start(); if (!Configured(database) && AppSecurity.IsAdmin) using (DatabaseBackupForm form = new DatabaseBackupForm(false)) form.ShowDialog(main); };
            // Unsubscribing from the static event stops it from keeping the closed form and its
            // delegates alive.
            main.FormClosed += delegate { ConfigurationSaved -= configured; timer.Stop(); timer.Dispose(); };
        }
    }
}
