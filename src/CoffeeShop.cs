/*
 * Adds console service billing to the table database, along with maintenance, branding and Persian
 * date helpers. EnsureSchema upgrades a database once, after a backup, adding per-table service
 * rates and a console_sessions table. Change then records each switch of online play or extra
 * controllers as a session row for the table's active game, and Quote prices those rows over a
 * time window. ConsoleOptionsForm pre-fills its controls from the open session and sends edits
 * through Change. Maintenance takes verified file backups before resetting a period or hiding
 * reports, and logs each action with its backup path.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Diagnostics;
using System.Drawing;
using System.Windows.Forms;
using Obledex.Storage;

namespace billiard {
 /// <summary>
 /// The presence of console_sessions marks the upgrade as done, so the script runs at most once per
 /// database. File databases are backed up before any change; in-memory ones are skipped because
 /// Backup rejects them. The whole script runs in one transaction. The partial unique index allows
 /// at most one open session (null end_time) per game. The controllers CHECK of 0 to 7 matches the
 /// limit in Change and the picker's maximum. The trigger blocks deleting a positive cash part of a
 /// game that has no game_history row.
 /// </summary>
 static class ConsoleBilling { internal static void EnsureSchema(string connection){using(var con=new SQLiteConnection(connection)){con.Open();using(var q=new SQLiteCommand("SELECT count(*) FROM sqlite_master WHERE name='console_sessions'",con))if(Convert.ToInt32(q.ExecuteScalar())>0)return;var file=new SQLiteConnectionStringBuilder(connection).DataSource;if(file!=":memory:")Maintenance.Backup(con,connection,"before-obledex3");const string s=@"ALTER TABLE tables_data ADD COLUMN online_rate INTEGER NOT NULL DEFAULT 0;ALTER TABLE tables_data ADD COLUMN controller_rate INTEGER NOT NULL DEFAULT 0;ALTER TABLE game_parts ADD COLUMN console_amount INTEGER NOT NULL DEFAULT 0;ALTER TABLE game_history_parts ADD COLUMN console_amount INTEGER NOT NULL DEFAULT 0;ALTER TABLE game_history ADD COLUMN report_hidden INTEGER NOT NULL DEFAULT 0;CREATE TABLE console_sessions(id INTEGER PRIMARY KEY AUTOINCREMENT,game_id INTEGER NOT NULL,start_time TEXT NOT NULL,end_time TEXT,online_rate INTEGER NOT NULL,controller_rate INTEGER NOT NULL,controllers INTEGER NOT NULL CHECK(controllers BETWEEN 0 AND 7));CREATE UNIQUE INDEX one_console_session ON console_sessions(game_id) WHERE end_time IS NULL;CREATE INDEX console_game_times ON console_sessions(game_id,start_time);CREATE TRIGGER protect_cash_part_delete BEFORE DELETE ON game_parts WHEN OLD.payment_type=1 AND OLD.amount>0 AND NOT EXISTS(SELECT 1 FROM game_history WHERE game_id=OLD.game_id) BEGIN SELECT RAISE(ABORT,'Archive paid game before deleting its parts'); END;CREATE TABLE maintenance_log(id INTEGER PRIMARY KEY AUTOINCREMENT,action TEXT NOT NULL,created_at TEXT NOT NULL,operator_name TEXT NOT NULL,backup_path TEXT NOT NULL);";using(var tr=con.BeginTransaction())using(var c=new SQLiteCommand(s,con,tr)){c.ExecuteNonQuery();tr.Commit();}}}
 /// <summary>
 /// The type is normalised through TableKinds.Key, and only the labels at indexes 2 and 3 count as
 /// console kinds, so any table type Key maps elsewhere is refused by Change.
 /// </summary>
 internal static bool IsConsole(string type){var k=TableKinds.Key(type,"");return k==TableKinds.Names[2]||k==TableKinds.Names[3];}
 /// <summary>
 /// Licensing is checked before any database work. The controller count is validated in code as
 /// well as by the CHECK constraint, so the user sees a readable message. Only the newest game with
 /// status 1 on the table is used, and the rates are read from tables_data now so that they can be
 /// frozen into the new session row.
 /// </summary>
 internal static void Change(string connection,int table,bool online,int controllers){Licensing.Demand();if(controllers<0||controllers>7)throw new InvalidOperationException("تعداد دسته اضافی باید صفر تا ۷ باشد.");using(var con=new SQLiteConnection(connection)){con.Open();using(var tr=con.BeginTransaction()){int game;long onlineRate,controllerRate;using(var c=new SQLiteCommand("SELECT g.id,t.table_type,t.online_rate,t.controller_rate FROM games g JOIN tables_data t ON t.id=g.table_id WHERE g.table_id=@table AND g.status=1 ORDER BY g.id DESC LIMIT 1",con,tr)){c.Parameters.AddWithValue("@table",table);using(var r=c.ExecuteReader()){if(!r.Read()||!IsConsole(Convert.ToString(r[1])))throw new InvalidOperationException("کنسول فعال پیدا نشد.");game=Convert.ToInt32(r[0]);onlineRate=Convert.ToInt64(r[2]);controllerRate=Convert.ToInt64(r[3]);}}
 // A requested service whose rate is zero or less aborts the change before anything is written.
 // Any open session is then closed at the current time, so turning every service off just ends
 // billing. One timestamp string is shared by the close and the following open, so consecutive
 // segments meet with no gap or overlap.
 if(online&&onlineRate<=0||controllers>0&&controllerRate<=0)throw new InvalidOperationException("ابتدا مدیر باید تعرفه ساعتی خدمات را در تنظیمات تعیین کند.");var now=DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss",System.Globalization.CultureInfo.InvariantCulture);using(var c=new SQLiteCommand("UPDATE console_sessions SET end_time=@now WHERE game_id=@game AND end_time IS NULL",con,tr)){c.Parameters.AddWithValue("@now",now);c.Parameters.AddWithValue("@game",game);c.ExecuteNonQuery();}
 // A new segment is opened only when some service is on. It stores the online rate only when
 // online play is chosen, and it stores the rates in force at this moment, so later edits to table
 // rates do not reprice earlier segments.
 if(online||controllers>0)using(var c=new SQLiteCommand("INSERT INTO console_sessions(game_id,start_time,online_rate,controller_rate,controllers) VALUES(@game,@now,@online,@rate,@count)",con,tr)){c.Parameters.AddWithValue("@game",game);c.Parameters.AddWithValue("@now",now);c.Parameters.AddWithValue("@online",online?onlineRate:0);c.Parameters.AddWithValue("@rate",controllerRate);c.Parameters.AddWithValue("@count",controllers);c.ExecuteNonQuery();}
 tr.Commit();}}}
 /// <summary>
 /// Each session is clipped to [start, end], and an open session counts up to end. Rows left with
 /// no overlap are skipped. The hourly cost is online_rate + controller_rate × controllers.
 /// Example: 60,000 online + 2 × 20,000 = 100,000 per hour; 90
 /// minutes gives 150,000. The total is rounded to a whole unit, with halves rounded away from
 /// zero.
 /// </summary>
 internal static decimal Quote(string connection,int game,DateTime start,DateTime end){var rows=CustomerAccounts.Query(connection,"SELECT * FROM console_sessions WHERE game_id=@id",new object[]{"@id",game});decimal total=0;foreach(DataRow r in rows.Rows){var s=DateTime.Parse(Convert.ToString(r["start_time"]),System.Globalization.CultureInfo.InvariantCulture);var e=r["end_time"]==DBNull.Value?end:DateTime.Parse(Convert.ToString(r["end_time"]),System.Globalization.CultureInfo.InvariantCulture);if(s<start)s=start;if(e>end)e=end;if(e<=s)continue;var perHour=Convert.ToDecimal(r["online_rate"])+Convert.ToDecimal(r["controller_rate"])*Convert.ToInt32(r["controllers"]);total+=perHour*(e-s).Ticks/TimeSpan.TicksPerHour;}return Math.Round(total,MidpointRounding.AwayFromZero);}}
 /// <summary>
 /// A dialog that shows one table's hourly service rates and the current selection, and applies a
 /// new selection through ConsoleBilling.Change.
 /// </summary>
 sealed class ConsoleOptionsForm:Form {
  internal ConsoleOptionsForm(string connection,int table){
   AccountUi.Form(this,"خدمات کنسول");Size=new Size(680,480);
   var d=CustomerAccounts.Query(connection,"SELECT table_name,online_rate,controller_rate FROM tables_data WHERE id=@id",new object[]{"@id",table}).Rows[0];
   var layout=AccountUi.Layout(this,"خدمات "+d["table_name"],"تغییرات از همین لحظه اعمال می‌شود؛ تعرفه به ریال و برای هر ساعت است.");
   // Setting rows 1 and 2 of the shared layout to zero height collapses those bands, so the
   // options panel added to row 3 takes the space.
   layout.RowStyles[1].Height=0;layout.RowStyles[2].Height=0;
   var p=new FlowLayoutPanel{Dock=DockStyle.Fill,FlowDirection=FlowDirection.TopDown,WrapContents=false,Padding=new Padding(16)};
   layout.Controls.Add(p,0,3);
   var online=new CheckBox{AutoSize=true,Text="بازی آنلاین • ساعتی "+Money.Format(Convert.ToDecimal(d["online_rate"]))+" ریال"};
   var count=new NumericUpDown{Minimum=0,Maximum=7,Width=110,RightToLeft=RightToLeft.No};
   p.Controls.Add(online);p.Controls.Add(AccountUi.Caption("تعداد دسته اضافی • هر دسته ساعتی "+Money.Format(Convert.ToDecimal(d["controller_rate"]))+" ریال"));p.Controls.Add(count);
   // Joining to games with status 1 and a null end_time finds the open session of the active game,
   // and the partial unique index keeps that to at most one row. With no row, the controls keep
   // their defaults: unchecked and zero.
   var s=CustomerAccounts.Query(connection,"SELECT s.* FROM console_sessions s JOIN games g ON g.id=s.game_id WHERE g.table_id=@id AND g.status=1 AND s.end_time IS NULL",new object[]{"@id",table});
   if(s.Rows.Count>0){online.Checked=Convert.ToInt64(s.Rows[0]["online_rate"])>0;count.Value=Convert.ToInt32(s.Rows[0]["controllers"]);}
   var save=AccountUi.Button("اعمال خدمات",Color.SeaGreen);p.Controls.Add(save);
   // On success the dialog closes with OK. Any exception, including the validation messages raised
   // by Change, is shown in a message box and the dialog stays open so the user can correct the
   // choice.
   save.Click+=(x,y)=>{try{ConsoleBilling.Change(connection,table,online.Checked,(int)count.Value);DialogResult=DialogResult.OK;Close();}catch(Exception ex){MessageBox.Show(this,ex.Message,"خدمات کنسول");}};
  }
 }
 /// <summary>
 /// Backups are written next to the database file, and the admin operations here each take one
 /// before changing data.
 /// </summary>
 static class Maintenance {
  internal static string Backup(SQLiteConnection con,string connection,string reason){var src=new SQLiteConnectionStringBuilder(connection).DataSource;if(src==":memory:")throw new InvalidOperationException("پشتیبان‌گیری از پایگاه‌داده حافظه‌ای مجاز نیست.");var path=System.IO.Path.GetFullPath(src)+"."+reason+"-"+DateTime.Now.ToString("yyyyMMddHHmmssfff")+"-"+Guid.NewGuid().ToString("N").Substring(0,6)+".bak";using(var b=new SQLiteConnection("Data Source="+path)){b.Open();con.BackupDatabase(b,"main","main",-1,null,0);using(var c=new SQLiteCommand("PRAGMA integrity_check",b))if(Convert.ToString(c.ExecuteScalar())!="ok")throw new InvalidOperationException("نسخه پشتیبان تأیید نشد.");}return path;}
  /// <summary>
  /// A reset is refused while any game has status 1 or any cafe_orders row exists. The backup is
  /// taken before the transaction begins, so the file remains even if the reset later rolls back.
  /// </summary>
  internal static string ResetPeriod(string connection){Licensing.Demand();AppSecurity.RequireAdmin();using(var con=new SQLiteConnection(connection)){con.Open();using(var c=new SQLiteCommand("SELECT (SELECT count(*) FROM games WHERE status=1)+(SELECT count(*) FROM cafe_orders)",con))if(Convert.ToInt32(c.ExecuteScalar())>0)throw new InvalidOperationException("ابتدا بازی‌ها و سفارش‌های باز را تسویه یا لغو کنید.");var backup=Backup(con,connection,"before-new-period");using(var tr=con.BeginTransaction()){
     // Every trigger's name and SQL are kept and then dropped. Without this,
     // protect_cash_part_delete would abort the reset, because game_history is emptied before
     // game_parts.
     var triggers=new Dictionary<string,string>();using(var c=new SQLiteCommand("SELECT name,sql FROM sqlite_master WHERE type='trigger'",con,tr))using(var r=c.ExecuteReader()){while(r.Read())triggers.Add(Convert.ToString(r[0]),Convert.ToString(r[1]));}foreach(var t in triggers)Execute(con,tr,"DROP TRIGGER \""+t.Key.Replace("\"","\"\"")+"\"");
     // Each listed table loses all of its rows, while customers and tables_data keep their rows
     // and are only reset by the next statement.
     foreach(var t in new[]{"cash_movements","customer_receipts","customer_account_entries","cash_payment_times","console_sessions","cafe_direct_items","cafe_direct_sales","game_history_parts","game_history_cafe","game_history","game_parts","games","cafe_orders","cafe_sales","daily_income","work_days"})Execute(con,tr,"DELETE FROM "+t);
     // After balances and table statuses are zeroed, each dropped trigger is recreated from its
     // saved SQL inside the same transaction, so a failure here rolls the deletions back too.
     Execute(con,tr,"UPDATE customers SET account_balance=0; UPDATE tables_data SET status=0;");foreach(var t in triggers)Execute(con,tr,t.Value);
     // The log row is written inside the transaction and records the backup path, so a logged
     // reset always points to its backup. A missing user name is stored as an empty string because
     // the column is NOT NULL.
     using(var c=new SQLiteCommand("INSERT INTO maintenance_log(action,created_at,operator_name,backup_path) VALUES('new-period',@now,@user,@path)",con,tr)){c.Parameters.AddWithValue("@now",DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss",System.Globalization.CultureInfo.InvariantCulture));c.Parameters.AddWithValue("@user",CurrentUser.UserName??"");c.Parameters.AddWithValue("@path",backup);c.ExecuteNonQuery();}
     tr.Commit();return backup;}}}
  /// <summary>
  /// History rows are hidden by setting report_hidden rather than deleted, after a backup, with the
  /// action logged in the same transaction.
  /// </summary>
  internal static string ClearReportList(string connection){Licensing.Demand();AppSecurity.RequireAdmin();using(var con=new SQLiteConnection(connection)){con.Open();var backup=Backup(con,connection,"before-clear-reports");using(var tr=con.BeginTransaction()){Execute(con,tr,"UPDATE game_history SET report_hidden=1");using(var c=new SQLiteCommand("INSERT INTO maintenance_log(action,created_at,operator_name,backup_path) VALUES('clear-report-list',@now,@user,@path)",con,tr)){c.Parameters.AddWithValue("@now",DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss",System.Globalization.CultureInfo.InvariantCulture));c.Parameters.AddWithValue("@user",CurrentUser.UserName??"");c.Parameters.AddWithValue("@path",backup);c.ExecuteNonQuery();}tr.Commit();return backup;}}}
  /// <summary>
  /// Runs one statement on the given connection inside the caller's transaction.
  /// </summary>
  static void Execute(SQLiteConnection con,SQLiteTransaction tr,string sql){using(var c=new SQLiteCommand(sql,con,tr))c.ExecuteNonQuery();}
 }
 static class Branding {
  /// <summary>
  /// The cached icon field is filled on first use by the Icon property.
  /// </summary>
  internal const string Name="نرم‌افزار مدیریت بیلیارد کارن"; static System.Drawing.Icon icon;
  /// <summary>
  /// Only the major, minor and build parts of the assembly file version are shown, for example
  /// 3.2.1.
  /// </summary>
  internal static string Version { get {var v=System.Diagnostics.FileVersionInfo.GetVersionInfo(System.Reflection.Assembly.GetExecutingAssembly().Location);return v.FileMajorPart+"."+v.FileMinorPart+"."+v.FileBuildPart;}}
  /// <summary>
  /// The embedded icon is loaded once and then reused. If the resource is missing, the Icon
  /// constructor receives a null stream.
  /// </summary>
  internal static System.Drawing.Icon Icon{get{if(icon==null)using(var s=System.Reflection.Assembly.GetExecutingAssembly().GetManifestResourceStream("billiard.obledex.ico"))icon=new System.Drawing.Icon(s);return icon;}}
  /// <summary>
  /// Snooker is replaced first, then the pool spellings, case-insensitively, and a null input
  /// becomes empty. For example, "Pool 3" becomes the eight-ball label followed by " 3", and "Eight
  /// Ball" also matches because the pattern allows any whitespace between the words.
  /// </summary>
  internal static string TableName(string text){text=System.Text.RegularExpressions.Regex.Replace(text??"","snooker","اسنوکر",System.Text.RegularExpressions.RegexOptions.IgnoreCase);return System.Text.RegularExpressions.Regex.Replace(text,"pool|8ball|eight\\s*ball","ایت‌بال",System.Text.RegularExpressions.RegexOptions.IgnoreCase);}
 }
 /// <summary>
 /// Double buffering avoids flicker on repaint. All coordinates fit the fixed 155 by 54 size: a
 /// filled disc holding a white inner disc with "8", the wordmark to its right, and a gold
 /// underline.
 /// </summary>
 sealed class ObledexLogo:Control{internal ObledexLogo(){DoubleBuffered=true;Size=new Size(155,54);}protected override void OnPaint(PaintEventArgs e){var g=e.Graphics;g.SmoothingMode=System.Drawing.Drawing2D.SmoothingMode.AntiAlias;using(var b=new SolidBrush(Theme.Primary))g.FillEllipse(b,3,5,42,42);g.FillEllipse(Brushes.White,13,15,22,22);using(var f=new Font("Arial",13,FontStyle.Bold))g.DrawString("8",f,Brushes.Black,16,16);using(var f=new Font("Segoe UI",19,FontStyle.Bold))using(var b=new SolidBrush(Theme.Primary))g.DrawString("OBLEDEX",f,b,48,7);using(var pen=new Pen(Color.Goldenrod,3))g.DrawLine(pen,47,46,151,46);}}
 /// <summary>
 /// Rows 1 and 2 of the shared layout are given fixed heights to hold the logo and a contact
 /// toolbar. The chat button opens its link through the shell, that is, with the default browser.
 /// </summary>
 sealed class AboutObledex:Form{internal AboutObledex(){AccountUi.Form(this,"درباره نرم‌افزار");Size=new Size(740,560);var L=AccountUi.Layout(this,"نرم‌افزار مدیریت بیلیارد کارن","نسخه "+Branding.Version+"  •  برنامه‌نویس: سامان نیک‌پور");L.RowStyles[1].Height=65;L.RowStyles[2].Height=56;L.Controls.Add(new ObledexLogo{Anchor=AnchorStyles.None},0,1);var t=AccountUi.Toolbar();t.Controls.Add(new Label{Text="تماس و واتساپ: 09120000000",AutoSize=true,Margin=new Padding(12)});var wa=AccountUi.Button("گفتگو در واتساپ",Color.SeaGreen);wa.Click+=(x,y)=>Process.Start(new ProcessStartInfo("https://wa.me/989120000000"){UseShellExecute=true});t.Controls.Add(wa);L.Controls.Add(t,0,2);
    L.Controls.Add(new Label{Dock=DockStyle.Fill,Padding=new Padding(16),Text="مدیریت میزها و محاسبه زمان بازی\nحساب مشتریان، تسویه نقدی و نسیه\nفروش بوفه با میز یا خرید مستقیم\nگزارش‌های مالی و نمودار عملکرد میزها\nتخفیف ساعتی بر اساس روزهای هفته\nخدمات آنلاین و دسته اضافی کنسول\nکنترل دسترسی کاربران، پشتیبان‌گیری و دوره مالی\nفعال‌سازی نرم‌افزار و انتخاب تم",ForeColor=Theme.Primary,Font=new Font("Tahoma",11),TextAlign=ContentAlignment.TopLeft},0,3);}}
 static class PersianDates {
  /// <summary>
  /// Input that cannot be parsed, or whose year is before 1900, is returned unchanged as text.
  /// Otherwise the result is Persian year/month/day with two-digit month and day. An input string
  /// longer than 10 characters is taken to carry a time, so " HH:mm" is appended, while a bare
  /// "yyyy-MM-dd" gets the date alone.
  /// </summary>
  internal static string Display(object input){DateTime d;if(!DateTime.TryParse(Convert.ToString(input),System.Globalization.CultureInfo.InvariantCulture,System.Globalization.DateTimeStyles.None,out d)||d.Year<1900)return Convert.ToString(input);var p=new System.Globalization.PersianCalendar();return p.GetYear(d)+"/"+p.GetMonth(d).ToString("00")+"/"+p.GetDayOfMonth(d).ToString("00")+(Convert.ToString(input).Length>10?" "+d.ToString("HH:mm"):"");}
 }
 public sealed class PersianDatePicker:UserControl {
  /// <summary>
  /// The year range is 1300 to 1600. The changing flag stops the Value setter's own edits from
  /// triggering Changed.
  /// </summary>
  readonly NumericUpDown year=new NumericUpDown{Minimum=1300,Maximum=1600,Width=66},month=new NumericUpDown{Minimum=1,Maximum=12,Width=43},day=new NumericUpDown{Minimum=1,Maximum=31,Width=43};bool changing;
  /// <summary>
  /// Only year and month changes resize the day range. Setting Value to today puts the picker in a
  /// valid state, and the tooltip is disposed together with the control.
  /// </summary>
  public PersianDatePicker(){MinimumSize=new Size(160,27);Size=new Size(162,27);RightToLeft=RightToLeft.No;var p=new FlowLayoutPanel{Dock=DockStyle.Fill,WrapContents=false,RightToLeft=RightToLeft.No,Margin=Padding.Empty};Controls.Add(p);foreach(var n in new[]{year,month,day}){n.Margin=new Padding(0);n.TextAlign=HorizontalAlignment.Center;p.Controls.Add(n);}year.ValueChanged+=Changed;month.ValueChanged+=Changed;Value=DateTime.Today;var tip=new ToolTip();tip.SetToolTip(this,"تاریخ شمسی: سال / ماه / روز");Disposed+=(s,e)=>tip.Dispose();}
  /// <summary>
  /// The getter builds a Gregorian DateTime at midnight from the Persian fields. The setter first
  /// sets day to 1, so a day above the next month's length cannot clash with the narrower maximum.
  /// It then sets year and month, fits the maximum to that month, and sets the real day.
  /// </summary>
  public DateTime Value{get{return new System.Globalization.PersianCalendar().ToDateTime((int)year.Value,(int)month.Value,(int)day.Value,0,0,0,0);}set{var c=new System.Globalization.PersianCalendar();changing=true;day.Value=1;year.Value=c.GetYear(value);month.Value=c.GetMonth(value);day.Maximum=c.GetDaysInMonth((int)year.Value,(int)month.Value);day.Value=c.GetDayOfMonth(value);changing=false;}}
  /// <summary>
  /// Months 1 to 6 have 31 days, 7 to 11 have 30, and 12 has 29 or 30. Switching from month 1 to
  /// month 7 lowers the maximum to 30, and NumericUpDown clamps a day of 31 down to 30.
  /// </summary>
  void Changed(object sender,EventArgs e){if(!changing)day.Maximum=new System.Globalization.PersianCalendar().GetDaysInMonth((int)year.Value,(int)month.Value);}
 }
 static class TableKinds {
  /// <summary>
  /// Fixed display labels. Key returns only these by index, and IsConsole depends on indexes 2 and
  /// 3 being the console kinds.
  /// </summary>
  internal static readonly string[] Names={"اسنوکر","ایت‌بال","پلی‌استیشن","ایکس‌باکس","تخته نرد","فوتبال دستی","دارت","پینگ‌پنگ","شطرنج"};
  /// <summary>
  /// Arabic ye and kaf become the Persian forms, and zero-width non-joiners and spaces are removed
  /// before lowercase substring tests run in a fixed order, where the first match wins. For
  /// example, "Snooker 1" becomes "snooker1" and maps to label 0. With no match, the name is tried
  /// once in the same way. Failing that, an empty type gives the generic table label and any other
  /// type is returned trimmed.
  /// </summary>
  internal static string Key(string type,string name=""){var s=(type??"").Replace("ي","ی").Replace("ك","ک").Replace("\u200C","").Replace(" ","").ToLowerInvariant();if(s.Contains("اسنوکر")||s.Contains("snooker"))return Names[0];if(s.Contains("بیلیارد")||s.Contains("ایتبال")||s.Contains("هشت")||s.Contains("pool")||s.Contains("8ball"))return Names[1];if(s.Contains("پلی")||s.Contains("ps")||s.Contains("playstation"))return Names[2];if(s.Contains("ایکس")||s.Contains("xbox"))return Names[3];if(s.Contains("نرد"))return Names[4];if(s.Contains("فوتبال"))return Names[5];if(s.Contains("دارت"))return Names[6];if(s.Contains("پینگ")||s.Contains("ping"))return Names[7];if(s.Contains("شطرنج")||s.Contains("chess"))return Names[8];if(!string.IsNullOrEmpty(name))return Key(name,"");return string.IsNullOrWhiteSpace(type)?"میز بازی":type.Trim();}
 }
}
