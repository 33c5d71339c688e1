using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Linq;
using Microsoft.Data.Sqlite;

namespace Obledex.Storage
{
    /// <summary>
    /// The program's connection over Microsoft.Data.Sqlite. The connection strings keep their
    /// "Version=3" keyword, which this provider does not know, so it is dropped here.
    /// </summary>
    public class SQLiteConnection : SqliteConnection
    {
        public SQLiteConnection(string connectionString) : base(Clean(connectionString)) { }

        internal static string Clean(string connectionString)
        {
            return string.Join(";", (connectionString ?? "").Split(';')
                .Where(part => part.Trim().Length > 0 && !part.Trim().StartsWith("Version", StringComparison.OrdinalIgnoreCase)));
        }

        public new SQLiteTransaction BeginTransaction() { return new SQLiteTransaction(base.BeginTransaction()); }

        public long LastInsertRowId { get { return SQLitePCL.raw.sqlite3_last_insert_rowid(Handle); } }

        /// <summary>
        /// Copies the whole database into an open destination; callers pass -1 pages, no callback
        /// and no retry, so the copy always runs in one step.
        /// </summary>
        public void BackupDatabase(SQLiteConnection destination, string destinationName, string sourceName, int pages, object callback, int retryMilliseconds)
        {
            base.BackupDatabase(destination, destinationName, sourceName);
        }
    }

    public class SQLiteCommand : SqliteCommand
    {
        public SQLiteCommand(string commandText) : base(commandText) { }
        public SQLiteCommand(string commandText, SQLiteConnection connection) : base(commandText, connection) { }
        public SQLiteCommand(string commandText, SQLiteConnection connection, SQLiteTransaction transaction)
            : base(commandText, connection, transaction == null ? null : transaction.Inner) { }
    }

    /// <summary>
    /// Dispose rolls back whatever was not committed.
    /// </summary>
    public sealed class SQLiteTransaction : IDisposable
    {
        internal readonly SqliteTransaction Inner;
        internal SQLiteTransaction(SqliteTransaction inner) { Inner = inner; }
        public void Commit() { Inner.Commit(); }
        public void Rollback() { Inner.Rollback(); }
        public void Dispose() { Inner.Dispose(); }
    }

    public sealed class SQLiteConnectionStringBuilder : SqliteConnectionStringBuilder
    {
        public SQLiteConnectionStringBuilder(string connectionString) : base(SQLiteConnection.Clean(connectionString)) { }
    }

    public sealed class SQLiteDataAdapter : IDisposable
    {
        public SQLiteCommand SelectCommand { get; private set; }

        public SQLiteDataAdapter(string commandText, SQLiteConnection connection) { SelectCommand = new SQLiteCommand(commandText, connection); }

        /// <summary>
        /// Opens a closed connection for the read only. SQLite types values, not columns, so each
        /// column takes the one type its non-NULL values share (double where integers and reals
        /// mix, object otherwise); a NULL in the first row does not decide it.
        /// </summary>
        public int Fill(DataTable table)
        {
            var connection = SelectCommand.Connection;
            bool opened = connection.State != ConnectionState.Open;
            if (opened) connection.Open();
            try
            {
                using (var reader = SelectCommand.ExecuteReader())
                {
                    var rows = new List<object[]>();
                    while (reader.Read())
                    {
                        var values = new object[reader.FieldCount];
                        reader.GetValues(values);
                        rows.Add(values);
                    }
                    for (int i = 0; i < reader.FieldCount; i++)
                    {
                        var types = rows.Select(row => row[i]).Where(value => value != DBNull.Value).Select(value => value.GetType()).Distinct().ToList();
                        Type type = types.Count == 1 ? types[0]
                            : types.Count > 1 && types.All(t => t == typeof(long) || t == typeof(double)) ? typeof(double) : typeof(object);
                        table.Columns.Add(reader.GetName(i), type);
                    }
                    foreach (var row in rows) table.Rows.Add(row);
                    return rows.Count;
                }
            }
            finally { if (opened) connection.Close(); }
        }

        public void Dispose() { SelectCommand.Dispose(); }
    }

    public static class DatabaseVault
    {
        /// <summary>
        /// Marks every plain copy beside the database (database.*.bak, written by the upgrade
        /// steps and Maintenance.Backup) read-only; SetAttributes throws when one cannot be.
        /// </summary>
        public static void ProtectLocalBackups(string database)
        {
            string full = Path.GetFullPath(database);
            foreach (string copy in Directory.GetFiles(Path.GetDirectoryName(full), Path.GetFileName(full) + ".*.bak"))
                File.SetAttributes(copy, File.GetAttributes(copy) | FileAttributes.ReadOnly);
        }
    }
}
