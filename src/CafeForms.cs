/*
 * Runs the snack bar window: products, the orders of the chosen table and an in-memory cart sit in
 * three grids side by side, fed by two toolbars. Every button goes through Run, which shows any
 * exception's message and then calls Reload, so the grids are rebuilt from the database even after
 * a failed action. Product edits and table orders go to CafeService at once. Direct sales gather
 * in lines and reach CafeService.Checkout, with the request id, only when the sale button is
 * pressed.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;

namespace billiard
{
    /// <summary>
    /// The snack bar: products, orders on tables with a running game, and direct sales from a
    /// cart. The cart's request id is kept until a sale succeeds, so a retry never sells twice.
    /// </summary>
    sealed class CafeForm : Form
    {
        readonly string connection;
        /// <summary>
        /// Added in this order to a three-column panel, so products land in the first column,
        /// orders in the second and the cart in the third.
        /// </summary>
        readonly DataGridView products = new DataGridView(), orders = new DataGridView(), cart = new DataGridView();
        readonly ComboBox table = new ComboBox { Width = 170, DropDownStyle = ComboBoxStyle.DropDownList };
        /// <summary>
        /// The cart lives only in this list and is never written until Checkout; the cart grid is a
        /// copy rebuilt from it on each Reload.
        /// </summary>
        readonly List<CafeLine> lines = new List<CafeLine>();
        /// <summary>
        /// Format "N" gives 32 hex digits without hyphens; a new id is made only after Checkout
        /// returns.
        /// </summary>
        string request = Guid.NewGuid().ToString("N");

        internal CafeForm(string connection)
        {
            this.connection = connection;
            AccountUi.Form(this, "بوفه");
            var layout = AccountUi.Layout(this, "بوفه", "سفارش میز از موجودی کم می‌شود | فروش مستقیم با قیمت نمایش‌داده‌شده | مبالغ به ریال");
            // Rows 1 and 2 hold the product editor and the sale toolbar; row 3 takes the grids.
            layout.RowStyles[1].Height = 60; layout.RowStyles[2].Height = 60;
            var name = new TextBox { Width = 170 }; var price = new TextBox { Width = 120 }; var stock = new NumericUpDown { Maximum = 1000000, Width = 90, RightToLeft = RightToLeft.No };
            Money.Bind(price);
            var add = AccountUi.Button("کالای جدید", Color.SeaGreen); var update = AccountUi.Button("ذخیره کالای انتخابی");
            var edit = AccountUi.Toolbar();
            edit.Controls.AddRange(new Control[] { AccountUi.Caption("نام"), name, AccountUi.Caption("قیمت (ریال)"), price, AccountUi.Caption("موجودی"), stock, add, update });
            layout.Controls.Add(edit, 0, 1);
            // One quantity box serves both table orders and the cart, from 1 to 1000.
            var quantity = new NumericUpDown { Minimum = 1, Maximum = 1000, Value = 1, Width = 70, RightToLeft = RightToLeft.No };
            var order = AccountUi.Button("افزودن به میز", Color.SeaGreen); var one = AccountUi.Button("برگشت یک عدد"); var line = AccountUi.Button("حذف ردیف", Color.Firebrick);
            var toCart = AccountUi.Button("افزودن به سبد"); var sell = AccountUi.Button("فروش مستقیم", Color.SeaGreen); var empty = AccountUi.Button("خالی کردن سبد");
            var sale = AccountUi.Toolbar();
            sale.Controls.AddRange(new Control[] { AccountUi.Caption("تعداد"), quantity, AccountUi.Caption("میز"), table, order, one, line, toCart, sell, empty });
            layout.Controls.Add(sale, 0, 2);
            var grids = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 3 };
            foreach (var grid in new[] { products, orders, cart }) { grids.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 33.3f)); AccountUi.Grid(grid); grids.Controls.Add(grid); }
            layout.Controls.Add(grids, 0, 3);
            // Copies the selected product into the editor, so the update button saves the edited
            // fields over that row's id.
            products.SelectionChanged += (s, e) =>
            {
                if (products.CurrentRow == null) return;
                name.Text = Convert.ToString(products.CurrentRow.Cells["کالا"].Value);
                price.Text = Money.Format(Convert.ToDecimal(products.CurrentRow.Cells["قیمت"].Value));
                // Setting a NumericUpDown above its Maximum throws, so stock is clamped: a stock
                // of 2,500,000 shows as 1,000,000.
                stock.Value = Math.Min(stock.Maximum, Convert.ToDecimal(products.CurrentRow.Cells["موجودی"].Value));
            };
            table.SelectedIndexChanged += (s, e) => LoadOrders();
            // Id 0 asks SaveProduct for a new product; Price throws on bad text before the service
            // is called, and Run shows the message.
            add.Click += (s, e) => Run(() => CafeService.SaveProduct(connection, 0, name.Text, Price(price.Text), (int)stock.Value));
            update.Click += (s, e) => Run(() => CafeService.SaveProduct(connection, Selected(products), name.Text, Price(price.Text), (int)stock.Value));
            // Table() is checked before Selected(products), so with no running table the table
            // message wins.
            order.Click += (s, e) => Run(() => CafeService.AddToTable(connection, Table(), Selected(products), (int)quantity.Value));
            one.Click += (s, e) => Run(() => CafeService.RemoveFromTable(connection, Table(), Selected(orders), false));
            // The same call serves both order buttons; only the last flag differs, false from one
            // and true from line.
            line.Click += (s, e) => Run(() => CafeService.RemoveFromTable(connection, Table(), Selected(orders), true));
            toCart.Click += (s, e) => Run(() =>
            {
                // Selected throws when no row is current, so CurrentRow below is never null here.
                int product = Selected(products);
                // The line keeps the price the grid showed at the moment of adding, not the one
                // the database holds at checkout.
                long shown = Convert.ToInt64(products.CurrentRow.Cells["قیمت"].Value);
                var same = lines.FirstOrDefault(l => l.ProductId == product);
                // One line per product with one unit price: with product 5 in the cart at 20,000
                // rials × 2, adding 3 more at 20,000 gives 5, but a grid price of 25,000 throws.
                if (same != null && same.Price != shown) throw new InvalidOperationException("قیمت این کالا تغییر کرده است؛ آن را از سبد حذف و دوباره انتخاب کنید.");
                if (same != null) same.Quantity += (int)quantity.Value;
                else lines.Add(new CafeLine { ProductId = product, Quantity = (int)quantity.Value, Price = shown });
            });
            sell.Click += (s, e) => Run(() =>
            {
                // When Checkout throws, the next line is skipped, so lines and request survive for
                // a retry with the same id.
                long id = CafeService.Checkout(connection, lines, request);
                request = Guid.NewGuid().ToString("N"); lines.Clear();
                MessageBox.Show(this, "فروش مستقیم ثبت شد؛ شماره فاکتور: " + id);
            });
            // Clearing the cart keeps the request id, which changes only after a successful sale.
            empty.Click += (s, e) => Run(() => lines.Clear());
            Load += (s, e) => Reload();
        }

        /// <summary>
        /// Turns the price box's text into a decimal via Money.TryParse, or throws a message that
        /// Run shows.
        /// </summary>
        static decimal Price(string text)
        {
            decimal value;
            if (!Money.TryParse(text, out value)) throw new InvalidOperationException("قیمت صحیح به ریال وارد کنید.");
            return value;
        }

        /// <summary>
        /// Reads the hidden id column of the grid's current row; the products and orders grids both
        /// have one.
        /// </summary>
        static int Selected(DataGridView grid)
        {
            if (grid.CurrentRow == null) throw new InvalidOperationException("یک ردیف را انتخاب کنید.");
            return Convert.ToInt32(grid.CurrentRow.Cells["id"].Value);
        }

        int Table()
        {
            // SelectedValue is null when the list is empty, which is when no table has a running
            // game.
            if (table.SelectedValue == null) throw new InvalidOperationException("میزی با بازی فعال انتخاب نشده است.");
            return Convert.ToInt32(table.SelectedValue);
        }

        void Run(Action action)
        {
            try { action(); }
            catch (Exception ex) { MessageBox.Show(this, ex.Message, "بوفه"); }
            // Runs after success and failure alike, so a half-done action still shows the current
            // data.
            Reload();
        }

        void Reload()
        {
            // Rebinding the combo loses its selection, so the chosen table is remembered and put
            // back.
            object current = table.SelectedValue;
            products.DataSource = CustomerAccounts.Query(connection, "SELECT id,name AS 'کالا',price AS 'قیمت',stock AS 'موجودی' FROM products ORDER BY name");
            products.Columns["id"].Visible = false; products.Columns["قیمت"].DefaultCellStyle.Format = "N0";
            table.DisplayMember = "table_name"; table.ValueMember = "id";
            // Same order as the board of cards: layout_slot, then id.
            table.DataSource = CustomerAccounts.Query(connection, "SELECT t.id,t.table_name FROM tables_data t WHERE EXISTS(SELECT 1 FROM games g WHERE g.table_id=t.id AND g.status=1) ORDER BY t.layout_slot,t.id");
            if (current != null) table.SelectedValue = current;
            // Called after the selection is restored, so the orders grid shows the same table as
            // before.
            LoadOrders();
            var items = new DataTable();
            items.Columns.Add("کالا"); items.Columns.Add("تعداد", typeof(int)); items.Columns.Add("فی", typeof(long)); items.Columns.Add("جمع", typeof(long));
            // Maps product id to name from the products just loaded, to label the cart lines.
            var names = ((DataTable)products.DataSource).Rows.Cast<DataRow>().ToDictionary(r => Convert.ToInt32(r["id"]), r => Convert.ToString(r["کالا"]));
            // A product no longer listed gets an empty name; the total is unit price × quantity,
            // e.g. 3 × 20,000 = 60,000.
            foreach (var item in lines) items.Rows.Add(names.ContainsKey(item.ProductId) ? names[item.ProductId] : "", item.Quantity, item.Price, item.Price * item.Quantity);
            cart.DataSource = items;
            // N0 shows whole numbers with group separators, as in the other grids.
            foreach (string column in new[] { "فی", "جمع" }) cart.Columns[column].DefaultCellStyle.Format = "N0";
        }

        void LoadOrders()
        {
            // With no table selected 0 is bound, so the query still runs and returns the columns
            // the next lines hide and format.
            orders.DataSource = CustomerAccounts.Query(connection, "SELECT id,product_name AS 'کالا',qty AS 'تعداد',unit_price AS 'قیمت',qty*unit_price AS 'مبلغ' FROM cafe_orders WHERE table_id=@table ORDER BY id", "@table", table.SelectedValue == null ? 0 : Convert.ToInt32(table.SelectedValue));
            orders.Columns["id"].Visible = false;
            foreach (string column in new[] { "قیمت", "مبلغ" }) orders.Columns[column].DefaultCellStyle.Format = "N0";
        }
    }

    /// <summary>
    /// Closed bills that report_hidden does not hide, newest first; each opens in frmCloseGame's
    /// history mode, where unpaid parts are settled.
    /// </summary>
    sealed class ClosedBillsForm : Form
    {
        readonly string connection;
        readonly DataGridView grid = new DataGridView();

        internal ClosedBillsForm(string connection)
        {
            this.connection = connection;
            AccountUi.Form(this, "فاکتورهای بسته‌شده");
            var layout = AccountUi.Layout(this, "فاکتورهای بسته‌شده", "برای مشاهده و تسویه پارت‌های باقی‌مانده دوبار کلیک کنید | مبالغ به ریال");
            // Row 1 is collapsed; the toolbar sits in row 2 and the grid in row 3.
            layout.RowStyles[1].Height = 0;
            var tools = AccountUi.Toolbar();
            var open = AccountUi.Button("مشاهده فاکتور", Color.SeaGreen); var clear = AccountUi.Button("پاک‌سازی فهرست", Color.Firebrick);
            tools.Controls.Add(open); tools.Controls.Add(clear);
            layout.Controls.Add(tools, 0, 2);
            AccountUi.Grid(grid); layout.Controls.Add(grid, 0, 3);
            open.Click += (s, e) => Open();
            // Row index -1 is the header row, so double-clicking a header opens nothing.
            grid.CellDoubleClick += (s, e) => { if (e.RowIndex >= 0) Open(); };
            clear.Click += (s, e) =>
            {
                // CheckAdmin is checked first; if it fails the question never appears, and a No
                // answer also leaves the list untouched.
                if (!AppSecurity.CheckAdmin() || MessageBox.Show(this, "فهرست فاکتورها پاک شود؟ قبل از آن پشتیبان ساخته می‌شود.", "پاک‌سازی فهرست", MessageBoxButtons.YesNo) != DialogResult.Yes) return;
                // The text returned by ClearReportList is shown after the message about the
                // backup.
                try { MessageBox.Show(this, "فهرست پاک شد. نسخه پشتیبان:\n" + Maintenance.ClearReportList(connection)); }
                catch (Exception ex) { MessageBox.Show(this, ex.Message, "عملیات انجام نشد"); }
                // Reloads after success and failure alike.
                Reload();
            };
            Load += (s, e) => Reload();
        }

        void Open()
        {
            if (grid.CurrentRow == null) return;
            // The one-argument frmCloseGame opens the chosen bill; the using disposes the dialog
            // after it closes, and the list reloads so settled amounts show.
            using (var bill = new frmCloseGame(Convert.ToInt32(grid.CurrentRow.Cells["id"].Value))) bill.ShowDialog(this);
            Reload();
        }

        void Reload()
        {
            grid.DataSource = CustomerAccounts.Query(connection, "SELECT id,table_name AS 'میز',close_date,total_minutes AS 'دقیقه',game_total AS 'بازی',cafe_total AS 'بوفه',discount_total AS 'تخفیف',final_total AS 'جمع نهایی' FROM game_history WHERE report_hidden=0 ORDER BY id DESC");
            // close_date has no alias in the query, so its header is set here.
            grid.Columns["id"].Visible = false; grid.Columns["close_date"].HeaderText = "تاریخ";
            foreach (string column in new[] { "بازی", "بوفه", "تخفیف", "جمع نهایی" }) grid.Columns[column].DefaultCellStyle.Format = "N0";
        }
    }
}
