/*
 * Shows a billiard table's bill, with its game parts, cafe orders and four totals, in one of two
 * modes. The two-argument constructor opens a live game. Load fills dtParts and dtCafe from the
 * live tables and computes the totals, and Finish then writes the bill to the history tables in
 * one transaction, deletes the live rows and frees the table. The one-argument constructor sets
 * IsHistory. Load then reads a saved invoice, shows its stored totals and disables Finish. The
 * context menu on the parts grid sends settling and account actions to CustomerAccounts, and
 * discounts to ApplyDiscount, in either mode, and the labels filled by CalculateTotals are parsed
 * back when the history header is saved.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Linq;
using System.Windows.Forms;
using Microsoft.Data.Sqlite;
using Obledex.Storage;

namespace billiard
{
    public partial class frmCloseGame : Form
    {
        /// <summary>
        /// True only when the history constructor ran. It sends Load and the menu handlers to the
        /// game_history tables, and it makes ApplyDiscount refuse with a message.
        /// </summary>
        public bool IsHistory = false;
        /// <summary>
        /// Row id in game_history shown in history mode; it stays 0 for a live game.
        /// </summary>
        public int HistoryID = 0;
        /// <summary>
        /// The live game and table ids, set only by the two-argument constructor; in history mode
        /// both stay 0, and Load takes the history branch, so the live loaders are not called.
        /// </summary>
        int gameId;
        int tableId;

        /// <summary>
        /// Tables behind the two grids in live mode, replaced on each LoadParts or LoadCafe call.
        /// CalculateTotals and the save steps read their hidden raw columns, so Load must have
        /// filled them before Finish runs. They stay null in history mode.
        /// </summary>
        DataTable dtParts;
        DataTable dtCafe;
        /// <summary>
        /// Keeps the parts formatting handler from the last LoadParts call, so that the next call
        /// can unsubscribe it before it subscribes a new one.
        /// </summary>
        DataGridViewCellFormattingEventHandler partsFormatting;

        /// <summary>
        /// Shared by every query in the form. Most methods open their own connection, while the
        /// save steps take the caller's connection and transaction.
        /// </summary>
        private string connString = "Data Source=billiard.db;Version=3;";

        /// <summary>
        /// Live mode: the layout is built first, then the game and table ids are stored; no data is
        /// read until Load.
        /// </summary>
        public frmCloseGame(
            int gameId,
            int tableId)
        {
            InitializeComponent();
            BuildModernLayout();
            ContextMenus.Style(cmsPart);

            this.gameId = gameId;
            this.tableId = tableId;
        }

        /// <summary>
        /// History mode: only HistoryID and IsHistory are set, and the form centres on the screen
        /// instead of its default position.
        /// </summary>
        public frmCloseGame(int historyId)
        {
            InitializeComponent();
            BuildModernLayout();
            ContextMenus.Style(cmsPart);

            HistoryID = historyId;
            IsHistory = true;
            this.StartPosition = FormStartPosition.CenterScreen;
        }

        /// <summary>
        /// Rebuilds the form as a single-column table with five rows: info strip, parts grid, cafe
        /// grid, totals strip and buttons. The designer's value labels, grids and buttons are
        /// reparented into it. The designer caption labels are dropped by Controls.Clear and never
        /// shown again.
        /// </summary>
        private void BuildModernLayout()
        {
            AccountUi.Form(this, "صورتحساب میز");
            this.Controls.Clear();

            // Actual paint order is the reverse of the Controls collection order.
            // Controls.Clear prevents designer labels from drawing over the grids.
            TableLayoutPanel body = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 1, RowCount = 5 };
            body.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
            // Fixed 90 px info strip; the remaining height is split 60/40 between the parts and
            // cafe grids, then fixed rows of 88 px for totals and 55 px for buttons.
            body.RowStyles.Add(new RowStyle(SizeType.Absolute, 90));
            body.RowStyles.Add(new RowStyle(SizeType.Percent, 60));
            body.RowStyles.Add(new RowStyle(SizeType.Percent, 40));
            body.RowStyles.Add(new RowStyle(SizeType.Absolute, 88));
            body.RowStyles.Add(new RowStyle(SizeType.Absolute, 55));
            Controls.Add(body);

            // Four equal 25% columns, one per value label; each cell is a panel holding a caption
            // on top and the value below it.
            TableLayoutPanel info = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 4, BackColor = AccountUi.Navy };
            Label[] values = { lblTable, lblStart, lblEnd, lblMinutes };
            string[] titles = { "میز", "شروع", "پایان", "دقیقه" };
            for (int i = 0; i < values.Length; i++)
            {
                info.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 25));
                Panel p = new Panel { Dock = DockStyle.Fill };
                Label title = new Label { Dock = DockStyle.Top, Height = 28, Text = titles[i], ForeColor = Color.LightGray, TextAlign = ContentAlignment.MiddleCenter };
                Label v = values[i]; v.AutoSize = false; v.Dock = DockStyle.Fill; v.Font = Font; v.Visible = true;
                v.TextAlign = ContentAlignment.MiddleCenter; v.ForeColor = Color.White;
                // The Fill value is added before the Top caption because docking handles the
                // last-added control first. The caption therefore claims its 28 px strip and the
                // value fills what is left. With the order reversed, the value would take the
                // whole panel under the caption.
                p.Controls.Add(v); p.Controls.Add(title); info.Controls.Add(p, i, 0);
            }
            body.Controls.Add(info, 0, 0);
            AccountUi.Grid(dgvParts); AccountUi.Grid(dgvCafe);
            // Each grid gets a handler that reformats money columns by column name. The list holds
            // both the Persian aliases and raw names, so one handler serves both the live and the
            // history grids. Values that Money.TryParse rejects are left to the grid's default
            // formatting.
            foreach (DataGridView grid in new[] { dgvParts, dgvCafe })
                grid.CellFormatting += delegate(object sender, DataGridViewCellFormattingEventArgs e) {
                    // Header cells (index -1) and empty cells are skipped, and DBNull is tested
                    // explicitly because it is not null.
                    if (e.RowIndex < 0 || e.ColumnIndex < 0 || e.Value == null || e.Value == DBNull.Value) return;
                    string n = grid.Columns[e.ColumnIndex].Name;
                    decimal rial;
                    if ((new[] { "مبلغ", "تخفیف", "مبلغ نهایی", "قیمت", "amount", "final_amount", "discount", "unit_price", "total", "تخفیف ساعتی", "scheduled_discount", "خدمات کنسول" }).Contains(n)
                        && Money.TryParse(Convert.ToString(e.Value), out rial))
                    {
                        e.Value = Money.Format(rial);
                        e.FormattingApplied = true;
                    }
                };
            body.Controls.Add(dgvParts, 0, 1);
            body.Controls.Add(dgvCafe, 0, 2);
            TableLayoutPanel totals = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 4 };
            Label[] totalValues = { lblGameTotal, lblCafeTotal, lblDiscount, lblFinal };
            string[] totalTitles = { "بازی • ریال", "بوفه • ریال", "تخفیف • ریال", "جمع نهایی • ریال" };
            for (int i = 0; i < totalValues.Length; i++)
            {
                totals.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 25));
                // Only the fourth panel, the final total, gets the green background; the other
                // three are white.
                Panel p = new Panel { Dock = DockStyle.Fill, BackColor = i == 3 ? AccountUi.Green : Color.White, Margin = new Padding(4) };
                Label title = new Label { Dock = DockStyle.Top, Height = 30, Text = totalTitles[i], TextAlign = ContentAlignment.MiddleCenter };
                // Each total label gets its own new bold 12 pt font and navy text, centred in the
                // space below its caption.
                Label v = totalValues[i]; v.AutoSize = false; v.Dock = DockStyle.Fill; v.Font = new Font("Tahoma", 12, FontStyle.Bold); v.ForeColor = AccountUi.Navy; v.TextAlign = ContentAlignment.MiddleCenter;
                p.Controls.Add(v); p.Controls.Add(title); totals.Controls.Add(p, i, 0);
            }
            body.Controls.Add(totals, 0, 3);
            FlowLayoutPanel actions = AccountUi.Toolbar(); actions.Padding = new Padding(0, 4, 0, 0);
            foreach (Button b in new[] { btnFinish, btnCancel })
            {
                // Both buttons share one style and only their colour differs: Finish is sea green
                // and Cancel is navy.
                b.AutoSize = true; b.MinimumSize = new Size(160, 40); b.Font = Font; b.FlatStyle = FlatStyle.Flat; b.BackColor = b == btnFinish ? Color.SeaGreen : AccountUi.Navy; b.ForeColor = Color.White; actions.Controls.Add(b);
            }
            body.Controls.Add(actions, 0, 4);
        }

        // ===============================
        // FORM LOAD
        // ===============================
        void frmCloseGame_Load(
           object sender,
           EventArgs e)
        {
            // Menu item clicks are wired here rather than in InitializeComponent, and the context
            // menu is attached to the parts grid only, not the cafe grid.
            mnuCashPay.Click += mnuCashPay_Click;
            mnuCustomer.Click += mnuCustomer_Click;
            mnuDiscount.Click += mnuDiscount_Click;
            mnuInfo.Click += mnuInfo_Click;
            dgvParts.ContextMenuStrip = cmsPart;

            // History mode loads from the saved tables and disables Finish. The live loaders and
            // CalculateTotals are skipped, so the totals labels keep the stored figures.
            if (IsHistory)
            {
                LoadHistory();
                btnFinish.Enabled = false;
                return;
            }

            // The order matters: LoadParts and LoadCafe create dtParts and dtCafe, which
            // CalculateTotals reads. CalculateTotals also rewrites the minutes label that
            // LoadGameInfo set, dropping the suffix.
            LoadGameInfo();
            LoadParts();
            LoadCafe();
            CalculateTotals();
        }
        
        // ===============================
        // LOAD HISTORY
        // ===============================

        void LoadHistory()
        {
            // Reads the one saved header row for HistoryID. Its totals are shown as stored at
            // closing and are not recomputed from the saved parts.
            using (SQLiteConnection con = new SQLiteConnection(connString))
            {
                con.Open();

                SQLiteCommand cmd =
                new SQLiteCommand(@"
SELECT

table_name,

start_time,

end_time,

total_minutes,

game_total,

cafe_total,

discount_total,

final_total

FROM game_history

WHERE id=@id", con);

                cmd.Parameters.AddWithValue("@id", HistoryID);

                var r = cmd.ExecuteReader();


                // With no matching row the form is closed, and the return inside the using leaves
                // the method before the parts and cafe grids are loaded.
                if (!r.Read())
                {
                    MessageBox.Show("فاکتور پیدا نشد.");

                    Close();

                    return;
                }


                lblTable.Text =
                    r["table_name"].ToString();


                lblStart.Text =
                    PersianDates.Display(r["start_time"]);


                lblEnd.Text =
                    PersianDates.Display(r["end_time"]);


                lblMinutes.Text =
                    r["total_minutes"].ToString();


                // Stored totals are converted to int and grouped with N0; for example, 1250000
                // shows as "1,250,000" under a culture that groups with commas.
                lblGameTotal.Text =
                    Convert.ToInt32(
                    r["game_total"])
                    .ToString("N0");


                lblCafeTotal.Text =
                    Convert.ToInt32(
                    r["cafe_total"])
                    .ToString("N0");


                lblDiscount.Text =
                    Convert.ToInt32(
                    r["discount_total"])
                    .ToString("N0");


                lblFinal.Text =
                    Convert.ToInt32(
                    r["final_total"])
                    .ToString("N0");


                r.Close();
            }


            // Each grid loader opens its own connection after the header reader's connection has
            // been disposed.
            LoadHistoryParts();

            LoadHistoryCafe();
        }


        // ===============================
        // LOAD HISTORY PARTS
        // ===============================

        void LoadHistoryParts()
        {
            using (SQLiteConnection con = new SQLiteConnection(connString))
            {
                con.Open();

                // The status text comes from payment_type: 1 is cash, 2 is settled on account, and
                // any other value is unsettled. ROW_NUMBER gives a display number 1..n in part_no
                // order.
                SQLiteDataAdapter da =
                new SQLiteDataAdapter(@"
SELECT

id,

payment_type,
customer_code AS 'کد مشتری',

ROW_NUMBER()
OVER(ORDER BY part_no) AS 'پارت',

minutes AS 'دقیقه',

amount AS 'مبلغ',
scheduled_discount AS 'تخفیف ساعتی',console_amount AS 'خدمات کنسول',

discount_percent AS 'درصد',

discount AS 'تخفیف',

final_amount
AS 'مبلغ نهایی',

CASE

WHEN payment_type=1
THEN '💵 نقدی'

WHEN payment_type=2
THEN 'تسویه شده ـ نسیه'

ELSE '⏳ تسویه نشده'

END AS 'وضعیت'

FROM game_history_parts

WHERE history_id=@id

ORDER BY part_no", con);

                da.SelectCommand.Parameters.AddWithValue(
                    "@id",
                    HistoryID);


                DataTable dt = new DataTable();

                da.Fill(dt);


                dgvParts.DataSource = dt;

                // id and payment_type stay in the table for the menu handlers and
                // RefreshGridColors but are hidden.
                dgvParts.Columns["id"].Visible = false;
                dgvParts.Columns["payment_type"].Visible = false;

                dgvParts.SelectionMode =
                    DataGridViewSelectionMode
                    .FullRowSelect;

                dgvParts.MultiSelect = true;
                // Colours the rows from the hidden payment_type column, which is why that column
                // is selected even though it is never shown.
                RefreshGridColors();
                dgvParts.Columns["وضعیت"].Width = 170;
                dgvParts.Columns["مبلغ نهایی"].Width = 85;
                dgvParts.Columns["تخفیف"].Width = 85;
                dgvParts.Columns["درصد"].Width = 50;
                dgvParts.Columns["مبلغ"].Width = 85;
                dgvParts.Columns["دقیقه"].Width = 50;
                dgvParts.Columns["پارت"].Width = 40;


                foreach (
                    DataGridViewRow row
                    in dgvParts.Rows)
                {
                    // Every row gets a fixed 35 px height after binding; rows added later by a
                    // reload get the same height when this runs again.
                    row.Height = 35;
                }
            }
        }


        // ===============================
        // LOAD HISTORY CAFE
        // ===============================

        void LoadHistoryCafe()
        {
            // Cafe lines of the saved invoice. The line amount is computed in SQL as qty ×
            // unit_price, for example 3 × 25,000 = 75,000. There are no hidden raw columns here
            // because nothing in history mode is totalled or saved again.
            using (SQLiteConnection con = new SQLiteConnection(connString))
            {
                con.Open();

                SQLiteDataAdapter da =
                new SQLiteDataAdapter(@"
SELECT

product_name AS 'کالا',

qty AS 'تعداد',

unit_price AS 'قیمت',

qty * unit_price AS 'مبلغ'

FROM game_history_cafe

WHERE history_id=@id

ORDER BY id", con);

                da.SelectCommand.Parameters.AddWithValue(
                    "@id",
                    HistoryID);


                DataTable dt = new DataTable();

                da.Fill(dt);


                // Binding replaces any earlier contents of the cafe grid with the saved lines in
                // id order.
                dgvCafe.DataSource = dt;
            }
        }

        /// <summary>
        /// A right click selects the row under the pointer, so the context menu acts on it. Without
        /// Ctrl the earlier selection is cleared first. With Ctrl held the row is added, so several
        /// parts can be settled or discounted at once. Header clicks (row -1) are ignored.
        /// </summary>
        void dgvParts_CellMouseDown_1(
            object sender,
            DataGridViewCellMouseEventArgs e)
        {
            if (e.RowIndex < 0)
                return;


            if (e.Button ==
                MouseButtons.Right)
            {
                if ((ModifierKeys & Keys.Control)
                    != Keys.Control)

                {

                    dgvParts.ClearSelection();

                }


                dgvParts.Rows[e.RowIndex]
                    .Selected = true;


                // Setting CurrentCell also makes this row the CurrentRow that mnuInfo_Click reads.
                dgvParts.CurrentCell =
                    dgvParts
                    .Rows[e.RowIndex]
                    .Cells[e.ColumnIndex];
            }
        }

        void mnuCashPay_Click(object sender, EventArgs e)
        {
            // The hidden id of every selected row is collected, and the new-row placeholder is
            // skipped since it has no id.
            int[] selectedIds = dgvParts.SelectedRows.Cast<DataGridViewRow>()
                .Where(r => !r.IsNewRow).Select(r => Convert.ToInt32(r.Cells["id"].Value)).ToArray();
            if (selectedIds.Length == 0) return;
            if (MessageBox.Show(this, "پارت‌های انتخاب‌شده نقدی تسویه شوند؟",
                "تسویه نقدی", MessageBoxButtons.YesNo) != DialogResult.Yes) return;
            // The mode flag tells CustomerAccounts which id is passed: the history id or the live
            // game id. Any exception is shown as a message and the grid is still reloaded.
            try { CustomerAccounts.PayCash(connString, IsHistory, IsHistory ? HistoryID : gameId, selectedIds); }
            catch (Exception ex) { MessageBox.Show(this, ex.Message, "تسویه انجام نشد"); }
            // The grid is reloaded in both cases so it shows the payment state as stored rather
            // than as it was before the call.
            if (IsHistory) LoadHistoryParts(); else LoadParts();
        }

        void mnuCustomer_Click(object sender, EventArgs e)
        {
            // The callback passed in reloads the grid after the account step. In live mode it also
            // recomputes the totals, because LoadParts replaces dtParts.
            CustomerAccounts.AddFromSelection(this, dgvParts, connString, IsHistory,
                IsHistory ? HistoryID : gameId, delegate {
                    if (IsHistory) LoadHistoryParts(); else { LoadParts(); CalculateTotals(); }
                });
        }

        void mnuInfo_Click(object sender, EventArgs e)
        {
            // The details are the values of the part's visible columns, as the grid shows them.
            if (dgvParts.CurrentRow == null) return;
            // One line per visible column, each as header text and formatted value; hidden raw
            // columns such as id and amount are left out.
            MessageBox.Show(this, string.Join("\n", dgvParts.Columns.Cast<DataGridViewColumn>().Where(c => c.Visible)
                .Select(c => c.HeaderText + ": " + dgvParts.CurrentRow.Cells[c.Index].FormattedValue)), "اطلاعات پارت");
        }
        /// <summary>
        /// Looks up the discount percent for a customer code typed into frmCode and applies it to
        /// the selected parts. The license check comes first. An unknown code, or a percent of zero
        /// or less, stops with a message before anything is written.
        /// </summary>
        void mnuDiscount_Click(
            object sender,
            EventArgs e)
        {
            if (!Licensing.AllowOperation(this)) return;

            if (dgvParts.SelectedRows.Count == 0)
                return;


            frmCode f =
            new frmCode();


            f.StartPosition =
                FormStartPosition.CenterParent;


            if (f.ShowDialog() !=
                DialogResult.OK)

                return;


            // The code is trimmed before the lookup, so leading or trailing spaces typed in the
            // dialog do not miss a match.
            string code =
                f.CustomerCode.Trim();


            using (SQLiteConnection con =
            new SQLiteConnection(connString))
            {
                con.Open();


                SQLiteCommand cmd =
                new SQLiteCommand(@"SELECT
                discount
              FROM customers
              WHERE code=@code"
                    , con);

                cmd.Parameters.AddWithValue(
                    "@code", code);


                // ExecuteScalar returns null when no customer row matches the code, which the next
                // check catches.
                object discount =
                    cmd.ExecuteScalar();


                if (discount == null)
                {
                    MessageBox.Show(
                    "کد مشتری یافت نشد.");

                    return;
                }


                int percent =
                    Convert.ToInt32(discount);


                if (percent <= 0)
                {
                    MessageBox.Show(
                    "برای این مشتری تخفیفی ثبت نشده است.");

                    return;
                }


                // ApplyDiscount opens its own connections and checks the mode itself, so in
                // history mode it refuses after the lookup has succeeded.
                ApplyDiscount(percent);
            }
        }
        /// <summary>
        /// Reads the start and end times and the table name by joining the game to its table row.
        /// If the game row is missing, the labels keep their designer text.
        /// </summary>
        void LoadGameInfo()
        {
            using (SQLiteConnection con =
                new SQLiteConnection(connString))
            {
                con.Open();

                SQLiteCommand cmd =
                new SQLiteCommand(@"
SELECT

g.start_time,

g.end_time,

t.table_name

FROM games g

INNER JOIN tables_data t
ON g.table_id = t.id

WHERE g.id=@id", con);

                cmd.Parameters.AddWithValue(
                    "@id",
                    gameId);

                SqliteDataReader r =
                    cmd.ExecuteReader();


                if (r.Read())
                {
                    lblTable.Text =
                        r["table_name"].ToString();


                    lblStart.Text =
    PersianDates.Display(
        r["start_time"]);


                    lblEnd.Text =
    PersianDates.Display(
        r["end_time"]);

                    // Minutes are the sum of the part minutes from GetTotalMinutes, not the
                    // difference between the start and end times shown beside them.
                    lblMinutes.Text =
                        GetTotalMinutes().ToString()
                        + " دقیقه";
                }


                r.Close();
            }
        }





        /// <summary>
        /// Loads the live game's parts into dtParts with two kinds of columns. Raw columns hold the
        /// ids, times, minutes, amount, payment type and the IFNULL'd discount fields; they are
        /// hidden but read by totals, discounts and the save steps. Persian-aliased copies are what
        /// the user sees. IFNULL keeps discount and discount_percent at 0 rather than DBNull, so
        /// Convert.ToInt32 on them succeeds.
        /// </summary>
        void LoadParts()
        {
            using (SQLiteConnection con =
                new SQLiteConnection(connString))
            {
                con.Open();

                SQLiteDataAdapter da =
                new SQLiteDataAdapter(@"
SELECT

id,

start_time,

end_time,

minutes,

amount,

customer_code,


payment_type,

IFNULL(discount,0) AS discount,

IFNULL(discount_percent,0) AS discount_percent,

ROW_NUMBER()
OVER(ORDER BY id) AS 'پارت',

minutes AS 'دقیقه',

amount AS 'مبلغ',
scheduled_discount AS 'تخفیف ساعتی',console_amount AS 'خدمات کنسول',

discount_percent AS 'درصد',

discount AS 'تخفیف',

(amount-discount)
AS 'مبلغ نهایی',

CASE

WHEN payment_type=1
THEN '💵 نقدی'

WHEN payment_type=2
THEN 'تسویه شده ـ نسیه'

ELSE '⏳ تسویه نشده'

END AS 'وضعیت'

FROM game_parts

WHERE game_id=@id",
                    con
                );


                da.SelectCommand.Parameters.AddWithValue(
                    "@id",
                    gameId
                );


                dtParts = new DataTable();

                da.Fill(dtParts);


                dgvParts.DataSource = dtParts;

                // Raw columns are hidden, while customer_code stays visible under a Persian
                // header.
                dgvParts.Columns["start_time"].Visible = false;
                dgvParts.Columns["payment_type"].Visible = false;
                dgvParts.Columns["minutes"].Visible = false;
                dgvParts.Columns["customer_code"].HeaderText = "کد مشتری";
                dgvParts.Columns["end_time"].Visible = false;

                dgvParts.Columns["discount"].Visible = false;

                dgvParts.Columns["discount_percent"].Visible = false;


                dgvParts.Columns["amount"].Visible = false;


                dgvParts.SelectionMode =
                    DataGridViewSelectionMode
                    .FullRowSelect;


                // The previous load's handler is removed first, so reloads do not stack formatting
                // handlers on the grid.
                dgvParts.CellFormatting -= partsFormatting;
                // Formats the three money display columns with N0; for example, 85000 shows as
                // "85,000". It runs after the layout handler added in BuildModernLayout, because
                // handlers run in subscription order.
                partsFormatting =
                    delegate (object s,
                    DataGridViewCellFormattingEventArgs e)
                    {

                        if (e.Value == null ||
                            e.Value == DBNull.Value)
                            return;


                        if (dgvParts.Columns[e.ColumnIndex].Name == "مبلغ" ||
                           dgvParts.Columns[e.ColumnIndex].Name == "تخفیف" ||
                           dgvParts.Columns[e.ColumnIndex].Name == "مبلغ نهایی")
                        {

                            decimal val;


                            if (decimal.TryParse(
                                e.Value.ToString(),
                                out val))
                            {

                                e.Value =
                                    val.ToString("N0");


                                e.FormattingApplied =
                                    true;
                            }
                        }

                    };
                dgvParts.CellFormatting += partsFormatting;

                // رنگ وضعیت ستون
                foreach (DataGridViewRow row in dgvParts.Rows)                {
                    // The status cell is tinted by its text: cash green and everything else khaki.
                    // These cell styles remain after the row colours below, because a cell's own
                    // style takes precedence over the row default.
                    if (row.Cells["وضعیت"].Value != null)
                    {
                        if (
                            row.Cells["وضعیت"].Value
                            .ToString()
                            .Contains("نقدی"))
                        {
                            row.Cells["وضعیت"].Style.BackColor =Color.LightGreen;
                        }
                        else
                        {
                            row.Cells["وضعیت"].Style.BackColor =Color.Khaki;
                        }
                    }
                }


                // رنگ تمام سطر

                foreach (
                    DataGridViewRow row
                    in dgvParts.Rows)
                {
                    // Row-wide colours are chosen by status text. RefreshGridColors then
                    // overwrites the row defaults from payment_type, so its colours are the ones
                    // finally shown.
                    if (row.Cells["وضعیت"].Value != null)
                    {
                        if (
                            row.Cells["وضعیت"].Value
                            .ToString()
                            .Contains("نقدی"))
                        {
                            row.DefaultCellStyle.BackColor =Color.FromArgb(220,255,220);
                        }
                        else
                        {
                            row.DefaultCellStyle.BackColor =Color.FromArgb(255,250,205);
                            row.DefaultCellStyle.ForeColor = Color.Black;
                        }
                    }
                }

                RefreshGridColors();
                // id is hidden last but kept in the table, since the menu handlers and the save
                // steps read it.
                dgvParts.Columns["id"].Visible = false;
                dgvParts.Columns["وضعیت"].Width = 170;
                dgvParts.Columns["مبلغ نهایی"].Width = 85;
                dgvParts.Columns["تخفیف"].Width = 85;
                dgvParts.Columns["درصد"].Width = 50;
                dgvParts.Columns["مبلغ"].Width = 85;
                dgvParts.Columns["دقیقه"].Width = 50;
                dgvParts.Columns["پارت"].Width = 40;
                // Rows get a fixed 35 px height, the same as in the history grid.
                for (int i = 0; i < dgvParts.Rows.Count; i++)
                {
                    dgvParts.Rows[i].Height = 35;
                }
            }
        }

        /// <summary>
        /// Loads the table's cafe orders into dtCafe. They are selected by table_id, not by game,
        /// so every order on the table is billed. Raw product, qty and price columns are hidden but
        /// kept for CalculateTotals and SaveHistoryCafe.
        /// </summary>
        void LoadCafe()
        {
            using (SQLiteConnection con =
                new SQLiteConnection(connString))
            {
                con.Open();

                SQLiteDataAdapter da =
                    new SQLiteDataAdapter(@"
SELECT

id,

product_id,

product_name,

qty,

unit_price,

product_name AS 'کالا',

qty AS 'تعداد',

unit_price AS 'قیمت',

qty * unit_price AS 'مبلغ'

FROM cafe_orders

WHERE table_id=@tableId

ORDER BY id", con);

                da.SelectCommand.Parameters.AddWithValue("@tableId", tableId);

                dtCafe = new DataTable();

                da.Fill(dtCafe);

                dgvCafe.DataSource = dtCafe;

                dgvCafe.Columns["id"].Visible = false;
                dgvCafe.Columns["product_id"].Visible = false;
                dgvCafe.Columns["product_name"].Visible = false;
                dgvCafe.Columns["qty"].Visible = false;
                dgvCafe.Columns["unit_price"].Visible = false;



                // فرمت رقم

                dgvCafe.CellFormatting +=
                    delegate (
                    object s,
                    DataGridViewCellFormattingEventArgs e)
                    {

                        // Empty cells are left alone; price and line amount are re-formatted with
                        // N0 after the layout handler has run.
                        if (e.Value == null ||
                            e.Value == DBNull.Value)
                            return;


                        if (dgvCafe.Columns[e.ColumnIndex].Name

                            == "قیمت" ||

                            dgvCafe.Columns[e.ColumnIndex].Name

                            == "مبلغ")
                        {

                            decimal val;


                            if (decimal.TryParse(

                                e.Value.ToString(),

                                out val))
                            {

                                e.Value =

                                val.ToString("N0");


                                e.FormattingApplied =

                                true;

                            }

                        }

                    };



                // Fill mode stretches the visible columns across the grid width.
                dgvCafe.AutoSizeColumnsMode =

                    DataGridViewAutoSizeColumnsMode.Fill;
            }
        }

        /// <summary>
        /// Recomputes the four totals from the data tables in int arithmetic. The final total is
        /// game − discount + cafe. Example: parts of 120,000 and 80,000 with a discount of 20,000,
        /// plus cafe 3 × 25,000, give game 200,000, discount 20,000, cafe 75,000 and final 255,000.
        /// SaveGameHistory later parses these label texts.
        /// </summary>
        void CalculateTotals()
        {
            int gameTotal = 0;
            int discountTotal = 0;
            int cafeTotal = 0;

            foreach (DataRow r in dtParts.Rows)
            {
                // The hidden raw amount and discount columns are summed; the display copies are
                // never read here.
                gameTotal += Convert.ToInt32(r["amount"]);
                discountTotal += Convert.ToInt32(r["discount"]);
            }

            foreach (DataRow r in dtCafe.Rows)
            {
                cafeTotal +=
                    Convert.ToInt32(r["qty"]) *
                    Convert.ToInt32(r["unit_price"]);
            }

            lblGameTotal.Text = gameTotal.ToString("N0");
            lblCafeTotal.Text = cafeTotal.ToString("N0");
            lblDiscount.Text = discountTotal.ToString("N0");
            lblFinal.Text =
                (gameTotal - discountTotal + cafeTotal).ToString("N0");

            // Minutes are queried again from the database rather than taken from the grid rows.
            lblMinutes.Text = GetTotalMinutes().ToString();
        }

        /// <summary>
        /// Total minutes of the live game across its parts. SUM over no rows is NULL, and IFNULL
        /// turns that into 0, so a game with no parts gives 0.
        /// </summary>
        int GetTotalMinutes()
        {
            using (SQLiteConnection con =
                new SQLiteConnection(connString))
            {
                con.Open();

                SQLiteCommand cmd =
                new SQLiteCommand(
                @"SELECT
                IFNULL(SUM(minutes),0)
              FROM game_parts
              WHERE game_id=@id",
                con);

                cmd.Parameters.AddWithValue(
                "@id",
                gameId);

                return Convert.ToInt32(
                cmd.ExecuteScalar());
            }
        }
        /// <summary>
        /// Gives percent off each selected live part that is still unsettled (payment_type 0) and
        /// has no discount yet. Each part is written with its own connection and no shared
        /// transaction, so parts updated before a failure stay updated.
        /// </summary>
        void ApplyDiscount(int percent)
        {
            if (IsHistory)
            {
                MessageBox.Show("تخفیف فاکتور بسته‌شده قابل تغییر نیست.");
                return;
            }

            int changed = 0;
            int failed = 0;

            foreach (
                DataGridViewRow row
                in dgvParts.SelectedRows)

            {
                // پارت نقدی یا تسویه قبلی قابل تغییر نیست
                if (Convert.ToInt32(row.Cells["payment_type"].Value) != 0)
                {
                    failed++;
                    continue;
                }

                // اگر تخفیف داشته → رد شود
                if (Convert.ToInt32(
                    row.Cells["discount_percent"].Value) > 0)
                {
                    failed++;
                    continue;
                }


                int amount =
                    Convert.ToInt32(
                    row.Cells["amount"].Value);


                // Integer division truncates: 99,999 at 15% is 1,499,985 / 100 = 14,999.
                int discount =
                    (amount * percent) / 100;


                using (SQLiteConnection con =
                new SQLiteConnection(connString))
                {
                    con.Open();

                    using (SQLiteCommand cmd =
                    new SQLiteCommand(
                    @"UPDATE game_parts SET discount_percent=@percent, discount=@discount WHERE id=@id AND IFNULL(payment_type,0)=0",
                    con))
                    {

                        cmd.Parameters.AddWithValue(
                            "@percent",
                            percent);

                        cmd.Parameters.AddWithValue(
                            "@discount",
                            discount);

                        cmd.Parameters.AddWithValue(
                            "@id",
                            row.Cells["id"].Value);


                        if (cmd.ExecuteNonQuery() != 1)
                        {
                            failed++;
                            continue;
                        }

                    }
                }


                // The hidden raw cells are written because CalculateTotals and SaveHistoryParts
                // read discount and discount_percent. The aliased cells are written for display;
                // for example, 120,000 at 15% gives a discount of 18,000 and a final amount of
                // 102,000.
                row.Cells["discount_percent"].Value =
                    percent;

                row.Cells["discount"].Value =
                    discount;


                row.Cells["درصد"].Value =
                    percent;

                row.Cells["تخفیف"].Value =
                    discount;


                row.Cells["مبلغ نهایی"].Value =
                    amount - discount;


                changed++;
            }


            // Totals are recomputed once, after all selected rows have been handled.
            CalculateTotals();


            MessageBox.Show(
                changed + " پارت تخفیف گرفت." +
                "\n\n" +
                failed + " پارت قبلاً تخفیف داشته است."
            );
        }
        /// <summary>
        /// Sets each row's colours from payment_type: 1 is green, 2 is orange through
        /// AccountUi.RowColor, and any other value is yellow. It runs after the text-based
        /// colouring in LoadParts, so it decides the final row colours.
        /// </summary>
        void RefreshGridColors()
        {
            foreach (
            DataGridViewRow row in dgvParts.Rows)
            {
                if (row.IsNewRow) continue;
                int payment = Convert.ToInt32(row.Cells["payment_type"].Value);
                if (payment == 1)
                {
                    row.DefaultCellStyle.BackColor = Color.LightGreen;
                    row.DefaultCellStyle.ForeColor = Color.DarkGreen;
                }
                else if (payment == 2)
                {
                    AccountUi.RowColor(row, AccountUi.Orange);
                    row.DefaultCellStyle.ForeColor = Color.SaddleBrown;
                }
                else
                {
                    row.DefaultCellStyle.BackColor = Color.LightYellow;
                    row.DefaultCellStyle.ForeColor = Color.Black;
                }
            }
        }


        /// <summary>
        /// Reads the game's stored start time inside the closing transaction. Convert.ToString
        /// turns a missing row's null into an empty string.
        /// </summary>
        string GetStoredStart(SQLiteConnection con,SQLiteTransaction tr)
        {
            using (SQLiteCommand cmd =
                new SQLiteCommand(
                    @"SELECT start_time FROM games WHERE id=@id",
                    con,
                    tr
                ))
            {
                cmd.Parameters.AddWithValue(
                    "@id",
                    gameId);
                return Convert.ToString(
                    cmd.ExecuteScalar());
            }
        }

        /// <summary>
        /// Inserts the invoice header and returns its new id. The INSERT and SELECT
        /// last_insert_rowid() run as one command, and ExecuteScalar returns the id. The totals are
        /// read back from the label texts with commas removed, so "255,000" becomes 255000. This
        /// needs CalculateTotals to have set them, with N0 grouping by commas.
        /// </summary>
        int SaveGameHistory(
            SQLiteConnection con,
            SQLiteTransaction tr)
        {
            SQLiteCommand cmd =
                new SQLiteCommand(@"SELECT table_name
          FROM tables_data
          WHERE id=@id",con,tr);
            cmd.Parameters.AddWithValue(
            "@id",
            tableId);

            string tableName =
                Convert.ToString(
                cmd.ExecuteScalar());

            SQLiteCommand cmd2 =
                new SQLiteCommand(@"
INSERT INTO game_history
(
    game_id,
    table_id,
    table_name,
    start_time,
    end_time,
    total_minutes,
    game_total,
    cafe_total,
    discount_total,
    final_total,
    close_date,
    operator_name,
    close_user,
    status,
work_day_id
)
VALUES
(
    @game_id,
    @table_id,
    @table_name,
    @start_time,
    @end_time,
    @total_minutes,
    @game_total,
    @cafe_total,
    @discount_total,
    @final_total,
    @close_date,
    @operator_name,
    @close_user,
    1,
@work_day_id
);

SELECT last_insert_rowid();
",
con,
tr
);

            cmd2.Parameters.AddWithValue(
                "@game_id",
                gameId);

            cmd2.Parameters.AddWithValue(
                "@table_id",
                tableId);

            cmd2.Parameters.AddWithValue(
                "@table_name",
                tableName);

            // Parameter values are computed as they are added, all before the INSERT runs.
            // GetStoredStart and GetGameWorkDayId use this transaction, while GetTotalMinutes
            // opens its own connection.
            cmd2.Parameters.AddWithValue(
                "@start_time",
                GetStoredStart(con, tr));

            // Times are stored in an invariant "yyyy-MM-dd HH:mm:ss" format, so the stored text
            // does not depend on the current culture.
            cmd2.Parameters.AddWithValue(
                "@end_time",
                DateTime.Now
                    .ToString("yyyy-MM-dd HH:mm:ss", System.Globalization.CultureInfo.InvariantCulture));

            cmd2.Parameters.AddWithValue(
                "@total_minutes",
                GetTotalMinutes());

            cmd2.Parameters.AddWithValue(
                "@game_total",
                Convert.ToInt32(
                    lblGameTotal.Text
                    .Replace(",",""))
            );

            cmd2.Parameters.AddWithValue(
                "@cafe_total",
                Convert.ToInt32(
                    lblCafeTotal.Text
                    .Replace(",",""))
            );

            cmd2.Parameters.AddWithValue(
                "@discount_total",
                Convert.ToInt32(
                    lblDiscount.Text
                    .Replace(",",""))
            );

            cmd2.Parameters.AddWithValue(
                "@final_total",
                Convert.ToInt32(
                    lblFinal.Text
                    .Replace(",",""))
            );

            cmd2.Parameters.AddWithValue(
                "@close_date",
                DateTime.Now
                .ToString("yyyy-MM-dd HH:mm:ss", System.Globalization.CultureInfo.InvariantCulture));
            // Operator and closing user are stored as empty strings; status is fixed at 1 in the
            // SQL text.
            cmd2.Parameters.AddWithValue(
            "@operator_name","");
            cmd2.Parameters.AddWithValue(
            "@close_user","");
            cmd2.Parameters.AddWithValue(
            "@work_day_id",
            GetGameWorkDayId(con,tr)
            );
            return Convert.ToInt32(
                cmd2.ExecuteScalar());
        }


        /// <summary>
        /// Copies each dtParts row into game_history_parts under historyId. part_no runs 1, 2, 3…
        /// in dtParts order, and final_amount is amount − discount. It must run before
        /// DeleteCurrentGame, because it reads game_parts by the live part id.
        /// </summary>
        void SaveHistoryParts(
            SQLiteConnection con,
            SQLiteTransaction tr,
            int historyId)
        {
            int partNumber = 1;

            foreach (
                DataRow row
                in dtParts.Rows)
            {
                SQLiteCommand cmd =
                new SQLiteCommand(
                    @"
INSERT INTO game_history_parts
(
    history_id,
    part_no,
    start_time,
    end_time,
    minutes,
    amount,
    discount_percent,
    discount,
    final_amount,
    payment_type,
    customer_code
)
VALUES
(
    @history_id,
    @part_no,
    @start_time,
    @end_time,
    @minutes,
    @amount,
    @discount_percent,
    @discount,
    @final_amount,
    @payment_type,
    @customer_code
)",

                    con,
                    tr
                );


                cmd.Parameters.AddWithValue(
                    "@history_id",
                    historyId);

                cmd.Parameters.AddWithValue(
                    "@part_no",
                    partNumber);

                cmd.Parameters.AddWithValue(
                    "@start_time",
                    row["start_time"]);

                cmd.Parameters.AddWithValue(
                    "@end_time",
                    row["end_time"]);

                cmd.Parameters.AddWithValue(
                    "@minutes",
                    row["minutes"]);

                int amount =
                    Convert.ToInt32(
                        row["amount"]
                    );

                int discount =
                    Convert.ToInt32(
                        row["discount"]
                    );

                cmd.Parameters.AddWithValue(
                    "@amount",
                    amount
                );

                cmd.Parameters.AddWithValue(
                    "@discount_percent",
                    Convert.ToInt32(
                        row["discount_percent"]
                    )
                );

                cmd.Parameters.AddWithValue(
                    "@discount",
                    discount
                );

                cmd.Parameters.AddWithValue(
                    "@final_amount",
                    amount - discount
                );

                cmd.Parameters.AddWithValue(
                    "@payment_type",
                    Convert.ToInt32(
                        row["payment_type"]
                    )
                );

                cmd.Parameters.AddWithValue(
                    "@customer_code",
                    row["customer_code"]
                    .ToString()
                );


                cmd.ExecuteNonQuery();


                // The connection's last insert id is the history part row just written; it is used
                // both to copy the extra columns and to link the customer record.
                long historyPartId =
                    con.LastInsertRowId;

                // scheduled_discount and console_amount are copied straight from the live
                // game_parts row by subquery, not from dtParts.
                using (SQLiteCommand copy =new SQLiteCommand(
                    @"UPDATE game_history_parts SET scheduled_discount=(SELECT scheduled_discount FROM game_parts WHERE id=@part),console_amount=(SELECT console_amount FROM game_parts WHERE id=@part) WHERE id=@history", con, tr))
                {
                    copy.Parameters.AddWithValue("@part", row["id"]);
                    copy.Parameters.AddWithValue("@history", historyPartId);
                    copy.ExecuteNonQuery();
                }

                // Passes the live part id and its new history row id to CustomerAccounts on the
                // same transaction, so the link commits or rolls back with the rest.
                CustomerAccounts.LinkHistory(
                    con,
                    tr,
                    Convert.ToInt32(
                        row["id"]
                    ),
                    historyPartId
                );


                partNumber++;
            }
        }
        /// <summary>
        /// Copies each cafe line into game_history_cafe. total_price is qty × unit_price, for
        /// example 2 × 40,000 = 80,000, and each line carries the game's work day id, looked up
        /// once per line.
        /// </summary>
        void SaveHistoryCafe(
            SQLiteConnection con,
            SQLiteTransaction tr,
            int historyId)
        {
            foreach (
            DataRow row
            in dtCafe.Rows)
            {
                SQLiteCommand cmd =
                new SQLiteCommand(
                    @"
INSERT INTO game_history_cafe
(
    history_id,
    product_id,
    product_name,
    qty,
    unit_price,
    total_price,
work_day_id
)
VALUES
(
    @history_id,
    @product_id,
    @product_name,
    @qty,
    @unit_price,
    @total_price,
 @work_day_id
)",
                    con,
                    tr
                );


                cmd.Parameters.AddWithValue(
                    "@history_id",
                    historyId);

                cmd.Parameters.AddWithValue(
                    "@product_id",
                    Convert.ToInt32(
                    row["product_id"]));

                cmd.Parameters.AddWithValue(
                    "@product_name",
                    row["product_name"]
                    .ToString());

                cmd.Parameters.AddWithValue(
                    "@qty",
                    Convert.ToInt32(
                    row["qty"]));

                cmd.Parameters.AddWithValue(
                    "@unit_price",
                    Convert.ToInt32(
                    row["unit_price"]));

                cmd.Parameters.AddWithValue(
                    "@total_price",
                    Convert.ToInt32(
                    row["qty"])
                    *
                    Convert.ToInt32(
                    row["unit_price"]));
                    cmd.Parameters.AddWithValue(
            "@work_day_id",
            GetGameWorkDayId(con,tr)
            );
                cmd.ExecuteNonQuery();
            }
        }
        /// <summary>
        /// Writes one daily_income row for each cash part (payment_type 1), with the amount net of
        /// discount, for example 120,000 − 18,000 = 102,000. The table name is read once before the
        /// loop.
        /// </summary>
        void SaveDailyIncome(
            SQLiteConnection con,
            SQLiteTransaction tr,
            int historyId)
        {
            SQLiteCommand cmdTable =
                new SQLiteCommand(
                @"SELECT table_name FROM tables_data WHERE id=@id",
                con,
                tr);

            cmdTable.Parameters.AddWithValue(
            "@id", tableId);

            string tableName =
                Convert.ToString(
                cmdTable.ExecuteScalar());



            int partNo = 1;


            foreach (
                DataRow r
                in dtParts.Rows)
            {
                // فقط پارت نقدی در دفتر ثبت می‌شود.
                if (Convert.ToInt32(r["payment_type"]) != 1)
                {
                    // partNo also advances for skipped parts, so income rows keep the same numbers
                    // as the history parts. For example, payment types 0, 1, 2, 1 give rows with
                    // part_no 2 and 4.
                    partNo++;
                    continue;
                }


                SQLiteCommand cmd =
                    new SQLiteCommand(@"
INSERT INTO daily_income
(
    history_id,
    income_date,
    table_name,
    part_no,
    amount,
    payment_type
)
VALUES
(
    @history_id,
    @income_date,
    @table_name,
    @part_no,
    @amount,
    1
)", con, tr);


                cmd.Parameters.AddWithValue(
                    "@history_id",
                    historyId);


                cmd.Parameters.AddWithValue(
                    "@income_date",
                    DateTime.Now
                    .ToString(
                    "yyyy-MM-dd HH:mm:ss", System.Globalization.CultureInfo.InvariantCulture));


                cmd.Parameters.AddWithValue(
                    "@table_name",
                    tableName);


                cmd.Parameters.AddWithValue(
                    "@part_no",
                    partNo);


                int amount =
                    Convert.ToInt32(
                    r["amount"]);


                int discount =
                    Convert.ToInt32(
                    r["discount"]);


                cmd.Parameters.AddWithValue(
                    "@amount",
                    amount - discount);

                cmd.ExecuteNonQuery();

                partNo++;
            }
        }

        /// <summary>
        /// Removes the live game's rows inside the closing transaction. Open console sessions are
        /// closed first. Each gets the latest part end time, or the local time now if there is
        /// none. This must come before the parts are deleted, because the subquery reads
        /// game_parts. Then the table's cafe orders, the parts and the game row are deleted.
        /// </summary>
        void DeleteCurrentGame(
            SQLiteConnection con,
            SQLiteTransaction tr)
        {
            using (
                SQLiteCommand stopTimer =
                    new SQLiteCommand(
                        @"UPDATE console_sessions SET end_time=COALESCE((SELECT MAX(end_time) FROM game_parts WHERE game_id=@game),datetime('now','localtime')) WHERE game_id=@game AND end_time IS NULL",
                        con,
                        tr
                    )
            )
            {
                stopTimer.Parameters.AddWithValue("@game", gameId);
                stopTimer.ExecuteNonQuery();
            }

            // delete cafe
            SQLiteCommand cmd =
                new SQLiteCommand(
                    @"DELETE FROM cafe_orders
          WHERE table_id=@tableId",
                    con,
                    tr
                );

            // Every cafe order on the table is deleted, matching LoadCafe, which billed every
            // order on the table.
            cmd.Parameters.AddWithValue(
                "@tableId",
                tableId);

            cmd.ExecuteNonQuery();


            // delete parts
            SQLiteCommand cmd2 =
                new SQLiteCommand(
                    @"DELETE FROM game_parts
          WHERE game_id=@gameId",
                    con,
                    tr
                );

            cmd2.Parameters.Clear();

            cmd2.Parameters.AddWithValue(
                "@gameId",
                gameId);

            cmd2.ExecuteNonQuery();


            // delete game
            SQLiteCommand cmd3 =
                new SQLiteCommand(
                    @"DELETE FROM games
          WHERE id=@gameId",
                    con,
                    tr
                );

            cmd3.Parameters.Clear();

            cmd3.Parameters.AddWithValue(
                "@gameId",
                gameId);

            cmd3.ExecuteNonQuery();
        }


        /// <summary>
        /// Marks the table free (status 0) and runs an UPDATE that sets status 0 and the end time
        /// on the games row with this id.
        /// </summary>
        void FreeTable(
            SQLiteConnection con,
            SQLiteTransaction tr)
        {
            SQLiteCommand cmd =
                new SQLiteCommand(@"UPDATE tables_data
          SET status=0
          WHERE id=@id", con, tr);
            cmd.Parameters.AddWithValue(
                "@id",
                tableId);

            cmd.ExecuteNonQuery();


            SQLiteCommand cmd2 =
                new SQLiteCommand(
                    @"UPDATE games
          SET
              status=0,
              end_time=@end
          WHERE id=@gameId",
                    con,
                    tr
                );

            cmd2.Parameters.AddWithValue(
                "@end",
                DateTime.Now
                    .ToString(
                        "yyyy-MM-dd HH:mm:ss"
                    )
            );


            cmd2.Parameters.AddWithValue(
                "@gameId",
                gameId);


            cmd2.ExecuteNonQuery();
        }
        /// <summary>
        /// Closes the game in one transaction after a license check both before and after the
        /// confirmation. SaveGameHistory runs first because the others need its id. The history
        /// copies and income rows read live data, so they come before DeleteCurrentGame. Any
        /// exception rolls everything back, shows the message and leaves the form open.
        /// </summary>
        void btnFinish_Click(
            object sender,
            EventArgs e)
        {
            if (!Licensing.AllowOperation(this)) return;

            if (MessageBox.Show(
                "آیا از ثبت نهایی و بستن میز مطمئن هستید؟",
                "اتمام بازی",
                MessageBoxButtons.YesNo,
                MessageBoxIcon.Question)
                !=
                DialogResult.Yes)

                return;

            if (!Licensing.AllowOperation(this)) return;

            using (
                SQLiteConnection con =
                new SQLiteConnection(
                    connString))
            {
                con.Open();


                SQLiteTransaction tr =
                    con.BeginTransaction();


                try
                {
                    int historyId =
                        SaveGameHistory(
                            con,
                            tr
                        );


                    SaveHistoryParts(
                        con,
                        tr,
                        historyId
                    );


                    SaveHistoryCafe(
                        con,
                        tr,
                        historyId
                    );


                    SaveDailyIncome(
                        con,
                        tr,
                        historyId);


                    DeleteCurrentGame(
                        con,
                        tr
                    );


                    FreeTable(
                        con,
                        tr
                    );


                    // After the commit, the main window found by the name "Form1" reloads its
                    // tables if it is open, and this form closes with OK.
                    tr.Commit();


                    Form1 mainForm =
                        Application.OpenForms["Form1"]
                        as Form1;


                    if (mainForm != null)
                    {
                        mainForm.LoadTables();
                    }


                    this.DialogResult =
                        DialogResult.OK;


                    this.Close();
                }
                catch (Exception ex)
                {
                    tr.Rollback();

                    MessageBox.Show(
                        ex.Message
                    );
                }
            }
        }
        /// <summary>
        /// Reads the game's work_day_id within the transaction. Convert.ToInt32 of the null
        /// returned for a missing row gives 0.
        /// </summary>
        int GetGameWorkDayId(
SQLiteConnection con,
SQLiteTransaction tr)
        {
            SQLiteCommand cmd =
            new SQLiteCommand(
            @"SELECT work_day_id
          FROM games
          WHERE id=@id",
            con,
            tr);

            cmd.Parameters.AddWithValue(
            "@id",
            gameId);

            return Convert.ToInt32(
            cmd.ExecuteScalar());
        }
        void btnCancel_Click(
            object sender,
            EventArgs e)
        {
            // Closes without writing anything; the live game and table stay as they were.
            this.Close();
        }
    }
}

namespace billiard
{
	partial class frmCloseGame
	{
		/// <summary>
		/// Holds the non-control components, including the context menu, so they are disposed with
		/// the form.
		/// </summary>
		private System.ComponentModel.IContainer components = null;

		protected override void Dispose(bool disposing)
		{
			if (disposing && (components != null))
			{
				components.Dispose();
			}
			base.Dispose(disposing);
		}

		/// <summary>
		/// Creates the controls and their absolute positions, but BuildModernLayout clears this
		/// layout right after and keeps only the controls it reparents. The events wired here are
		/// the parts grid's mouse down, the two buttons and Load.
		/// </summary>
		private void InitializeComponent()
		{
			this.components = new System.ComponentModel.Container();
			this.label2 = new System.Windows.Forms.Label();
			this.label1 = new System.Windows.Forms.Label();
			this.label3 = new System.Windows.Forms.Label();
			this.label4 = new System.Windows.Forms.Label();
			this.lblTable = new System.Windows.Forms.Label();
			this.lblStart = new System.Windows.Forms.Label();
			this.lblEnd = new System.Windows.Forms.Label();
			this.lblMinutes = new System.Windows.Forms.Label();
			this.dgvParts = new System.Windows.Forms.DataGridView();
			this.dgvCafe = new System.Windows.Forms.DataGridView();
			this.label5 = new System.Windows.Forms.Label();
			this.label6 = new System.Windows.Forms.Label();
			this.label7 = new System.Windows.Forms.Label();
			this.label8 = new System.Windows.Forms.Label();
			this.lblGameTotal = new System.Windows.Forms.Label();
			this.lblCafeTotal = new System.Windows.Forms.Label();
			this.lblDiscount = new System.Windows.Forms.Label();
			this.lblFinal = new System.Windows.Forms.Label();
			this.btnFinish = new System.Windows.Forms.Button();
			this.btnCancel = new System.Windows.Forms.Button();
			this.cmsPart = new System.Windows.Forms.ContextMenuStrip(this.components);
			this.mnuCashPay = new System.Windows.Forms.ToolStripMenuItem();
			this.mnuCustomer = new System.Windows.Forms.ToolStripMenuItem();
			this.mnuDiscount = new System.Windows.Forms.ToolStripMenuItem();
			this.mnuInfo = new System.Windows.Forms.ToolStripMenuItem();
			((System.ComponentModel.ISupportInitialize)(this.dgvParts)).BeginInit();
			((System.ComponentModel.ISupportInitialize)(this.dgvCafe)).BeginInit();
			this.cmsPart.SuspendLayout();
			this.SuspendLayout();
			// 
			// label2
			// 
			this.label2.AutoSize = true;
			this.label2.Font = new System.Drawing.Font("Vazirmatn Light", 15.75F);
			this.label2.Location = new System.Drawing.Point(494, 34);
			this.label2.Name = "label2";
			this.label2.Size = new System.Drawing.Size(83, 36);
			this.label2.TabIndex = 9;
			this.label2.Text = " :نام میز";
			// 
			// label1
			// 
			this.label1.AutoSize = true;
			this.label1.Font = new System.Drawing.Font("Tahoma", 8.25F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
			this.label1.Location = new System.Drawing.Point(326, 56);
			this.label1.Name = "label1";
			this.label1.Size = new System.Drawing.Size(65, 13);
			this.label1.TabIndex = 10;
			this.label1.Text = " :شروع بازی";
			// 
			// label3
			// 
			this.label3.AutoSize = true;
			this.label3.Font = new System.Drawing.Font("Tahoma", 8.25F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
			this.label3.Location = new System.Drawing.Point(206, 9);
			this.label3.Name = "label3";
			this.label3.Size = new System.Drawing.Size(56, 13);
			this.label3.TabIndex = 11;
			this.label3.Text = " :پایان بازی";
			this.label3.Visible = false;
			// 
			// label4
			// 
			this.label4.AutoSize = true;
			this.label4.Font = new System.Drawing.Font("Tahoma", 8.25F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
			this.label4.Location = new System.Drawing.Point(117, 56);
			this.label4.Name = "label4";
			this.label4.Size = new System.Drawing.Size(61, 13);
			this.label4.TabIndex = 12;
			this.label4.Text = " :مدت  بازی";
			// 
			// lblTable
			// 
			this.lblTable.AutoSize = true;
			this.lblTable.Font = new System.Drawing.Font("Vazirmatn Light", 15.75F);
			this.lblTable.ForeColor = System.Drawing.Color.DarkRed;
			this.lblTable.Location = new System.Drawing.Point(423, 33);
			this.lblTable.Name = "lblTable";
			this.lblTable.RightToLeft = System.Windows.Forms.RightToLeft.Yes;
			this.lblTable.Size = new System.Drawing.Size(75, 36);
			this.lblTable.TabIndex = 13;
			this.lblTable.Text = "xxxxxx";
			// 
			// lblStart
			// 
			this.lblStart.AutoSize = true;
			this.lblStart.Font = new System.Drawing.Font("Tahoma", 8.25F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
			this.lblStart.Location = new System.Drawing.Point(225, 56);
			this.lblStart.Name = "lblStart";
			this.lblStart.Size = new System.Drawing.Size(43, 13);
			this.lblStart.TabIndex = 14;
			this.lblStart.Text = "xxxxxx";
			// 
			// lblEnd
			// 
			this.lblEnd.AutoSize = true;
			this.lblEnd.Font = new System.Drawing.Font("Tahoma", 8.25F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
			this.lblEnd.Location = new System.Drawing.Point(157, 9);
			this.lblEnd.Name = "lblEnd";
			this.lblEnd.Size = new System.Drawing.Size(43, 13);
			this.lblEnd.TabIndex = 15;
			this.lblEnd.Text = "xxxxxx";
			this.lblEnd.Visible = false;
			// 
			// lblMinutes
			// 
			this.lblMinutes.AutoSize = true;
			this.lblMinutes.Font = new System.Drawing.Font("Tahoma", 8.25F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
			this.lblMinutes.Location = new System.Drawing.Point(103, 56);
			this.lblMinutes.Name = "lblMinutes";
			this.lblMinutes.RightToLeft = System.Windows.Forms.RightToLeft.Yes;
			this.lblMinutes.Size = new System.Drawing.Size(43, 13);
			this.lblMinutes.TabIndex = 16;
			this.lblMinutes.Text = "xxxxxx";
			// 
			// dgvParts
			// 
			this.dgvParts.CellBorderStyle = System.Windows.Forms.DataGridViewCellBorderStyle.SingleHorizontal;
			this.dgvParts.ColumnHeadersHeightSizeMode = System.Windows.Forms.DataGridViewColumnHeadersHeightSizeMode.AutoSize;
			this.dgvParts.GridColor = System.Drawing.SystemColors.ButtonFace;
			this.dgvParts.Location = new System.Drawing.Point(12, 88);
			this.dgvParts.Name = "dgvParts";
			this.dgvParts.RightToLeft = System.Windows.Forms.RightToLeft.Yes;
			this.dgvParts.RowHeadersVisible = false;
			this.dgvParts.RowHeadersWidthSizeMode = System.Windows.Forms.DataGridViewRowHeadersWidthSizeMode.DisableResizing;
			this.dgvParts.SelectionMode = System.Windows.Forms.DataGridViewSelectionMode.CellSelect;
			this.dgvParts.Size = new System.Drawing.Size(546, 194);
			this.dgvParts.TabIndex = 17;
			this.dgvParts.CellMouseDown += new System.Windows.Forms.DataGridViewCellMouseEventHandler(this.dgvParts_CellMouseDown_1);
			// 
			// dgvCafe
			// 
			this.dgvCafe.CellBorderStyle = System.Windows.Forms.DataGridViewCellBorderStyle.SingleHorizontal;
			this.dgvCafe.ColumnHeadersHeightSizeMode = System.Windows.Forms.DataGridViewColumnHeadersHeightSizeMode.AutoSize;
			this.dgvCafe.GridColor = System.Drawing.SystemColors.ButtonFace;
			this.dgvCafe.Location = new System.Drawing.Point(90, 288);
			this.dgvCafe.Name = "dgvCafe";
			this.dgvCafe.RightToLeft = System.Windows.Forms.RightToLeft.Yes;
			this.dgvCafe.RowHeadersVisible = false;
			this.dgvCafe.Size = new System.Drawing.Size(468, 85);
			this.dgvCafe.TabIndex = 18;
			// 
			// label5
			// 
			this.label5.AutoSize = true;
			this.label5.Font = new System.Drawing.Font("Vazirmatn Light", 15.75F);
			this.label5.Location = new System.Drawing.Point(430, 397);
			this.label5.Name = "label5";
			this.label5.Size = new System.Drawing.Size(105, 36);
			this.label5.TabIndex = 19;
			this.label5.Text = " :جمع بازی";
			// 
			// label6
			// 
			this.label6.AutoSize = true;
			this.label6.Font = new System.Drawing.Font("Vazirmatn Light", 15.75F);
			this.label6.Location = new System.Drawing.Point(316, 397);
			this.label6.Name = "label6";
			this.label6.Size = new System.Drawing.Size(108, 36);
			this.label6.TabIndex = 20;
			this.label6.Text = " :جمع بوفه\n";
			// 
			// label7
			// 
			this.label7.AutoSize = true;
			this.label7.Font = new System.Drawing.Font("Vazirmatn Light", 15.75F);
			this.label7.Location = new System.Drawing.Point(204, 397);
			this.label7.Name = "label7";
			this.label7.Size = new System.Drawing.Size(84, 36);
			this.label7.TabIndex = 21;
			this.label7.Text = " :تخفیف";
			// 
			// label8
			// 
			this.label8.AutoSize = true;
			this.label8.Font = new System.Drawing.Font("Vazirmatn Light", 15.75F);
			this.label8.Location = new System.Drawing.Point(29, 397);
			this.label8.Name = "label8";
			this.label8.Size = new System.Drawing.Size(116, 36);
			this.label8.TabIndex = 22;
			this.label8.Text = " :جمع نهایی\n";
			// 
			// lblGameTotal
			// 
			this.lblGameTotal.AutoSize = true;
			this.lblGameTotal.Font = new System.Drawing.Font("Vazirmatn Light", 15.75F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
			this.lblGameTotal.Location = new System.Drawing.Point(447, 438);
			this.lblGameTotal.Name = "lblGameTotal";
			this.lblGameTotal.Size = new System.Drawing.Size(75, 36);
			this.lblGameTotal.TabIndex = 23;
			this.lblGameTotal.Text = "xxxxxx";
			// 
			// lblCafeTotal
			// 
			this.lblCafeTotal.AutoSize = true;
			this.lblCafeTotal.Font = new System.Drawing.Font("Vazirmatn Light", 15.75F);
			this.lblCafeTotal.Location = new System.Drawing.Point(338, 438);
			this.lblCafeTotal.Name = "lblCafeTotal";
			this.lblCafeTotal.Size = new System.Drawing.Size(75, 36);
			this.lblCafeTotal.TabIndex = 24;
			this.lblCafeTotal.Text = "xxxxxx";
			// 
			// lblDiscount
			// 
			this.lblDiscount.AutoSize = true;
			this.lblDiscount.Font = new System.Drawing.Font("Vazirmatn Light", 15.75F);
			this.lblDiscount.Location = new System.Drawing.Point(215, 438);
			this.lblDiscount.Name = "lblDiscount";
			this.lblDiscount.Size = new System.Drawing.Size(75, 36);
			this.lblDiscount.TabIndex = 25;
			this.lblDiscount.Text = "xxxxxx";
			// 
			// lblFinal
			// 
			this.lblFinal.AutoSize = true;
			this.lblFinal.Font = new System.Drawing.Font("Vazirmatn Light", 15.75F);
			this.lblFinal.ForeColor = System.Drawing.Color.DarkRed;
			this.lblFinal.Location = new System.Drawing.Point(48, 438);
			this.lblFinal.Name = "lblFinal";
			this.lblFinal.Size = new System.Drawing.Size(75, 36);
			this.lblFinal.TabIndex = 26;
			this.lblFinal.Text = "xxxxxx";
			// 
			// btnFinish
			// 
			this.btnFinish.Location = new System.Drawing.Point(23, 495);
			this.btnFinish.Name = "btnFinish";
			this.btnFinish.Size = new System.Drawing.Size(106, 48);
			this.btnFinish.TabIndex = 27;
			this.btnFinish.Text = "ثبت و بستن میز";
			this.btnFinish.UseVisualStyleBackColor = true;
			this.btnFinish.Click += new System.EventHandler(this.btnFinish_Click);
			// 
			// btnCancel
			// 
			this.btnCancel.Location = new System.Drawing.Point(137, 495);
			this.btnCancel.Name = "btnCancel";
			this.btnCancel.Size = new System.Drawing.Size(84, 48);
			this.btnCancel.TabIndex = 28;
			this.btnCancel.Text = "انصراف";
			this.btnCancel.UseVisualStyleBackColor = true;
			this.btnCancel.Click += new System.EventHandler(this.btnCancel_Click);
			// 
			// cmsPart
			// 
			this.cmsPart.Font = new System.Drawing.Font("Tahoma", 9F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
			this.cmsPart.Items.AddRange(new System.Windows.Forms.ToolStripItem[] {
            this.mnuCashPay,
            this.mnuCustomer,
            this.mnuDiscount,
            this.mnuInfo});
			this.cmsPart.Name = "cmsPart";
			this.cmsPart.Size = new System.Drawing.Size(178, 132);
			// 
			// mnuCashPay
			// 
			this.mnuCashPay.Name = "mnuCashPay";
			this.mnuCashPay.Size = new System.Drawing.Size(177, 32);
			this.mnuCashPay.Text = "💵 تسویه نقدی\n";
			// 
			// mnuCustomer
			// 
			this.mnuCustomer.Name = "mnuCustomer";
			this.mnuCustomer.Size = new System.Drawing.Size(177, 32);
			this.mnuCustomer.Text = "👤 افزودن به حساب\n";
			// 
			// mnuDiscount
			// 
			this.mnuDiscount.Name = "mnuDiscount";
			this.mnuDiscount.Size = new System.Drawing.Size(177, 32);
			this.mnuDiscount.Text = "🎁 اعمال تخفیف\n";
			// 
			// mnuInfo
			// 
			this.mnuInfo.Name = "mnuInfo";
			this.mnuInfo.Size = new System.Drawing.Size(177, 32);
			this.mnuInfo.Text = "ℹ اطلاعات پارت";
			// 
			// frmCloseGame
			// 
			this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
			this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
			this.BackColor = System.Drawing.Color.DarkSeaGreen;
			this.ClientSize = new System.Drawing.Size(579, 555);
			this.Controls.Add(this.btnCancel);
			this.Controls.Add(this.btnFinish);
			this.Controls.Add(this.lblFinal);
			this.Controls.Add(this.lblDiscount);
			this.Controls.Add(this.lblCafeTotal);
			this.Controls.Add(this.lblGameTotal);
			this.Controls.Add(this.label8);
			this.Controls.Add(this.label7);
			this.Controls.Add(this.label6);
			this.Controls.Add(this.label5);
			this.Controls.Add(this.dgvCafe);
			this.Controls.Add(this.dgvParts);
			this.Controls.Add(this.lblEnd);
			this.Controls.Add(this.lblStart);
			this.Controls.Add(this.label4);
			this.Controls.Add(this.label3);
			this.Controls.Add(this.label1);
			this.Controls.Add(this.label2);
			this.Controls.Add(this.lblTable);
			this.Controls.Add(this.lblMinutes);
			this.MaximizeBox = false;
			this.Name = "frmCloseGame";
			this.Text = "فاکتور پایان بازی";
			this.Load += new System.EventHandler(this.frmCloseGame_Load);
			((System.ComponentModel.ISupportInitialize)(this.dgvParts)).EndInit();
			((System.ComponentModel.ISupportInitialize)(this.dgvCafe)).EndInit();
			this.cmsPart.ResumeLayout(false);
			this.ResumeLayout(false);
			this.PerformLayout();

		}

		/// <summary>
		/// label1 to label8 are created and placed by InitializeComponent, but Controls.Clear in
		/// BuildModernLayout removes them from the form.
		/// </summary>
		private System.Windows.Forms.Label label2;
		private System.Windows.Forms.Label label1;
		private System.Windows.Forms.Label label3;
		private System.Windows.Forms.Label label4;
		private System.Windows.Forms.Label lblTable;
		private System.Windows.Forms.Label lblStart;
		private System.Windows.Forms.Label lblEnd;
		private System.Windows.Forms.Label lblMinutes;
		private System.Windows.Forms.DataGridView dgvParts;
		private System.Windows.Forms.DataGridView dgvCafe;
		private System.Windows.Forms.Label label5;
		private System.Windows.Forms.Label label6;
		private System.Windows.Forms.Label label7;
		private System.Windows.Forms.Label label8;
		private System.Windows.Forms.Label lblGameTotal;
		private System.Windows.Forms.Label lblCafeTotal;
		private System.Windows.Forms.Label lblDiscount;
		private System.Windows.Forms.Label lblFinal;
		private System.Windows.Forms.Button btnFinish;
		private System.Windows.Forms.Button btnCancel;
		private System.Windows.Forms.ContextMenuStrip cmsPart;
		private System.Windows.Forms.ToolStripMenuItem mnuCashPay;
		private System.Windows.Forms.ToolStripMenuItem mnuCustomer;
		private System.Windows.Forms.ToolStripMenuItem mnuDiscount;
		private System.Windows.Forms.ToolStripMenuItem mnuInfo;
	}
}
