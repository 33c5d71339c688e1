/*
 * Manages customer credit accounts for game parts in SQLite. In these tables payment_type 0 means
 * unpaid, 1 cash and 2 charged to a customer. EnsureSchema upgrades the database once, after
 * taking a backup and checking for charged parts with no valid customer. PayCash, Assign and
 * Receive each run in their own transaction after Licensing.Demand: they mark parts cash-paid,
 * move unpaid parts onto a customer's account with an entry row, or record a receipt against the
 * customer's balance. LinkHistory runs inside a caller's transaction, and AddFromSelection and
 * ShowDetails connect grids and dialogs to these calls.
 */
using Obledex.Storage; using System; using System.Collections.Generic; using System.Data; using System.IO; using System.Linq; using System.Reflection; using System.Windows.Forms; namespace billiard{internal static class CustomerAccounts{
/// <summary>
/// Any sqlite_master object named account_schema means the upgrade already ran, so the method
/// returns without changes.
/// </summary>
internal static void EnsureSchema(string connectionString){using(var con=new SQLiteConnection(connectionString)){con.Open();
 using(var tables=new SQLiteCommand("SELECT COUNT(*) FROM sqlite_master WHERE name='account_schema'",con))if(Convert.ToInt32(tables.ExecuteScalar())>0)return;
 string file=new SQLiteConnectionStringBuilder(connectionString).DataSource;
 // The backup goes next to the database file, named with a millisecond timestamp suffix, and is
 // skipped for in-memory databases. It is taken before the transaction, so it survives if the
 // checks below throw.
 if(file!=":memory:"){
  string p=Path.GetFullPath(file)+".before-accounts-"+DateTime.Now.ToString("yyyyMMddHHmmssfff")+".bak";
  using(var backupCon=new SQLiteConnection("Data Source="+p)){backupCon.Open();con.BackupDatabase(backupCon,"main","main",-1,null,0);}
 }
 using(var tr=con.BeginTransaction()){
  // A charged part in either table whose customer_code is not in customers stops the upgrade. The
  // uncommitted transaction then leaves the database unchanged.
  using(var chk=new SQLiteCommand("SELECT COUNT(*) FROM (\r\nSELECT customer_code FROM game_parts WHERE payment_type=2\r\nUNION ALL SELECT customer_code FROM game_history_parts WHERE payment_type=2) p\r\nWHERE NOT EXISTS(SELECT 1 FROM customers c WHERE c.code=p.customer_code)",con,tr))if(Convert.ToInt32(chk.ExecuteScalar())>0)throw new InvalidOperationException("در اطلاعات قبلی، پارت نسیه بدون مشتری معتبر وجود دارد. ابتدا کد مشتری آن را اصلاح کنید؛ نسخه پشتیبان تهیه شده است.");
  // The column is added only if it is missing, because ADD COLUMN fails on a column that already
  // exists. DEFAULT 0 is needed for a NOT NULL column added to rows that already exist.
  bool hasBalance=false;using(var columns=new SQLiteCommand("PRAGMA table_info(customers)",con,tr))using(var r=columns.ExecuteReader())while(r.Read())if(r["name"].ToString()=="account_balance")hasBalance=true;
  if(!hasBalance)using(var alter=new SQLiteCommand("ALTER TABLE customers ADD COLUMN account_balance INTEGER NOT NULL DEFAULT 0",con,tr))alter.ExecuteNonQuery();
  // The embedded script runs as one command in the same transaction. If the resource name is
  // absent the stream is null and StreamReader throws.
  using(Stream stream=Assembly.GetExecutingAssembly().GetManifestResourceStream("billiard.AccountSchema.sql"))using(StreamReader reader=new StreamReader(stream))using(var schema=new SQLiteCommand(reader.ReadToEnd(),con,tr))schema.ExecuteNonQuery();
  tr.Commit();}}}
internal static DataTable Query(string connectionString,string sql,params object[] values){using(var con=new SQLiteConnection(connectionString))using(var da=new SQLiteDataAdapter(sql,con)){for(int i=0;i<values.Length;i+=2)da.SelectCommand.Parameters.AddWithValue((string)values[i],values[i+1]);var dt=new DataTable();da.Fill(dt);return dt;}}
/// <summary>
/// Cash is logged against the newest open work day (status=1). With no open day the method throws
/// before any part is touched.
/// </summary>
internal static void PayCash(string connectionString,bool history,int ownerId,IEnumerable<int> partIds){Licensing.Demand();string table=history?"game_history_parts":"game_parts",owner=history?"history_id":"game_id";using(var con=new SQLiteConnection(connectionString)){con.Open();using(var tr=con.BeginTransaction()){int day;using(var cmd=new SQLiteCommand("SELECT id FROM work_days WHERE status=1 ORDER BY id DESC LIMIT 1",con,tr)){object d=cmd.ExecuteScalar();if(d==null)throw new InvalidOperationException("روز کاری فعالی برای ثبت دریافت وجه وجود ندارد.");day=Convert.ToInt32(d);}
// Each distinct id must belong to the owner, or the whole call rolls back. Account-charged parts
// are refused. Parts already paid in cash are skipped, so a repeated call does not log them twice.
foreach(int id in partIds.Distinct()){using(var chk=new SQLiteCommand("SELECT IFNULL(payment_type,0) FROM "+table+" WHERE id=@id AND "+owner+"=@owner",con,tr)){chk.Parameters.AddWithValue("@id",id);chk.Parameters.AddWithValue("@owner",ownerId);object type=chk.ExecuteScalar();if(type==null)throw new InvalidOperationException("پارت ثبت‌شده‌ای انتخاب نشده است.");if(Convert.ToInt32(type)==2)throw new InvalidOperationException("این پارت با حساب مشتری تسویه شده است. برای وصول بدهی، از بخش مشتریان و دکمه دریافت وجه استفاده کنید.");if(Convert.ToInt32(type)==1)continue;}
// Only live parts also get paid=1.
using(var upd=new SQLiteCommand("UPDATE "+table+" SET payment_type=1"+(history?"":", paid=1")+" WHERE id=@id",con,tr)){upd.Parameters.AddWithValue("@id",id);upd.ExecuteNonQuery();}
// Live parts are logged under part_id and history parts under history_part_id.
using(var log=new SQLiteCommand("INSERT INTO cash_payment_times("+(history?"history_part_id":"part_id")+",paid_at,work_day_id) VALUES(@id,@date,@day)",con,tr)){log.Parameters.AddWithValue("@id",id);log.Parameters.AddWithValue("@date",DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss",System.Globalization.CultureInfo.InvariantCulture));log.Parameters.AddWithValue("@day",day);log.ExecuteNonQuery();}
// History parts also add one daily_income row. NOT EXISTS keeps a part already listed there from
// being added twice.
if(history)using(var di=new SQLiteCommand("INSERT INTO daily_income(history_part_id,history_id,income_date,table_name,part_no,amount,payment_type)\r\nSELECT p.id,p.history_id,@date,h.table_name,p.part_no,p.final_amount,1 FROM game_history_parts p JOIN game_history h ON h.id=p.history_id\r\nWHERE p.id=@id AND NOT EXISTS(SELECT 1 FROM daily_income d WHERE d.history_part_id=p.id)",con,tr)){di.Parameters.AddWithValue("@id",id);di.Parameters.AddWithValue("@date",DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss",System.Globalization.CultureInfo.InvariantCulture));di.ExecuteNonQuery();}}
tr.Commit();}}}
/// <summary>
/// Uses the caller's connection and transaction, so these rewrites commit or roll back with the
/// caller's work. Rows keep part_id and gain history_part_id.
/// </summary>
internal static void LinkHistory(SQLiteConnection con,SQLiteTransaction tr,int partId,long historyPartId){foreach(string table in new[]{"customer_account_entries","cash_payment_times"})using(var cmd=new SQLiteCommand("UPDATE "+table+" SET history_part_id=@history WHERE part_id=@part",con,tr)){cmd.Parameters.AddWithValue("@history",historyPartId);cmd.Parameters.AddWithValue("@part",partId);cmd.ExecuteNonQuery();}}
/// <summary>
/// requestId makes a retried call harmless.
/// </summary>
internal static void Receive(string connectionString,string code,decimal amount,string note,string requestId){Licensing.Demand();
 // Zero, negative and fractional amounts are rejected, as is a blank request id. For example,
 // 1500.5 truncates to 1500, which differs from the amount.
 if(amount<=0||Decimal.Truncate(amount)!=amount||string.IsNullOrWhiteSpace(requestId))throw new InvalidOperationException("مبلغ دریافتی باید یک عدد صحیح و بیشتر از صفر باشد.");
 using(var con=new SQLiteConnection(connectionString)){con.Open();using(var tr=con.BeginTransaction()){
  // A known request id with the same code and amount returns without writing anything. A known id
  // with different values throws.
  using(var idem=new SQLiteCommand("SELECT customer_code,amount FROM customer_receipts WHERE request_id=@request",con,tr)){idem.Parameters.AddWithValue("@request",requestId);using(var r=idem.ExecuteReader())if(r.Read()){if(Convert.ToString(r["customer_code"])!=code||Convert.ToDecimal(r["amount"])!=amount)throw new InvalidOperationException("شناسه رسید قبلاً برای عملیات دیگری استفاده شده است.");return;}}
  int day;using(var dayCmd=new SQLiteCommand("SELECT id FROM work_days WHERE status=1 ORDER BY id DESC LIMIT 1",con,tr)){object d=dayCmd.ExecuteScalar();if(d==null)throw new InvalidOperationException("برای دریافت وجه ابتدا روز کاری را باز کنید.");day=Convert.ToInt32(d);}
  // An unknown customer, or an amount above account_balance, is refused. With a balance of 50000,
  // a receipt of 60000 throws and one of 50000 passes.
  using(var bal=new SQLiteCommand("SELECT account_balance FROM customers WHERE code=@code",con,tr)){bal.Parameters.AddWithValue("@code",code);object balance=bal.ExecuteScalar();if(balance==null||amount>Convert.ToDecimal(balance))throw new InvalidOperationException("مبلغ دریافتی بیشتر از مانده بدهی مشتری است.");}
  // A null note is stored as an empty string.
  using(var cmd=new SQLiteCommand("INSERT INTO customer_receipts\r\n(request_id,customer_code,amount,received_at,work_day_id,operator_name,note)\r\nVALUES(@request,@code,@amount,@date,@day,@operator,@note)",con,tr)){cmd.Parameters.AddWithValue("@request",requestId);cmd.Parameters.AddWithValue("@code",code);cmd.Parameters.AddWithValue("@amount",amount);cmd.Parameters.AddWithValue("@date",DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss",System.Globalization.CultureInfo.InvariantCulture));cmd.Parameters.AddWithValue("@day",day);cmd.Parameters.AddWithValue("@operator",CurrentUser.UserName);cmd.Parameters.AddWithValue("@note",note??"");cmd.ExecuteNonQuery();}
  tr.Commit();}}}
/// <summary>
/// Returns the total moved. Live parts count amount minus discount, with a null discount taken as
/// 0, so 80000 with a 5000 discount adds 75000. History parts count final_amount.
/// </summary>
internal static decimal Assign(string connectionString,bool history,int ownerId,IEnumerable<int> partIds,string code){Licensing.Demand();int[] ids=partIds.Distinct().ToArray();if(ids.Length==0||ids.Any(id=>id<=0))throw new InvalidOperationException("یک پارت ثبت‌شده انتخاب کنید.");string table=history?"game_history_parts":"game_parts",owner=history?"history_id":"game_id",amountExpr=history?"final_amount":"amount-IFNULL(discount,0)";using(var con=new SQLiteConnection(connectionString)){con.Open();using(var tr=con.BeginTransaction()){
using(var check=new SQLiteCommand("SELECT COUNT(*) FROM customers WHERE code=@code",con,tr)){check.Parameters.AddWithValue("@code",code);if(Convert.ToInt32(check.ExecuteScalar())!=1)throw new InvalidOperationException("کد مشتری یافت نشد.");}
// A part that is foreign to the owner, already paid, or has no positive amount aborts the call.
// Parts already changed in the loop roll back with it.
decimal total=0;foreach(int id in ids){using(var sel=new SQLiteCommand("SELECT "+amountExpr+" FROM "+table+" WHERE id=@id AND "+owner+"=@owner AND IFNULL(payment_type,0)=0",con,tr)){sel.Parameters.AddWithValue("@id",id);sel.Parameters.AddWithValue("@owner",ownerId);object v=sel.ExecuteScalar();if(v==null||v==DBNull.Value||Convert.ToDecimal(v)<=0)throw new InvalidOperationException("پارت انتخاب‌شده معتبر نیست، مبلغ ندارد یا قبلاً نقدی/به حساب مشتری ثبت شده است.");total+=Convert.ToDecimal(v);}
// The update repeats the unpaid condition and must change exactly one row, so a part that changed
// since the select aborts the call.
using(var upd=new SQLiteCommand("UPDATE "+table+" SET payment_type=2, customer_code=@code"+(history?"":", paid=1")+" WHERE id=@id AND "+owner+"=@owner AND IFNULL(payment_type,0)=0",con,tr)){upd.Parameters.AddWithValue("@code",code);upd.Parameters.AddWithValue("@id",id);upd.Parameters.AddWithValue("@owner",ownerId);if(upd.ExecuteNonQuery()!=1)throw new InvalidOperationException("وضعیت پارت تغییر کرده است؛ دوباره تلاش کنید.");}
// The entry reads customer_code back from the part just updated and takes the table name and work
// day through joins. A missing joined row inserts nothing and throws.
using(var ins=new SQLiteCommand(history?
"INSERT INTO customer_account_entries(customer_code,amount,entry_date,table_name,work_day_id,history_part_id)\r\nSELECT p.customer_code,p.final_amount,@date,h.table_name,h.work_day_id,p.id FROM game_history_parts p JOIN game_history h ON h.id=p.history_id WHERE p.id=@id":
"INSERT INTO customer_account_entries(customer_code,amount,entry_date,table_name,work_day_id,part_id)\r\nSELECT p.customer_code,p.amount-IFNULL(p.discount,0),@date,t.table_name,g.work_day_id,p.id FROM game_parts p JOIN games g ON g.id=p.game_id JOIN tables_data t ON t.id=g.table_id WHERE p.id=@id",con,tr)){ins.Parameters.AddWithValue("@date",DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss",System.Globalization.CultureInfo.InvariantCulture));ins.Parameters.AddWithValue("@id",id);if(ins.ExecuteNonQuery()!=1)throw new InvalidOperationException("اطلاعات بازی برای ثبت حساب کامل نیست.");}}
tr.Commit();return total;}}}
/// <summary>
/// Rows with an id of 0 or less are refused before the code dialog opens.
/// </summary>
internal static void AddFromSelection(Form owner,DataGridView grid,string connectionString,bool history,int ownerId,Action refresh){var ids=grid.SelectedRows.Cast<DataGridViewRow>().Where(r=>!r.IsNewRow).Select(r=>Convert.ToInt32(r.Cells["id"].Value)).ToArray();if(ids.Length==0||ids.Any(id=>id<=0)){MessageBox.Show(owner,"یک پارت ثبت‌شده انتخاب کنید؛ ردیف شروع بازی قابل ثبت نیست.");return;}
// refresh runs only after a successful Assign. Any failure is shown as a warning with its message.
using(frmCode dlg=new frmCode()){dlg.Text="افزودن به حساب مشتری";if(dlg.ShowDialog(owner)!=DialogResult.OK)return;try{var amount=Assign(connectionString,history,ownerId,ids,dlg.CustomerCode);refresh();MessageBox.Show(owner,"مبلغ "+Money.Format(amount)+" ریال به حساب مشتری با کد "+dlg.CustomerCode+" اضافه شد.","ثبت حساب مشتری");}catch(Exception ex){MessageBox.Show(owner,ex.Message,"ثبت انجام نشد",MessageBoxButtons.OK,MessageBoxIcon.Warning);}}}
internal static void ShowDetails(Form owner,string connectionString,string code,string name){using(frmCustomerAccount dlg=new frmCustomerAccount(connectionString,code,name))dlg.ShowDialog(owner);}}}
