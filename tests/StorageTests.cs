/*
 * Exercises the storage layer against real SQLite databases. One test runs an inline query on an
 * in-memory database. The other two seed a fresh billiard.db through TestDatabase, whose values
 * bind to @a, @b and so on in order, and read views back with CustomerAccounts.Query. Each
 * TestDatabase lives in its own new folder, so rows seeded by one test are not seen by another.
 * Expected rows are compared whole through ItemArray, so a view's column order and the boxed type
 * of each value (long, DBNull) are checked too.
 */
using System;
using System.Data;
using System.Linq;
using Xunit;

namespace billiard.Tests
{
    public class StorageTests
    {
        [Fact]
        public void AdapterTypesEachColumnByTheValuesItHolds()
        {
            // The column type cannot come from the first row alone: "late" starts with NULL then
            // holds 5 and 7, yet must come back as long with its first cell DBNull, and "mixed"
            // holds 1, 2.5 and 3 and must come back as double.
            var table = CustomerAccounts.Query("Data Source=:memory:;Version=3;", "SELECT NULL AS late, 1 AS mixed, 'x' AS text UNION ALL SELECT 5, 2.5, 'y' UNION ALL SELECT 7, 3, NULL");
            Assert.Equal(typeof(long), table.Columns["late"].DataType);
            Assert.Equal(7L, table.Rows[2]["late"]);
            Assert.Equal(typeof(double), table.Columns["mixed"].DataType);
            Assert.Equal(typeof(string), table.Columns["text"].DataType);
            Assert.Equal(DBNull.Value, table.Rows[0]["late"]);
        }

        [Fact]
        public void BalanceFollowsEntriesLessReceiptsInTheAccountViews()
        {
            using (var db = new TestDatabase())
            {
                db.Scalar("INSERT INTO customers(code,first_name) VALUES(@a,@b),(@c,@d)", "c1", "Ali", "c2", "Sara");
                // Both entries reuse @a, @c and @d for customer, date and table, and differ only
                // in amount (150000 and 50000).
                db.Scalar("INSERT INTO customer_account_entries(customer_code,amount,entry_date,table_name) VALUES(@a,@b,@c,@d),(@a,@e,@c,@d)", "c1", 150000, "2026-12-01 10:00:00", "Snooker 1", 50000);
                db.Scalar("INSERT INTO customer_receipts(request_id,customer_code,amount,received_at,note) VALUES(@a,@b,@c,@d,@e)", "r1", "c1", 30000, "2026-12-02 10:00:00", "cash");
                // 150000 + 50000 owed, less the 30000 receipt, gives 170000.
                Assert.Equal(170000, db.Number("SELECT account_balance FROM customers WHERE code=@a", "c1"));
                db.Scalar("DELETE FROM customer_account_entries WHERE amount=@a", 50000);
                db.Scalar("UPDATE customer_receipts SET amount=@a", 20000);
                // After the 50000 entry is deleted and the receipt lowered to 20000, 150000 −
                // 20000 = 130000, so the balance must follow deletes and updates as well as
                // inserts.
                Assert.Equal(130000, db.Number("SELECT account_balance FROM customers WHERE code=@a", "c1"));

                var balances = CustomerAccounts.Query(TestDatabase.Connection, "SELECT * FROM customer_account_balances ORDER BY code");
                // Columns are code, entries total, receipts total and balance; c2 has no rows yet
                // must read zeros rather than DBNull.
                Assert.Equal(new object[] { "c1", 150000L, 20000L, 130000L }, balances.Rows[0].ItemArray);
                Assert.Equal(new object[] { "c2", 0L, 0L, 0L }, balances.Rows[1].ItemArray);

                var statement = CustomerAccounts.Query(TestDatabase.Connection, "SELECT kind,table_name,debit,credit,note FROM customer_account_statement WHERE customer_code=@code ORDER BY event_date", "@code", "c1");
                Assert.Equal(2, statement.Rows.Count);
                // Ordering by event_date puts the earlier-dated entry before the receipt; Take(4)
                // leaves out the note, which the entry never set.
                Assert.Equal(new object[] { "نسیه", "Snooker 1", 150000L, 0L }, statement.Rows[0].ItemArray.Take(4).ToArray());
                Assert.NotEqual("نسیه", statement.Rows[1]["kind"]);
                // The receipt shows as a credit with no debit and carries its note.
                Assert.Equal(new object[] { 0L, 20000L, "cash" }, statement.Rows[1].ItemArray.Skip(2).ToArray());
            }
        }

        [Fact]
        public void ReportViewsListEverySaleAndPayment()
        {
            using (var db = new TestDatabase())
            {
                // One open work day and one table, both id 1, which the game, cafe order and
                // account entry below refer to by id.
                db.Scalar("INSERT INTO work_days(work_date,status) VALUES(@a,1)", "2026-12-13");
                db.Scalar("INSERT INTO tables_data(table_name,table_type,price_per_hour,status) VALUES(@a,@b,@c,1)", "Pool 2", "ایت‌بال", 120000);
                db.Scalar("INSERT INTO games(table_id,start_time,status,work_day_id) VALUES(1,@a,1,1)", "2026-12-13 10:00:00");
                // Part 1 is 100000 less a 10000 discount, which gives the 90000 cash row expected
                // below.
                db.Scalar("INSERT INTO game_parts(game_id,minutes,amount,discount) VALUES(1,@a,@b,@c),(1,@a,@d,0)", 60, 100000, 10000, 40000);
                db.Scalar("INSERT INTO cash_payment_times(part_id,paid_at,work_day_id) VALUES(1,@a,1)", "2026-12-13 11:00:00");
                db.Scalar("INSERT INTO game_history(table_name,close_date,work_day_id) VALUES(@a,@b,1)", "Snooker 1", "2026-12-13 12:00:00");
                db.Scalar("INSERT INTO game_history_parts(history_id,final_amount) VALUES(1,@a)", 80000);
                // This payment names both part 2 and history part 1; the expected report row
                // carries the history's table, Snooker 1, and its final amount of 80000.
                db.Scalar("INSERT INTO cash_payment_times(part_id,history_part_id,paid_at,work_day_id) VALUES(2,1,@a,1)", "2026-12-13 12:00:00");
                db.Scalar("INSERT INTO game_history_cafe(history_id,product_name,qty,unit_price,total_price) VALUES(1,@a,2,@b,@c)", "Tea", 15000, 30000);
                db.Scalar("INSERT INTO cafe_orders(table_id,product_id,product_name,qty,unit_price,order_time) VALUES(1,1,@a,3,@b,@c)", "Cake", 20000, "2026-12-13 10:30:00");
                db.Scalar("INSERT INTO cafe_direct_sales(request_id,cart_key,sale_time,work_day_id,total) VALUES(@a,@b,@c,1,@d)", "s1", "1:1:9000", "2026-12-13 13:00:00", 9000);
                db.Scalar("INSERT INTO cafe_direct_items(sale_id,product_id,product_name,qty,unit_price) VALUES(1,1,@a,1,@b)", "Water", 9000);
                db.Scalar("INSERT INTO customers(code) VALUES(@a)", "c1");
                db.Scalar("INSERT INTO customer_account_entries(customer_code,amount,entry_date,table_name,work_day_id) VALUES(@a,@b,@c,@d,1)", "c1", 40000, "2026-12-13 11:30:00", "Pool 2");
                db.Scalar("INSERT INTO customer_receipts(request_id,customer_code,amount,received_at,work_day_id) VALUES(@a,@b,@c,@d,1)", "r1", "c1", 25000, "2026-12-13 14:00:00");

                var cafe = CustomerAccounts.Query(TestDatabase.Connection, "SELECT source,place,product_name,total FROM cafe_sales_report ORDER BY event_date");
                // The open-table order totals qty times unit price: 3 × 20000 = 60000.
                Assert.Equal(new object[] { "میز باز", "Pool 2", "Cake", 60000L }, cafe.Rows[0].ItemArray);
                Assert.Equal(new object[] { "میز بسته\u200cشده", "Snooker 1", "Tea", 30000L }, cafe.Rows[1].ItemArray);
                // The direct sale's place column is left unchecked.
                Assert.Equal(new object[] { "خرید مستقیم", "Water", 9000L }, new[] { cafe.Rows[2][0], cafe.Rows[2][2], cafe.Rows[2][3] });

                var payments = CustomerAccounts.Query(TestDatabase.Connection, "SELECT kind,customer_code,table_name,amount,work_day_id FROM all_payment_report ORDER BY event_date");
                // Payment rows follow the seeded times: cash at 11:00, account entry at 11:30,
                // closed-table cash at 12:00, direct sale at 13:00 and receipt at 14:00. Cash rows
                // carry no customer code.
                Assert.Equal(new object[] { "نقدی", DBNull.Value, "Pool 2", 90000L, 1L }, payments.Rows[0].ItemArray);
                Assert.Equal(new object[] { "نسیه", "c1", "Pool 2", 40000L, 1L }, payments.Rows[1].ItemArray);
                Assert.Equal(new object[] { "نقدی", DBNull.Value, "Snooker 1", 80000L, 1L }, payments.Rows[2].ItemArray);
                Assert.Equal(new object[] { "بوفه مستقیم", 9000L }, new[] { payments.Rows[3]["kind"], payments.Rows[3]["amount"] });
                Assert.Equal(new object[] { "وصول بدهی", "c1", 25000L }, new[] { payments.Rows[4]["kind"], payments.Rows[4]["customer_code"], payments.Rows[4]["amount"] });
                // The cash balance adds 90000 + 80000 + 9000 + 25000 = 204000 and leaves out the
                // 40000 account entry.
                Assert.Equal(90000 + 80000 + 9000 + 25000, CashMovements.Balance(TestDatabase.Connection));
            }
        }
    }
}
