using System;
using System.Drawing;
using System.Runtime.InteropServices;
using System.Security;
using System.Security.Cryptography;
using System.Text;
using System.Windows.Forms;
using Interop.SecureHandles;
using Microsoft.Win32;

namespace Welnovio.Security
{
    /// <summary>
    /// Asks for a user name and password in a modal dialog. A credential can be remembered per
    /// TargetName in the library's own store under HKEY_CURRENT_USER\Software\Welnovio.nl, with
    /// the password protected for the current user.
    /// </summary>
    public class PromptForCredential : IDisposable
    {
        private const string StorePath = @"Software\Welnovio.nl\Credentials\";

        // wiped by Dispose, and replaced (and the old one wiped) by every new entry.
        private readonly SecureStringHolder m_password = new SecureStringHolder();

        public string TargetName { get; set; }

        /// <summary>
        /// The dialog offers no certificates, so there is nothing to exclude.
        /// </summary>
        public bool ExcludeCertificates { get; set; }

        /// <summary>
        /// Stores a credential only when ConfirmCredentials is called, not when the dialog closes.
        /// </summary>
        public bool ExpectConfirmation { get; set; }

        public bool GenericCredentials { get; set; }

        /// <summary>
        /// Shows the dialog even when a credential is stored for TargetName.
        /// </summary>
        public bool AlwaysShowUI { get; set; }

        /// <summary>
        /// Offers to remember the password; without it nothing is stored.
        /// </summary>
        public bool Persist { get; set; }

        public string UserName { get; private set; }

        public SecureString Password
        {
            get { return m_password.GetHandle(); }
        }

        public bool SaveChecked { get; private set; }

        private CredentialType Type
        {
            get { return GenericCredentials ? CredentialType.Generic : CredentialType.DomainPassword; }
        }

        public DialogResult ShowDialog(IWin32Window owner)
        {
            if (ReadStored() && !AlwaysShowUI)
                return DialogResult.OK;

            using (Form dialog = new Form())
            {
                dialog.Text = string.Format(Strings.Get("Caption"), TargetName);
                dialog.FormBorderStyle = FormBorderStyle.FixedDialog;
                dialog.MaximizeBox = false;
                dialog.MinimizeBox = false;
                dialog.StartPosition = FormStartPosition.CenterScreen;
                dialog.ClientSize = new Size(320, 170);

                AddLabel(dialog, string.Format(Strings.Get("Message"), TargetName), 12, 296);
                AddLabel(dialog, Strings.Get("UserName"), 44, 96);
                TextBox userBox = AddTextBox(dialog, UserName, 40);
                AddLabel(dialog, Strings.Get("Password"), 74, 96);
                TextBox passwordBox = AddTextBox(dialog, "", 70);
                passwordBox.UseSystemPasswordChar = true;

                CheckBox rememberBox = new CheckBox();
                rememberBox.Text = Strings.Get("Remember");
                rememberBox.Checked = SaveChecked;
                rememberBox.Visible = Persist;
                rememberBox.SetBounds(110, 100, 200, 22);
                dialog.Controls.Add(rememberBox);

                dialog.AcceptButton = AddButton(dialog, Strings.Get("OK"), DialogResult.OK, 152);
                dialog.CancelButton = AddButton(dialog, Strings.Get("Cancel"), DialogResult.Cancel, 236);
                dialog.ActiveControl = string.IsNullOrEmpty(UserName) ? userBox : passwordBox;

                if (dialog.ShowDialog(owner) != DialogResult.OK)
                    return DialogResult.Cancel;

                UserName = userBox.Text;
                SecureString password = new SecureString();
                foreach (char c in passwordBox.Text)
                    password.AppendChar(c);
                password.MakeReadOnly();
                m_password.reset(password);
                SaveChecked = Persist && rememberBox.Checked;
            }

            if (!ExpectConfirmation && SaveChecked)
                Store();
            return DialogResult.OK;
        }

        /// <summary>
        /// Stores the credential of the last ShowDialog when its save box was checked; called once
        /// the credential has proven right.
        /// </summary>
        public void ConfirmCredentials()
        {
            if (SaveChecked)
                Store();
        }

        private static void AddLabel(Form dialog, string text, int top, int width)
        {
            Label label = new Label();
            label.Text = text;
            label.SetBounds(12, top + 3, width, 20);
            dialog.Controls.Add(label);
        }

        private static TextBox AddTextBox(Form dialog, string text, int top)
        {
            TextBox box = new TextBox();
            box.Text = text;
            box.SetBounds(110, top, 198, 22);
            dialog.Controls.Add(box);
            return box;
        }

        private static Button AddButton(Form dialog, string text, DialogResult result, int left)
        {
            Button button = new Button();
            button.Text = text;
            button.DialogResult = result;
            button.SetBounds(left, 134, 72, 26);
            dialog.Controls.Add(button);
            return button;
        }

        /// <summary>
        /// Takes the stored credential for TargetName, when there is one of the requested type.
        /// </summary>
        private bool ReadStored()
        {
            using (RegistryKey key = Registry.CurrentUser.OpenSubKey(StorePath + TargetName))
            {
                if (key == null || (int)key.GetValue("Type", (int)CredentialType.None) != (int)Type)
                    return false;

                byte[] plain = ProtectedData.Unprotect((byte[])key.GetValue("Password"), null, DataProtectionScope.CurrentUser);
                char[] chars = Encoding.Unicode.GetChars(plain);
                SecureString password = new SecureString();
                foreach (char c in chars)
                    password.AppendChar(c);
                password.MakeReadOnly();
                Array.Clear(plain, 0, plain.Length);
                Array.Clear(chars, 0, chars.Length);

                m_password.reset(password);
                UserName = (string)key.GetValue("UserName");
                SaveChecked = true;
                return true;
            }
        }

        private void Store()
        {
            byte[] plain = new byte[Password.Length * 2];
            IntPtr bstr = Marshal.SecureStringToBSTR(Password);
            byte[] secret;
            try
            {
                Marshal.Copy(bstr, plain, 0, plain.Length);
                secret = ProtectedData.Protect(plain, null, DataProtectionScope.CurrentUser);
            }
            finally
            {
                Marshal.ZeroFreeBSTR(bstr);
                Array.Clear(plain, 0, plain.Length);
            }

            using (RegistryKey key = Registry.CurrentUser.CreateSubKey(StorePath + TargetName))
            {
                key.SetValue("Type", (int)Type);
                key.SetValue("UserName", UserName);
                key.SetValue("Password", secret);
            }
        }

        public void Dispose()
        {
            m_password.Dispose();
        }
    }
}
