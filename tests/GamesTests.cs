/*
 * Checks the game lifecycle and its billing, each test on a fresh TestDatabase. Tests open a work
 * day, start a game on a table, then move start and end times into the past with Ago so that
 * NewPart and End bill a known span. The charge, minimum, scheduled discount and console extras
 * are read back from game_parts. The bill form and the payment report are opened to see these
 * figures, end times and dates on screen. Cash payment, account charge and debt collection are
 * followed into the payment report and the customer balance.
 */
using System;
using System.Globalization;
using System.Linq;
using System.Windows.Forms;
using Xunit;

namespace billiard.Tests
{
    public class GamesTests
    {
        /// <summary>
        /// Local time that many minutes back, in the invariant text form the tests write into the
        /// time columns.
        /// </summary>
        static string Ago(int minutes) { return DateTime.Now.AddMinutes(-minutes).ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture); }

        [Fact]
        public void GameNeedsAnOpenWorkDayAndAFreeTable()
        {
            using (var db = new TestDatabase())
            {
                int table = TableCatalog.Create(TestDatabase.Connection, "Snooker", "اسنوکر", 120000, 0, "snooker");
                // Without an open work day a game cannot start; any exception type is accepted
                // here.
                Assert.ThrowsAny<Exception>(() => GameManager.Start(table));
                int day = WorkDayManager.StartWorkDay();
                // Only one work day may be open at a time.
                Assert.Throws<InvalidOperationException>(() => WorkDayManager.StartWorkDay());
                int game = GameManager.Start(table);
                // The game row records its table, status 1 and the open work day, and the table's
                // own status turns to 1.
                Assert.Equal(new long[] { table, 1, day, 1 }, new[] { db.Number("SELECT table_id FROM games WHERE id=@a", game), db.Number("SELECT status FROM games WHERE id=@a", game), db.Number("SELECT work_day_id FROM games WHERE id=@a", game), db.Number("SELECT status FROM tables_data WHERE id=@a", table) });
                // A table that already has a running game refuses a second one.
                Assert.Throws<InvalidOperationException>(() => GameManager.Start(table));
                WorkDayManager.EndWorkDay();
                // Ending the day sets its status to 0; a second end finds no open day and throws.
                Assert.Equal(0, db.Number("SELECT status FROM work_days WHERE id=@a", day));
                Assert.Throws<InvalidOperationException>(() => WorkDayManager.EndWorkDay());
            }
        }

        [Fact]
        public void PartChargesStartedMinutesWithTheMinimumAndTheDiscountWindow()
        {
            using (var db = new TestDatabase())
            {
                int table = TableCatalog.Create(TestDatabase.Connection, "Snooker", "اسنوکر", 120000, 0, "snooker");
                WorkDayManager.StartWorkDay();
                int game = GameManager.Start(table);
                // Five minutes at 120000 per hour is 5 × 2000 = 10000, below the minimum, so the
                // first part is charged 60000 with no discount.
                db.Scalar("UPDATE games SET start_time=@a", Ago(5));
                GameManager.NewPart(game);
                Assert.Equal(new long[] { 60000, 0, 0 }, new[] { db.Number("SELECT amount FROM game_parts"), db.Number("SELECT scheduled_discount FROM game_parts"), db.Number("SELECT console_amount FROM game_parts") });

                // With the minimum off, a 20% discount for the snooker category is added and made
                // effective from yesterday so that it applies now.
                AppSettings.SetValue("minimum_charge_enabled", "0");
                ScheduledDiscounts.Add(TestDatabase.Connection, "اسنوکر", 127, 0, 1440, 20);
                db.Scalar("UPDATE scheduled_discounts SET effective_from=@a", DateTime.Now.AddDays(-1).ToString("o", CultureInfo.InvariantCulture));
                // Moving the first part's end 30 minutes back makes the next part span about 30
                // minutes.
                db.Scalar("UPDATE game_parts SET end_time=@a", Ago(30));
                GameManager.NewPart(game);
                long minutes = db.Number("SELECT minutes FROM game_parts WHERE id=2");
                // Started minutes count: 30 minutes and a few seconds bill as 31, so either value
                // is allowed.
                Assert.InRange(minutes, 30, 31);
                // The new part begins exactly where the previous part ended.
                Assert.Equal(db.Scalar("SELECT end_time FROM game_parts WHERE id=1"), db.Scalar("SELECT start_time FROM game_parts WHERE id=2"));
                // For 30 minutes: 60000 charged, 12000 discount, 48000 billed, with the discount
                // rounded half away from zero.
                long charge = 2000 * minutes, discount = (long)Math.Round(charge * 0.2m, MidpointRounding.AwayFromZero);
                Assert.Equal(new[] { charge - discount, discount }, new[] { db.Number("SELECT amount FROM game_parts WHERE id=2"), db.Number("SELECT scheduled_discount FROM game_parts WHERE id=2") });
            }
        }

        [Fact]
        public void ConsoleExtrasAreAddedToThePartAndShownOnTheBill()
        {
            using (var db = new TestDatabase())
            {
                int table = TableCatalog.Create(TestDatabase.Connection, "PS", "پلی‌استیشن", 90000, 0, "ps5");
                // Extra per-hour rates for the console services; the table itself bills 90000 per
                // hour, which is 1500 per minute.
                db.Scalar("UPDATE tables_data SET online_rate=@a,controller_rate=@b", 60000, 20000);
                WorkDayManager.StartWorkDay();
                int game = GameManager.Start(table);
                // Console extras are switched on for the running game; their session then starts
                // 30 minutes back while the game starts 60 minutes back.
                ConsoleBilling.Change(TestDatabase.Connection, table, true, 2);
                db.Scalar("UPDATE games SET start_time=@a", Ago(60));
                db.Scalar("UPDATE console_sessions SET start_time=@a", Ago(30));
                GameManager.End(game);
                long minutes = db.Number("SELECT minutes FROM game_parts"), console = db.Number("SELECT console_amount FROM game_parts");
                // The band covers 30 minutes of console service and up to a 31st started minute,
                // since 50000 × 31 / 30 ≈ 51667.
                Assert.InRange(console, 50000, 51700);
                // The part amount is the table time plus the console amount.
                Assert.Equal(1500 * minutes + console, db.Number("SELECT amount FROM game_parts"));
                // End closes the last part at the same instant as the game.
                Assert.Equal(db.Scalar("SELECT end_time FROM game_parts"), db.Scalar("SELECT end_time FROM games"));

                using (var bill = new frmCloseGame(game, table))
                {
                    bill.Show();
                    var parts = (DataGridView)bill.Controls.Find("dgvParts", true).Single();
                    Assert.Equal(console, Convert.ToInt64(parts.Rows[0].Cells["خدمات کنسول"].Value));
                    Assert.Equal(minutes, Convert.ToInt64(parts.Rows[0].Cells["دقیقه"].Value));
                    var end = bill.Controls.Find("lblEnd", true).Single();
                    Assert.True(end.Visible);
                    // The end label shows the game's end time through PersianDates.Display.
                    Assert.Equal(PersianDates.Display(db.Scalar("SELECT end_time FROM games")), end.Text);
                    bill.Close();
                }
            }
        }

        [Fact]
        public void PartsSettledInCashOrChargedReachTheAccountAndTheReports()
        {
            using (var db = new TestDatabase())
            using (new OtherCalendar())
            {
                // Pool bills 60000 per hour; customer c1 is saved with a discount of 10.
                int table = TableCatalog.Create(TestDatabase.Connection, "Pool", "بیلیارد", 60000, 0, "pool");
                frmAddCustomer.Save(TestDatabase.Connection, "c1", "Ali", "", "", "", 10);
                WorkDayManager.StartWorkDay();
                int game = GameManager.Start(table);
                db.Scalar("UPDATE games SET start_time=@a", Ago(40));
                // Two parts: the first runs from 40 to 20 minutes ago, the second from then until
                // End.
                GameManager.NewPart(game);
                db.Scalar("UPDATE game_parts SET end_time=@a", Ago(20));
                GameManager.End(game);
                // Part 1 is paid in cash and part 2 is charged to c1's account; c1 then pays 5000
                // back.
                CustomerAccounts.PayCash(TestDatabase.Connection, false, game, new[] { 1 });
                CustomerAccounts.Assign(TestDatabase.Connection, false, game, new[] { 2 }, "c1");
                long charged = db.Number("SELECT amount FROM game_parts WHERE id=2");
                CustomerAccounts.Receive(TestDatabase.Connection, "c1", 5000, "", Guid.NewGuid().ToString());
                var payments = CustomerAccounts.Query(TestDatabase.Connection, "SELECT kind,amount FROM all_payment_report ORDER BY kind");
                // One payment row per kind, sorted: account charge, cash, debt collection.
                Assert.Equal(new[] { "نسیه", "نقدی", "وصول بدهی" }, payments.Rows.Cast<System.Data.DataRow>().Select(r => (string)r["kind"]).ToArray());
                Assert.Equal(new[] { charged, db.Number("SELECT amount FROM game_parts WHERE id=1"), 5000 }, payments.Rows.Cast<System.Data.DataRow>().Select(r => (long)r["amount"]).ToArray());
                // The account balance is the charged part less the 5000 received.
                Assert.Equal(charged - 5000, db.Number("SELECT balance FROM customer_account_balances WHERE code=@a", "c1"));
                using (var report = new frmPaymentReport(TestDatabase.Connection))
                {
                    report.Show();
                    var rows = TestHome.All(report).OfType<DataGridView>().Single().Rows.Cast<DataGridViewRow>();
                    Assert.Equal(3, rows.Count());
                    // All three rows start with today's Gregorian date while OtherCalendar is in
                    // scope.
                    Assert.All(rows, row => Assert.StartsWith(DateTime.Today.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture), (string)row.Cells["تاریخ"].Value));
                }
            }
        }
    }
}
