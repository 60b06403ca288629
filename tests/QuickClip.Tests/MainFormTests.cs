/*
 * Drives MainForm against a clip server with the user demo:secret started by SignedIn. The helper
 * saves a tree with one group and one item to that server and remembers a credential. It then
 * builds the form while a timer cancels any modal prompt, and hands the form to each test. Keys go
 * through Control.OnKeyDown, so the form handles them as if typed.
 */
using System;
using System.Reflection;
using System.Windows.Forms;
using Xunit;

namespace QuickClip.Tests
{
    public class MainFormTests
    {
        /// <summary>
        /// A form signed in with a remembered credential, its tree holding Mail with Signature.
        /// </summary>
        private static void WithSignedInForm(Action<MainForm> use)
        {
            // The server process lives until use returns; disposing the session kills it.
            using (SignedIn session = new SignedIn())
            {
                ClipGroup root = ConnectorTests.Load();
                ConnectorTests.AddItem(ConnectorTests.AddGroup(root, "Mail"), "Signature", "Regards");
                // Saving before the form is built is what lets the form's own load find Mail and
                // Signature on the server.
                root.Save(true, true);
                CredentialTests.WithoutStoredCredential("QuickClip", delegate
                {
                    // The final true remembers the credential, which the first test expects the
                    // constructor to use without prompting.
                    CredentialTests.SignIn("QuickClip", "demo", "secret", true);
                    // a prompt would be cancelled, and leave the form without a tree
                    Timer guard = Dialogs.Answer(dialog => dialog.DialogResult = DialogResult.Cancel);
                    using (MainForm form = new MainForm())
                    {
                        // Disposed as soon as the constructor returns, so this guard cannot answer
                        // a dialog the test itself raises later.
                        guard.Dispose();
                        use(form);
                    }
                });
            }
        }

        /// <summary>
        /// A key as the form sees it first (KeyPreview).
        /// </summary>
        private static void Press(Form form, Keys keys)
        {
            // OnKeyDown is protected, so reflection calls it on the form directly, as KeyPreview
            // would deliver a key before the focused control.
            typeof(Control).GetMethod("OnKeyDown", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(form, new object[] { new KeyEventArgs(keys) });
        }

        [Fact]
        public void ARememberedCredentialSignsInWithoutAPromptAndLoadsTheTree()
        {
            WithSignedInForm(form =>
            {
                Assert.Equal("QuickClip", form.Root.Name);
                ClipGroup mail = Assert.Single(form.Root.ChildNodes);
                Assert.Equal("Regards", Assert.Single(mail.Items).Content);
            });
        }

        [Fact]
        public void CtrlSSavesTheTextBeingTypedAndCancelBeforeCtrlLKeepsTheChanges()
        {
            WithSignedInForm(form =>
            {
                form.Show();
                TreeView tree = (TreeView)form.Controls.Find("groupNodes", true)[0];
                // Root, then Mail, then Signature: three levels down selects the item whose
                // content the text box shows.
                tree.SelectedNode = tree.Nodes[0].Nodes[0].Nodes[0];
                TextBox text = (TextBox)form.Controls.Find("contentView", true)[0];
                // With focus in the text box, Ctrl+S has to pick up the typed text, not just what
                // the model already holds.
                text.Focus();
                text.Text = "Best regards";
                Press(form, Keys.Control | Keys.S);
                // Reloading from the server shows the new content was saved, not only held by the
                // form.
                Assert.Equal("Best regards", Assert.Single(Assert.Single(ConnectorTests.Load().ChildNodes).Items).Content);

                ClipGroup unsaved = form.Root;
                ConnectorTests.AddGroup(unsaved, "Unsaved");
                bool prompted = false;
                Timer prompt = null;
                // Cancelling the question Ctrl+L raises also arms a second timer that would fill a
                // sign-in dialog, so prompted shows whether a login appeared.
                Timer question = Dialogs.Answer(box =>
                {
                    box.DialogResult = DialogResult.Cancel;
                    prompt = Dialogs.Answer(dialog => { prompted = true; CredentialTests.Type(dialog, "demo", "secret", false); });
                });
                Press(form, Keys.Control | Keys.L);
                question.Dispose();
                prompt.Dispose();
                Assert.False(prompted);
                // The same root object, still dirty, means cancelling kept the unsaved Unsaved
                // group rather than reloading.
                Assert.Same(unsaved, form.Root);
                Assert.True(unsaved.ChildNodes.HasDirtyEntries);
            });
        }
    }
}
