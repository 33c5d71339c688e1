/*
 * Gives an administrator three actions over the application's billiard.db file next to the
 * executable: write an encrypted .karenbackup copy, set up automatic backups into a chosen folder,
 * or restore the database from a backup file. Each button handler first validates its inputs and
 * shows a file or folder dialog. It then sets the shared busy flag, disables all three buttons and
 * runs the SecureBackup or AutomaticBackup call on a thread-pool task. Its finally block
 * re-enables the buttons, and any exception message is shown in the status label. In recovery mode
 * only restore stays enabled, and restore skips the licence, admin and open-work checks.
 */
using System;
using System.Drawing;
using System.IO;
using System.Threading.Tasks;
using System.Windows.Forms;
using Obledex.Storage;

namespace billiard
{
    sealed class DatabaseBackupForm : Form
    {
        /// <summary>
        /// When recovery is true, export and automatic stay disabled for the form's whole life,
        /// because every finally block re-applies !recovery to them.
        /// </summary>
        internal DatabaseBackupForm(bool recovery=false)
        {
            Text="پشتیبان رمزدار و بازیابی کارن"; Icon=Branding.Icon; Font=new Font("Tahoma",10);
            RightToLeft=RightToLeft.Yes;AutoScaleMode=AutoScaleMode.Dpi;AutoScaleDimensions=new SizeF(96,96);
            Size=new Size(800,650);MinimumSize=new Size(760,620);StartPosition=FormStartPosition.CenterParent;BackColor=Color.FromArgb(244,247,251);
            var layout=new TableLayoutPanel{Dock=DockStyle.Fill,Padding=new Padding(22),ColumnCount=1,RowCount=7};
            layout.ColumnStyles.Add(new ColumnStyle(SizeType.Percent,100));
            // Six fixed rows hold the header, password label, password box, repeat label, repeat
            // box and buttons; the seventh row takes the remaining height for the status label.
            foreach(var h in new[]{120,30,42,30,42,120})layout.RowStyles.Add(new RowStyle(SizeType.Absolute,h));
            layout.RowStyles.Add(new RowStyle(SizeType.Percent,100));Controls.Add(layout);
            layout.Controls.Add(new Label{Dock=DockStyle.Fill,Text="پشتیبان رمزدار برای انتقال رایانه و تعویض ویندوز\nرمز را جدا نگه دارید؛ پشتیبان‌های جدید با کلید خصوصی پشتیبانی هم قابل بازیابی‌اند.\nپشتیبان خودکار را روی حافظه جدا تنظیم کنید؛ نسخه‌ها خودکار حذف نمی‌شوند.",BackColor=AccountUi.Navy,ForeColor=Color.White,Padding=new Padding(10)});
            layout.Controls.Add(new Label{Text="رمز پشتیبان — حداقل ۱۲ نویسه",Dock=DockStyle.Fill});
            // Left-to-right input inside the right-to-left form, so typed password characters
            // appear in the order they are entered.
            var password=new TextBox{Dock=DockStyle.Fill,UseSystemPasswordChar=true,MaxLength=1024,RightToLeft=RightToLeft.No};layout.Controls.Add(password);
            layout.Controls.Add(new Label{Text="تکرار رمز — فقط هنگام ساخت پشتیبان",Dock=DockStyle.Fill});
            var repeat=new TextBox{Dock=DockStyle.Fill,UseSystemPasswordChar=true,MaxLength=1024,RightToLeft=RightToLeft.No};layout.Controls.Add(repeat);
            var actions=new FlowLayoutPanel{Dock=DockStyle.Fill};
            var export=AccountUi.Button("ساخت پشتیبان رمزدار",Color.SeaGreen);export.Enabled=!recovery;
            var restore=AccountUi.Button("بازیابی پشتیبان",null);
            actions.Controls.Add(export);actions.Controls.Add(restore);
            var automatic=AccountUi.Button("تنظیم پشتیبان خودکار",Color.SeaGreen);automatic.Enabled=!recovery;actions.Controls.Add(automatic);
            layout.Controls.Add(actions);
            var status=new Label{Dock=DockStyle.Fill,Text="پسوند فایل پشتیبان: .karenbackup"};layout.Controls.Add(status);
            // All three click handlers capture busy; while it is set, FormClosing is cancelled so
            // the form cannot close during an awaited background task.
            bool busy=false;FormClosing+=delegate(object s,FormClosingEventArgs e){if(busy)e.Cancel=true;};
            export.Click+=async delegate
            {
                try
                {
                    Licensing.Demand();AppSecurity.RequireAdmin();
                    // SecureBackup.Password checks the password before the repeat comparison and
                    // before any dialog opens; whatever it throws is shown in the status label.
                    SecureBackup.Password(password.Text);
                    if(password.Text!=repeat.Text)throw new InvalidOperationException("تکرار رمز مطابقت ندارد.");
                    using(var dialog=new SaveFileDialog{Filter="Obledex encrypted backup|*.karenbackup",RestoreDirectory=true,
                        FileName="Obledex-"+DateTime.Now.ToString("yyyyMMdd-HHmm")+".karenbackup"})
                    {
                        if(dialog.ShowDialog(this)!=DialogResult.OK)return;
                        // The password and path are copied into locals before the await, so the
                        // background task never reads the text boxes or dialog off the UI thread.
                        string secret=password.Text;string path=dialog.FileName;busy=true;export.Enabled=restore.Enabled=automatic.Enabled=false;
                        status.Text="در حال تهیه پشتیبان رمزدار…";
                        await Task.Run(delegate{SecureBackup.Export(Path.Combine(Application.StartupPath,"billiard.db"),path,secret);});
                        // The fields are cleared only after success; on failure the typed password
                        // stays so the user can retry.
                        password.Clear();repeat.Clear();
                        // A failed export jumps past this line to the catch, so this message
                        // appears only when Export returned normally.
                        status.Text="پشتیبان ساخته شد. فایل و رمز آن را خارج از این رایانه در جای امن نگه دارید.";
                    }
                }
                catch(Exception ex){status.Text="پشتیبان ساخته نشد: "+ex.Message;}
                finally{busy=false;export.Enabled=automatic.Enabled=!recovery;restore.Enabled=true;}
            };
            automatic.Click+=async delegate
            {
                try
                {
                    Licensing.Demand();AppSecurity.RequireAdmin();
                    SecureBackup.Password(password.Text);
                    if(password.Text!=repeat.Text)throw new InvalidOperationException("تکرار رمز مطابقت ندارد.");
                    // Refuses to configure while an automatic backup reports Busy, before any
                    // dialog is shown.
                    if(AutomaticBackup.Busy)throw new InvalidOperationException("پشتیبان خودکار در حال اجراست؛ کمی صبر کنید.");
                    using(var dialog=new FolderBrowserDialog{Description="مسیر پشتیبان روی حافظه جدا، دیسک دیگر یا پوشه شبکه را انتخاب کنید. رمز را جداگانه نگه دارید."})
                    {
                        if(dialog.ShowDialog(this)!=DialogResult.OK)return;
                        string secret=password.Text;string folder=dialog.SelectedPath;busy=true;
                        export.Enabled=restore.Enabled=automatic.Enabled=false;status.Text="در حال ساخت اولین پشتیبان و ذخیره تنظیمات…";
                        // The database path, chosen folder and password go to
                        // AutomaticBackup.Configure on the thread pool; the status text that
                        // follows assumes this call also made the first backup.
                        await Task.Run(delegate{AutomaticBackup.Configure(Path.Combine(Application.StartupPath,"billiard.db"),folder,secret);});
                        password.Clear();repeat.Clear();
                        status.Text="پشتیبان خودکار فعال شد: هنگام اجرای برنامه هر ۱۵ دقیقه. رمز را خارج از رایانه نگه دارید. نسخه‌ها حذف نمی‌شوند؛ فضای مسیر را کنترل کنید.";
                    }
                }
                catch(Exception ex){status.Text="تنظیم نشد: "+ex.Message;}
                finally{busy=false;export.Enabled=automatic.Enabled=!recovery;restore.Enabled=true;}
            };
            restore.Click+=async delegate
            {
                try
                {
                    // Outside recovery, restore requires the licence and admin checks, and also
                    // requires that no work is open.
                    if(!recovery)
                    {
                        Licensing.Demand();AppSecurity.RequireAdmin();
                        using(var connection=new SQLiteConnection("Data Source="+Path.Combine(Application.StartupPath,"billiard.db")+";Version=3;"))
                        {
                            connection.Open();
                            // The query adds active games (status 1) to all cafe_orders rows; for
                            // example 1 open game plus 0 orders gives 1, which blocks the restore.
                            using(var open=new SQLiteCommand("SELECT (SELECT count(*) FROM games WHERE status=1)+(SELECT count(*) FROM cafe_orders)",connection))
                                if(Convert.ToInt32(open.ExecuteScalar())>0)throw new InvalidOperationException("ابتدا بازی‌ها و سفارش‌های باز را ببندید.");
                        }
                    }
                    // Unlike export, restore does not compare the repeat box, so only the password
                    // field is needed.
                    SecureBackup.Password(password.Text);
                    using(var dialog=new OpenFileDialog{Filter="Obledex encrypted backup|*.karenbackup",RestoreDirectory=true})
                    {
                        if(dialog.ShowDialog(this)!=DialogResult.OK)return;
                        // Any answer other than Yes returns before busy is set, so nothing has
                        // been changed yet.
                        if(MessageBox.Show(this,"اطلاعات فعلی با محتوای پشتیبان جایگزین می‌شود؛ تغییرات بعد از تاریخ پشتیبان در نسخه بازیابی‌شده نیست. یک کپی از فایل فعلی حفظ می‌شود. ادامه می‌دهید؟","تأیید بازیابی",MessageBoxButtons.YesNo,MessageBoxIcon.Warning)!=DialogResult.Yes)return;
                        string secret=password.Text;string path=dialog.FileName;busy=true;export.Enabled=restore.Enabled=automatic.Enabled=false;
                        status.Text="در حال بررسی رمز و سلامت پشتیبان…";
                        // This check runs after busy is set and the buttons are disabled; the
                        // throw still reaches finally, which clears busy and re-enables them.
                        if(AutomaticBackup.Busy)throw new InvalidOperationException("پشتیبان خودکار در حال اجراست؛ کمی صبر کنید.");
                        // Restoring is reset only in the catch; after a successful restore it
                        // stays true while the form closes.
                        SecureBackup.Restoring=true;
                        await Task.Run(delegate{SecureBackup.Restore(path,Path.Combine(Application.StartupPath,"billiard.db"),secret);});
                        // busy must be cleared before Close, otherwise the FormClosing handler
                        // would cancel the close.
                        password.Clear();repeat.Clear();busy=false;
                        MessageBox.Show(this,"بازیابی انجام شد. برنامه را دوباره اجرا کنید.");
                        // Outside recovery the whole application exits after the restore; in
                        // recovery the caller receives DialogResult.OK.
                        DialogResult=DialogResult.OK;Close();if(!recovery)Application.Exit();
                    }
                }
                catch(Exception ex){SecureBackup.Restoring=false;status.Text="بازیابی انجام نشد: "+ex.Message;}
                finally{busy=false;if(!IsDisposed){export.Enabled=automatic.Enabled=!recovery;restore.Enabled=true;}}
            };
        }
    }
}
