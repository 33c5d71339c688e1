/*
 * Reads and writes single values in the app_settings table, with each call opening its own
 * connection to a fixed database file. Each typed getter queries setting_value by key and falls
 * back to a default. Every setter goes through SetValue's upsert. CurrentUser holds the signed-in
 * name and access level as process-wide static state.
 */
using Obledex.Storage;

namespace billiard
{
    internal class AppSettings
    {
        /// <summary>
        /// The path is relative, so the file is resolved from the process's working directory. This
        /// class never uses the connection strings that other classes receive as parameters.
        /// </summary>
        static string connString = @"Data Source=billiard.db;Version=3;";

        public static int GetInt(string key, int defaultValue = 0)
        {
            using (var conn=new SQLiteConnection(connString))
            {
                conn.Open();
                var cmd = new SQLiteCommand(
                 @"SELECT setting_value
                  FROM app_settings
                  WHERE setting_key=@key",
                 conn);

                cmd.Parameters.AddWithValue("@key", key);

                var value = cmd.ExecuteScalar();

                // A missing key and a NULL value both return defaultValue.
                if (value == null || value == System.DBNull.Value)
                    return defaultValue;

                // Text that is not an integer, such as "abc", also returns defaultValue.
                if (int.TryParse(value.ToString(), out int result))
                    return result;

                return defaultValue;
            }
        }
        public static string GetString(string key, string defaultValue = "")
        {
            using (var conn=new SQLiteConnection(connString))
            {
                conn.Open();
                var cmd = new SQLiteCommand(
                 @"SELECT setting_value
                  FROM app_settings
                  WHERE setting_key=@key",
                 conn);

                cmd.Parameters.AddWithValue("@key", key);

                var value = cmd.ExecuteScalar();

                if (value == null || value == System.DBNull.Value)
                    return defaultValue;

                return value.ToString();
            }
        }

        public static void SetValue(string key, string value)
        {
            using (var conn=new SQLiteConnection(connString))
            {
                conn.Open();
                var cmd = new SQLiteCommand(@"INSERT INTO app_settings(setting_key,setting_value) VALUES(@key,@value)
ON CONFLICT(setting_key) DO UPDATE SET setting_value=excluded.setting_value", conn);
                cmd.Parameters.AddWithValue("@key", key);
                cmd.Parameters.AddWithValue("@value", value);
                cmd.ExecuteNonQuery();
            }
        }

        public static bool GetBool(string key, bool defaultValue = false)
        {
            // bool.TryParse accepts only "True" or "False" in any case, so a stored "1" or "0"
            // returns defaultValue. A missing key passes the default through its own ToString
            // text.
            return bool.TryParse(GetString(key, defaultValue.ToString()), out bool value) ? value : defaultValue;
        }

        public static void SetBool(string key, bool value)
        {
            // Writes "True" or "False", the form GetBool can read back.
            SetValue(key, value.ToString());
        }
        public static void SetString(string key, string value)
        {
            SetValue(key, value);
        }

        public static void SetInt(string key, int value)
        {
            SetString(key, value.ToString());
        }
    }
    public static class CurrentUser
    {
        /// <summary>
        /// These keep their defaults until a login sets them.
        /// </summary>
        public static string AccessLevel { get; set; } = "User";
        public static string UserName { get; set; } = "";
    }
}
