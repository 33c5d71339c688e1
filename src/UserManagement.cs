/*
 * Manages login accounts in the users table and the password format they use. Delete, Add and
 * ChangePassword demand a licence and an admin first. BootstrapAdmin demands only the licence,
 * since it is meant for when NeedsSetup reports no users. Hash writes the salted PBKDF2 string
 * that Verify reads back, and Verify also accepts older unsalted SHA-256 hex.
 */
using System;
using System.Text;
using System.Security.Cryptography;
using System.Linq;
using Obledex.Storage;

namespace billiard {
    internal static class UserManagement {
        internal static void Delete(string connection, int id) {
            Licensing.Demand();
            AppSecurity.RequireAdmin();
            using (var db = new SQLiteConnection(connection)) {
                db.Open(); using (var tx = db.BeginTransaction()) {
                // Deletion is refused for an unknown id, for a name equal to "admin" after
                // trimming and ignoring case, and for the signed-in CurrentUser.UserName, which is
                // compared untrimmed.
                using (var read = new SQLiteCommand("SELECT username FROM users WHERE id=@id", db, tx)) {
                    read.Parameters.AddWithValue("@id", id); var name = read.ExecuteScalar();
                    if (name == null) throw new InvalidOperationException("کاربر پیدا نشد.");
                    if (string.Equals(name.ToString().Trim(), "admin", StringComparison.OrdinalIgnoreCase)) throw new InvalidOperationException("حساب admin قابل حذف نیست.");
                    if (string.Equals(name.ToString(), CurrentUser.UserName, StringComparison.OrdinalIgnoreCase)) throw new InvalidOperationException("حسابی که با آن وارد شده‌اید قابل حذف نیست.");
                }
                // The SQL repeats the admin exclusion, so this statement can never remove that
                // account. The affected-row count is not checked.
                using (var cmd = new SQLiteCommand("DELETE FROM users WHERE id=@id AND lower(trim(username))<>'admin'", db, tx)) {
                    cmd.Parameters.AddWithValue("@id", id); cmd.ExecuteNonQuery();
                }
                tx.Commit();
                }
            }
        }
        internal static void Add(string connection,string username,string password,string first,string last,string role){
            Licensing.Demand();
            AppSecurity.RequireAdmin();
            // role must match one of the four names exactly, including case.
            if (string.IsNullOrWhiteSpace(username) || string.IsNullOrWhiteSpace(password) || !new[]{"Admin","Manager","Operator","User"}.Contains(role)) throw new InvalidOperationException("نام کاربری، رمز عبور و سطح دسترسی معتبر وارد کنید.");
            using (var db=new SQLiteConnection(connection)){db.Open();using (var tx=db.BeginTransaction()){
                // Both sides are trimmed and lower-cased, so " Bob" is refused when "bob" exists.
                using (var count=new SQLiteCommand("SELECT COUNT(*) FROM users WHERE lower(trim(username))=lower(@name)",db,tx)){count.Parameters.AddWithValue("@name",username.Trim());if(Convert.ToInt32(count.ExecuteScalar())>0)throw new InvalidOperationException("نام کاربری قبلاً ثبت شده است.");}
                // first and last must be non-null because they are trimmed.
                using (var cmd=new SQLiteCommand("INSERT INTO users(username,password_hash,full_name,family_name,access_level,is_active) VALUES(@name,@hash,@first,@last,@role,1)",db,tx)){cmd.Parameters.AddWithValue("@name",username.Trim());cmd.Parameters.AddWithValue("@hash",Hash(password));cmd.Parameters.AddWithValue("@first",first.Trim());cmd.Parameters.AddWithValue("@last",last.Trim());cmd.Parameters.AddWithValue("@role",role);cmd.ExecuteNonQuery();}tx.Commit();}}
        }
        internal static void ChangePassword(string connection,int id,string password){
            Licensing.Demand();
            AppSecurity.RequireAdmin();
            if(string.IsNullOrWhiteSpace(password))throw new InvalidOperationException("رمز جدید را وارد کنید.");
            // This is a single statement with no transaction. A count of 0 means the id does not
            // exist.
            using(var db=new SQLiteConnection(connection)){db.Open();using(var cmd=new SQLiteCommand("UPDATE users SET password_hash=@hash WHERE id=@id",db)){cmd.Parameters.AddWithValue("@hash",Hash(password));cmd.Parameters.AddWithValue("@id",id);if(cmd.ExecuteNonQuery()!=1)throw new InvalidOperationException("کاربر پیدا نشد.");}}
        }
        internal static bool NeedsSetup(string connection){using(var db=new SQLiteConnection(connection)){db.Open();using(var cmd=new SQLiteCommand("SELECT count(*) FROM users",db))return Convert.ToInt32(cmd.ExecuteScalar())==0;}}
        internal static void BootstrapAdmin(string connection,string password){
            Licensing.Demand();
            // Unlike Add, the first admin password must have at least 8 characters.
            if(string.IsNullOrWhiteSpace(password)||password.Length<8)throw new InvalidOperationException("رمز مدیر باید حداقل ۸ نویسه باشد.");
            // The count is rechecked inside the transaction, so a second bootstrap throws instead
            // of adding another account. The account is always named "admin" with the Admin level.
            using(var db=new SQLiteConnection(connection)){db.Open();using(var tx=db.BeginTransaction()){using(var c=new SQLiteCommand("SELECT count(*) FROM users",db,tx))if(Convert.ToInt32(c.ExecuteScalar())!=0)throw new InvalidOperationException("حساب اولیه قبلاً ایجاد شده است.");using(var cmd=new SQLiteCommand("INSERT INTO users(username,password_hash,full_name,access_level,is_active) VALUES('admin',@password,'مدیر','Admin',1)",db,tx)){cmd.Parameters.AddWithValue("@password",Hash(password));cmd.ExecuteNonQuery();}tx.Commit();}}
        }
        /// <summary>
        /// PBKDF2-SHA256 over a random salt of its own, kept as "pbkdf2$iterations$salt$hash" in
        /// Base64, so equal passwords store different hashes.
        /// </summary>
        internal static string Hash(string password) {
            // Uses a 16-byte random salt, 100000 iterations and a 32-byte key. The result is
            // "pbkdf2$100000$" followed by 24 Base64 characters, a "$", and 44 more.
            using (var kdf=new Rfc2898DeriveBytes(password,16,100000,HashAlgorithmName.SHA256)) return "pbkdf2$"+kdf.IterationCount+"$"+Convert.ToBase64String(kdf.Salt)+"$"+Convert.ToBase64String(kdf.GetBytes(32));
        }
        /// <summary>
        /// Checks a password against what Hash stored, or against the unsalted SHA-256 hex that
        /// earlier versions stored.
        /// </summary>
        internal static bool Verify(string password,string stored) {
            // A null stored value becomes "", which has one part, so it falls to the legacy branch
            // and cannot match.
            var parts=(stored??"").Split('$');
            // The legacy form is the lowercase hex of the UTF-8 bytes, compared exactly, so stored
            // uppercase hex never matches.
            if (parts.Length!=4||parts[0]!="pbkdf2") using (var sha=SHA256.Create()) return string.Concat(sha.ComputeHash(Encoding.UTF8.GetBytes(password)).Select(b=>b.ToString("x2")))==stored;
            // Salt and iteration count come from the stored string, so changing the constants in
            // Hash keeps older hashes verifiable. Malformed parts make int.Parse or
            // FromBase64String throw.
            using (var kdf=new Rfc2898DeriveBytes(password,Convert.FromBase64String(parts[2]),int.Parse(parts[1]),HashAlgorithmName.SHA256)) return Convert.ToBase64String(kdf.GetBytes(32))==parts[3];
        }
    }
}
