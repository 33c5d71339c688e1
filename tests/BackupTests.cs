/*
 * Checks the encrypted backup round trip and its refusals, each test against its own TestDatabase.
 * The first test exports, changes the data and restores. It then checks that the replaced database
 * is kept as a before-restore copy that ProtectLocalBackups later makes read-only. The second
 * drives DatabaseBackupForm while a game is open and expects the restore to be refused. The last
 * feeds a short password, a wrong password, a flipped bit and a truncated file: each must throw
 * InvalidOperationException and leave the database and folder as they were.
 */
using System;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using Obledex.Storage;
using Xunit;

namespace billiard.Tests
{
    public class BackupTests
    {
        /// <summary>
        /// Passphrase shared by export and restore here; it is long enough to pass the length rule
        /// that refuses an eleven-character one below.
        /// </summary>
        const string Secret = "correct horse battery";

        [Fact]
        public void ExportAndRestoreBringTheDataBackAndKeepThePreviousFile()
        {
            using (var db = new TestDatabase())
            {
                // One customer exists at export time, so restoring this backup must bring the
                // count back to one.
                frmAddCustomer.Save(TestDatabase.Connection, "c1", "Ali", "", "", "", 0);
                string backup = Path.Combine(db.Folder, "day.karenbackup");
                SecureBackup.Export("billiard.db", backup, Secret);
                long length = new FileInfo(backup).Length;
                // Size rule: at least 376 bytes, and everything past the first 328 comes in whole
                // 16-byte blocks; 376 is 328 plus three such blocks.
                Assert.True(length >= 376 && (length - 328) % 16 == 0);

                // A second customer is added after the export; the restore must drop it, while the
                // kept before-restore copy still holds both.
                frmAddCustomer.Save(TestDatabase.Connection, "c2", "Sara", "", "", "", 0);
                SecureBackup.Restore(backup, "billiard.db", Secret);
                Assert.Equal(1, db.Number("SELECT COUNT(*) FROM customers"));
                // Restore keeps the database it replaced as one before-restore .bak beside it;
                // Single fails if there are none or several.
                string kept = Directory.GetFiles(db.Folder, "billiard.db.before-restore-*.bak").Single();
                using (var old = new SQLiteConnection("Data Source=" + kept))
                {
                    old.Open();
                    using (var count = new SQLiteCommand("SELECT COUNT(*) FROM customers", old)) Assert.Equal(2L, count.ExecuteScalar());
                }
                // The kept copy stays writable until ProtectLocalBackups marks it read-only.
                DatabaseVault.ProtectLocalBackups("billiard.db");
                Assert.True(new FileInfo(kept).IsReadOnly);
            }
        }

        [Fact]
        public void RestoreFromTheFormIsRefusedWhileTheProgramsDatabaseHasAnOpenGame()
        {
            using (var db = new TestDatabase())
            {
                WorkDayManager.StartWorkDay();
                GameManager.Start(TableCatalog.Create(TestDatabase.Connection, "Pool", "بیلیارد", 60000, 0, "pool"));
                // The database holding the open game is copied beside the program, where the form
                // must still find it after the current directory moves. Pools are cleared first so
                // pooled connections let go of the file.
                string program = Path.Combine(Application.StartupPath, "billiard.db");
                Microsoft.Data.Sqlite.SqliteConnection.ClearAllPools();
                File.Copy("billiard.db", program, true);
                // A file dialog on Windows leaves the current directory where it browsed.
                Environment.CurrentDirectory = Directory.CreateDirectory(Path.Combine(db.Folder, "browsed")).FullName;
                try
                {
                    using (var form = new DatabaseBackupForm())
                    {
                        form.Show();
                        // Clicking the restore button must leave the refusal text on some control
                        // of the form instead of restoring anything.
                        TestHome.All(form).OfType<Button>().Single(b => b.Text == "بازیابی پشتیبان").PerformClick();
                        Assert.Contains("بازیابی انجام نشد: ابتدا بازی‌ها و سفارش‌های باز را ببندید.", TestHome.All(form).Select(c => c.Text));
                    }
                }
                finally { Microsoft.Data.Sqlite.SqliteConnection.ClearAllPools(); File.Delete(program); }
            }
        }

        [Fact]
        public void RestoreRefusesAWrongPasswordOrAChangedByteAndChangesNothing()
        {
            using (var db = new TestDatabase())
            {
                // The eleven-character passphrase is refused before any file is touched.
                Assert.Throws<InvalidOperationException>(() => SecureBackup.Password("eleven char"));
                string backup = Path.Combine(db.Folder, "day.karenbackup");
                SecureBackup.Export("billiard.db", backup, Secret);
                // A customer added after the export lets the final count show that no failed
                // restore took effect.
                frmAddCustomer.Save(TestDatabase.Connection, "c1", "Ali", "", "", "", 0);
                Assert.Throws<InvalidOperationException>(() => SecureBackup.Restore(backup, "billiard.db", "another password"));
                byte[] bytes = File.ReadAllBytes(backup);
                // Flipping one bit of the file must make Restore refuse it.
                bytes[400] ^= 1;
                File.WriteAllBytes(backup, bytes);
                Assert.Throws<InvalidOperationException>(() => SecureBackup.Restore(backup, "billiard.db", Secret));
                // The same file cut short by one byte must also be refused.
                File.WriteAllBytes(backup, bytes.Take(bytes.Length - 1).ToArray());
                Assert.Throws<InvalidOperationException>(() => SecureBackup.Restore(backup, "billiard.db", Secret));
                Assert.Equal(1, db.Number("SELECT COUNT(*) FROM customers"));
                // Failed restores also leave no before-restore copy behind.
                Assert.Empty(Directory.GetFiles(db.Folder, "*.bak").Where(f => f.Contains("before-restore")));
            }
        }
    }
}
