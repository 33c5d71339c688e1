/*
 * Lists customers with their account totals and reloads the list after every change. The
 * constructor throws away the designer layout and rebuilds the screen through AccountUi. The new
 * layout has a title page, four summary cards, a toolbar that re-hosts the designer's search box,
 * and the designer grid. LoadCustomers joins customers with customer_account_balances under the
 * current search filter. It sets Persian headers, sums the money columns into the cards and
 * highlights debtor rows. Adding, opening an account and deleting all reload with the current
 * search text. The Delete key removes a customer only when no account entries exist and the user
 * confirms.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using Obledex.Storage;
using System.Data;
using MD.PersianDateTime;


namespace billiard
{
    public partial class frmCustomers : Form
    {
        private readonly string connString =
            "Data Source=billiard.db;Version=3;";
        private Label[] cards;
        public frmCustomers()
        {
            InitializeComponent();
            // Clearing removes the designer's button and label; the designer's TextChanged handler
            // stays on txtSearch. A new button is wired to btnAdd_Click instead.
            Controls.Clear();
            AccountUi.Form(this, "مشتریان و حساب‌ها");
            var page = AccountUi.Layout(this, "مشتریان و حساب‌ها",
                "مانده بدهی و گردش حساب | برای مشاهده حساب یک مشتری دوبار کلیک کنید");
            // The card order matters: LoadCustomers fills indexes 0 to 3 as count, credit,
            // received and balance.
            cards = AccountUi.Cards(page, new[] { "تعداد مشتریان",
                "مجموع نسیه", "مجموع دریافتی", "مانده کل بدهی" });

            var tools = AccountUi.Toolbar();
            tools.Controls.Add(AccountUi.Caption("جستجوی نام یا کد"));
            txtSearch.Width = 220;
            tools.Controls.Add(txtSearch);
            var add = AccountUi.Button("مشتری جدید", null);
            add.Click += btnAdd_Click;
            tools.Controls.Add(add);
            var account = AccountUi.Button("مشاهده حساب / دریافت وجه",
                System.Drawing.Color.SeaGreen);
            tools.Controls.Add(account);
            account.Click += (s, e) => OpenAccount();
            var report = AccountUi.Button("گزارش نقدی و نسیه", null);
            tools.Controls.Add(report);
            report.Click += (s, e) =>
            {
                using (frmPaymentReport paymentReport = new frmPaymentReport(connString))
                    paymentReport.ShowDialog(this);
            };
            // The toolbar goes in row 2 of the page table and the grid in row 3.
            page.Controls.Add(tools, 0, 2);

            AccountUi.Grid(dgvCustomers);
            page.Controls.Add(dgvCustomers, 0, 3);
            // A RowIndex of -1 is the header row, so header double-clicks do not open an account.
            dgvCustomers.CellDoubleClick += (s, e) =>
            { if (e.RowIndex >= 0) OpenAccount(); };

            // KeyPreview lets the form see Delete even while the grid has focus.
            KeyPreview = true;
            KeyDown += frmCustomers_KeyDown;
        }

        private void frmCustomers_Load(object sender, EventArgs e)
        {
            LoadCustomers();
        }

        private void LoadCustomers(string search = "")
        {
            // This returns until the constructor has built the cards that the method writes to.
            if (cards == null) return;
            // One @s parameter feeds all three LIKE tests. The search is trimmed and wrapped, so
            // "Ali " becomes "%Ali%", a substring match, and an empty search becomes "%%", which
            // matches every non-null value. The inner join leaves out customers without a balance
            // row, and the results run from highest balance down, then by code.
            DataTable accounts = CustomerAccounts.Query(connString,
                "SELECT c.id,c.code,c.first_name,c.last_name,c.phone,c.locker_no,c.discount,\r\n" +
                "b.total_credit,b.total_received,b.balance FROM customers c JOIN customer_account_balances b ON b.code=c.code\r\n" +
                "WHERE c.code LIKE @s OR c.first_name LIKE @s OR c.last_name LIKE @s ORDER BY b.balance DESC,c.code",
                "@s", "%" + search.Trim() + "%");
            dgvCustomers.DataSource = accounts;
            dgvCustomers.Columns["id"].Visible = false;
            // names and Fa are parallel arrays of nine entries, so entry i of Fa becomes the
            // header of column names[i]; adding a column means extending both.
            string[] names = {"code","first_name","last_name","phone","locker_no","discount",
                "total_credit","total_received","balance" };
            string[] Fa ={ "کد مشتری","نام","نام خانوادگی","تلفن","کمد","تخفیف٪","کل نسیه","دریافتی",
                    "مانده بدهی"};
            for (int i = 0; i < names.Length; i++)
                dgvCustomers.Columns[names[i]].HeaderText = Fa[i];
            // The totals come from the filtered table, so the cards follow the current search, not
            // the whole customer base.
            decimal credit = 0, received = 0, balance = 0;
            foreach (DataRow row in accounts.Rows)
            {
                credit += Convert.ToDecimal(row["total_credit"]);
                received += Convert.ToDecimal(row["total_received"]);
                balance += Convert.ToDecimal(row["balance"]);
            }
            AccountUi.SetCard(cards[0], accounts.Rows.Count, false);
            AccountUi.SetCard(cards[1], credit, true);
            AccountUi.SetCard(cards[2], received, true);
            AccountUi.SetCard(cards[3], balance, true);
            // N0 shows the money columns with group separators and no decimals.
            foreach (string column in new[] { "total_credit", "total_received",
                "balance" })
            { dgvCustomers.Columns[column].DefaultCellStyle.Format = "N0";
              dgvCustomers.Columns[column].MinimumWidth = 95; }
            // Only a positive balance colours the row orange; zero or negative balances stay
            // white.
            foreach (DataGridViewRow row in dgvCustomers.Rows)
                AccountUi.RowColor(row, Convert.ToDecimal(row.Cells["balance"]
                    .Value) > 0 ? AccountUi.Orange : Color.White);
        }

        private void OpenAccount()
        {
            // With an empty grid there is no current row, so nothing opens.
            if (dgvCustomers.CurrentRow == null) return;
            DataGridViewRow row = dgvCustomers.CurrentRow;
            CustomerAccounts.ShowDetails(this, connString,
                Convert.ToString(row.Cells["code"].Value),
                Convert.ToString(row.Cells["first_name"].Value) + " " +
                Convert.ToString(row.Cells["last_name"].Value));
            // The list reloads after the account dialog closes so payments show up, and the search
            // filter is kept.
            LoadCustomers(txtSearch.Text);
        }

        private void btnAdd_Click(object sender, EventArgs e)
        {
            using (frmAddCustomer f = new frmAddCustomer())
            {
                f.ShowDialog(this);
            }

            LoadCustomers(txtSearch.Text);
        }

        private void txtSearch_TextChanged(object sender, EventArgs e)
        {
            LoadCustomers(txtSearch.Text);
        }
        private void frmCustomers_KeyDown(object sender, KeyEventArgs e)
        {
            // Only the Delete key with a selected row continues.
            if (e.KeyCode != Keys.Delete || dgvCustomers.CurrentRow == null)
                return;
            string code = Convert.ToString(dgvCustomers.CurrentRow.Cells["code"]
                .Value);
            // A single account entry is enough to block deletion, so LIMIT 1 stops at the first
            // match.
            if (CustomerAccounts.Query(connString, "SELECT id FROM customer_account_entries WHERE customer_code=@code LIMIT 1",
                "@code", code).Rows.Count > 0)
            { MessageBox.Show(this, "مشتری دارای سابقه مالی قابل حذف نیست."); return; }
            if (MessageBox.Show(this, "مشتری با کد " + code + " حذف شود؟", "حذف مشتری",
                MessageBoxButtons.YesNo) != DialogResult.Yes) return;
            try
            {
                using (SQLiteConnection connection = new SQLiteConnection(connString))
                {
                    connection.Open();
                    using (SQLiteCommand command = new SQLiteCommand(
                        "DELETE FROM customers WHERE code=@code", connection))
                    { command.Parameters.AddWithValue("@code", code); command.ExecuteNonQuery(); }
                }
                // The list reloads only after a successful delete; failures are shown without
                // touching the grid.
                LoadCustomers(txtSearch.Text);
            }
            catch (Exception exception)
            { MessageBox.Show(this, exception.Message, "حذف انجام نشد"); }
        }

    }
}
