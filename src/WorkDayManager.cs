/*
 * Tracks work days in the work_days table, where status 1 marks an open day and 0 a closed one.
 * StartWorkDay refuses while any row has status 1, inserts today's date as open, and returns the
 * new id. EndWorkDay closes every open row. The two getters return an open day's id or the highest
 * id. Both throw instead of returning a sentinel, so callers must handle an empty table. Starting
 * and ending call Licensing.Demand before touching the database.
 */
using System;
using System.IO.Ports;
using System.Windows.Forms;
using System.Windows.Forms.DataVisualization.Charting;
using Obledex.Storage;

namespace billiard
{
    public static class WorkDayManager
    {
        static string connString =
            "Data Source=billiard.db;Version=3;";

        public static int GetCurrentWorkDayId()
        {
            using (SQLiteConnection conn =
                new SQLiteConnection(connString))
            {
                conn.Open();

                SQLiteCommand cmd = new SQLiteCommand(
                    @"SELECT id
                      FROM work_days
                      WHERE status=1
                      LIMIT 1",
                    conn);

                object result = cmd.ExecuteScalar();

                // With no open day this throws rather than returning 0 or -1, so callers cannot
                // silently attach data to a missing day.
                if (result == null || result == DBNull.Value)
                    throw new Exception("روز کاری فعال وجود ندارد.");

                return Convert.ToInt32(result);
            }
        }
        public static int GetLastWorkDayId()
        {
            using (SQLiteConnection conn =
            new SQLiteConnection(connString))
            {
                conn.Open();

                // The highest id is the most recently inserted day, whether it is open or closed.
                SQLiteCommand cmd = new SQLiteCommand(
                @"SELECT id
                      FROM work_days
                      ORDER BY id DESC
                      LIMIT 1",
                conn);

                object result = cmd.ExecuteScalar();

                if (result == null || result == DBNull.Value)
                    throw new Exception("هیچ روز کاری ثبت نشده است.");

                return Convert.ToInt32(result);
            }
        }

        /// <summary>
        /// Opens a work day for today; refused while another one is open.
        /// </summary>
        public static int StartWorkDay()
        {
            Licensing.Demand();
            using (SQLiteConnection conn = new SQLiteConnection(connString))
            {
                conn.Open();
                // The count check and the insert share one transaction, so the insert commits only
                // when the check passed. Throwing before Commit disposes the transaction and rolls
                // it back.
                using (SQLiteTransaction tr = conn.BeginTransaction())
                {
                    using (SQLiteCommand open = new SQLiteCommand("SELECT COUNT(*) FROM work_days WHERE status=1", conn, tr))
                        if (Convert.ToInt32(open.ExecuteScalar()) > 0)
                            throw new InvalidOperationException("یک روز کاری باز است؛ ابتدا آن را ببندید.");
                    using (SQLiteCommand cmd = new SQLiteCommand("INSERT INTO work_days(work_date,status) VALUES(@date,1)", conn, tr))
                    {
                        // The date is stored as yyyy-MM-dd with the invariant culture, so the text
                        // stays Gregorian with Latin digits whatever the current culture's
                        // calendar is.
                        cmd.Parameters.AddWithValue("@date", DateTime.Today.ToString("yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture));
                        cmd.ExecuteNonQuery();
                    }
                    // LastInsertRowId is a long read on this same connection before Commit; the
                    // cast assumes ids stay within int range.
                    int id = (int)conn.LastInsertRowId;
                    tr.Commit();
                    return id;
                }
            }
        }

        public static void EndWorkDay()
        {
            Licensing.Demand();
            using (SQLiteConnection conn = new SQLiteConnection(connString))
            {
                conn.Open();
                // Every open row is closed at once; zero affected rows means no day was open,
                // which is reported as an error.
                using (SQLiteCommand cmd = new SQLiteCommand("UPDATE work_days SET status=0 WHERE status=1", conn))
                    if (cmd.ExecuteNonQuery() == 0)
                        throw new InvalidOperationException("روز کاری بازی وجود ندارد.");
            }
        }


    }
}
