// Stand-in for the maker's exception logger (Welnovio.Logging.ExceptionLogger), which is not
// here: it keeps the settings QuickClip sets, writes an exception to the event log and shows it in
// a viewer that can export it. The database, e-mail, web and print settings do nothing.
using System;
using System.Diagnostics;
using System.IO;
using System.Text;
using System.Windows.Forms;

namespace Welnovio.Logging.ExceptionLogger
{
    public static class ExSettings
    {
        public static class Database { public static bool LogToDatabase; }
        public static class Email { public static bool ShowEmailbutton; }
        public static class EventLog { public static bool LogToEventLog; }
        public static class Export { public static bool ShowExportbutton; }
        public static class HTTP { public static bool LogToWeb; }
        public static class Print { public static bool ShowPreview; }
        public static class Viewer { public static bool ShowViewer; }
    }

    public class ExceptionHandler
    {
        private readonly Exception m_exception;

        public ExceptionHandler(Exception exception)
        {
            m_exception = exception;
        }

        /// <summary>
        /// Logs the exception as the settings say; the viewer is owned by owner, which may be null.
        /// </summary>
        public void Log(IWin32Window owner)
        {
            string text = Describe();
            if (ExSettings.EventLog.LogToEventLog)
            {
                string source = Application.ProductName;
                if (!System.Diagnostics.EventLog.SourceExists(source))
                    System.Diagnostics.EventLog.CreateEventSource(source, "Application");
                System.Diagnostics.EventLog.WriteEntry(source, text, EventLogEntryType.Error);
            }
            if (ExSettings.Viewer.ShowViewer)
                ShowViewer(owner, text);
        }

        private string Describe()
        {
            StringBuilder text = new StringBuilder();
            for (Exception ex = m_exception; ex != null; ex = ex.InnerException)
            {
                text.AppendLine(ex.GetType().FullName + ": " + ex.Message);
                text.AppendLine(ex.StackTrace);
                text.AppendLine();
            }
            return text.ToString();
        }

        private static void ShowViewer(IWin32Window owner, string text)
        {
            using (Form viewer = new Form())
            {
                viewer.Text = Application.ProductName + " - " + "Exception";
                viewer.ClientSize = new System.Drawing.Size(520, 320);
                TextBox box = new TextBox();
                box.Multiline = true;
                box.ReadOnly = true;
                box.ScrollBars = ScrollBars.Both;
                box.Dock = DockStyle.Fill;
                box.Text = text;
                FlowLayoutPanel buttons = new FlowLayoutPanel();
                buttons.Dock = DockStyle.Bottom;
                buttons.FlowDirection = FlowDirection.RightToLeft;
                buttons.Height = 34;
                Button close = new Button();
                close.Text = "Close";
                close.DialogResult = DialogResult.OK;
                buttons.Controls.Add(close);
                if (ExSettings.Export.ShowExportbutton)
                {
                    Button export = new Button();
                    export.Text = "Export...";
                    export.Click += delegate
                    {
                        using (SaveFileDialog dialog = new SaveFileDialog())
                        {
                            dialog.FileName = "exception.txt";
                            if (dialog.ShowDialog(viewer) == DialogResult.OK)
                                File.WriteAllText(dialog.FileName, text);
                        }
                    };
                    buttons.Controls.Add(export);
                }
                viewer.Controls.Add(box);
                viewer.Controls.Add(buttons);
                viewer.AcceptButton = close;
                viewer.ShowDialog(owner);
            }
        }
    }
}
