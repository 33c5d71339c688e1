/*
 * Validates and saves the settings screen, covering the edited table rows plus six app_settings
 * keys. The licence and admin checks run first. Every argument and row is then checked before a
 * connection opens, so bad input throws without touching the database. All writes share one
 * transaction that is committed only at the end: name clashes are checked, rows are updated by id,
 * console rates are written, and the settings are upserted.
 */
using System;
using System.Collections.Generic;
using System.Data;
using Obledex.Storage;

namespace billiard {
internal static class SettingsStore {
    internal static void Save(string connection, DataTable tables, int minutes, int percent, bool minimum, bool relay, string port, int wallpaper) {
        Licensing.Demand();
        AppSecurity.RequireAdmin();
        // Bounds are inclusive, with minutes from 1 to 1440 and percent from 0 to 100. A blank
        // port is rejected only when relay is true.
        if (minutes < 1 || minutes > 1440 || percent < 0 || percent > 100 || wallpaper < 0 || (relay && string.IsNullOrWhiteSpace(port))) throw new InvalidOperationException("زمان باید ۱ تا ۱۴۴۰، درصد ۰ تا ۱۰۰ و پورت رله فعال مشخص باشد.");
        foreach (DataRow row in tables.Rows) {
            decimal price;
            int relayNo;
            // Price must satisfy 0 < price <= int.MaxValue, and relay_no must be 0 or more. A
            // single bad row, such as one with price "0", rejects the whole save.
            if (string.IsNullOrWhiteSpace(Convert.ToString(row["table_name"])) || string.IsNullOrWhiteSpace(Convert.ToString(row["table_type"])) || !Money.TryParse(Convert.ToString(row["price_per_hour"]), out price) || price <= 0 || price > int.MaxValue || !int.TryParse(Convert.ToString(row["relay_no"]), out relayNo) || relayNo < 0) throw new InvalidOperationException("نام، نوع، قیمت مثبت و شماره رله غیرمنفی همه میزها را بررسی کنید.");
        }
        using (var db = new SQLiteConnection(connection)) {
            db.Open();
            using (var tx = db.BeginTransaction()) {
                var before = new Dictionary<int, string>();
                // Stored names are loaded first and then overwritten by id with the edited ones,
                // so the duplicate check also covers tables absent from the DataTable. Example:
                // with {1:"A", 2:"B"} stored, renaming row 2 to "A" collides, but swapping the two
                // names passes.
                using (var read = new SQLiteCommand("SELECT id,table_name FROM tables_data", db, tx)) using (var values = read.ExecuteReader()) while (values.Read()) before.Add(Convert.ToInt32(values[0]), Convert.ToString(values[1]));
                foreach (DataRow row in tables.Rows) before[Convert.ToInt32(row["id"])] = Convert.ToString(row["table_name"]);
                var names = new HashSet<string>();
                // Two names with the same TableCatalog.NameKey count as duplicates even if their
                // raw text differs.
                foreach (string name in before.Values) if (!names.Add(TableCatalog.NameKey(name))) throw new InvalidOperationException("نام میز تکراری است؛ نام متفاوت وارد کنید.");
                foreach (DataRow row in tables.Rows) using (var save = new SQLiteCommand("UPDATE tables_data SET table_name=@name,table_type=@type,price_per_hour=@price,relay_no=@relay WHERE id=@id", db, tx)) {
                    decimal price;
                    Money.TryParse(Convert.ToString(row["price_per_hour"]), out price);
                    save.Parameters.AddWithValue("@name", row["table_name"]); save.Parameters.AddWithValue("@type", row["table_type"]); save.Parameters.AddWithValue("@price", price); save.Parameters.AddWithValue("@relay", row["relay_no"]); save.Parameters.AddWithValue("@id", row["id"]);
                    // A count other than 1, such as for an id no longer in tables_data, aborts the
                    // save before Commit.
                    if (save.ExecuteNonQuery() != 1) throw new InvalidOperationException("یکی از میزها تغییر کرده است؛ تنظیمات را دوباره باز کنید.");
                }
                // minimum is stored as "1" or "0", but relay is stored as "True" or "False". A
                // null port becomes "".
                var settings = new Dictionary<string,string> { {"minimum_minutes",minutes.ToString()},{"minimum_percent",percent.ToString()},{"minimum_charge_enabled",minimum?"1":"0"},{"relay_enabled",relay.ToString()},{"relay_port",port??""},{"wallpaper",wallpaper.ToString()} };
                // This runs only when the DataTable has an online_rate column, and controller_rate
                // is then required as well. Only the upper bound int.MaxValue is checked here.
                if (tables.Columns.Contains("online_rate")) foreach (DataRow row in tables.Rows) {
                    decimal online, controller;
                    if (!Money.TryParse(Convert.ToString(row["online_rate"]),out online)||!Money.TryParse(Convert.ToString(row["controller_rate"]),out controller)||online>int.MaxValue||controller>int.MaxValue) throw new InvalidOperationException("تعرفه خدمات کنسول معتبر نیست.");
                    using (var save=new SQLiteCommand("UPDATE tables_data SET online_rate=@online,controller_rate=@controller WHERE id=@id",db,tx)){save.Parameters.AddWithValue("@online",online);save.Parameters.AddWithValue("@controller",controller);save.Parameters.AddWithValue("@id",row["id"]);save.ExecuteNonQuery();}
                }
                foreach (var setting in settings) using (var save = new SQLiteCommand("INSERT INTO app_settings(setting_key,setting_value) VALUES(@key,@value) ON CONFLICT(setting_key) DO UPDATE SET setting_value=excluded.setting_value", db, tx)) { save.Parameters.AddWithValue("@key", setting.Key); save.Parameters.AddWithValue("@value", setting.Value ?? ""); save.ExecuteNonQuery(); }
                tx.Commit();
            }
        }
    }
}
}
