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

        /// <summary>
        /// Throws when no work day has status 1; if more than one is open, the row the database
        /// returns first is used.
        /// </summary>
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

                if (result == null || result == DBNull.Value)
                    throw new Exception("روز کاری فعال وجود ندارد.");

                return Convert.ToInt32(result);
            }
        }
        /// <summary>
        /// The latest work day is the one with the highest id, whatever its status; an empty table
        /// throws.
        /// </summary>
        public static int GetLastWorkDayId()
        {
            using (SQLiteConnection conn =
            new SQLiteConnection(connString))
            {
                conn.Open();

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


    }
}
