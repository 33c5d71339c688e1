/*
 * Checks the cafe side: orders charged to a running table, direct sales at the counter, and hiding
 * closed bills. Each test builds its own TestDatabase and creates products through
 * CafeService.SaveProduct. It then reads stock, orders and report views straight from SQL to see
 * that stock moves both ways, that a repeated checkout request counts once, and that a failing
 * sale rolls back whole. The report form is opened to check the dates it shows.
 */
using System;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using Xunit;

namespace billiard.Tests
{
    public class CafeTests
    {
        [Fact]
        public void TableOrdersTakeAndGiveBackStockAndReachTheBill()
        {
            using (var db = new TestDatabase())
            {
                // Id 0 creates a new product; it becomes product 1 with 10 in stock at a price of
                // 15000.
                CafeService.SaveProduct(TestDatabase.Connection, 0, "Tea", 15000, 10);
                int table = TableCatalog.Create(TestDatabase.Connection, "Snooker", "اسنوکر", 120000, 0, "snooker");
                WorkDayManager.StartWorkDay();
                // A table with no running game takes no orders, even with the work day open.
                Assert.Throws<InvalidOperationException>(() => CafeService.AddToTable(TestDatabase.Connection, table, 1, 3));
                GameManager.Start(table);
                CafeService.AddToTable(TestDatabase.Connection, table, 1, 3);
                CafeService.AddToTable(TestDatabase.Connection, table, 1, 1);
                // Both orders take from stock, 10 - 3 - 1 = 6, and the next check shows they share
                // one cafe_orders row of quantity 4.
                Assert.Equal(6, db.Number("SELECT stock FROM products"));
                // Passing the product with false takes back a single unit: stock 7, quantity 3.
                CafeService.RemoveFromTable(TestDatabase.Connection, table, 1, false);
                Assert.Equal(new long[] { 7, 3 }, new[] { db.Number("SELECT stock FROM products"), db.Number("SELECT qty FROM cafe_orders") });
                var report = CustomerAccounts.Query(TestDatabase.Connection, "SELECT source,total FROM cafe_sales_report");
                // The report totals the open-table order at 3 × 15000 = 45000.
                Assert.Equal(new object[] { "میز باز", 45000L }, report.Rows[0].ItemArray);
                // A null product with true clears every order on the table and returns all
                // remaining units to stock.
                CafeService.RemoveFromTable(TestDatabase.Connection, table, null, true);
                Assert.Equal(new long[] { 10, 0 }, new[] { db.Number("SELECT stock FROM products"), db.Number("SELECT COUNT(*) FROM cafe_orders") });
            }
        }

        [Fact]
        public void DirectSaleIsReportedOnceAndASaleBeyondStockChangesNothing()
        {
            using (var db = new TestDatabase())
            using (new OtherCalendar())
            {
                CafeService.SaveProduct(TestDatabase.Connection, 0, "Tea", 15000, 10);
                CafeService.SaveProduct(TestDatabase.Connection, 0, "Cake", 40000, 2);
                WorkDayManager.StartWorkDay();
                // Cart worth 2 × 15000 + 40000 = 70000; after it, Tea has 8 left and Cake 1.
                var cart = new[] { new CafeLine { ProductId = 1, Quantity = 2, Price = 15000 }, new CafeLine { ProductId = 2, Quantity = 1, Price = 40000 } };
                string request = Guid.NewGuid().ToString("N");
                long sale = CafeService.Checkout(TestDatabase.Connection, cart, request);
                // Checking out again with the same request id returns the first sale instead of
                // making a second one.
                Assert.Equal(sale, CafeService.Checkout(TestDatabase.Connection, cart, request));
                // One report row per cart line and a single 70000 total show that the repeat added
                // nothing.
                Assert.Equal(new long[] { 2, 70000 }, new[] { db.Number("SELECT COUNT(*) FROM cafe_sales_report WHERE source=@a", "خرید مستقیم"), db.Number("SELECT SUM(amount) FROM all_payment_report WHERE kind=@a", "بوفه مستقیم") });
                using (var report = new frmCafeReport())
                {
                    report.Show();
                    var rows = ((DataGridView)report.Controls.Find("dgvCafeReport", true).Single()).Rows.Cast<DataGridViewRow>();
                    Assert.Equal(2, rows.Count());
                    // Each row must carry today's date both in invariant yyyy-MM-dd form and in
                    // Persian yyyy/MM/dd form while OtherCalendar is in scope.
                    Assert.All(rows, row => Assert.Equal(new[] { DateTime.Today.ToString("yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture), new MD.PersianDateTime.PersianDateTime(DateTime.Today).ToString("yyyy/MM/dd", null) },
                        new[] { ((string)row.Cells["event_date"].Value).Substring(0, 10), ((string)row.Cells["تاریخ شمسی"].Value).Substring(0, 10) }));
                }
                // Two cakes exceed the one left, so the whole sale must fail.
                Assert.Throws<InvalidOperationException>(() => CafeService.Checkout(TestDatabase.Connection, new[] { new CafeLine { ProductId = 1, Quantity = 1, Price = 15000 }, new CafeLine { ProductId = 2, Quantity = 2, Price = 40000 } }, Guid.NewGuid().ToString("N")));
                // Tea is still 8, so the first line's stock change was rolled back as well, and
                // only the first sale exists.
                Assert.Equal(new long[] { 8, 1, 1 }, new[] { db.Number("SELECT stock FROM products WHERE id=1"), db.Number("SELECT stock FROM products WHERE id=2"), db.Number("SELECT COUNT(*) FROM cafe_direct_sales") });
            }
        }

        [Fact]
        public void ClearingTheBillsListHidesThemAndLeavesABackup()
        {
            using (var db = new TestDatabase())
            {
                db.Scalar("INSERT INTO game_history(table_name,close_date) VALUES(@a,@b)", "Snooker 1", "2026-12-13 12:00:00");
                // Clearing returns the path of a backup file and only flags rows as hidden: the
                // row count stays at one.
                string backup = Maintenance.ClearReportList(TestDatabase.Connection);
                Assert.True(File.Exists(backup));
                Assert.Equal(0, db.Number("SELECT COUNT(*) FROM game_history WHERE report_hidden=0"));
                Assert.Equal(1, db.Number("SELECT COUNT(*) FROM game_history"));
            }
        }
    }
}
