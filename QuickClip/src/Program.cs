using System;
using System.IO;
using System.Windows.Forms;
using System.Threading;


using Welnovio.Logging.ExceptionLogger;

namespace QuickClip
{
    static class Program
    {
        /// <summary>
        /// The main entry point for the application.
        /// </summary>
        [STAThread]
        static void Main()
        {
            // Set to true only when this process created the named mutex, meaning no other
            // instance holds it.
            bool created;

            //Prevent multiple instances from starting
            Mutex mutex = new Mutex(true, "mux_" + Application.ProductName.ToLower(), out created);
            // Mono's named mutexes are not seen by other processes; a lock on a file is.
            FileStream lockFile = new FileStream(Path.Combine(Path.GetTempPath(), "mux_" + Application.ProductName.ToLower()), FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.ReadWrite);
            try { lockFile.Lock(0, 1); } catch (IOException) { created = false; }

            if (!created)
            {
                MessageBox.Show(Translator.GetString("mbRunning"), Translator.GetString("mbRunningTitle"), MessageBoxButtons.OK, MessageBoxIcon.Warning);
            }
            else
            {
                Application.ThreadException +=new ThreadExceptionEventHandler(Application_ThreadException);
                ExSettings.Database.LogToDatabase = false;
                ExSettings.Email.ShowEmailbutton = false;
                ExSettings.EventLog.LogToEventLog = true;
                ExSettings.Export.ShowExportbutton = true;
                ExSettings.HTTP.LogToWeb = false;
                ExSettings.Print.ShowPreview = true;
                ExSettings.Viewer.ShowViewer = true;
                


                Connector.BaseURL= RegistryHelper.GetString("url", "http://clipserver.example/");
                Application.EnableVisualStyles();
                Application.SetCompatibleTextRenderingDefault(false);
                // The form is created but not passed to Run, which would show it; the message loop
                // ends when the form has really closed (Ctrl+close or Application.Exit).
                MainForm frm = new MainForm();
                frm.FormClosed += delegate { Application.ExitThread(); };
                Application.Run();
                // The form was never shown when the sign-in was cancelled, so Application.Exit
                // left it, with its tray icon, undisposed.
                frm.Dispose();
            }
            // Keeps the mutex alive until Main returns; otherwise it could be collected and a
            // second instance allowed to start.
            GC.KeepAlive(mutex);
            GC.KeepAlive(lockFile);
        }


        /// <summary>
        /// Unhandled UI-thread exceptions are logged here instead of ending the process.
        /// </summary>
        static void Application_ThreadException(object sender, ThreadExceptionEventArgs e)
        {
            ExceptionHandler exh = new ExceptionHandler(e.Exception);
            exh.Log(null);

        }
    }
}
