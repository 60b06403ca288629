using System.Windows.Forms;
using Xunit;

namespace QuickClip.Tests
{
    public class MainFormTests
    {
        [Fact]
        public void ARememberedCredentialSignsInWithoutAPromptAndLoadsTheTree()
        {
            using (SignedIn session = new SignedIn())
            {
                ClipGroup root = ConnectorTests.Load();
                ConnectorTests.AddItem(ConnectorTests.AddGroup(root, "Mail"), "Signature", "Regards");
                root.Save(true, true);
                CredentialTests.WithoutStoredCredential("QuickClip", delegate
                {
                    CredentialTests.SignIn("QuickClip", "demo", "secret", true);
                    // a prompt would be cancelled, and leave the form without a tree
                    Timer guard = Dialogs.Answer(dialog => dialog.DialogResult = DialogResult.Cancel);
                    using (MainForm form = new MainForm())
                    {
                        guard.Dispose();
                        Assert.Equal("QuickClip", form.Root.Name);
                        ClipGroup mail = Assert.Single(form.Root.ChildNodes);
                        Assert.Equal("Regards", Assert.Single(mail.Items).Content);
                    }
                });
            }
        }
    }
}
