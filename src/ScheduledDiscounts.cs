/*
 * Keeps per-kind, time-of-day discount rules in SQLite and computes how much of a game's charge
 * they discount. Add inserts rules, and Retire only stamps effective_until with the current time;
 * a rule is active while that field is null. Current lists only active rules. Calculate reads
 * every rule of the table's kind, and CalculateRules applies each one only inside its effective
 * window, taking the highest percent where rules overlap.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.IO;
using System.Linq;
using Obledex.Storage;

namespace billiard
{
    internal static class ScheduledDiscounts
    {
        internal static void EnsureSchema(string connection)
        {
            using (var c = new SQLiteConnection(connection))
            {
                // The table's presence alone marks the migration as done, so the column additions
                // below run only when the table is created.
                c.Open(); using (var exists = new SQLiteCommand("SELECT count(*) FROM sqlite_master WHERE name='scheduled_discounts'", c)) if (Convert.ToInt32(exists.ExecuteScalar()) > 0) return;
                var file = new SQLiteConnectionStringBuilder(connection).DataSource;
                // In-memory databases have no file and are not backed up. A page count of -1
                // copies the whole database in one step.
                if (file != ":memory:") using (var backup = new SQLiteConnection("Data Source=" + Path.GetFullPath(file) + ".before-schedules-" + DateTime.Now.ToString("yyyyMMddHHmmssfff") + ".bak")) { backup.Open(); c.BackupDatabase(backup, "main", "main", -1, null, 0); }
                using (var t = c.BeginTransaction()) using (var cmd = new SQLiteCommand(
                    "CREATE TABLE scheduled_discounts(id INTEGER PRIMARY KEY AUTOINCREMENT, table_type TEXT NOT NULL,days INTEGER NOT NULL CHECK(days BETWEEN 1 AND 127),start_minute INTEGER NOT NULL CHECK(start_minute BETWEEN 0 AND 1439),end_minute INTEGER NOT NULL CHECK(end_minute BETWEEN 0 AND 1440),percent INTEGER NOT NULL CHECK(percent BETWEEN 1 AND 100),effective_from TEXT NOT NULL,effective_until TEXT, CHECK(start_minute<>end_minute));\r\n" +
                    "ALTER TABLE game_parts ADD COLUMN scheduled_discount INTEGER NOT NULL DEFAULT 0;\r\n" +
                    "ALTER TABLE game_history_parts ADD COLUMN scheduled_discount INTEGER NOT NULL DEFAULT 0;", c, t)) { cmd.ExecuteNonQuery(); t.Commit(); }
            }
        }
        internal static DataTable Current(string connection) { return CustomerAccounts.Query(connection, "SELECT id,table_type,days,start_minute,end_minute,percent FROM scheduled_discounts WHERE effective_until IS NULL ORDER BY id"); }
        internal static void Add(string connection, string type, int days, int start, int end, int percent)
        {
            Licensing.Demand(); AppSecurity.RequireAdmin();
            // These bounds repeat the table's CHECK constraints, so bad input gets this message
            // instead of a constraint error. An end of 1440 means the end of the day.
            if (string.IsNullOrWhiteSpace(type) || days < 1 || days > 127 || start < 0 || start > 1439 || end < 0 || end > 1440 || start == end || percent < 1 || percent > 100) throw new InvalidOperationException("نوع میز، روزها، ساعت و درصد ۱ تا ۱۰۰ را بررسی کنید.");
            // The kind goes through TableKinds.Key, as Calculate does for the table's row. The
            // time is stored in round-trip format so CalculateRules can parse it back.
            using (var c = new SQLiteConnection(connection)) { c.Open(); using (var cmd = new SQLiteCommand("INSERT INTO scheduled_discounts(table_type,days,start_minute,end_minute,percent,effective_from) VALUES(@type,@days,@start,@end,@percent,@now)", c)) { cmd.Parameters.AddWithValue("@type", TableKinds.Key(type, "")); cmd.Parameters.AddWithValue("@days", days); cmd.Parameters.AddWithValue("@start", start); cmd.Parameters.AddWithValue("@end", end); cmd.Parameters.AddWithValue("@percent", percent); cmd.Parameters.AddWithValue("@now", DateTime.Now.ToString("o", CultureInfo.InvariantCulture)); cmd.ExecuteNonQuery(); } }
        }
        internal static void Retire(string connection, int id)
        {
            Licensing.Demand(); AppSecurity.RequireAdmin();
            // The IS NULL guard means a repeat retire updates no row, which is reported as already
            // changed.
            using (var c = new SQLiteConnection(connection)) { c.Open(); using (var cmd = new SQLiteCommand("UPDATE scheduled_discounts SET effective_until=@now WHERE id=@id AND effective_until IS NULL", c)) { cmd.Parameters.AddWithValue("@now", DateTime.Now.ToString("o", CultureInfo.InvariantCulture)); cmd.Parameters.AddWithValue("@id", id); if (cmd.ExecuteNonQuery() != 1) throw new InvalidOperationException("برنامه تخفیف قبلاً تغییر کرده است."); } }
        }
        internal static decimal Calculate(string connection, int table, DateTime start, DateTime end, decimal amount)
        {
            if (end <= start || amount <= 0) return 0;
            var found = CustomerAccounts.Query(connection, "SELECT table_type,table_name FROM tables_data WHERE id=@id", new object[] { "@id", table });
            if (found.Rows.Count != 1) throw new InvalidOperationException("میز پیدا نشد.");
            var type = TableKinds.Key(Convert.ToString(found.Rows[0][0]), Convert.ToString(found.Rows[0][1]));
            // Retired rules are read too, so a rule stopped mid-game still counts up to its stop
            // time.
            var rules = CustomerAccounts.Query(connection, "SELECT * FROM scheduled_discounts WHERE table_type=@type", "@type", type);
            return CalculateRules(rules, start, end, amount);
        }
        internal static decimal CalculateRules(DataTable rules, DateTime start, DateTime end, decimal amount)
        {
            if (end <= start || amount <= 0) return 0;
            var intervals = new List<Tuple<DateTime, DateTime, int>>(); var points = new SortedSet<DateTime> { start, end };
            foreach (DataRow r in rules.Rows)
            {
                var from = DateTime.Parse(Convert.ToString(r["effective_from"]), CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind); var until = r["effective_until"] == DBNull.Value ? end : DateTime.Parse(Convert.ToString(r["effective_until"]), CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind);
                if (from >= end || until <= start) continue; int sm = Convert.ToInt32(r["start_minute"]), em = Convert.ToInt32(r["end_minute"]), days = Convert.ToInt32(r["days"]), pct = Convert.ToInt32(r["percent"]);
                // Days start one before start.Date so that a window which began the previous
                // evening is found, and the weekday bit tested is that of the window's start day.
                // When em < sm, for example 22:00 to 02:00, the end moves to the next day. Each
                // window is then clipped to the game and to the rule's effective range.
                for (var day = start.Date.AddDays(-1); day <= end.Date; day = day.AddDays(1)) if ((days & (1 << (int)day.DayOfWeek)) != 0)
                    { var a = day.AddMinutes(sm); var b = day.AddMinutes(em); if (em < sm) b = b.AddDays(1); if (a < start) a = start; if (a < from) a = from; if (b > end) b = end; if (b > until) b = until; if (b > a) { intervals.Add(Tuple.Create(a, b, pct)); points.Add(a); points.Add(b); } }
            }
            var ordered = points.ToArray(); decimal weighted = 0;
            // Every interval boundary is also a point, so any interval touching a segment covers
            // all of it. Each segment adds its length times the largest covering percent, or 0. A
            // 15:00–18:00 game with a 20% rule from 14:00 to 17:00 gives points 15, 17 and 18, and
            // weighted = 2h × 0.2 = 0.4h.
            for (int i = 0; i < ordered.Length - 1; i++) { int p = intervals.Where(w => w.Item1 <= ordered[i] && w.Item2 >= ordered[i + 1]).Select(w => w.Item3).DefaultIfEmpty(0).Max(); weighted += (ordered[i + 1] - ordered[i]).Ticks * (decimal)p / 100; }
            // Continuing the example, 0.4h of 3h on an amount of 300 gives 40. The result is
            // rounded to whole units away from zero and capped at the amount.
            return Math.Min(amount, Math.Round(amount * weighted / (end - start).Ticks, 0, MidpointRounding.AwayFromZero));
        }
        /// <summary>
        /// Bit i maps to the i-th name counting from Sunday, the DayOfWeek order, and a mask of 0
        /// yields an empty string.
        /// </summary>
        internal static string DaysText(int mask) { string[] n = { "یکشنبه", "دوشنبه", "سه\u200Cشنبه", "چهارشنبه", "پنجشنبه", "جمعه", "شنبه" }; return string.Join("، ", Enumerable.Range(0, 7).Where(i => (mask & (1 << i)) != 0).Select(i => n[i])); }
    }
}
