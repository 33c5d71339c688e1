/*
 * Starts the program only when no other instance in the same Windows session holds the named
 * mutex. It then passes a fixed chain of gates: database schema and backup protection, licence
 * setup and check, first-administrator setup, and login. Any gate that fails shows a message or
 * dialog and returns, which ends the process. While the program runs, a 30-second WinForms timer
 * re-checks the licence. During an activation prompt it disables every enabled open form, and it
 * exits the application if the licence is still invalid afterwards.
 */
using System;
using System.IO.Ports;
using System.Windows.Forms;
using System.Threading;
using System.Windows.Forms.DataVisualization.Charting;
using System.Collections.Generic;
using Obledex.Storage;
using MD.PersianDateTime;


namespace billiard
{
    static class Program
    {
        [STAThread]
        static void Main(string[] args)
        {
            // When the arguments trigger an online-services action and it returns true, the
            // process ends before the single-instance check or any UI.
            if (OnlineServices.ApplyIfRequested(args))
                return;

            // فقط یک نمونه اجرا شود
            bool firstInstance;

            // The mutex is requested already owned, and the "Local\" prefix scopes it to the
            // session; firstInstance is false when another process there created it first.
            using (Mutex mutex = new Mutex(
                true,
                "Local\\Billiard.Management.v1",
                out firstInstance))
            {
                if (!firstInstance)
                {
                    MessageBox.Show("نرم‌افزار در حال اجرا است.");
                    return;
                }

                try
                {
                    Run();
                }
                finally
                {
                    // This is reached only on the first-instance path, because the second instance
                    // returns before the try; the owning Main thread releases the mutex before it
                    // is disposed.
                    mutex.ReleaseMutex();
                }
            }
        }
        private static void Run()
        {
            Application.EnableVisualStyles();

            Application.SetCompatibleTextRenderingDefault(false);
            // Every connection string uses the relative path "billiard.db", so pinning the working
            // folder to the executable's folder makes it resolve there however the program was
            // launched.
            Environment.CurrentDirectory = Application.StartupPath;

            try
            {
                AppDatabase.EnsureSchema("Data Source=billiard.db;Version=3;");
                Obledex.Storage.DatabaseVault.ProtectLocalBackups("billiard.db");
            }
            catch (Exception exception)
            {
                // After the recovery dialog closes, the method returns in every case, so the
                // program ends even if a restore was done and must be started again.
                MessageBox.Show("دیتابیس باز نشد. فایل‌ها را حذف نکنید.\n"+
                                exception.Message);
                using (DatabaseBackupForm recovery = new DatabaseBackupForm(true))
                    recovery.ShowDialog();
                return;
            }

            try
            { Licensing.Initialize("Data Source=billiard.db;Version=3;"); }
            catch (Exception exception)
            {
                MessageBox.Show("آماده‌سازی مجوز انجام نشد:\n" + exception.Message);
                return;
            }
            // Activation is offered once; a second failed check ends the program before setup or
            // login.
            if (!Licensing.Check())
            {
                using (ActivationForm activation = new ActivationForm())
                    activation.ShowDialog();
                if (!Licensing.Check()) return;
            }

            if (UserManagement.NeedsSetup("Data Source=billiard.db;Version=3;"))
            {
                // Any result other than OK, including closing the window, ends the program without
                // creating an administrator.
                using (SetupAdminForm setup = new SetupAdminForm())
                    if (setup.ShowDialog() != DialogResult.OK) return;
            }

            // A WinForms timer ticks only while a message loop runs, which here means the modal
            // login dialog and later Application.Run.
            System.Windows.Forms.Timer licenseTimer = new System.Windows.Forms.Timer();
            licenseTimer.Interval = 30000;
            using (licenseTimer)
            {
                // ShowDialog pumps messages, so the timer keeps ticking while the activation form
                // is open; without this flag each tick would open another activation form.
                bool prompting = false;
                licenseTimer.Tick += delegate
                {
                    if (SecureBackup.Restoring || prompting || Licensing.Check())
                        return;
                    prompting = true;
                    List<Form> disabled = new List<Form>();
                    // Only forms that were enabled are recorded, so forms already disabled for
                    // other reasons stay disabled after the prompt.
                    foreach (Form openForm in Application.OpenForms)
                        if (openForm.Enabled)
                        {
                            disabled.Add(openForm);
                            openForm.Enabled = false;
                        }
                    using (ActivationForm activation = new ActivationForm())
                        activation.ShowDialog();
                    if (Licensing.Check())
                    {
                        foreach (Form openForm in disabled)
                            if (!openForm.IsDisposed) openForm.Enabled = true;
                        prompting = false;
                    }
                    else
                        Application.Exit();
                };
                licenseTimer.Start();

            using (frmLogin login = new frmLogin())
            {
                if (login.ShowDialog() == DialogResult.OK)
                {
                    // The access level is stored before the main form is constructed.
                    CurrentUser.AccessLevel = login.UserAccessLevel;
                    Form1 form = new Form1();
                    if (!Licensing.Check())
                    {
                        using (ActivationForm activation = new ActivationForm())
                            activation.ShowDialog();
                        if (!Licensing.Check()) return;
                    }
                    AutomaticBackup.Attach(form, null);
                    // Blocks until the main form closes; the using blocks then dispose the login
                    // form and timer, and Main releases the mutex.
                    Application.Run(form);
                }
            }
            }
        }
    }
}
