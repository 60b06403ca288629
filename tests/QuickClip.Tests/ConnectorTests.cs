/*
 * Exercises Connector against a running clip server. xUnit creates a new instance of this class
 * for every test and disposes it afterwards, so each test gets its own SignedIn session. Trees are
 * built with the same steps MainForm uses, saved through ClipGroup.Save and read back through
 * Connector.GetClip. RawClip posts a getclip request straight to the server, so a test can check
 * what the server really holds and not only the client's view. The update test starts a second
 * server and pumps a Windows Forms message loop so the downloader's completion can arrive.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Threading;
using System.Windows.Forms;
using System.Xml;
using Xunit;

namespace QuickClip.Tests
{
    public class ConnectorTests : IDisposable
    {
        /// <summary>
        /// A new session for every test, because xUnit builds a new instance per test; Dispose
        /// below releases it when the test ends.
        /// </summary>
        private readonly SignedIn m_session = new SignedIn();

        public void Dispose()
        {
            m_session.Dispose();
        }

        /// <summary>
        /// The tree as MainForm.RefreshTree takes it from the server.
        /// </summary>
        internal static ClipGroup Load()
        {
            ClipGroup root = Connector.GetClip();
            root.IsDirty = false;
            return root;
        }

        /// <summary>
        /// Adds as MainForm.CreateNode does.
        /// </summary>
        internal static ClipGroup AddGroup(ClipGroup parent, string name)
        {
            ClipGroup group = new ClipGroup(name);
            group.ParentID = parent.ID;
            parent.ChildNodes.Add(group);
            return group;
        }

        internal static ClipItem AddItem(ClipGroup group, string title, string content)
        {
            ClipItem item = new ClipItem(title, content);
            item.GroupID = group.ID;
            group.Items.Add(item);
            return item;
        }

        /// <summary>
        /// The server's own answer to getclip, past Connector.
        /// </summary>
        private XmlDocument RawClip()
        {
            // The request has the shape ClipServer's Answer reads: an action attribute and the
            // user id as 32 hex digits with no dashes (the N format).
            string request = "<request action=\"getclip\" userid=\"" + Connector.UserID.ToString("N") + "\"/>";
            XmlDocument answer = new XmlDocument();
            // UploadString sends a POST, which the server needs for the client path; the answer is
            // the bare response document, before Connector decrypts or builds a tree from it.
            answer.LoadXml(new WebClient().UploadString(Connector.BaseURL + Connector.ClientURL, request));
            return answer;
        }

        [Fact]
        public void LoginNeedsTheWholePasswordAndShowsTheServersError()
        {
            string caption = null;
            // The failed login is expected to show a message box; the answer records its caption
            // and closes the box with OK so the test does not block.
            Dialogs.Answer(box => { caption = box.Text; box.DialogResult = DialogResult.OK; });
            // sXXXXX has the same length and first letter as secret, so only a compare of the
            // whole password rejects it.
            Assert.False(Connector.Login("demo", SignedIn.Secure("sXXXXX")));
            // A failed login leaves UserID at Guid.Empty.
            Assert.Equal(Guid.Empty, Connector.UserID);
            Assert.Equal(Translator.GetString("errTitle"), caption);

            Assert.True(Connector.Login("demo", SignedIn.Secure("secret")));
            Assert.NotEqual(Guid.Empty, Connector.UserID);
        }

        [Fact]
        public void ASavedTreeComesBackDecrypted()
        {
            ClipGroup root = Load();
            ClipGroup mail = AddGroup(root, "Mail");
            ClipGroup work = AddGroup(mail, "Work");
            // The angle brackets, the ampersand and the CR LF pair must survive XML escaping and
            // encryption on the way out and on the way back.
            AddItem(mail, "Signature", "Best regards, <Demo> & co");
            AddItem(work, "Address", "Street 1\r\nTown");
            root.Save(true, true);
            Assert.False(root.ChildNodes.HasDirtyEntries);

            XmlDocument raw = RawClip();
            // Both items reach the server with encrypted set to 1 and without the signature's
            // plain text. Load still returns the plain text, so decryption happens on the client.
            Assert.Equal(2, raw.SelectNodes("//item[@encrypted='1']").Count);
            Assert.DoesNotContain("Best regards", raw.OuterXml);

            ClipGroup loaded = Load();
            // The loaded root is named QuickClip and holds Mail as its only child.
            Assert.Equal("QuickClip", loaded.Name);
            ClipGroup mailBack = Assert.Single(loaded.ChildNodes);
            Assert.Equal("Mail", mailBack.Name);
            Assert.Equal("Best regards, <Demo> & co", Assert.Single(mailBack.Items).Content);
            ClipGroup workBack = Assert.Single(mailBack.ChildNodes);
            Assert.Equal("Work", workBack.Name);
            ClipItem address = Assert.Single(workBack.Items);
            Assert.Equal("Address", address.Title);
            Assert.Equal("Street 1\r\nTown", address.Content);
            Assert.False(loaded.ChildNodes.HasDirtyEntries);
        }

        [Fact]
        public void RenamesAndDeletionsReachTheServer()
        {
            ClipGroup root = Load();
            ClipGroup keep = AddGroup(root, "Keep");
            ClipItem renamed = AddItem(keep, "Old", "text");
            ClipItem dropped = AddItem(keep, "Dropped", "text");
            ClipGroup gone = AddGroup(root, "Gone");
            ClipGroup inner = AddGroup(gone, "Inner");
            AddItem(inner, "Deep", "text");
            root.Save(true, true);

            // This item is added under a group whose ancestor is deleted in the same save, so it
            // must not survive on the server either.
            AddItem(inner, "Added before the delete", "text");
            // A group that is deleted before it was ever saved must not be created on the server.
            ClipGroup unsaved = AddGroup(root, "Never saved");
            keep.Name = "Kept";
            renamed.Title = "New";
            renamed.Content = "changed";
            dropped.Delete();
            gone.Delete();
            unsaved.Delete();
            // One save carries the rename, the edits, the item deletion and the subtree deletion
            // together.
            root.Save(true, true);

            ClipGroup loaded = Load();
            ClipGroup kept = Assert.Single(loaded.ChildNodes);
            Assert.Equal("Kept", kept.Name);
            ClipItem item = Assert.Single(kept.Items);
            Assert.Equal("New", item.Title);
            Assert.Equal("changed", item.Content);
            XmlDocument raw = RawClip();
            // The counts come from the server itself, not from the client's tree. Only Kept and
            // New are left, so deleting Gone also removed Inner, Deep and the item added later.
            // The root named QuickClip is not counted as a server group.
            Assert.Equal(1, raw.SelectNodes("//group").Count);
            Assert.Equal(1, raw.SelectNodes("//item").Count);
        }

        [Fact]
        public void AnOfferedUpdateIsReportedAndDownloaded()
        {
            // The session's server is expected to offer no update, so a newer version is reported
            // only by the second server below.
            Assert.False(Connector.CheckUpdate().UpdateAvailable);

            // GetTempFileName creates both files empty; the download overwrites target.
            string file = Path.GetTempFileName();
            string target = Path.GetTempFileName();
            File.WriteAllText(file, "new version");
            using (ClipServerProcess offering = new ClipServerProcess("--latest 999.0.0.0 --update-file \"" + file + "\""))
            {
                // CheckUpdate goes to the second server; FileDownloader then gets the full
                // download URL from the update answer.
                Connector.BaseURL = offering.BaseURL;
                ProductUpdate update = Connector.CheckUpdate();
                Assert.True(update.UpdateAvailable);
                Assert.Equal("999.0.0.0", update.Version);

                bool? ok = null;
                // As on QuickClip's UI thread: the completion is posted to the message loop, after the handler is attached.
                SynchronizationContext old = SynchronizationContext.Current;
                SynchronizationContext.SetSynchronizationContext(new WindowsFormsSynchronizationContext());
                try
                {
                    FileDownloader downloader = new FileDownloader(update.URL, target);
                    downloader.OnDownloadComplete += (sender, e) => ok = e.DownloadOK;
                    Stopwatch watch = Stopwatch.StartNew();
                    // DoEvents pumps the message loop so the posted completion can run. After 20
                    // seconds the loop gives up with ok still null, and Assert.True on a null
                    // bool? fails.
                    while (ok == null && watch.Elapsed.TotalSeconds < 20)
                        Application.DoEvents();
                }
                finally
                {
                    // The previous context is put back so later code on this thread posts its work
                    // as before.
                    SynchronizationContext.SetSynchronizationContext(old);
                }
                Assert.True(ok);
                Assert.Equal("new version", File.ReadAllText(target));
            }
            File.Delete(file);
            File.Delete(target);
        }
    }
}
