/*
 * Builds an admin-only settings window for the tables, pricing, the relay port, wallpaper, theme
 * and users, and writes changes only when the save button is clicked. The constructor discards the
 * designer layout and rebuilds it with AccountUi helpers, moving the controls the designer created
 * into new tabs. On Load, a non-admin user is closed out; otherwise values come from AppSettings,
 * wallpaper choices from image files, and table rows from tables_data into a DataTable bound to
 * the grid. Saving passes that DataTable and the field values to SettingsStore.Save, then asks
 * parentForm to reload.
 */
namespace billiard
{
    using System;
    using System.ComponentModel;
    using System.Data;
    using System.IO.Ports;
    using System.Management;
    using System.Windows.Forms;

    public class frmSettings : Form
    {
        /// <summary>
        /// InitializeComponent must run first because it creates every control field used below.
        /// Controls.Clear then removes the designer's tab control and button1 from the form, so the
        /// new save button is wired to the same button1_Click handler.
        /// </summary>
        public frmSettings()
        {
            InitializeComponent();
            Controls.Clear();
            AccountUi.Form(this, "تنظیمات برنامه");
            var content = AccountUi.Layout(this, "تنظیمات برنامه", "تغییرات فقط با دکمه ذخیره ثبت می‌شوند. قیمت‌ها به ریال است.");
            // Collapses row 1 and gives row 2 a height of 60 for the toolbar added below; the tab
            // control is placed in row 3.
            content.RowStyles[1].Height = 0;
            content.RowStyles[2].Height = 60;
            var toolbar = AccountUi.Toolbar();
            var save = AccountUi.Button("ذخیره تنظیمات", System.Drawing.Color.SeaGreen);
            save.Click += new EventHandler(this.button1_Click);
            toolbar.Controls.Add(save);
            content.Controls.Add(toolbar, 0, 2);
            // Clearing TabPages drops the designer's two pages, so dgvTables and the field
            // controls are re-added to the new pages below.
            tabControl1.TabPages.Clear(); tabControl1.Dock = DockStyle.Fill; content.Controls.Add(tabControl1, 0, 3);
            var tables = new TabPage("میزها و تعرفه‌ها") { Padding = new Padding(12), BackColor = System.Drawing.Color.White }; tabControl1.TabPages.Add(tables);
            AccountUi.Grid(dgvTables); dgvTables.ReadOnly = false; dgvTables.SelectionMode = DataGridViewSelectionMode.CellSelect; tables.Controls.Add(dgvTables);
            var general = new TabPage("عمومی و رله") { Padding = new Padding(20), BackColor = System.Drawing.Color.White, AutoScroll = true }; tabControl1.TabPages.Add(general);
            var grid = new TableLayoutPanel { Dock = DockStyle.Top, AutoSize = true, ColumnCount = 2 };
            grid.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 45)); grid.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 55)); general.Controls.Add(grid);
            // fields and labels are paired by index and must keep the same length. Field i goes in
            // row i with a 48-pixel row, so the refresh button takes row 6, after the six fields.
            Control[] fields = { chkMinimumCharge, txtMinimumMinutes, txtMinimumPercent, chkRelayEnabled, cmbRelayPort, cmbWallpaper };
            string[] labels = { "فعال‌بودن حداقل هزینه", "حداقل زمان (دقیقه)", "درصد حداقل هزینه (۰ تا ۱۰۰)", "فعال‌بودن رله", "پورت رله", "پس‌زمینه" };
            for (int i = 0; i < fields.Length; i++) { grid.RowStyles.Add(new RowStyle(SizeType.Absolute, 48)); grid.Controls.Add(AccountUi.Caption(labels[i]), 0, i); fields[i].Width = 240; fields[i].Anchor = AnchorStyles.Left | AnchorStyles.Right; fields[i].Margin = new Padding(4, 10, 4, 4); grid.Controls.Add(fields[i], 1, i); }
            chkMinimumCharge.Text = chkRelayEnabled.Text = "فعال";
            var refreshPorts = AccountUi.Button("بازخوانی پورت‌ها"); refreshPorts.Click += new EventHandler(btnRefreshPorts_Click); grid.Controls.Add(refreshPorts, 1, 6);
            var admin = new TabPage("امنیت و کاربران") { Padding = new Padding(20), BackColor = System.Drawing.Color.White }; tabControl1.TabPages.Add(admin);
            var adminPanel = new FlowLayoutPanel { Dock = DockStyle.Fill, FlowDirection = FlowDirection.TopDown, WrapContents = false }; admin.Controls.Add(adminPanel);
            adminPanel.Controls.Add(new Label { AutoSize = true, MaximumSize = new System.Drawing.Size(800, 0), Text = "حساب admin قابل حذف یا غیرفعال‌کردن نیست. مدیریت دیگر کاربران فقط توسط ادمین انجام می‌شود.", Margin = new Padding(10, 20, 10, 20) });
            // The dialog opens only when AppSecurity.CheckAdmin returns true, and the using block
            // disposes it when it closes.
            var manageUsers = AccountUi.Button("مدیریت کاربران و رمز عبور"); manageUsers.Click += (s, e) => { if (AppSecurity.CheckAdmin()) using (frmAddUsers frm = new frmAddUsers()) frm.ShowDialog(this); }; adminPanel.Controls.Add(manageUsers);
            var appearance = new TabPage("ظاهر و تم") { Padding = new Padding(20), BackColor = System.Drawing.Color.White }; tabControl1.TabPages.Add(appearance);
            // Theme.Names and Theme.Colors are read by the same index, so the combo index doubles
            // as the colour index.
            var look = AccountUi.Toolbar(); var themes = new ComboBox { Width = 190, DropDownStyle = ComboBoxStyle.DropDownList }; themes.Items.AddRange(Theme.Names); themes.SelectedIndex = Theme.Selected;
            var preview = new Label { Width = 210, Height = 80, BackColor = Theme.Primary, ForeColor = System.Drawing.Color.White, Text = "پیش‌نمایش رنگ اصلی", TextAlign = System.Drawing.ContentAlignment.MiddleCenter };
            // Only the preview changes here; nothing is stored until the save-theme button calls
            // Theme.Save.
            themes.SelectedIndexChanged += (s, e) => preview.BackColor = Theme.Colors[themes.SelectedIndex];
            var saveTheme = AccountUi.Button("ذخیره و اعمال تم"); saveTheme.Click += (s, e) => { try { Theme.Save(themes.SelectedIndex); } catch (Exception ex) { MessageBox.Show(this, ex.Message); } };
            look.Controls.AddRange(new Control[] { AccountUi.Caption("رنگ اصلی برنامه"), themes, saveTheme, preview }); appearance.Controls.Add(look);
            var discount = new TabPage("تخفیف ساعتی") { Padding = new Padding(12), BackColor = System.Drawing.Color.White };
            // The discount panel is given the same connection string as the grid query and the
            // save.
            discount.Controls.Add(new DiscountSettingsPanel(connection));
            tabControl1.TabPages.Add(discount);
            // The grid may hand back the same editing TextBox for cells in other columns, so money
            // formatting is removed first and reattached only for the three price columns;
            // otherwise name and relay cells would keep it.
            dgvTables.EditingControlShowing += (s, e) => { TextBox tb = e.Control as TextBox; if (tb == null) return; Money.Unbind(tb); if (dgvTables.CurrentCell.OwningColumn.Name == "price_per_hour" || dgvTables.CurrentCell.OwningColumn.Name == "online_rate" || dgvTables.CurrentCell.OwningColumn.Name == "controller_rate") Money.Bind(tb); };
            // Header cells and non-price columns are skipped. price_per_hour must be above zero,
            // while online_rate and controller_rate may be zero. Any value above int.MaxValue is
            // rejected. For example, typing 0 in price_per_hour cancels the edit and keeps the
            // cell in edit mode, while 0 in online_rate is accepted if Money parses it. A valid
            // value clears the row's error text.
            dgvTables.CellValidating += (s, e) => { if (e.RowIndex < 0 || !IsPriceColumn(dgvTables.Columns[e.ColumnIndex].Name)) return; decimal v; if (!Money.TryParse(Convert.ToString(e.FormattedValue), out v) || (dgvTables.Columns[e.ColumnIndex].Name == "price_per_hour" && v <= 0) || v > int.MaxValue) { e.Cancel = true; dgvTables.Rows[e.RowIndex].ErrorText = "قیمت صحیح مثبت وارد کنید."; } else dgvTables.Rows[e.RowIndex].ErrorText = ""; };
            // The price columns' cells parse a typed price themselves, since Mono's grid never
            // raises CellParsing. A parsed price is stored as a whole long, so any fraction is
            // dropped. Text that cannot be parsed is left as it is, and the DataError handler shows
            // a message instead of throwing.
            dgvTables.ColumnAdded += (s, e) => { if (IsPriceColumn(e.Column.Name)) e.Column.CellTemplate = new PriceCell(); }; dgvTables.DataError += (s, e) => { e.ThrowException = false; MessageBox.Show(this, "مقدار واردشده معتبر نیست."); };
        }

        /// <summary>
        /// Set by the caller. It may be null, in which case saving skips the reload of tables and
        /// wallpaper.
        /// </summary>
        public Form1 parentForm;
        private IContainer components;
        private TabControl tabControl1;
        private TabPage tabPage1;
        private TabPage tabPage2;
        private DataGridView dgvTables;
        /// <summary>
        /// A SQLite connection string shared by the grid query, SettingsStore.Save and the discount
        /// panel.
        /// </summary>
        private readonly string connection = "Data Source=billiard.db;Version=3;";
        private Button button1;
        private CheckBox chkMinimumCharge;
        private Label label3;
        private Label label1;
        private Label label2;
        private TextBox txtMinimumPercent;
        private TextBox txtMinimumMinutes;
        private Label label4;
        private CheckBox chkRelayEnabled;
        private Button btnRefreshPorts;
        private ComboBox cmbRelayPort;
        private Label label5;
        private ComboBox cmbWallpaper;
        /// <summary>
        /// Wired to Load inside InitializeComponent. Defaults apply when a key is absent: minimum
        /// charge on, 15 minutes, 50 percent, relay off.
        /// </summary>
        private void frmSettings_Load(object sender, EventArgs e)
        {
            if (!AppSecurity.IsAdmin)
            {
                Close();
                return;
            }
            chkMinimumCharge.Checked = AppSettings.GetInt("minimum_charge_enabled", 1) == 1;
            txtMinimumMinutes.Text = AppSettings.GetInt("minimum_minutes", 15).ToString();
            txtMinimumPercent.Text = AppSettings.GetInt("minimum_percent", 50).ToString();
            chkRelayEnabled.Checked = AppSettings.GetBool("relay_enabled", false);
            // Ports are listed before the saved name is written back, so a saved port still shows
            // as text even if it is not currently connected.
            LoadPorts(); cmbRelayPort.Text = AppSettings.GetString("relay_port", "");
            var wallpapers = new DataTable(); wallpapers.Columns.Add("id", typeof(int)); wallpapers.Columns.Add("name");
            // ID 0 is the simple background; ID 1..5 are optional images.
            wallpapers.Rows.Add(0, "ساده و روشن");
            int currentWallpaper = AppSettings.GetInt("wallpaper", 0);
            // Only w1.jpg to w5.jpg files that exist in the image folder under the startup path
            // are offered, each under its own number as id.
            for (int i = 1; i <= 5; i++)
            {
                if (System.IO.File.Exists(System.IO.Path.Combine(Application.StartupPath, "image", "w" + i + ".jpg")))
                    wallpapers.Rows.Add(i, "پس‌زمینه " + i);
            }
            if (wallpapers.Rows.Count == 0) wallpapers.Rows.Add(Math.Max(1, currentWallpaper), "پیش‌فرض");
            cmbWallpaper.DisplayMember = "name"; cmbWallpaper.ValueMember = "id"; cmbWallpaper.DataSource = wallpapers; cmbWallpaper.DropDownStyle = ComboBoxStyle.DropDownList;
            // If the saved id has no matching row, for example 3 when w3.jpg has been removed,
            // nothing is selected and the next line falls back to the first row, the plain
            // background.
            cmbWallpaper.SelectedValue = currentWallpaper;
            if (cmbWallpaper.SelectedIndex < 0) cmbWallpaper.SelectedIndex = 0;
            // IFNULL turns a missing relay number into 0. The id column is hidden below but stays
            // in the DataTable that SettingsStore.Save receives.
            DataTable dt = CustomerAccounts.Query(connection, "SELECT id,table_name,table_type,price_per_hour,IFNULL(relay_no,0) AS relay_no,online_rate,controller_rate FROM tables_data");
            dgvTables.DataSource = dt;
            dgvTables.Columns["id"].Visible = false;
            dgvTables.Columns["table_name"].HeaderText = "نام میز"; dgvTables.Columns["table_type"].HeaderText = "نوع میز";
            // N0 shows whole numbers with thousands separators, for example 150000 as 150,000.
            dgvTables.Columns["price_per_hour"].HeaderText = "قیمت ساعتی (ریال)"; dgvTables.Columns["price_per_hour"].DefaultCellStyle.Format = "N0";
            dgvTables.Columns["relay_no"].HeaderText = "شماره رله";
            foreach (string name in new[] { "online_rate", "controller_rate" }) { dgvTables.Columns[name].HeaderText = name == "online_rate" ? "آنلاین / ساعت (ریال)" : "هر دسته اضافه / ساعت (ریال)"; dgvTables.Columns[name].DefaultCellStyle.Format = "N0"; }
        }

        /// <summary>
        /// EndEdit returns false when CellValidating cancels a price, so nothing is saved while a
        /// cell holds a rejected value.
        /// </summary>
        private void button1_Click(object sender, EventArgs e)
        {
            if (!dgvTables.EndEdit()) return;
            int min; int perc;
            // Only checks that both boxes hold integers; the check box states and combo values are
            // read as they are.
            if (!int.TryParse(txtMinimumMinutes.Text, out min) || !int.TryParse(txtMinimumPercent.Text, out perc))
            { MessageBox.Show(this, "زمان و درصد را عددی وارد کنید."); return; }
            try
            {
                // The reload through parentForm runs only after Save returns. An exception from
                // either step is shown with the "settings not saved" title instead of closing the
                // form.
                SettingsStore.Save(connection, (DataTable)dgvTables.DataSource, min, perc, chkMinimumCharge.Checked, chkRelayEnabled.Checked, cmbRelayPort.Text, Convert.ToInt32(cmbWallpaper.SelectedValue));
                if (parentForm != null) { parentForm.LoadTables(); parentForm.LoadWallpaper(); }
            }
            catch (Exception ex) { MessageBox.Show(this, ex.Message, "تنظیمات ذخیره نشد"); }
        }

        /// <summary>
        /// Must list the same three column names as the EditingControlShowing handler in the
        /// constructor.
        /// </summary>
        static bool IsPriceColumn(string name) { return name == "price_per_hour" || name == "online_rate" || name == "controller_rate"; }
        sealed class PriceCell : DataGridViewTextBoxCell
        {
            public override object ParseFormattedValue(object formattedValue, DataGridViewCellStyle cellStyle, TypeConverter formattedValueTypeConverter, TypeConverter valueTypeConverter)
            { decimal v; return Money.TryParse(Convert.ToString(formattedValue), out v) ? (long)v : base.ParseFormattedValue(formattedValue, cellStyle, formattedValueTypeConverter, valueTypeConverter); }
        }

        /// <summary>
        /// Keeps the current text across Items.Clear, so a typed or saved port name survives a
        /// refresh even when it is no longer in the sorted list.
        /// </summary>
        private void LoadPorts()
        {
            string current = cmbRelayPort.Text;
            cmbRelayPort.Items.Clear();
            var ports = SerialPort.GetPortNames();
            Array.Sort(ports);
            cmbRelayPort.Items.AddRange(ports);
            cmbRelayPort.Text = current;
        }
        private void btnRefreshPorts_Click(object sender, EventArgs e) { LoadPorts(); }
        #region Dispose
        protected override void Dispose(bool disposing) { if (disposing && (components != null)) components.Dispose(); base.Dispose(disposing); }
        #endregion


        private void chkMinimumCharge_CheckedChanged(object sender, EventArgs e) { }

        private void txtMinimumMinutes_Leave(object sender, EventArgs e) { }

        private void txtMinimumPercent_Leave(object sender, EventArgs e) { }

        private void chkRelayEnabled_CheckedChanged(object sender, EventArgs e) { }

        private void cmbWallpaper_SelectedIndexChanged(object sender, EventArgs e) { }
        #region Designer
        /// <summary>
        /// Most of the positions and pages set here are discarded by the constructor. What survives
        /// is the control instances, their fonts and RightToLeft settings, the event wiring and the
        /// Load handler registration, so removing that line would stop settings from loading.
        /// </summary>
        private void InitializeComponent()
        {
            tabControl1 = new TabControl();
            tabPage1 = new TabPage();
            dgvTables = new DataGridView();
            tabPage2 = new TabPage();
            label5 = new Label();
            cmbWallpaper = new ComboBox();
            btnRefreshPorts = new Button();
            cmbRelayPort = new ComboBox();
            chkRelayEnabled = new CheckBox();
            label4 = new Label();
            txtMinimumPercent = new TextBox();
            txtMinimumMinutes = new TextBox();
            chkMinimumCharge = new CheckBox();
            label3 = new Label();
            label1 = new Label();
            label2 = new Label();
            button1 = new Button();
            tabControl1.SuspendLayout();
            tabPage1.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)dgvTables).BeginInit();
            tabPage2.SuspendLayout();
            SuspendLayout();
            // 
            // tabControl1
            // 
            tabControl1.Controls.Add(tabPage1);
            tabControl1.Controls.Add(tabPage2);
            tabControl1.Font = new System.Drawing.Font("Tahoma", 8.25F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, 0);
            tabControl1.Location = new System.Drawing.Point(12, 31);
            tabControl1.Name = "tabControl1";
            tabControl1.SelectedIndex = 0;
            tabControl1.Size = new System.Drawing.Size(619, 407);
            tabControl1.TabIndex = 0;
            // 
            // tabPage1
            // 
            tabPage1.Controls.Add(dgvTables);
            tabPage1.Font = new System.Drawing.Font("Tahoma", 8.25F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, 0);
            tabPage1.Location = new System.Drawing.Point(4, 22);
            tabPage1.Name = "tabPage1";
            tabPage1.Padding = new Padding(3);
            tabPage1.Size = new System.Drawing.Size(611, 381);
            tabPage1.TabIndex = 0;
            tabPage1.Text = "تنظیمات میزها";
            tabPage1.UseVisualStyleBackColor = true;
            // 
            // dgvTables
            // 
            dgvTables.ColumnHeadersHeightSizeMode = DataGridViewColumnHeadersHeightSizeMode.AutoSize;
            dgvTables.Location = new System.Drawing.Point(23, 26);
            dgvTables.Name = "dgvTables";
            dgvTables.RightToLeft = RightToLeft.Yes;
            dgvTables.Size = new System.Drawing.Size(574, 334);
            dgvTables.TabIndex = 0;
            // 
            // tabPage2
            // 
            tabPage2.Controls.Add(label5);
            tabPage2.Controls.Add(cmbWallpaper);
            tabPage2.Controls.Add(btnRefreshPorts);
            tabPage2.Controls.Add(cmbRelayPort);
            tabPage2.Controls.Add(chkRelayEnabled);
            tabPage2.Controls.Add(label4);
            tabPage2.Controls.Add(txtMinimumPercent);
            tabPage2.Controls.Add(txtMinimumMinutes);
            tabPage2.Controls.Add(chkMinimumCharge);
            tabPage2.Controls.Add(label3);
            tabPage2.Controls.Add(label1);
            tabPage2.Controls.Add(label2);
            tabPage2.Location = new System.Drawing.Point(4, 22);
            tabPage2.Name = "tabPage2";
            tabPage2.Padding = new Padding(3);
            tabPage2.Size = new System.Drawing.Size(611, 381);
            tabPage2.TabIndex = 1;
            tabPage2.Text = "تنظیمات نرم افزار";
            tabPage2.UseVisualStyleBackColor = true;
            // 
            // label5
            // 
            label5.AutoSize = true;
            label5.Font = new System.Drawing.Font("Vazirmatn Light", 9F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, 0);
            label5.Location = new System.Drawing.Point(467, 327);
            label5.Name = "label5";
            label5.Size = new System.Drawing.Size(98, 21);
            label5.TabIndex = 20;
            label5.Text = "انتخاب تصویر زمینه";
            // 
            // cmbWallpaper
            // 
            cmbWallpaper.Font = new System.Drawing.Font("Vazirmatn Light", 12F);
            cmbWallpaper.FormattingEnabled = true;
            cmbWallpaper.Location = new System.Drawing.Point(301, 320);
            cmbWallpaper.Name = "cmbWallpaper";
            cmbWallpaper.RightToLeft = RightToLeft.Yes;
            cmbWallpaper.Size = new System.Drawing.Size(121, 35);
            cmbWallpaper.TabIndex = 18;
            cmbWallpaper.SelectedIndexChanged += cmbWallpaper_SelectedIndexChanged;
            // 
            // btnRefreshPorts
            // 
            btnRefreshPorts.Font = new System.Drawing.Font("Tahoma", 8.25F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, 0);
            btnRefreshPorts.Location = new System.Drawing.Point(204, 53);
            btnRefreshPorts.Name = "btnRefreshPorts";
            btnRefreshPorts.Size = new System.Drawing.Size(91, 40);
            btnRefreshPorts.TabIndex = 2;
            btnRefreshPorts.Text = "بروزرسانی";
            btnRefreshPorts.UseVisualStyleBackColor = true;
            btnRefreshPorts.Click += btnRefreshPorts_Click;
            // 
            // cmbRelayPort
            // 
            cmbRelayPort.Font = new System.Drawing.Font("Vazirmatn Light", 12F);
            cmbRelayPort.FormattingEnabled = true;
            cmbRelayPort.Location = new System.Drawing.Point(301, 55);
            cmbRelayPort.Name = "cmbRelayPort";
            cmbRelayPort.RightToLeft = RightToLeft.Yes;
            cmbRelayPort.Size = new System.Drawing.Size(121, 35);
            cmbRelayPort.TabIndex = 17;
            // 
            // chkRelayEnabled
            // 
            chkRelayEnabled.AutoSize = true;
            chkRelayEnabled.Font = new System.Drawing.Font("Vazirmatn Light", 9F);
            chkRelayEnabled.Location = new System.Drawing.Point(428, 61);
            chkRelayEnabled.Name = "chkRelayEnabled";
            chkRelayEnabled.Size = new System.Drawing.Size(176, 25);
            chkRelayEnabled.TabIndex = 16;
            chkRelayEnabled.Text = "فعال بودن ماژول کنترل لامپ ها";
            chkRelayEnabled.UseVisualStyleBackColor = true;
            chkRelayEnabled.CheckedChanged += chkRelayEnabled_CheckedChanged;
            // 
            // label4
            // 
            label4.AutoSize = true;
            label4.Font = new System.Drawing.Font("Tahoma", 8.25F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, 0);
            label4.Location = new System.Drawing.Point(174, 17);
            label4.Name = "label4";
            label4.Size = new System.Drawing.Size(31, 13);
            label4.TabIndex = 15;
            label4.Text = "درصد";
            // 
            // txtMinimumPercent
            // 
            txtMinimumPercent.Font = new System.Drawing.Font("Tahoma", 12F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, 0);
            txtMinimumPercent.Location = new System.Drawing.Point(211, 9);
            txtMinimumPercent.Name = "txtMinimumPercent";
            txtMinimumPercent.RightToLeft = RightToLeft.Yes;
            txtMinimumPercent.Size = new System.Drawing.Size(40, 27);
            txtMinimumPercent.TabIndex = 14;
            txtMinimumPercent.Leave += txtMinimumPercent_Leave;
            // 
            // txtMinimumMinutes
            // 
            txtMinimumMinutes.Font = new System.Drawing.Font("Tahoma", 12F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, 0);
            txtMinimumMinutes.Location = new System.Drawing.Point(326, 6);
            txtMinimumMinutes.Name = "txtMinimumMinutes";
            txtMinimumMinutes.RightToLeft = RightToLeft.Yes;
            txtMinimumMinutes.Size = new System.Drawing.Size(53, 27);
            txtMinimumMinutes.TabIndex = 13;
            txtMinimumMinutes.Leave += txtMinimumMinutes_Leave;
            // 
            // chkMinimumCharge
            // 
            chkMinimumCharge.AutoSize = true;
            chkMinimumCharge.Location = new System.Drawing.Point(17, 16);
            chkMinimumCharge.Name = "chkMinimumCharge";
            chkMinimumCharge.Size = new System.Drawing.Size(134, 17);
            chkMinimumCharge.TabIndex = 12;
            chkMinimumCharge.Text = "فعال بودن حداقل ورودی";
            chkMinimumCharge.UseVisualStyleBackColor = true;
            chkMinimumCharge.CheckedChanged += chkMinimumCharge_CheckedChanged;
            // 
            // label3
            // 
            label3.AutoSize = true;
            label3.Font = new System.Drawing.Font("Tahoma", 8.25F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, 0);
            label3.Location = new System.Drawing.Point(257, 16);
            label3.Name = "label3";
            label3.Size = new System.Drawing.Size(63, 13);
            label3.TabIndex = 11;
            label3.Text = ":حداقل مبلغ";
            // 
            // label1
            // 
            label1.AutoSize = true;
            label1.Font = new System.Drawing.Font("Tahoma", 8.25F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, 0);
            label1.Location = new System.Drawing.Point(385, 16);
            label1.Name = "label1";
            label1.Size = new System.Drawing.Size(63, 13);
            label1.TabIndex = 10;
            label1.Text = ":حداقل زمان";
            // 
            // label2
            // 
            label2.AutoSize = true;
            label2.Font = new System.Drawing.Font("Vazirmatn Light", 9F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, 0);
            label2.Location = new System.Drawing.Point(467, 17);
            label2.Name = "label2";
            label2.Size = new System.Drawing.Size(125, 21);
            label2.TabIndex = 9;
            label2.Text = " فعال بودن حداقل ورودی\n";
            // 
            // button1
            // 
            button1.Font = new System.Drawing.Font("Vazirmatn Light", 12F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, 0);
            button1.Location = new System.Drawing.Point(276, 444);
            button1.Name = "button1";
            button1.Size = new System.Drawing.Size(117, 40);
            button1.TabIndex = 1;
            button1.Text = "ثبت و ذخیره";
            button1.UseVisualStyleBackColor = true;
            button1.Click += button1_Click;
            // 
            // frmSettings
            // 
            AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            AutoScaleMode = AutoScaleMode.Font;
            BackColor = System.Drawing.Color.DarkSeaGreen;
            ClientSize = new System.Drawing.Size(642, 499);
            Controls.Add(button1);
            Controls.Add(tabControl1);
            MaximizeBox = false;
            Name = "frmSettings";
            Text = "تنظیمات";
            Load += frmSettings_Load;
            tabControl1.ResumeLayout(false);
            tabPage1.ResumeLayout(false);
            ((System.ComponentModel.ISupportInitialize)dgvTables).EndInit();
            tabPage2.ResumeLayout(false);
            tabPage2.PerformLayout();
            ResumeLayout(false);
        }
        #endregion

    }
}
