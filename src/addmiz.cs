/*
 * A Windows Forms dialog that adds one table or a numbered batch of tables, plus a small
 * admin-access helper. The constructor discards the designer layout and re-hosts the designer's
 * input controls in an AccountUi page, with extra batch controls and a live preview. On save, the
 * input is checked and passed to TableCatalog.CreateMany. After that, the parent form's table list
 * is refreshed and the dialog closes with OK. If creation throws, the message is shown and the
 * dialog stays open.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace billiard
{
    public class addmiz : Form
    {
        private System.ComponentModel.IContainer components;
        private ComboBox cmbType;
        private TextBox txtName;
        private Button btnSave;
        private Label label1;
        private Label label2;
        private Label label3;
        private Label label4;
        private ComboBox comborelay;
        private TextBox numPrice;
        /// <summary>
        /// Passed unchanged to TableCatalog.CreateMany on every save.
        /// </summary>
        readonly string connection = "Data Source=billiard.db;Version=3;";
        readonly CheckBox batch = new CheckBox { Text = "ساخت گروهی", AutoSize = true };
        /// <summary>
        /// In batch mode the last number is first + count - 1, so first 1 and count 5 give tables 1
        /// to 5.
        /// </summary>
        readonly NumericUpDown first = new NumericUpDown { Minimum = 0, Maximum = 9999, Value = 1, Width = 90, RightToLeft = RightToLeft.No };
        readonly NumericUpDown count = new NumericUpDown { Minimum = 1, Maximum = 100, Value = 5, Width = 90, RightToLeft = RightToLeft.No };
        readonly Label preview = new Label { AutoSize = true, MaximumSize = new Size(420, 0) };
        /// <summary>
        /// Set by the caller. When it is null, saving still works but no list is refreshed.
        /// </summary>
        public Form1 parentForm;

        public addmiz()
        {
            InitializeComponent();
            // Removes the designer-placed controls from the form while the fields keep them, so
            // they can be re-parented below. btnSave is not re-added; the button created at the
            // end takes its place.
            Controls.Clear();
            AccountUi.Form(this, "افزودن میز جدید");
            Size = new Size(780, 710);
            var page = AccountUi.Layout(this, "افزودن میز جدید", "ساخت تکی یا گروهی • نام‌ها یکتا و چیدمان در جای خالی • رله‌ها در حالت گروهی متوالی‌اند.");
            // Collapses rows 1 and 2 of the page so the body added to row 3 sits under the header.
            page.RowStyles[1].Height = 0;
            page.RowStyles[2].Height = 0;
            var body = new TableLayoutPanel { Dock = DockStyle.Top, AutoSize = true, ColumnCount = 2, Padding = new Padding(24) };
            body.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 35f));
            body.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 65f));
            page.Controls.Add(body, 0, 3);
            // Paired index by index with labels, so reordering one array requires reordering the
            // other.
            var controls = new Control[] { txtName, cmbType, numPrice, comborelay };
            string[] labels = { "نام میز", "نوع میز", "تعرفه ساعتی (ریال)", "شماره رله (اختیاری)" };
            for (int i = 0; i < controls.Length; i++)
            {
                body.RowStyles.Add(new RowStyle(SizeType.Absolute, 58));
                body.Controls.Add(AccountUi.Caption(labels[i]), 0, i);
                controls[i].Font = Font;
                controls[i].Dock = DockStyle.Fill;
                controls[i].Margin = new Padding(10);
                body.Controls.Add(controls[i], 1, i);
            }
            Money.Bind(numPrice);
            cmbType.DropDownStyle = ComboBoxStyle.DropDownList;
            comborelay.DropDownStyle = ComboBoxStyle.DropDown;
            var bulk = new FlowLayoutPanel { Dock = DockStyle.Fill, AutoSize = true };
            bulk.Controls.Add(batch); bulk.Controls.Add(AccountUi.Caption("از شماره")); bulk.Controls.Add(first); bulk.Controls.Add(AccountUi.Caption("تعداد")); bulk.Controls.Add(count);
            body.Controls.Add(bulk, 1, 4); body.Controls.Add(preview, 1, 5);
            // Enables the number inputs only in batch mode and rebuilds the preview. For the name
            // "A", first 3 and count 2 it reads A 3 to A 4 with 2 tables.
            Action update = () => {
                first.Enabled = count.Enabled = batch.Checked;
                preview.Text = batch.Checked ? "پیش‌نمایش: " + txtName.Text.Trim() + " " + first.Value + " تا " + txtName.Text.Trim() + " " + (first.Value + count.Value - 1) + " — " + count.Value + " میز" : "ساخت تکی: " + txtName.Text.Trim();
            };
            batch.CheckedChanged += (s, e) => update(); first.ValueChanged += (s, e) => update(); count.ValueChanged += (s, e) => update(); txtName.TextChanged += (s, e) => update();
            // The initial update() call sets the enabled state and preview before any event fires.
            update(); var save = AccountUi.Button("ایجاد میزها", Color.SeaGreen); save.Click += btnSave_Click_1; body.Controls.Add(save, 1, 6);
        }

        private void addmiz_Load(object sender, EventArgs e)
        {
            cmbType.Items.Clear();
            cmbType.Items.AddRange(new object[] { "اسنوکر", "بیلیارد", "پلی‌استیشن", "ایکس‌باکس", "تخته نرد", "فوتبال دستی", "دارت", "پینگ‌پنگ", "شطرنج" });
            cmbType.SelectedIndex = 0;
            comborelay.Items.Clear();
            comborelay.Items.Add("بدون رله");
            // Index 0 is the no-relay entry, followed by 1 to 32. The combo is editable, so typed
            // values are only checked at save time.
            for (int i = 1; i <= 32; i++)
            {
                comborelay.Items.Add(i.ToString());
            }
            comborelay.SelectedIndex = 0;
        }

        private void cmbType_SelectedIndexChanged(object sender, EventArgs e)
        {
        }

        /// <summary>
        /// Indexed by cmbType.SelectedIndex, so the order must match the nine type names added in
        /// addmiz_Load.
        /// </summary>
        static readonly string[] images = { "snooker", "pool", "ps5", "xbox", "backgammon", "foosball", "dart", "pingpong", "chess" };

        private void btnSave_Click_1(object sender, EventArgs e)
        {
            decimal d; int rl = 0;
            if (!Money.TryParse(numPrice.Text, out d) || cmbType.SelectedIndex < 0) { MessageBox.Show(this, "قیمت و نوع میز را بررسی کنید."); return; }
            // rl stays 0 when the no-relay text is chosen. Any other text must parse to at least
            // 1, and typed values above 32 are accepted.
            if (comborelay.Text != "بدون رله" && (!int.TryParse(comborelay.Text, out rl) || rl < 1)) { MessageBox.Show(this, "شماره رله باید مثبت باشد یا بدون رله را انتخاب کنید."); return; }
            try
            {
                // The count is forced to 1 outside batch mode, while first is still passed.
                TableCatalog.CreateMany(connection, txtName.Text, cmbType.Text, d, rl, images[cmbType.SelectedIndex], batch.Checked, (int)first.Value, batch.Checked ? (int)count.Value : 1);
                // Runs only after CreateMany returns; an exception skips the refresh and the
                // close.
                if (parentForm != null) parentForm.LoadTables();
                DialogResult = DialogResult.OK; Close();
            }
            catch (Exception ex) { MessageBox.Show(this, ex.Message, "میز ایجاد نشد"); }
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing && components != null)
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        private void InitializeComponent()
        {
            cmbType = new ComboBox();
            txtName = new TextBox();
            btnSave = new Button();
            label1 = new Label();
            label2 = new Label();
            label3 = new Label();
            label4 = new Label();
            comborelay = new ComboBox();
            numPrice = new TextBox();
            SuspendLayout();
            cmbType.Font = new Font("Vazirmatn Light", 12f);
            cmbType.FormattingEnabled = true;
            cmbType.Location = new Point(73, 72);
            cmbType.Name = "cmbType";
            cmbType.Size = new Size(101, 35);
            cmbType.TabIndex = 0;
            txtName.Font = new Font("Vazirmatn Light", 12f);
            txtName.Location = new Point(73, 32);
            txtName.Name = "txtName";
            txtName.Size = new Size(100, 32);
            txtName.TabIndex = 3;
            btnSave.BackColor = Color.SeaGreen;
            btnSave.Font = new Font("Vazirmatn Light", 12f);
            btnSave.Location = new Point(76, 215);
            btnSave.Name = "btnSave";
            btnSave.Size = new Size(115, 62);
            btnSave.TabIndex = 5;
            btnSave.Text = "ایجاد میز";
            btnSave.UseVisualStyleBackColor = false;
            btnSave.Click += btnSave_Click_1;
            label1.AutoSize = true;
            label1.Font = new Font("Vazirmatn Light", 12f);
            label1.Location = new Point(174, 32);
            label1.Name = "label1";
            label1.RightToLeft = RightToLeft.Yes;
            label1.Size = new Size(54, 27);
            label1.TabIndex = 6;
            label1.Text = "نام میز";
            label2.AutoSize = true;
            label2.Font = new Font("Vazirmatn Light", 12f);
            label2.Location = new Point(179, 75);
            label2.Name = "label2";
            label2.RightToLeft = RightToLeft.Yes;
            label2.Size = new Size(62, 27);
            label2.TabIndex = 7;
            label2.Text = "مدل میز";
            label3.AutoSize = true;
            label3.Font = new Font("Vazirmatn Light", 12f);
            label3.Location = new Point(174, 122);
            label3.Name = "label3";
            label3.RightToLeft = RightToLeft.Yes;
            label3.Size = new Size(88, 27);
            label3.TabIndex = 8;
            label3.Text = "مبلغ/ساعتی";
            label4.AutoSize = true;
            label4.Font = new Font("Vazirmatn Light", 12f);
            label4.Location = new Point(174, 160);
            label4.Name = "label4";
            label4.RightToLeft = RightToLeft.Yes;
            label4.Size = new Size(70, 27);
            label4.TabIndex = 9;
            label4.Text = "شماره رله";
            comborelay.Font = new Font("Vazirmatn Light", 12f);
            comborelay.FormattingEnabled = true;
            comborelay.Location = new Point(99, 157);
            comborelay.Name = "comborelay";
            comborelay.Size = new Size(69, 35);
            comborelay.TabIndex = 10;
            numPrice.Font = new Font("Vazirmatn Light", 12f);
            numPrice.Location = new Point(76, 117);
            numPrice.Name = "numPrice";
            numPrice.Size = new Size(92, 32);
            numPrice.TabIndex = 11;
            AutoScaleDimensions = new SizeF(6f, 13f);
            AutoScaleMode = AutoScaleMode.Font;
            ClientSize = new Size(265, 289);
            Controls.Add(numPrice);
            Controls.Add(comborelay);
            Controls.Add(label4);
            Controls.Add(label3);
            Controls.Add(label2);
            Controls.Add(label1);
            Controls.Add(btnSave);
            Controls.Add(txtName);
            Controls.Add(cmbType);
            Font = new Font("Tahoma", 8.25f, FontStyle.Regular, GraphicsUnit.Point, 0);
            MaximizeBox = false;
            Name = "addmiz";
            Text = "   ";
            Load += addmiz_Load;
            ResumeLayout(false);
            PerformLayout();
        }
    }

    /// <summary>
    /// Offers two checks: RequireAdmin throws for callers that abort by exception, while CheckAdmin
    /// warns the user and returns false.
    /// </summary>
    public static class AppSecurity
    {
        /// <summary>
        /// The comparison ignores case, and a null AccessLevel compares unequal, so it counts as
        /// non-admin.
        /// </summary>
        public static bool IsAdmin => string.Equals(CurrentUser.AccessLevel, "admin", StringComparison.OrdinalIgnoreCase);
        internal static void RequireAdmin() { if (!IsAdmin) throw new InvalidOperationException("این عملیات فقط برای مدیر مجاز است."); }
        public static bool CheckAdmin()
        {
            if (IsAdmin)
            {
                return true;
            }
            MessageBox.Show("شما دسترسی لازم برای انجام این عملیات را ندارید.", "محدودیت دسترسی", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            return false;
        }
    }
}
