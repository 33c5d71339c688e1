/*
 * Clicks every item of the main menu's drop-downs, except the items that start and end the work
 * day, and checks which forms open and in what order.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;
using Xunit;

namespace billiard.Tests
{
    public class MenuTests
    {
        [Fact]
        public void EveryFormItemOfTheMainMenuOpensItsForm()
        {
            using (var db = new TestDatabase())
            using (var form = new Form1())
            {
                form.Show();
                var opened = new List<string>();
                // Every 300 ms the timer closes each form but the main one and records its type,
                // so a click that shows a form modally can return.
                using (var closer = new Timer { Interval = 300 })
                {
                    closer.Tick += delegate
                    {
                        foreach (Form open in Application.OpenForms.Cast<Form>().Where(f => f != form).ToArray()) { opened.Add(open.GetType().Name); open.Close(); }
                    };
                    closer.Start();
                    // Top-level items are cast to ToolStripMenuItem, so any other kind there would
                    // throw; the day start and end items are skipped.
                    var items = form.MainMenuStrip.Items.Cast<ToolStripMenuItem>().SelectMany(m => m.DropDownItems.Cast<ToolStripItem>()).Where(i => !i.Text.StartsWith("شروع روز") && !i.Text.StartsWith("پایان روز")).ToArray();
                    foreach (var item in items) item.PerformClick();
                    // Fifteen names in menu order; a missing, extra or reordered form fails the
                    // test.
                    Assert.Equal(new[] { "frmDailyCash", "CashMovementForm", "CafeForm", "frmCustomers", "ClosedBillsForm", "frmPaymentReport", "frmCafeReport", "TablePerformance", "addmiz", "frmSettings", "DatabaseBackupForm", "NewPeriodForm", "ActivationForm", "UpdateForm", "AboutObledex" }, opened);
                }
                form.Close();
            }
        }
    }
}
