/*
 * Builds the small dialogs: login, customer code entry, new customer and user management.
 * DialogLayout.Fields gives the first three a header and a two-column box of captions and fields.
 * Login and new customer keep their work in static methods (TryLogin, Save) that take the
 * connection string, and the forms call them with the local billiard.db file. A dialog closes with
 * DialogResult.OK only after its work succeeds; callers then read UserAccessLevel or CustomerCode.
 * The user manager instead keeps itself open and reloads its grid after each successful change.
 */
using System;
using System.Data;
using System.Drawing;
using System.Windows.Forms;
using Obledex.Storage;

namespace billiard
{
    /// <summary>
    /// Used by frmLogin, frmCode and frmAddCustomer.
    /// </summary>
    static class DialogLayout
    {
        /// <summary>
        /// The layout of SetupAdminForm: the header, then a box of captions and fields in two
        /// columns.
        /// </summary>
        internal static TableLayoutPanel Fields(Form form, string title, string subtitle)
        {
            var layout = AccountUi.Layout(form, title, subtitle);
            // Rows 1 and 2 are collapsed, so the box in row 3 sits right under the header.
            layout.RowStyles[1].Height = 0; layout.RowStyles[2].Height = 0;
            // AutoSize with Dock Top lets the box grow as callers add rows; captions take 35% of
            // the width, fields 65%.
            var box = new TableLayoutPanel { Dock = DockStyle.Top, AutoSize = true, ColumnCount = 2, Padding = new Padding(12) };
            box.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 35)); box.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 65));
            layout.Controls.Add(box, 0, 3);
            return box;
        }
    }

    /// <summary>
    /// Login: an active user whose trimmed name matches without regard to case and whose password
    /// verifies against the stored hash (UserManagement.Verify).
    /// </summary>
    public sealed class frmLogin : Form
    {
        const string Connection = "Data Source=billiard.db;Version=3;";
        /// <summary>
        /// Set only on a successful login, right before the dialog returns OK.
        /// </summary>
        public string UserAccessLevel { get; private set; }

        public frmLogin()
        {
            AccountUi.Form(this, "ورود به نرم‌افزار"); Size = new Size(640, 460);
            var box = DialogLayout.Fields(this, Branding.Name, Licensing.StatusText);
            var user = new TextBox { Dock = DockStyle.Fill, Margin = new Padding(8) };
            var password = new TextBox { Dock = DockStyle.Fill, Margin = new Padding(8), UseSystemPasswordChar = true };
            box.Controls.Add(AccountUi.Caption("نام کاربری"), 0, 0); box.Controls.Add(user, 1, 0);
            box.Controls.Add(AccountUi.Caption("رمز عبور"), 0, 1); box.Controls.Add(password, 1, 1);
            var buttons = new FlowLayoutPanel { AutoSize = true };
            var login = AccountUi.Button("ورود", Color.SeaGreen); var recovery = AccountUi.Button("فراموشی رمز مدیر");
            // The buttons go in the field column, under the two fields.
            buttons.Controls.Add(login); buttons.Controls.Add(recovery); box.Controls.Add(buttons, 1, 2);
            // Enter in either box presses the login button.
            AcceptButton = login;
            login.Click += (s, e) =>
            {
                string level, name;
                // A failed login clears only the password and keeps the name typed.
                if (!TryLogin(Connection, user.Text, password.Text, out level, out name)) { MessageBox.Show(this, "نام کاربری یا رمز عبور اشتباه است."); password.Clear(); return; }
                // CurrentUser.UserName is set before the form closes, so it is ready when the
                // caller continues.
                UserAccessLevel = level; CurrentUser.UserName = name; DialogResult = DialogResult.OK; Close();
            };
            recovery.Click += (s, e) => { using (var form = new AdminRecoveryForm(Connection)) form.ShowDialog(this); };
        }

        internal static bool TryLogin(string connection, string user, string password, out string accessLevel, out string userName)
        {
            // Both outs stay null on every failing path.
            accessLevel = userName = null;
            // A blank name or an empty password fails without a query; the password is not
            // trimmed, so spaces in it count.
            if (string.IsNullOrWhiteSpace(user) || string.IsNullOrEmpty(password)) return false;
            // Both sides are trimmed and lower-cased: typed " Admin " finds a stored "admin " row;
            // inactive users are never returned.
            var found = CustomerAccounts.Query(connection, "SELECT username,password_hash,access_level FROM users WHERE lower(trim(username))=lower(@name) AND is_active=1", "@name", user.Trim());
            // Several rows can match after folding; the first whose hash verifies wins, in the
            // order SQLite returns them.
            foreach (DataRow row in found.Rows)
                if (UserManagement.Verify(password, Convert.ToString(row["password_hash"])))
                {
                    // The name handed back is the stored one, trimmed, not the text typed.
                    accessLevel = Convert.ToString(row["access_level"]); userName = Convert.ToString(row["username"]).Trim();
                    return true;
                }
            return false;
        }
    }

    /// <summary>
    /// Asks for a single customer code; the caller reads CustomerCode after DialogResult.OK.
    /// </summary>
    public sealed class frmCode : Form
    {
        readonly TextBox code = new TextBox { Dock = DockStyle.Fill, Margin = new Padding(8), RightToLeft = RightToLeft.No };
        /// <summary>
        /// Trimmed on each read; the OK button does not check it, so an empty code can come back
        /// with OK.
        /// </summary>
        public string CustomerCode { get { return code.Text.Trim(); } }

        public frmCode()
        {
            AccountUi.Form(this, "کد مشتری"); Size = new Size(640, 440);
            var box = DialogLayout.Fields(this, "کد مشتری", "کد مشتری را وارد کنید.");
            var ok = AccountUi.Button("تأیید", Color.SeaGreen);
            box.Controls.Add(AccountUi.Caption("کد مشتری"), 0, 0); box.Controls.Add(code, 1, 0); box.Controls.Add(ok, 1, 1);
            AcceptButton = ok;
            ok.Click += (s, e) => { DialogResult = DialogResult.OK; Close(); };
        }
    }

    public sealed class frmAddCustomer : Form
    {
        public frmAddCustomer()
        {
            AccountUi.Form(this, "مشتری جدید"); Size = new Size(700, 620);
            var box = DialogLayout.Fields(this, "مشتری جدید", "کد مشتری یکتا است؛ تخفیف به درصد.");
            // Bounds match the 0 to 100 percent range that Save enforces.
            var discount = new NumericUpDown { Minimum = 0, Maximum = 100, RightToLeft = RightToLeft.No };
            // Fields and labels pair by index; the first five are text boxes, and the sixth, the
            // discount, is read through discount rather than Text.
            Control[] fields = { new TextBox(), new TextBox(), new TextBox(), new TextBox(), new TextBox(), discount };
            string[] labels = { "کد مشتری", "نام", "نام خانوادگی", "تلفن", "کمد", "تخفیف (درصد)" };
            // Row i takes label i in column 0 and its field in column 1; the save button goes in
            // the row after the last field.
            for (int i = 0; i < fields.Length; i++) { fields[i].Dock = DockStyle.Fill; fields[i].Margin = new Padding(8); box.Controls.Add(AccountUi.Caption(labels[i]), 0, i); box.Controls.Add(fields[i], 1, i); }
            var save = AccountUi.Button("ثبت مشتری", Color.SeaGreen); box.Controls.Add(save, 1, fields.Length);
            save.Click += (s, e) =>
            {
                // The dialog closes with OK only when Save returns; on an exception the form stays
                // open with the input kept.
                try { Save("Data Source=billiard.db;Version=3;", fields[0].Text, fields[1].Text, fields[2].Text, fields[3].Text, fields[4].Text, (int)discount.Value); DialogResult = DialogResult.OK; Close(); }
                catch (Exception ex) { MessageBox.Show(this, ex.Message, "مشتری ثبت نشد"); }
            };
        }

        internal static void Save(string connection, string code, string first, string last, string phone, string locker, int discount)
        {
            Licensing.Demand();
            code = (code ?? "").Trim();
            // Code is trimmed first, so "   " fails as empty; a discount of 120 fails too.
            if (code.Length == 0 || discount < 0 || discount > 100) throw new InvalidOperationException("کد مشتری را وارد کنید؛ تخفیف ۰ تا ۱۰۰ درصد است.");
            using (var con = new SQLiteConnection(connection))
            {
                con.Open();
                // The code check and the insert share one transaction; an exception before Commit
                // leaves the transaction uncommitted when it is disposed, so nothing is written.
                using (var tr = con.BeginTransaction())
                {
                    // Compares the trimmed code as is; a duplicate stops the insert with its own
                    // message.
                    using (var taken = new SQLiteCommand("SELECT COUNT(*) FROM customers WHERE code=@code", con, tr))
                    { taken.Parameters.AddWithValue("@code", code); if (Convert.ToInt32(taken.ExecuteScalar()) > 0) throw new InvalidOperationException("این کد مشتری قبلاً ثبت شده است."); }
                    using (var insert = new SQLiteCommand("INSERT INTO customers(code,first_name,last_name,phone,locker_no,discount) VALUES(@code,@first,@last,@phone,@locker,@discount)", con, tr))
                    {
                        // Optional fields are trimmed, and null becomes an empty string.
                        insert.Parameters.AddWithValue("@code", code); insert.Parameters.AddWithValue("@first", (first ?? "").Trim()); insert.Parameters.AddWithValue("@last", (last ?? "").Trim());
                        insert.Parameters.AddWithValue("@phone", (phone ?? "").Trim()); insert.Parameters.AddWithValue("@locker", (locker ?? "").Trim()); insert.Parameters.AddWithValue("@discount", discount);
                        insert.ExecuteNonQuery();
                    }
                    tr.Commit();
                }
            }
        }
    }

    public sealed class frmAddUsers : Form
    {
        const string Connection = "Data Source=billiard.db;Version=3;";
        readonly DataGridView grid = new DataGridView();

        public frmAddUsers()
        {
            AccountUi.Form(this, "مدیریت کاربران");
            var layout = AccountUi.Layout(this, "مدیریت کاربران", "حساب admin قابل حذف نیست | سطح دسترسی: Admin، Manager، Operator، User");
            // The toolbar row is 150 high to fit its many controls.
            layout.RowStyles[1].Height = 0; layout.RowStyles[2].Height = 150;
            var name = new TextBox { Width = 150 }; var password = new TextBox { Width = 150, UseSystemPasswordChar = true };
            var first = new TextBox { Width = 130 }; var last = new TextBox { Width = 130 };
            // Index 3 preselects User, the last of the four levels.
            var role = new ComboBox { Width = 120, DropDownStyle = ComboBoxStyle.DropDownList }; role.Items.AddRange(new object[] { "Admin", "Manager", "Operator", "User" }); role.SelectedIndex = 3;
            var add = AccountUi.Button("افزودن کاربر", Color.SeaGreen); var remove = AccountUi.Button("حذف کاربر انتخابی", Color.Firebrick); var change = AccountUi.Button("تغییر رمز کاربر انتخابی");
            var tools = AccountUi.Toolbar();
            tools.Controls.AddRange(new Control[] { AccountUi.Caption("نام کاربری"), name, AccountUi.Caption("رمز عبور"), password, AccountUi.Caption("نام"), first, AccountUi.Caption("نام خانوادگی"), last, AccountUi.Caption("سطح دسترسی"), role, add, remove, change });
            layout.Controls.Add(tools, 0, 2);
            AccountUi.Grid(grid); layout.Controls.Add(grid, 0, 3);
            // Reload runs only after the action succeeds; on failure the message shows and the
            // input boxes keep their text, since they are cleared inside each action.
            Action<Action> run = action => { try { action(); Reload(); } catch (Exception ex) { MessageBox.Show(this, ex.Message, "مدیریت کاربران"); } };
            // The boxes are cleared only after Add returns.
            add.Click += (s, e) => run(() => { UserManagement.Add(Connection, name.Text, password.Text, first.Text, last.Text, role.Text); name.Clear(); password.Clear(); first.Clear(); last.Clear(); });
            // Nothing happens with no row selected or a No answer.
            remove.Click += (s, e) => { if (grid.CurrentRow != null && MessageBox.Show(this, "کاربر انتخابی حذف شود؟", "حذف کاربر", MessageBoxButtons.YesNo) == DialogResult.Yes) run(() => UserManagement.Delete(Connection, Convert.ToInt32(grid.CurrentRow.Cells["id"].Value))); };
            // The new password comes from the password box; the confirmation shows before the grid
            // reloads.
            change.Click += (s, e) => { if (grid.CurrentRow != null) run(() => { UserManagement.ChangePassword(Connection, Convert.ToInt32(grid.CurrentRow.Cells["id"].Value), password.Text); password.Clear(); MessageBox.Show(this, "رمز کاربر تغییر کرد."); }); };
            Load += (s, e) => Reload();
        }

        void Reload()
        {
            // is_active is shown as text, one value for 1 and another for anything else.
            grid.DataSource = CustomerAccounts.Query(Connection, "SELECT id,username AS 'نام کاربری',full_name AS 'نام',family_name AS 'نام خانوادگی',access_level AS 'سطح دسترسی',CASE WHEN is_active=1 THEN 'فعال' ELSE 'غیرفعال' END AS 'وضعیت' FROM users ORDER BY id");
            grid.Columns["id"].Visible = false;
        }
    }
}
