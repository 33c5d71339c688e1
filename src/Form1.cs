/*
 * Runs the main window: a menu of program tasks over a board of table cards. Every menu and card
 * command goes through Run, which shows any exception as a warning and then rebuilds the board
 * with LoadTables, so cards always follow the database after an action. Each card is built from a
 * table row and the game running on it, and gets its own context menu bound to that table id, type
 * and game id. Dialogs open modally through Show and are disposed when they close. The wallpaper
 * and card size are reapplied separately, on load and on resize.
 */
using System;
using System.Data;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Windows.Forms;

namespace billiard
{
    /// <summary>
    /// The main window: the board of tables, each a card with its own menu, and the program menu.
    /// frmCloseGame finds it by name through Application.OpenForms["Form1"].
    /// </summary>
    public class Form1 : Form
    {
        readonly string connection = "Data Source=billiard.db;Version=3;";
        /// <summary>
        /// Zoom fits the wallpaper to the board while keeping its proportions.
        /// </summary>
        readonly FlowLayoutPanel board = new FlowLayoutPanel { Name = "board", Dock = DockStyle.Fill, AutoScroll = true, Padding = new Padding(12), BackgroundImageLayout = ImageLayout.Zoom };

        public Form1()
        {
            // Must stay equal to the key frmCloseGame looks up in Application.OpenForms.
            Name = "Form1";
            AccountUi.Form(this, Branding.Name);
            WindowState = FormWindowState.Maximized;
            var menu = new MenuStrip { RightToLeft = RightToLeft.Yes, BackColor = AccountUi.Navy, ForeColor = Color.White };
            var day = TopMenu(menu, "روز کاری");
            Item(day, "شروع روز کاری", () => { WorkDayManager.StartWorkDay(); MessageBox.Show(this, "روز کاری شروع شد."); });
            // The work day is closed only after a Yes answer.
            Item(day, "پایان روز کاری", () => { if (MessageBox.Show(this, "روز کاری بسته شود؟", "پایان روز کاری", MessageBoxButtons.YesNo) == DialogResult.Yes) WorkDayManager.EndWorkDay(); });
            Item(day, "صندوق و روزهای کاری", () => Show(new frmDailyCash()));
            Item(day, "واریز و برداشت صندوق", () => Show(new CashMovementForm(connection)));
            var sales = TopMenu(menu, "بوفه و مشتریان");
            Item(sales, "بوفه", () => Show(new CafeForm(connection)));
            Item(sales, "مشتریان و حساب‌ها", () => Show(new frmCustomers()));
            Item(sales, "فاکتورهای بسته‌شده", () => Show(new ClosedBillsForm(connection)));
            var reports = TopMenu(menu, "گزارش‌ها");
            Item(reports, "گزارش نقدی و نسیه", () => Show(new frmPaymentReport(connection)));
            Item(reports, "گزارش فروش بوفه", () => Show(new frmCafeReport()));
            Item(reports, "نمودار عملکرد میزها", () => Show(new TablePerformance(connection)));
            var tools = TopMenu(menu, "مدیریت");
            Item(tools, "افزودن میز", () => Show(new addmiz { parentForm = this }));
            Item(tools, "تنظیمات", () => Show(new frmSettings { parentForm = this }));
            // The backup dialog opens only for an admin; Run still reloads the board either way.
            Item(tools, "پشتیبان‌گیری و بازیابی", () => { if (AppSecurity.CheckAdmin()) Show(new DatabaseBackupForm(false)); });
            Item(tools, "شروع دوره مالی جدید", () => Show(new NewPeriodForm(connection)));
            var help = TopMenu(menu, "نرم‌افزار");
            Item(help, "فعال‌سازی", () => Show(new ActivationForm()));
            Item(help, "به‌روزرسانی", () => Show(new UpdateForm()));
            Item(help, "درباره نرم‌افزار", () => Show(new AboutObledex()));
            // Applied after all items exist, so every item gets the font.
            AccountUi.MenuFont(menu.Items, new Font("Tahoma", 10));
            // The fill-docked board is added before the top-docked menu so that the board takes
            // only the space below the menu.
            Controls.Add(board); Controls.Add(menu); MainMenuStrip = menu;
            // Cards are built first, then the wallpaper is set behind them.
            Load += (s, e) => { LoadTables(); LoadWallpaper(); };
            // A resize only resizes the existing cards, without querying the database again.
            board.SizeChanged += (s, e) => { Size size = CardSize(); foreach (Control card in board.Controls) card.Size = size; };
        }

        static ToolStripMenuItem TopMenu(MenuStrip menu, string text)
        {
            var item = new ToolStripMenuItem(text) { ForeColor = Color.White };
            menu.Items.Add(item);
            return item;
        }

        /// <summary>
        /// Every item runs through Run, so its errors show and the board reloads.
        /// </summary>
        void Item(ToolStripMenuItem parent, string text, Action action)
        {
            parent.DropDownItems.Add(text, null, (s, e) => Run(action));
        }

        void Run(Action action)
        {
            try { action(); }
            catch (Exception ex) { MessageBox.Show(this, ex.Message, Branding.Name, MessageBoxButtons.OK, MessageBoxIcon.Warning); }
            // Runs after success, failure or a cancelled dialog alike.
            LoadTables();
        }

        /// <summary>
        /// A form shown with ShowDialog is not disposed when it closes, so the using disposes it
        /// here.
        /// </summary>
        void Show(Form form) { using (form) form.ShowDialog(this); }

        /// <summary>
        /// One card a table in layout_slot order, with its picture, name, hourly rate and the game
        /// running on it.
        /// </summary>
        public void LoadTables()
        {
            // The LEFT JOIN keeps free tables; only a game with status 1 fills game_id and
            // start_time.
            DataTable tables = CustomerAccounts.Query(connection, "SELECT t.id,t.table_name,t.table_type,t.price_per_hour,g.id AS game_id,g.start_time FROM tables_data t LEFT JOIN games g ON g.table_id=t.id AND g.status=1 ORDER BY t.layout_slot,t.id");
            // Worked out once and given to every new card.
            Size size = CardSize();
            // Held until ResumeLayout, so the board is not laid out again after each card added.
            board.SuspendLayout();
            // A disposed card leaves board.Controls, so the old cards are copied out first; each
            // card's menu is not its child and goes with it.
            foreach (Control old in board.Controls.Cast<Control>().ToArray()) { old.ContextMenuStrip.Dispose(); old.Dispose(); }
            foreach (DataRow row in tables.Rows)
            {
                int table = Convert.ToInt32(row["id"]);
                // A free table has a null game_id from the LEFT JOIN.
                bool busy = row["game_id"] != DBNull.Value;
                // Tag keeps the table id; a busy card is orange, a free one white.
                var card = new TableLayoutPanel { Size = size, Margin = new Padding(8), BackColor = busy ? AccountUi.Orange : Color.White, ColumnCount = 1, RowCount = 4, Tag = table };
                // The picture row takes all spare height; the three label rows size to their text.
                card.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
                for (int i = 0; i < 3; i++) card.RowStyles.Add(new RowStyle(SizeType.AutoSize));
                card.Controls.Add(new TableArtwork(Convert.ToString(row["table_type"]), Convert.ToString(row["table_name"])) { Dock = DockStyle.Fill, BackColor = card.BackColor }, 0, 0);
                card.Controls.Add(new Label { Text = Branding.TableName(Convert.ToString(row["table_name"])), Dock = DockStyle.Fill, Height = 28, TextAlign = ContentAlignment.MiddleCenter, Font = new Font("Tahoma", 12, FontStyle.Bold), ForeColor = AccountUi.Navy }, 0, 1);
                card.Controls.Add(new Label { Text = Money.Format(Convert.ToDecimal(row["price_per_hour"])) + " ریال در ساعت", Dock = DockStyle.Fill, Height = 28, TextAlign = ContentAlignment.MiddleCenter }, 0, 2);
                card.Controls.Add(new Label { Text = busy ? "در حال بازی از " + PersianDates.Display(row["start_time"]) : "آزاد", Dock = DockStyle.Fill, Height = 28, TextAlign = ContentAlignment.MiddleCenter, ForeColor = busy ? Color.Firebrick : Color.SeaGreen }, 0, 3);
                // A free table passes game 0; the whole table list goes along to fill the swap
                // submenu.
                card.ContextMenuStrip = CardMenu(table, Convert.ToString(row["table_type"]), busy ? Convert.ToInt32(row["game_id"]) : 0, tables);
                // The picture and labels cover the card, so they share its menu for a right-click
                // anywhere on it.
                foreach (Control child in card.Controls) child.ContextMenuStrip = card.ContextMenuStrip;
                board.Controls.Add(card);
            }
            board.ResumeLayout();
        }

        Size CardSize()
        {
            // The card size depends on the board width and the screen DPI; the Graphics object is
            // disposed right after.
            using (Graphics g = CreateGraphics()) return TableCatalog.CardSize(board.ClientSize.Width, (int)g.DpiX);
        }

        ContextMenuStrip CardMenu(int table, string type, int game, DataTable tables)
        {
            var menu = new ContextMenuStrip();
            // Each lambda holds this card's table and game values; the menu is built again on
            // every LoadTables, so they stay current.
            menu.Items.Add("شروع بازی", null, (s, e) => Run(() => GameManager.Start(table)));
            menu.Items.Add("پارت جدید", null, (s, e) => Run(() => GameManager.NewPart(game)));
            menu.Items.Add("پایان بازی", null, (s, e) => Run(() => EndGame(game, table)));
            // The console item is added only for types ConsoleBilling.IsConsole accepts, after the
            // first three items.
            if (ConsoleBilling.IsConsole(type)) menu.Items.Add("خدمات کنسول", null, (s, e) => Run(() => Show(new ConsoleOptionsForm(connection, table))));
            var swap = new ToolStripMenuItem("جابه‌جایی با میز دیگر");
            foreach (DataRow other in tables.Rows)
            {
                int id = Convert.ToInt32(other["id"]);
                // id is declared inside the loop, so each swap item holds its own table id.
                if (id != table) swap.DropDownItems.Add(Branding.TableName(Convert.ToString(other["table_name"])), null, (s, e) => Run(() => TableCatalog.Swap(connection, table, id)));
            }
            menu.Items.Add(swap);
            ContextMenus.Style(menu);
            // Indexes 0 to 2 are start, new part and end, in the order added; start works only on
            // a free table, the other two only with a game.
            menu.Items[0].Enabled = game == 0;
            menu.Items[1].Enabled = menu.Items[2].Enabled = game != 0;
            // With a single table there is no other to swap with, so the submenu is disabled.
            swap.Enabled = swap.DropDownItems.Count > 0;
            return menu;
        }

        void EndGame(int game, int table)
        {
            // Nothing changes unless the answer is Yes.
            if (MessageBox.Show(this, "بازی این میز پایان یابد و صورتحساب باز شود؟", "پایان بازی", MessageBoxButtons.YesNo) != DialogResult.Yes) return;
            // The game's end is stored before the bill opens, and stays stored however the bill
            // closes.
            GameManager.End(game);
            using (var bill = new frmCloseGame(game, table))
                if (bill.ShowDialog(this) == DialogResult.OK) RelayManager.TurnOffByTable(table);
        }

        /// <summary>
        /// Wallpaper n above 0 is image/w{n}.jpg beside the program; the file is read into memory
        /// so it stays free to replace.
        /// </summary>
        public void LoadWallpaper()
        {
            // 0, the default, means no wallpaper.
            int n = AppSettings.GetInt("wallpaper", 0);
            // For example n = 3 gives image/w3.jpg under the program's startup folder.
            string file = Path.Combine(Application.StartupPath, "image", "w" + n + ".jpg");
            // The old image is still shown until it is replaced, so it is disposed only after the
            // swap.
            Image old = board.BackgroundImage;
            // Image.FromStream needs its stream for the image's lifetime, so a Bitmap copy is kept
            // and both the stream and the first image are disposed.
            if (n > 0 && File.Exists(file))
                using (var stream = new MemoryStream(File.ReadAllBytes(file))) using (var image = Image.FromStream(stream)) board.BackgroundImage = new Bitmap(image);
            else board.BackgroundImage = null;
            if (old != null) old.Dispose();
        }
    }
}
