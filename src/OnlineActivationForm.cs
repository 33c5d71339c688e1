/*
 * Three Windows Forms dialogs for licensing and setup. The activation dialog sends a 24-digit hex
 * id and the device code to OnlineServices, then hands the reply to Licensing.Activate. The update
 * dialog checks for a release, enables installing only for a newer version, then starts the
 * downloaded executable with the current path and process id and exits. The admin dialog creates
 * the first admin from a matched password pair. In the two async dialogs a busy flag cancels
 * FormClosing while a request is pending.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Text.RegularExpressions;
using System.Windows.Forms;
namespace billiard;
/// <summary>فعالسازی آنلاین: تنها شناسهٔ یکبارمصرف و کد دستگاه برای سرور میرود.</summary>
sealed class OnlineActivationForm:Form{
    internal OnlineActivationForm(){
        AccountUi.Form(this,"فعال\u200Cسازی آنلاین کارن");
        Size=new Size(680,350);
        var l=new TableLayoutPanel{Dock=DockStyle.Fill,ColumnCount=1,RowCount=4,Padding=new Padding(20)};
        l.ColumnStyles.Add(new ColumnStyle(SizeType.Percent,100));l.RowStyles.Add(new RowStyle(SizeType.Absolute,65));
        l.RowStyles.Add(new RowStyle(SizeType.Absolute,45));l.RowStyles.Add(new RowStyle(SizeType.Absolute,55));
        l.RowStyles.Add(new RowStyle(SizeType.Percent,100));
        l.Controls.Add(new Label{Dock=DockStyle.Fill,Text="شناسه فعال\u200Cسازی دریافتی از فروشنده را وارد کنید.\nاین شناسه مخصوص کد دستگاه همین رایانه است."});
        var code=new TextBox{Dock=DockStyle.Fill,MaxLength=24,RightToLeft=RightToLeft.No};l.Controls.Add(code);
        var b=AccountUi.Button("اتصال و فعال\u200Cسازی",Color.SeaGreen);l.Controls.Add(b);
        var st=new Label{Dock=DockStyle.Fill};l.Controls.Add(st);Controls.Add(l);
        // Closing is refused while the flag is set, so the form cannot close under a pending
        // await; the handler clears it in finally.
        bool busy=false;FormClosing+=(_,e)=>{if(busy)e.Cancel=true;};
        b.Click+=async(_,_)=>{
            // The \A and \z anchors require the whole trimmed text to be exactly 24 hex digits, so
            // 23 characters or a 'g' are rejected before any network call.
            if(!Regex.IsMatch(code.Text.Trim(),"\\A[0-9a-fA-F]{24}\\z")){st.Text="شناسه باید ۲۴ کاراکتر باشد؛ آن را از پیام فروشنده کپی کنید.";return;}
            b.Enabled=false;busy=true;st.Text="در حال اتصال امن…";
            // busy must be false before Close, or the FormClosing handler would cancel this close;
            // a failure in either call falls to the generic message.
            try{Licensing.Activate(await OnlineServices.Activate(code.Text.Trim(),Licensing.DeviceCode));busy=false;DialogResult=DialogResult.OK;Close();}
            catch{st.Text="فعال\u200Cسازی انجام نشد. اینترنت، شناسه و تطابق دستگاه را بررسی کنید؛ فعال\u200Cسازی با فایل نیز در دسترس است.";}
            finally{busy=false;b.Enabled=true;}
        };
    }
}

/// <summary>بررسی و نصب آپدیت با تأیید امضای دیجیتال؛ انتخاب نسخهٔ قدیمیتر ممنوع است.</summary>
sealed class UpdateForm:Form{
    internal UpdateForm(){
        AccountUi.Form(this,"به\u200Cروزرسانی آنلاین");Size=new Size(780,500);
        var l=AccountUi.Layout(this,"به\u200Cروزرسانی کارن","آپدیت فقط پس از بررسی امضای دیجیتال نصب می\u200Cشود؛ دیتابیس جایگزین نمی\u200Cشود.");
        // Rows 1 and 2 of the shared layout get zero height; the panel goes into row 3.
        l.RowStyles[1].Height=0;l.RowStyles[2].Height=0;
        var d=new FlowLayoutPanel{Dock=DockStyle.Fill,FlowDirection=FlowDirection.TopDown,WrapContents=false,Padding=new Padding(15)};
        var st=new Label{AutoSize=true,MaximumSize=new Size(650,0),Text="نسخه فعلی: "+FileVersionInfo.GetVersionInfo(Application.ExecutablePath).FileVersion,Margin=new Padding(10)};
        var check=AccountUi.Button("بررسی نسخه جدید");
        var install=AccountUi.Button("دریافت و نصب",Color.SeaGreen);install.Enabled=false;
        d.Controls.Add(st);d.Controls.Add(check);d.Controls.Add(install);l.Controls.Add(d,0,3);
        ReleaseInfo? release=null;bool busy=false;
        FormClosing+=(_,e)=>{if(busy)e.Cancel=true;};
        check.Click+=async(_,_)=>{
            check.Enabled=install.Enabled=false;busy=true;
            // System.Version compares numerically, so 1.10.0 counts as newer than 1.9.0. A
            // malformed or missing version throws and is reported as a failed check. An equal or
            // older release leaves install disabled.
            try{release=await OnlineServices.CheckUpdate();bool newer=new Version(release.version)>new Version(FileVersionInfo.GetVersionInfo(Application.ExecutablePath).FileVersion);st.Text=newer?"نسخه "+release.version+" آماده دریافت است.":"آخرین نسخه روی سیستم شما نصب است.";install.Enabled=newer;}
            catch{st.Text="اتصال امن به سرور برقرار نشد یا آپدیت معتبر نیست. بعداً دوباره بررسی کنید.";}
            finally{busy=false;check.Enabled=true;}
        };
        install.Click+=async(_,_)=>{
            // Non-admin users get no message; the click is ignored.
            if(!AppSecurity.IsAdmin)return;
            // Installing is refused while any game row has status 1, since the app exits once the
            // update starts.
            using(var conn=new Obledex.Storage.SQLiteConnection("Data Source=billiard.db;Version=3;")){conn.Open();using var cmd=new Obledex.Storage.SQLiteCommand("SELECT COUNT(*) FROM games WHERE status=1",conn);if(Convert.ToInt32(cmd.ExecuteScalar())>0){st.Text="برای نصب آپدیت ابتدا بازی\u200Cهای فعال را پایان دهید.";return;}}
            if(MessageBox.Show(this,"برنامه برای نصب بسته و دوباره اجرا می\u200Cشود. ادامه می\u200Cدهید؟","نصب آپدیت",MessageBoxButtons.YesNo)!=DialogResult.Yes)return;
            check.Enabled=install.Enabled=false;busy=true;
            // busy is cleared before Application.Exit so the closing handler does not block the
            // exit. On failure only the check button comes back; install stays disabled until a
            // new check.
            try{st.Text="در حال دریافت و بررسی فایل…";string exe=await OnlineServices.Download(release);Process.Start(new ProcessStartInfo(exe,"--apply-obledex-update \""+Application.ExecutablePath+"\" "+Process.GetCurrentProcess().Id){WorkingDirectory=Path.GetDirectoryName(exe)!,UseShellExecute=false});busy=false;Application.Exit();}
            catch(Exception ex){st.Text="نصب انجام نشد: "+ex.Message;check.Enabled=true;}finally{busy=false;}
        };
    }
}

/// <summary>جادوگر محلی ساخت اولین مدیر؛ رمز فقط از ورودی کاربر گرفته میشود.</summary>
sealed class SetupAdminForm:Form{
    internal SetupAdminForm(){
        AccountUi.Form(this,"راه\u200Cاندازی اولیه");Size=new Size(650,460);
        var l=AccountUi.Layout(this,"راه\u200Cاندازی اولین اجرا","نام کاربری مدیر: admin | یک رمز شخصی با حداقل ۸ نویسه تعیین کنید.");
        l.RowStyles[1].Height=0;l.RowStyles[2].Height=0;
        var box=new TableLayoutPanel{Dock=DockStyle.Top,AutoSize=true,ColumnCount=2,Padding=new Padding(12)};box.ColumnStyles.Add(new ColumnStyle(SizeType.Percent,35));box.ColumnStyles.Add(new ColumnStyle(SizeType.Percent,65));
        l.Controls.Add(box,0,3);var password=new TextBox{Dock=DockStyle.Fill,UseSystemPasswordChar=true};var repeat=new TextBox{Dock=DockStyle.Fill,UseSystemPasswordChar=true};
        // Row 0 holds the password and row 1 the repeat; the button goes in row 2.
        for(int i=0;i<2;i++){box.RowStyles.Add(new RowStyle(SizeType.Absolute,55));box.Controls.Add(AccountUi.Caption(i==0?"رمز مدیر":"تکرار رمز"),0,i);var t=i==0?password:repeat;t.Margin=new Padding(8);box.Controls.Add(t,1,i);}
        var b=AccountUi.Button("ایجاد حساب مدیر",Color.SeaGreen);box.Controls.Add(b,1,2);AcceptButton=b;
        // A mismatch is thrown so it reaches the same message box as errors from BootstrapAdmin.
        // The dialog closes with OK only after the admin is created.
        b.Click+=(_,_)=>{try{if(password.Text!=repeat.Text)throw new InvalidOperationException("تکرار رمز یکسان نیست.");UserManagement.BootstrapAdmin("Data Source=billiard.db;Version=3;",password.Text);DialogResult=DialogResult.OK;Close();}catch(Exception ex){MessageBox.Show(this,ex.Message);}};
    }
}
