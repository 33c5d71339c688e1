using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows.Forms;
using Obledex.Storage;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace billiard.Tests
{
    /// <summary>
    /// Once per run: an empty licence state in the tests' own home (tests.runsettings), a trial
    /// started by Licensing itself, and an admin at the keyboard.
    /// </summary>
    static class TestHome
    {
        const string Home = "/tmp/billiard-tests-home";
        static bool ready;

        internal static void Ready()
        {
            if (ready) return;
            Assert.Equal(Home, Environment.GetEnvironmentVariable("HOME"));
            foreach (string state in new[] { ".mono/registry", ".local/share/Billiard", "licence" })
                if (Directory.Exists(Path.Combine(Home, state))) Directory.Delete(Path.Combine(Home, state), true);
            Directory.CreateDirectory(Path.Combine(Home, "licence"));
            Licensing.Initialize("Data Source=" + Path.Combine(Home, "licence", "licence.db"));
            Assert.True(Licensing.Check(), Licensing.Error);
            CurrentUser.AccessLevel = "Admin"; CurrentUser.UserName = "admin";
            ready = true;
        }

        /// <summary>
        /// Every control below the parent, at any depth.
        /// </summary>
        internal static IEnumerable<Control> All(Control parent) { return parent.Controls.Cast<Control>().SelectMany(c => new[] { c }.Concat(All(c))); }
    }

    /// <summary>
    /// The current culture becomes th-TH, whose calendar is not the Gregorian one, as fa-IR's is
    /// Persian on Windows (Mono's fa-IR keeps the Gregorian calendar).
    /// </summary>
    sealed class OtherCalendar : IDisposable
    {
        readonly CultureInfo previous = Thread.CurrentThread.CurrentCulture;
        internal OtherCalendar() { Thread.CurrentThread.CurrentCulture = new CultureInfo("th-TH"); }
        public void Dispose() { Thread.CurrentThread.CurrentCulture = previous; }
    }

    /// <summary>
    /// A new billiard.db, built by the program's own schema steps, in a folder that becomes the
    /// current directory, as Program.Run pins it.
    /// </summary>
    sealed class TestDatabase : IDisposable
    {
        internal const string Connection = "Data Source=billiard.db;Version=3;";
        internal readonly string Folder = Path.Combine(Path.GetTempPath(), "billiard-test-" + Guid.NewGuid().ToString("N"));
        readonly string previous = Environment.CurrentDirectory;

        internal TestDatabase()
        {
            TestHome.Ready();
            // Pooled connections are keyed by the connection string, so one opened on an earlier
            // test's relative billiard.db would be handed out again.
            Microsoft.Data.Sqlite.SqliteConnection.ClearAllPools();
            Directory.CreateDirectory(Folder);
            Environment.CurrentDirectory = Folder;
            AppDatabase.EnsureSchema(Connection);
        }

        /// <summary>
        /// Runs one statement with its values as parameters (@a, @b, ... in order).
        /// </summary>
        internal object Scalar(string sql, params object[] values)
        {
            using (var con = new SQLiteConnection(Connection))
            {
                con.Open();
                using (var cmd = new SQLiteCommand(sql, con))
                {
                    for (int i = 0; i < values.Length; i++) cmd.Parameters.AddWithValue("@" + (char)('a' + i), values[i]);
                    return cmd.ExecuteScalar();
                }
            }
        }

        internal long Number(string sql, params object[] values) { return Convert.ToInt64(Scalar(sql, values)); }

        public void Dispose()
        {
            Environment.CurrentDirectory = previous;
            Microsoft.Data.Sqlite.SqliteConnection.ClearAllPools();
            Directory.Delete(Folder, true);
        }
    }
}
