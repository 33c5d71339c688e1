using System;
using System.Globalization;
using Obledex.Storage;

namespace billiard
{
    /// <summary>
    /// A game runs on one table and is billed in parts: the running part spans from the game's
    /// start, or the end of its last part, to now.
    /// </summary>
    public static class GameManager
    {
        static string connString = "Data Source=billiard.db;Version=3;";
        const string TimeFormat = "yyyy-MM-dd HH:mm:ss";

        static string Text(DateTime time) { return time.ToString(TimeFormat, CultureInfo.InvariantCulture); }
        static DateTime Time(object text) { return DateTime.ParseExact(Convert.ToString(text), TimeFormat, CultureInfo.InvariantCulture); }

        /// <summary>
        /// Needs the open work day and a free table; the light goes on once the game is stored.
        /// </summary>
        public static int Start(int tableId)
        {
            Licensing.Demand();
            int day = WorkDayManager.GetCurrentWorkDayId();
            int game;
            using (SQLiteConnection conn = new SQLiteConnection(connString))
            {
                conn.Open();
                using (SQLiteTransaction tr = conn.BeginTransaction())
                {
                    using (SQLiteCommand busy = new SQLiteCommand("UPDATE tables_data SET status=1 WHERE id=@id AND IFNULL(status,0)=0 AND NOT EXISTS(SELECT 1 FROM games WHERE table_id=@id AND status=1)", conn, tr))
                    {
                        busy.Parameters.AddWithValue("@id", tableId);
                        if (busy.ExecuteNonQuery() != 1) throw new InvalidOperationException("این میز آزاد نیست.");
                    }
                    using (SQLiteCommand insert = new SQLiteCommand("INSERT INTO games(table_id,start_time,status,work_day_id) VALUES(@table,@start,1,@day)", conn, tr))
                    {
                        insert.Parameters.AddWithValue("@table", tableId);
                        insert.Parameters.AddWithValue("@start", Text(DateTime.Now));
                        insert.Parameters.AddWithValue("@day", day);
                        insert.ExecuteNonQuery();
                    }
                    game = (int)conn.LastInsertRowId;
                    tr.Commit();
                }
            }
            RelayManager.TurnOnByTable(tableId);
            return game;
        }

        /// <summary>
        /// Closes the running part; the next one starts where it ends.
        /// </summary>
        public static void NewPart(int gameId)
        {
            Licensing.Demand();
            using (SQLiteConnection conn = new SQLiteConnection(connString))
            {
                conn.Open();
                using (SQLiteTransaction tr = conn.BeginTransaction()) { ClosePart(conn, tr, gameId, DateTime.Now); tr.Commit(); }
            }
        }

        /// <summary>
        /// Closes the running part and stamps the game's end; the bill (frmCloseGame) follows.
        /// </summary>
        public static void End(int gameId)
        {
            Licensing.Demand();
            using (SQLiteConnection conn = new SQLiteConnection(connString))
            {
                conn.Open();
                using (SQLiteTransaction tr = conn.BeginTransaction())
                {
                    string end = ClosePart(conn, tr, gameId, DateTime.Now);
                    using (SQLiteCommand cmd = new SQLiteCommand("UPDATE games SET end_time=@end WHERE id=@id", conn, tr))
                    {
                        cmd.Parameters.AddWithValue("@end", end);
                        cmd.Parameters.AddWithValue("@id", gameId);
                        cmd.ExecuteNonQuery();
                    }
                    tr.Commit();
                }
            }
        }

        /// <summary>
        /// Writes the part from its start to now, unless no time has passed. A started minute
        /// counts whole; under the minimum time, when enabled, at least the minimum percent of
        /// the hourly price is charged. The amount carries the hourly discount and the console
        /// extras, since the bill totals amount and discount only.
        /// </summary>
        static string ClosePart(SQLiteConnection conn, SQLiteTransaction tr, int gameId, DateTime now)
        {
            int table; decimal price; DateTime start;
            using (SQLiteCommand read = new SQLiteCommand("SELECT g.table_id,t.price_per_hour,COALESCE((SELECT MAX(end_time) FROM game_parts WHERE game_id=g.id),g.start_time) FROM games g JOIN tables_data t ON t.id=g.table_id WHERE g.id=@id AND g.status=1", conn, tr))
            {
                read.Parameters.AddWithValue("@id", gameId);
                using (var r = read.ExecuteReader())
                {
                    if (!r.Read()) throw new InvalidOperationException("بازی فعال پیدا نشد.");
                    table = Convert.ToInt32(r[0]); price = Convert.ToDecimal(r[1]); start = Time(r[2]);
                }
            }
            DateTime end = Time(Text(now));
            if (end <= start) return Text(start);
            int minutes = (int)Math.Ceiling((end - start).TotalMinutes);
            decimal charge = Math.Round(price * minutes / 60, MidpointRounding.AwayFromZero);
            if (AppSettings.GetInt("minimum_charge_enabled", 1) == 1 && minutes < AppSettings.GetInt("minimum_minutes", 15))
                charge = Math.Max(charge, Math.Round(price * AppSettings.GetInt("minimum_percent", 50) / 100, MidpointRounding.AwayFromZero));
            decimal scheduled = ScheduledDiscounts.Calculate(connString, table, start, end, charge);
            decimal console = ConsoleBilling.Quote(connString, gameId, start, end);
            using (SQLiteCommand insert = new SQLiteCommand("INSERT INTO game_parts(game_id,start_time,end_time,minutes,amount,scheduled_discount,console_amount,discount,discount_percent,payment_type) VALUES(@game,@start,@end,@minutes,@amount,@scheduled,@console,0,0,0)", conn, tr))
            {
                insert.Parameters.AddWithValue("@game", gameId);
                insert.Parameters.AddWithValue("@start", Text(start));
                insert.Parameters.AddWithValue("@end", Text(end));
                insert.Parameters.AddWithValue("@minutes", minutes);
                insert.Parameters.AddWithValue("@amount", (long)(charge - scheduled + console));
                insert.Parameters.AddWithValue("@scheduled", (long)scheduled);
                insert.Parameters.AddWithValue("@console", (long)console);
                insert.ExecuteNonQuery();
            }
            return Text(end);
        }
    }
}
