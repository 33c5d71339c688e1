/*
 * Shows the active discount rules in a grid and lets an operator add or stop one. The constructor
 * builds a four-row layout: an explanatory label, an entry toolbar with kind, start, end, percent
 * and weekday checkboxes, the save and stop buttons, and the grid. Both buttons call
 * ScheduledDiscounts and then Reload, and any exception they raise is shown in a message box.
 */
using System;
using System.Data;
using System.Drawing;
using System.Windows.Forms;

namespace billiard
{
    internal sealed class DiscountSettingsPanel : UserControl
    {
        private readonly string connection; private readonly DataGridView grid = new DataGridView();
        internal DiscountSettingsPanel(string database)
        {
            connection = database; Dock = DockStyle.Fill; RightToLeft = RightToLeft.Yes;
            var root = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 1, RowCount = 4 }; root.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100)); root.RowStyles.Add(new RowStyle(SizeType.Absolute, 60)); root.RowStyles.Add(new RowStyle(SizeType.Absolute, 100)); root.RowStyles.Add(new RowStyle(SizeType.Absolute, 55)); root.RowStyles.Add(new RowStyle(SizeType.Percent, 100)); Controls.Add(root);
            root.Controls.Add(new Label { Dock = DockStyle.Fill, Text = "تخفیف فقط برای مدت بازی داخل بازه اعمال می\u200Cشود. در هم\u200Cپوشانی، درصد بیشتر ملاک است.\nبازه عبوری از نیمه\u200Cشب به روز شروع تعلق دارد. ثبت و توقف از همین لحظه اثر می\u200Cگذارد.", ForeColor = AccountUi.Navy }, 0, 0);
            // DropDown style allows typing a kind that is not in the list, and the save handler
            // reads kind.Text rather than the selected item.
            var add = AccountUi.Toolbar(); var kind = new ComboBox { Width = 145, DropDownStyle = ComboBoxStyle.DropDown }; kind.Items.AddRange(TableKinds.Names); kind.SelectedIndex = 0;
            var start = new DateTimePicker { Format = DateTimePickerFormat.Custom, CustomFormat = "HH:mm", ShowUpDown = true, Width = 85, Value = DateTime.Today.AddHours(14) }; var end = new DateTimePicker { Format = DateTimePickerFormat.Custom, CustomFormat = "HH:mm", ShowUpDown = true, Width = 85, Value = DateTime.Today.AddHours(17) }; var percent = new NumericUpDown { Minimum = 1, Maximum = 100, Value = 20, Width = 65, RightToLeft = RightToLeft.No }; add.Controls.AddRange(new Control[] { AccountUi.Caption("نوع میز"), kind, AccountUi.Caption("از ساعت"), start, AccountUi.Caption("تا ساعت"), end, AccountUi.Caption("درصد"), percent });
            // Each Tag holds the DayOfWeek number, Sunday 0 to Saturday 6. The bit a box sets
            // therefore matches the bit ScheduledDiscounts tests, and only the display order
            // starts at Saturday.
            var days = new FlowLayoutPanel { AutoSize = true, WrapContents = true }; foreach (var entry in new[] { new { i = 6, n = "شنبه" }, new { i = 0, n = "یکشنبه" }, new { i = 1, n = "دوشنبه" }, new { i = 2, n = "سه\u200Cشنبه" }, new { i = 3, n = "چهارشنبه" }, new { i = 4, n = "پنجشنبه" }, new { i = 5, n = "جمعه" } }) days.Controls.Add(new CheckBox { Text = entry.n, Tag = entry.i, AutoSize = true, Checked = true }); add.SetFlowBreak(percent, true); add.Controls.Add(days); root.Controls.Add(add, 0, 1);
            var actions = AccountUi.Toolbar(); var save = AccountUi.Button("ثبت برنامه تخفیف", Color.SeaGreen); var stop = AccountUi.Button("توقف برنامه انتخابی", Color.Firebrick); actions.Controls.AddRange(new Control[] { save, stop }); root.Controls.Add(actions, 0, 2);
            AccountUi.Grid(grid); root.Controls.Add(grid, 0, 3);
            // The mask ORs one bit per checked day: Sunday and Monday give 1 | 2 = 3, all seven
            // give 127, and none gives 0, which Add rejects. Times become minutes since midnight,
            // so 14:00 is 840.
            save.Click += (s, e) => { try { int mask = 0; foreach (CheckBox item in days.Controls) if (item.Checked) mask |= 1 << (int)item.Tag; ScheduledDiscounts.Add(connection, kind.Text, mask, (int)start.Value.TimeOfDay.TotalMinutes, (int)end.Value.TimeOfDay.TotalMinutes, (int)percent.Value); Reload(); } catch (Exception ex) { MessageBox.Show(this, ex.Message); } };
            // Nothing happens unless a row is selected and the user answers Yes. The id is read
            // from that row's hidden id column.
            stop.Click += (s, e) => { if (grid.CurrentRow == null || MessageBox.Show(this, "برنامه انتخابی از این لحظه متوقف شود؟", "توقف تخفیف", MessageBoxButtons.YesNo) != DialogResult.Yes) return; try { ScheduledDiscounts.Retire(connection, Convert.ToInt32(grid.CurrentRow.Cells["id"].Value)); Reload(); } catch (Exception ex) { MessageBox.Show(this, ex.Message); } };
            Load += (s, e) => Reload();
        }
        private void Reload()
        {
            var data = ScheduledDiscounts.Current(connection); data.Columns.Add("روزها"); data.Columns.Add("از ساعت"); data.Columns.Add("تا ساعت");
            // An end of 1440 is written as 24:00 because the hh:mm TimeSpan format would show a
            // full day as 00:00.
            foreach (DataRow r in data.Rows) { r["روزها"] = ScheduledDiscounts.DaysText(Convert.ToInt32(r["days"])); r["از ساعت"] = TimeSpan.FromMinutes(Convert.ToInt32(r["start_minute"])).ToString("hh\\:mm"); r["تا ساعت"] = Convert.ToInt32(r["end_minute"]) == 1440 ? "24:00" : TimeSpan.FromMinutes(Convert.ToInt32(r["end_minute"])).ToString("hh\\:mm"); }
            // The raw columns stay in the data but are hidden, which keeps id available to the
            // stop handler.
            grid.DataSource = data; foreach (string c in new[] { "id", "days", "start_minute", "end_minute" }) grid.Columns[c].Visible = false; grid.Columns["table_type"].HeaderText = "نوع میز"; grid.Columns["percent"].HeaderText = "درصد"; grid.Columns["روزها"].FillWeight = 230;
        }
    }
}
