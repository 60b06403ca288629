using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Windows.Forms;
using QuickClip;
using Xunit;

// Connector is static and the dialogs share one display: one test at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace QuickClip.Tests
{
    /// <summary>
    /// The clip server stand-in in a process of its own, on a free localhost port.
    /// </summary>
    public sealed class ClipServerProcess : IDisposable
    {
        private readonly Process m_process;

        public string BaseURL { get; private set; }

        public ClipServerProcess(string options)
        {
            TcpListener probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            int port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            BaseURL = "http://localhost:" + port + "/";
            string exe = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "ClipServer.exe");
            ProcessStartInfo info = new ProcessStartInfo("mono", "\"" + exe + "\" --port " + port + " " + options);
            info.UseShellExecute = false;
            info.RedirectStandardOutput = true;
            m_process = Process.Start(info);
            m_process.StandardOutput.ReadLine();
        }

        public void Dispose()
        {
            m_process.Kill();
            m_process.Dispose();
        }
    }

    /// <summary>
    /// A server with the user demo:secret that Connector is pointed at and signed in to, with a
    /// StatusChange subscriber as MainForm has one.
    /// </summary>
    public sealed class SignedIn : IDisposable
    {
        public readonly ClipServerProcess Server = new ClipServerProcess("--user demo:secret");

        static SignedIn()
        {
            Connector.StatusChange += delegate { };
        }

        public SignedIn()
        {
            Connector.BaseURL = Server.BaseURL;
            // an error box closes, and the login fails the test instead of waiting
            Timer guard = Dialogs.Answer(box => box.DialogResult = DialogResult.OK);
            bool signedIn = Connector.Login("demo", Secure("secret"));
            guard.Dispose();
            Assert.True(signedIn);
        }

        public static System.Security.SecureString Secure(string text)
        {
            System.Security.SecureString secure = new System.Security.SecureString();
            foreach (char c in text)
                secure.AppendChar(c);
            return secure;
        }

        public void Dispose()
        {
            Server.Dispose();
        }
    }

    /// <summary>
    /// Answers the next modal dialog from a timer, which the dialog's own message loop runs.
    /// </summary>
    public static class Dialogs
    {
        public static Timer Answer(Action<Form> answer)
        {
            Timer timer = new Timer();
            timer.Interval = 100;
            timer.Tick += delegate
            {
                foreach (Form form in Application.OpenForms)
                {
                    if (form.Modal)
                    {
                        timer.Stop();
                        answer(form);
                        return;
                    }
                }
            };
            timer.Start();
            return timer;
        }
    }
}
