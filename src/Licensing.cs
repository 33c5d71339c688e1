/*
 * Decides whether the application may run: either a full activation or a 24-hour trial, stored in
 * three places at once. These are a file under local application data, a single-row SQLite table
 * and a per-user registry key, all keyed by a device code derived from the system disk serial.
 * Initialize must run first; it loads and reconciles the three copies into the static state that
 * Check, Demand and AllowOperation consult before each operation. Activate validates a token and
 * writes it to all three stores, and ActivationForm is the dialog that collects that token.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Windows.Forms;
using Obledex.Storage;
using Microsoft.Win32;

namespace billiard
{
 static class Licensing
 {
  /// <summary>
  /// Set once by Initialize; folder and registryPath include DeviceCode, so each device code gets
  /// its own storage locations.
  /// </summary>
  static string connection, folder, publicKey, registryPath;
  static BilliardLicensing.TrialState trial;
  /// <summary>
  /// sessionStart plus the stopwatch gives a second time reading that changes to the system clock
  /// during a session cannot move.
  /// </summary>
  static DateTime sessionStart;
  static readonly Stopwatch elapsed=new Stopwatch();
  /// <summary>
  /// Check looks at these in order: not initialized, full activation, blocked. Once blocked is set,
  /// only Activate or a new RestoreState clears it.
  /// </summary>
  static bool initialized,full,blocked;
  internal static string StatusText{get;private set;}="وضعیت مجوز";
  internal static string Error{get;private set;}="";
  internal static string DeviceCode{get;private set;}
  /// <summary>
  /// Used as extra entropy for ProtectedData, so a trial blob protected under one device code does
  /// not unprotect under another.
  /// </summary>
  static byte[] Entropy{get{return Encoding.UTF8.GetBytes("BilliardTrial/v1/"+DeviceCode);}}

  internal static void Initialize(string database)
  {
   // Throws if no disk serial is readable, which leaves initialized false, so Check then reports
   // the not-ready error.
   DeviceCode=BilliardLicensing.LicenseProtocol.MachineCode(ReadSystemDiskSerial());
   connection=database;
   folder=Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),"Billiard","License",DeviceCode);
   registryPath=@"Software\Billiard\License\"+DeviceCode;
   using(var s=System.Reflection.Assembly.GetExecutingAssembly().GetManifestResourceStream("billiard.LicensePublicKey.xml"))
   using(var t=new StreamReader(s))
    publicKey=t.ReadToEnd();
   // Every path through RestoreState ends with initialized set, and then either full, blocked or a
   // loaded trial.
   RestoreState();
  }

  static void RestoreState()
  {
   // Resets state so that repeated calls re-evaluate from storage instead of keeping an earlier
   // verdict.
   full=false;blocked=false;trial=null;Error="";
   Directory.CreateDirectory(folder);
   // The CHECK constraint limits the table to the single row with id 1, which ReadDatabase and
   // WriteAll address.
   using(var c=new SQLiteConnection(connection)){c.Open();using(var q=new SQLiteCommand("CREATE TABLE IF NOT EXISTS license_state(id INTEGER PRIMARY KEY CHECK(id=1), trial TEXT, activation TEXT)",c))q.ExecuteNonQuery();}
   initialized=true;sessionStart=DateTime.UtcNow;elapsed.Restart();
   try
   {
    string file=ReadFile("activation.license"),database=ReadDatabase("activation"),registry=ReadRegistry("Activation");
    // A valid token in any one of the three stores is enough for full activation.
    if(new[]{file,database,registry}.Any(x=>OnlineServices.ValidLicense(x,DeviceCode,publicKey)))
    {
     full=true;StatusText="نسخه کامل • فعال‌شده";return;
    }
    string[] values={ReadFile("trial.dat"),ReadDatabase("trial"),ReadRegistry("Trial")};
    // No trial data in any store means a first run, so the trial starts now.
    if(values.All(x=>string.IsNullOrEmpty(x)))trial=new BilliardLicensing.TrialState{FirstUtc=sessionStart,LastUtc=sessionStart};
    else
    {
     // A mix of present and missing copies throws, and the catch below blocks the trial.
     if(values.Any(x=>string.IsNullOrEmpty(x)))throw new InvalidOperationException("اطلاعات مجوز ناقص یا حذف شده است؛ فعال‌سازی لازم است.");
     var states=values.Select(Decode).ToArray();
     if(states.Any(x=>x.FirstUtc!=states[0].FirstUtc))throw new InvalidOperationException("اطلاعات شروع دمو تغییر کرده است.");
     // Takes the latest LastUtc of the three copies and keeps Locked if any copy has it.
     trial=new BilliardLicensing.TrialState{FirstUtc=states[0].FirstUtc,LastUtc=states.Max(x=>x.LastUtc),Locked=states.Any(x=>x.Locked)};
    }
    // Only the assignment is conditional: the baseline never moves earlier than the last recorded
    // time, and Restart and Check always run.
    if(trial.LastUtc>sessionStart)sessionStart=trial.LastUtc;elapsed.Restart();Check();
   }
   catch(Exception ex){blocked=true;Error="امکان تأیید مجوز وجود ندارد: "+ex.Message;StatusText="فعال‌سازی لازم است";}
  }

  internal static bool Check()
  {
   if(!initialized){Error="مجوز نرم‌افزار آماده نشده است.";return false;}
   if(full)return true;
   if(blocked)return false;
   try
   {
    // Advance receives the wall clock and the stopwatch-based time; the state it updates is saved
    // straight after, even when it reports unavailable.
    bool available=trial.Advance(DateTime.UtcNow,sessionStart+elapsed.Elapsed);
    WriteAll("trial.dat","trial","Trial",Encode(trial));
    if(trial.Locked)Error="عقب‌گرد ساعت شناسایی شد. برای ادامه، نرم‌افزار را فعال کنید.";
    else if(!available)Error="مهلت ۲۴ ساعته لایسنس دمو تمام شده است. نرم‌افزار را فعال کنید.";
    else Error="";
    // Remaining hours are rounded up: FirstUtc 10:00 and LastUtc 20:30 leave 13.5 hours, shown as
    // 14.
    StatusText=available?"دمو • "+Math.Ceiling((trial.FirstUtc.AddHours(24)-trial.LastUtc).TotalHours)+" ساعت باقی‌مانده":"فعال‌سازی لازم است";
    return available;
   }
   catch(Exception ex){blocked=true;Error="ذخیره وضعیت مجوز انجام نشد: "+ex.Message;return false;}
  }
  /// <summary>
  /// Throws with the same message that AllowOperation shows in its dialog.
  /// </summary>
  internal static void Demand(){if(!Check())throw new InvalidOperationException(Error);}

  internal static bool AllowOperation(IWin32Window owner)
  {
   if(Check())return true;
   MessageBox.Show(owner,Error,"لایسنس",MessageBoxButtons.OK,MessageBoxIcon.Warning);
   return false;
  }

  internal static void Activate(string token)
  {
   if(!initialized)throw new InvalidOperationException("مجوز آماده نیست.");
   token=(token??"").Trim();
   if(!OnlineServices.ValidLicense(token,DeviceCode,publicKey))
    throw new InvalidOperationException("کد یا فایل فعال‌سازی معتبر نیست یا متعلق به این دستگاه نیست.");
   // Stores are written before full is set, so a failed write leaves the application unactivated
   // and the exception reaches the caller.
   WriteAll("activation.license","activation","Activation",token);
   full=true;blocked=false;Error="";StatusText="نسخه کامل • فعال‌شده";
  }

  static string ReadSystemDiskSerial()
  {
   // TrimEnd turns "C:\" into "C:", the form that Win32_LogicalDisk.DeviceID uses. The added
   // separator keeps the root when there is no Windows folder (Mono gives ""): it is then "/".
   string systemDrive=Path.GetPathRoot(Environment.GetFolderPath(Environment.SpecialFolder.Windows)+Path.DirectorySeparatorChar).TrimEnd('\\');
   using(var association=new System.Management.ManagementObjectSearcher("ASSOCIATORS OF {Win32_LogicalDisk.DeviceID='"+systemDrive+"'} WHERE AssocClass=Win32_LogicalDiskToPartition"))
   using(var partitions=association.Get())
    foreach(System.Management.ManagementObject partition in partitions)
     using(partition)using(var disks=partition.GetRelated("Win32_DiskDrive"))
      foreach(System.Management.ManagementObject disk in disks)
       using(disk)
       {
        string serial=Convert.ToString(disk["SerialNumber"]).Trim();
        if(serial.Length>0)return serial;
       }
   throw new InvalidOperationException("سریال دیسک سیستم قابل خواندن نیست. دسترسی سرویس WMI و درایور دیسک را بررسی کنید.");
  }

  static string Encode(BilliardLicensing.TrialState state)
  {
   return Convert.ToBase64String(ProtectedData.Protect(Encoding.UTF8.GetBytes(state.Serialize(DeviceCode)),Entropy,DataProtectionScope.LocalMachine));
  }
  static BilliardLicensing.TrialState Decode(string value)
  {
   return BilliardLicensing.TrialState.Parse(Encoding.UTF8.GetString(ProtectedData.Unprotect(Convert.FromBase64String(value),Entropy,DataProtectionScope.LocalMachine)),DeviceCode);
  }
  static string ReadFile(string name)
  {
   string path=Path.Combine(folder,name);
   // A missing file gives null; ReadDatabase and ReadRegistry also report absence, and
   // RestoreState treats null and "" alike.
   return File.Exists(path)?File.ReadAllText(path):null;
  }
  static string ReadRegistry(string name)
  {
   using(var key=Registry.CurrentUser.OpenSubKey(registryPath))return key==null?null:key.GetValue(name) as string;
  }
  static string ReadDatabase(string column)
  {
   using(var c=new SQLiteConnection(connection))
   {
    c.Open();
    // Convert.ToString turns a missing row or a NULL column into "", which counts as absent.
    using(var q=new SQLiteCommand("SELECT "+column+" FROM license_state WHERE id=1",c))return Convert.ToString(q.ExecuteScalar());
   }
  }
  static void WriteAll(string file,string column,string registryName,string value)
  {
   string path=Path.Combine(folder,file),temp=path+".tmp";
   File.WriteAllText(temp,value);
   // The value is written to a temporary file first and then moved or replaced into place, so the
   // license file is never left half-written.
   if(File.Exists(path))File.Replace(temp,path,null);else File.Move(temp,path);
   using(var key=Registry.CurrentUser.CreateSubKey(registryPath))key.SetValue(registryName,value,RegistryValueKind.String);
   using(var c=new SQLiteConnection(connection))
   {
    c.Open();
    // The upsert only sets the named column, so the trial and activation values do not overwrite
    // each other in the shared row.
    using(var q=new SQLiteCommand("INSERT INTO license_state(id,"+column+") VALUES(1,@value) ON CONFLICT(id) DO UPDATE SET "+column+"=excluded."+column,c))
    {q.Parameters.AddWithValue("@value",value);q.ExecuteNonQuery();}
   }
  }
 }

 /// <summary>
 /// Dialog that shows the license status and the device code, and takes an activation token either
 /// pasted in or loaded from a file. It closes with DialogResult.OK once activation, here or
 /// through OnlineActivationForm, succeeds.
 /// </summary>
 sealed class ActivationForm:Form
 {
  internal ActivationForm()
  {
   AccountUi.Form(this,"فعال‌سازی نرم‌افزار");Size=new System.Drawing.Size(780,570);
   var layout=new TableLayoutPanel{Dock=DockStyle.Fill,ColumnCount=1,RowCount=7};
   layout.ColumnStyles.Add(new ColumnStyle(SizeType.Percent,100));
   // The five fixed rows hold the status, label, device code, copy button and second label; the
   // percent row holds the token box and the last row holds the buttons, matching the order of the
   // Controls.Add calls.
   foreach(var size in new[]{75,32,60,45,32})layout.RowStyles.Add(new RowStyle(SizeType.Absolute,size));
   layout.RowStyles.Add(new RowStyle(SizeType.Percent,100));layout.RowStyles.Add(new RowStyle(SizeType.Absolute,80));
   var status=new Label{Dock=DockStyle.Fill,Text=Licensing.StatusText+"\n"+Licensing.Error,ForeColor=AccountUi.Navy,Font=new System.Drawing.Font("Tahoma",11,System.Drawing.FontStyle.Bold)};
   layout.Controls.Add(status);
   layout.Controls.Add(new Label{Dock=DockStyle.Fill,Text="کد دستگاه • این کد را برای فروشنده ارسال کنید"});
   var code=new TextBox{Dock=DockStyle.Fill,ReadOnly=true,Multiline=true,Text=Licensing.DeviceCode,RightToLeft=RightToLeft.No};
   layout.Controls.Add(code);
   var copy=AccountUi.Button("کپی کد دستگاه");copy.Click+=(s,e)=>{if(code.Text.Length>0)Clipboard.SetText(code.Text);};
   layout.Controls.Add(copy);
   layout.Controls.Add(new Label{Dock=DockStyle.Fill,Text="کد فعال‌سازی دریافتی را وارد کنید یا فایل لایسنس را باز کنید"});
   var box=new TextBox{Dock=DockStyle.Fill,Multiline=true,ScrollBars=ScrollBars.Vertical,RightToLeft=RightToLeft.No};
   layout.Controls.Add(box);
   var buttons=AccountUi.Toolbar();
   var activate=AccountUi.Button("فعال‌سازی دائمی",System.Drawing.Color.SeaGreen);
   var open=AccountUi.Button("باز کردن فایل");
   var close=AccountUi.Button("بستن");
   buttons.Controls.AddRange(new Control[]{activate,open,close});
   layout.Controls.Add(buttons);
   Controls.Add(layout);
   open.Click+=(s,e)=>{using(var d=new OpenFileDialog{Filter="Billiard license|*.license|Text|*.txt"})
    if(d.ShowDialog(this)==DialogResult.OK){try{box.Text=File.ReadAllText(d.FileName);}catch(Exception ex){MessageBox.Show(this,ex.Message);}}
   };
   activate.Click+=(s,e)=>{
    // Passes the raw text; Activate trims it and rejects tokens that do not validate for this
    // device.
    try{Licensing.Activate(box.Text);MessageBox.Show(this,"نرم‌افزار برای این دستگاه بدون محدودیت زمانی فعال شد.");DialogResult=DialogResult.OK;Close();}
    catch(Exception ex){MessageBox.Show(this,ex.Message,"فعال‌سازی",MessageBoxButtons.OK,MessageBoxIcon.Warning);}
   };
   close.Click+=(s,e)=>Close();
   var online=AccountUi.Button("فعال‌سازی آنلاین",System.Drawing.Color.SeaGreen);buttons.Controls.Add(online);
   online.Click+=(s,e)=>{using(var d=new OnlineActivationForm())if(d.ShowDialog(this)==DialogResult.OK){DialogResult=DialogResult.OK;Close();}};
  }
 }
}
