/*
 * Tests the remembered-credential path of PromptForCredential with the settings MainForm.DoLogin
 * uses. The test works on a target name of its own under the library's registry store. It answers
 * the modal dialog through Dialogs.Answer by filling in the boxes, and deletes the stored key at
 * the end. The order of calls matters: with ExpectConfirmation set, ShowDialog alone stores
 * nothing, so a credential is reused without the dialog only after ConfirmCredentials has written
 * it.
 */
using System;
using System.Linq;
using System.Windows.Forms;
using Microsoft.Win32;
using Welnovio.Security;
using Xunit;

namespace QuickClip.Tests
{
    public class CredentialTests
    {
        /// <summary>
        /// A prompt set up as MainForm.DoLogin sets it up.
        /// </summary>
        internal static PromptForCredential Prompt(string target, bool alwaysShowUI)
        {
            PromptForCredential prompt = new PromptForCredential();
            prompt.TargetName = target;
            prompt.ExcludeCertificates = true;
            // With ExpectConfirmation set, ShowDialog never stores anything; only
            // ConfirmCredentials writes the credential.
            prompt.ExpectConfirmation = true;
            prompt.GenericCredentials = true;
            prompt.AlwaysShowUI = alwaysShowUI;
            // Persist makes the remember box visible; without it SaveChecked stays false whatever
            // is checked.
            prompt.Persist = true;
            return prompt;
        }

        internal static void Type(Form dialog, string user, string password, bool remember)
        {
            // The prompt adds the user box before the password box, and Controls keeps the order
            // in which they were added, so index 0 is the user name and index 1 the password.
            TextBox[] boxes = dialog.Controls.OfType<TextBox>().ToArray();
            boxes[0].Text = user;
            boxes[1].Text = password;
            dialog.Controls.OfType<CheckBox>().Single().Checked = remember;
            // Setting DialogResult on a modal form closes it, so the prompt's ShowDialog goes on
            // with these values.
            dialog.DialogResult = DialogResult.OK;
        }

        /// <summary>
        /// Shows the dialog, types into it and, when confirm, confirms as DoLogin does after a
        /// good login.
        /// </summary>
        internal static void SignIn(string target, string user, string password, bool confirm)
        {
            // AlwaysShowUI makes the dialog appear even when a credential is stored, so the values
            // typed in are the ones checked.
            using (PromptForCredential prompt = Prompt(target, true))
            {
                Dialogs.Answer(dialog => Type(dialog, user, password, true));
                Assert.Equal(DialogResult.OK, prompt.ShowDialog(null));
                Assert.Equal(user, prompt.UserName);
                Assert.Equal(password, Connector.DecodeSecurePassword(prompt.Password));
                // The remember box is always checked here and Persist is set, so SaveChecked is
                // true and only confirm decides whether anything is stored.
                if (confirm && prompt.SaveChecked)
                    prompt.ConfirmCredentials();
            }
        }

        internal static void Forget(string target)
        {
            // With false, a missing key is no error, so Forget also works for a target that was
            // never stored.
            Registry.CurrentUser.DeleteSubKeyTree(StorePath + target, false);
        }

        /// <summary>
        /// Must match PromptForCredential's private StorePath, or the tests would look in another
        /// key.
        /// </summary>
        private const string StorePath = @"Software\Welnovio.nl\Credentials\";

        /// <summary>
        /// Runs test with no credential stored for target, and puts back the one that was.
        /// </summary>
        internal static void WithoutStoredCredential(string target, Action test)
        {
            RegistryKey key = Registry.CurrentUser.OpenSubKey(StorePath + target);
            // The values are read before Forget deletes the key. Only the key's own values are
            // kept, which covers everything Store writes.
            string[] names = key == null ? new string[0] : key.GetValueNames();
            object[] values = names.Select(name => key.GetValue(name)).ToArray();
            Forget(target);
            try
            {
                test();
            }
            finally
            {
                Forget(target);
                if (key != null)
                {
                    using (RegistryKey restored = Registry.CurrentUser.CreateSubKey(StorePath + target))
                    {
                        // SetValue picks the registry kind from each object's type, so the int
                        // Type, the string UserName and the byte array Password are written back
                        // with the kinds they had.
                        for (int i = 0; i < names.Length; i++)
                            restored.SetValue(names[i], values[i]);
                    }
                }
            }
        }

        [Fact]
        public void OnlyAConfirmedCredentialIsReusedWithoutTheDialog()
        {
            // A target name of its own keeps the test from reading or overwriting a credential
            // that is really stored.
            string target = "QuickClip.Tests." + Guid.NewGuid().ToString("N");
            try
            {
                // Not confirmed, so nothing is stored and the next prompt must show the dialog;
                // cancelling it makes ShowDialog return Cancel.
                SignIn(target, "demo", "wrong", false);
                using (PromptForCredential prompt = Prompt(target, false))
                {
                    Dialogs.Answer(dialog => dialog.DialogResult = DialogResult.Cancel);
                    Assert.Equal(DialogResult.Cancel, prompt.ShowDialog(null));
                }

                // Confirmed this time, so Store writes the credential under the target.
                SignIn(target, "demo", "secret", true);
                using (PromptForCredential prompt = Prompt(target, false))
                {
                    // a dialog would be cancelled, and fail the test
                    Timer guard = Dialogs.Answer(dialog => dialog.DialogResult = DialogResult.Cancel);
                    // ReadStored finds a credential of the requested type and AlwaysShowUI is off,
                    // so ShowDialog returns OK at once with the stored user name and password.
                    Assert.Equal(DialogResult.OK, prompt.ShowDialog(null));
                    guard.Dispose();
                    Assert.Equal("demo", prompt.UserName);
                    Assert.Equal("secret", Connector.DecodeSecurePassword(prompt.Password));
                }
            }
            finally
            {
                // The stored key is removed even when an assertion fails.
                Forget(target);
            }
        }
    }
}
