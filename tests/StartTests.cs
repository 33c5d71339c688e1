/*
 * Checks first start, login and the main board. The user tests create the first admin, then call
 * frmLogin.TryLogin to see how names, password length and stored hashes are handled. They also
 * check that a recovery token must be valid and that a deactivated user is locked out. Other tests
 * save customers, edit a table price through frmSettings and check it on the main form's card, and
 * build the board of table cards in layout order with a wallpaper behind it.
 */
using System;
using System.Data;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using Xunit;

namespace billiard.Tests
{
    public class StartTests
    {
        [Fact]
        public void FirstAdminThenLoginChecksNameCaseAndPassword()
        {
            using (var db = new TestDatabase())
            {
                string level, name;
                // An empty database has no admin yet and needs setup.
                Assert.True(UserManagement.NeedsSetup(TestDatabase.Connection));
                // The admin password needs at least eight characters: seven is refused.
                Assert.Throws<InvalidOperationException>(() => UserManagement.BootstrapAdmin(TestDatabase.Connection, "1234567"));
                UserManagement.BootstrapAdmin(TestDatabase.Connection, "12345678");
                Assert.False(frmLogin.TryLogin(TestDatabase.Connection, "admin", "wrong pass", out level, out name));
                Assert.False(frmLogin.TryLogin(TestDatabase.Connection, "", "", out level, out name));
                // The user name is trimmed and matched without regard to case; the stored name
                // comes back as lowercase admin with level Admin.
                Assert.True(frmLogin.TryLogin(TestDatabase.Connection, "  ADMIN ", "12345678", out level, out name));
                Assert.Equal(new[] { "Admin", "admin" }, new[] { level, name });
                // Salted: the same password stores another hash; an unsalted SHA-256 hex that an
                // earlier version stored still logs in.
                UserManagement.Add(TestDatabase.Connection, "reza", "12345678", "Reza", "K", "Operator");
                Assert.Equal(2, db.Number("SELECT COUNT(DISTINCT password_hash) FROM users"));
                db.Scalar("UPDATE users SET password_hash=@a WHERE username='reza'", "ef7143b35cbc031dc2a40d2def0d2941a5096cd3bf3e242c8a7bc58e33f2e73f");
                Assert.True(frmLogin.TryLogin(TestDatabase.Connection, "reza", "12345678", out level, out name));
                // A password one digit off still fails against the hash written above.
                Assert.False(frmLogin.TryLogin(TestDatabase.Connection, "reza", "12345679", out level, out name));
            }
        }

        [Fact]
        public void AdminResetWithAnEmptyOrForeignTokenIsRefusedAndThePasswordStays()
        {
            using (var db = new TestDatabase())
            {
                string level, name;
                UserManagement.BootstrapAdmin(TestDatabase.Connection, "12345678");
                string challenge = AdminRecovery.Request(TestDatabase.Connection);
                // An empty token and a base64 run of 256 zero bytes both fail with the same
                // message, and the admin password still works afterwards.
                foreach (string token in new[] { "", Convert.ToBase64String(new byte[256]) })
                    Assert.Equal("مجوز پشتیبانی معتبر نیست.", Assert.Throws<InvalidOperationException>(() => AdminRecovery.Reset(TestDatabase.Connection, challenge, token, "new-password")).Message);
                Assert.True(frmLogin.TryLogin(TestDatabase.Connection, "admin", "12345678", out level, out name));
            }
        }

        [Fact]
        public void AddedUserLogsInWithItsRoleUntilDeactivated()
        {
            using (var db = new TestDatabase())
            {
                string level, name;
                UserManagement.Add(TestDatabase.Connection, "reza", "cashier-1", "Reza", "K", "Operator");
                // Login name Reza matches the stored reza, and the role given at creation comes
                // back as the level.
                Assert.True(frmLogin.TryLogin(TestDatabase.Connection, "Reza", "cashier-1", out level, out name));
                Assert.Equal("Operator", level);
                // Clearing is_active blocks login even with the right password.
                db.Scalar("UPDATE users SET is_active=0 WHERE username=@a", "reza");
                Assert.False(frmLogin.TryLogin(TestDatabase.Connection, "reza", "cashier-1", out level, out name));
            }
        }

        [Fact]
        public void AddedCustomerIsListedAndATakenOrEmptyCodeIsRefused()
        {
            using (var db = new TestDatabase())
            {
                // Surrounding spaces are trimmed, so the code is stored as 101 and the second 101
                // is a duplicate.
                frmAddCustomer.Save(TestDatabase.Connection, " 101 ", "Ali", "Rahimi", "0912", "7", 10);
                Assert.Throws<InvalidOperationException>(() => frmAddCustomer.Save(TestDatabase.Connection, "101", "Other", "", "", "", 0));
                // A code of only spaces is empty after trimming and refused.
                Assert.Throws<InvalidOperationException>(() => frmAddCustomer.Save(TestDatabase.Connection, " ", "Other", "", "", "", 0));
                // A new customer already appears in customer_account_balances, with balance 0 and
                // the saved discount of 10.
                var listed = CustomerAccounts.Query(TestDatabase.Connection, "SELECT c.code,c.discount,b.balance FROM customers c JOIN customer_account_balances b ON b.code=c.code");
                Assert.Equal(new object[] { "101", 10L, 0L }, listed.Rows.Cast<DataRow>().Single().ItemArray);
            }
        }

        [Fact]
        public void TypedTablePriceIsSavedAndShownOnItsCardButZeroIsRefused()
        {
            // The settings form gets the main form through parentForm; the test expects the saved
            // price to show on that form's card.
            using (var db = new TestDatabase())
            using (var form = new Form1())
            using (var settings = new frmSettings { parentForm = form })
            using (var closer = new Timer { Interval = 500, Enabled = true })
            {
                // A message box that waits for a click is closed, so a refused price fails the test.
                closer.Tick += delegate { foreach (Form open in Application.OpenForms.Cast<Form>().Where(f => f != form && f != settings).ToArray()) open.Close(); };
                TableCatalog.Create(TestDatabase.Connection, "Pool", "بیلیارد", 60000, 0, "pool");
                form.Show(); settings.Show();
                var grid = (DataGridView)settings.Controls.Find("dgvTables", true).Single();
                // The price cell of the only table is edited as a user would edit it.
                grid.CurrentCell = grid.Rows[0].Cells["price_per_hour"];
                grid.BeginEdit(true);
                grid.EditingControl.Text = "0";
                // A zero price fails cell validation, so EndEdit returns false and the editor
                // stays open for the next value.
                Assert.False(grid.EndEdit());
                grid.EditingControl.Text = "650000";
                TestHome.All(settings).OfType<Button>().Single(b => b.Text == "ذخیره تنظیمات").PerformClick();
                Assert.Equal(650000, db.Number("SELECT price_per_hour FROM tables_data"));
                // The card shows the price with thousands separators and the per-hour unit text.
                Assert.Contains("650,000 ریال در ساعت", TestHome.All(form).Select(c => c.Text));
            }
        }

        [Fact]
        public void BoardShowsATableCardEachInLayoutOrderWithTheWallpaperBehind()
        {
            using (var db = new TestDatabase())
            {
                // Two snooker tables, then a third table; Swap exchanges the places of tables 1
                // and 3, so the board order becomes 3, 2, 1.
                TableCatalog.CreateMany(TestDatabase.Connection, "Snooker", "اسنوکر", 150000, 0, "snooker", true, 1, 2);
                TableCatalog.Create(TestDatabase.Connection, "PS", "پلی‌استیشن", 90000, 0, "ps5");
                TableCatalog.Swap(TestDatabase.Connection, 1, 3);
                string images = Path.Combine(Application.StartupPath, "image");
                Directory.CreateDirectory(images);
                // A 4 × 4 JPEG named w2.jpg in the image folder beside the program is the file
                // this test pairs with wallpaper setting 2.
                using (var picture = new Bitmap(4, 4)) picture.Save(Path.Combine(images, "w2.jpg"), ImageFormat.Jpeg);
                AppSettings.SetValue("wallpaper", "2");
                using (var form = new Form1())
                {
                    // Loading twice must not duplicate cards: the board still holds exactly three,
                    // tagged 3, 2, 1.
                    form.LoadTables(); form.LoadTables(); form.LoadWallpaper();
                    var board = (FlowLayoutPanel)form.Controls.Find("board", true).Single();
                    Assert.Equal(new object[] { 3, 2, 1 }, board.Controls.Cast<Control>().Select(c => c.Tag).ToArray());
                    // The middle card carries the category name with its table number.
                    Assert.Contains("اسنوکر 2", board.Controls[1].Controls.Cast<Control>().Select(c => c.Text));
                    Assert.IsType<TableArtwork>(board.Controls[0].Controls[0]);
                    Assert.NotNull(board.BackgroundImage);
                    // Setting 0 removes the wallpaper on the next load.
                    AppSettings.SetValue("wallpaper", "0");
                    form.LoadWallpaper();
                    Assert.Null(board.BackgroundImage);
                }
            }
        }
    }
}
