/*
 * Tests the model layer without a server. They build a tree from flat group and item lists given
 * in awkward order, and build a tray menu from a group with deleted entries. They export and
 * re-import a tree with characters that need escaping, and scan the source for literal translation
 * keys. Each test builds its own data; only the export test touches the file system, through a
 * temporary file it deletes afterwards.
 */
using System;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Windows.Forms;
using Xunit;

namespace QuickClip.Tests
{
    public class ModelTests
    {
        /// <summary>
        /// Each group gets a fresh ID, so parent links are set only through the given parent.
        /// </summary>
        private static ClipGroup Group(string name, Guid? parent)
        {
            ClipGroup group = new ClipGroup(name);
            group.ID = Guid.NewGuid();
            group.ParentID = parent;
            return group;
        }

        [Fact]
        public void TheTreeBuilderPlacesChildrenListedBeforeTheirParentsAndDropsOrphans()
        {
            ClipGroup work = Group("Work", null);
            ClipGroup mail = Group("Mail", null);
            ClipGroup inner = Group("Inner", work.ID);
            ClipGroup deeper = Group("Deeper", inner.ID);
            ClipGroup orphan = Group("Orphan", Guid.NewGuid());
            ClipItem note = new ClipItem("Note");
            note.GroupID = deeper.ID;
            ClipItem lost = new ClipItem("Lost");
            lost.GroupID = Guid.NewGuid();

            ClipGroupList groups = new ClipGroupList();
            // Children come before their parents here: deeper before inner before work. Orphan
            // points at a parent ID that no group has.
            groups.AddRange(new[] { deeper, orphan, inner, work, mail });
            ClipItemList items = new ClipItemList();
            items.AddRange(new[] { lost, note });
            ClipGroup root = new ClipGroupTreeBuilder(groups, items).Root;

            Assert.Equal("QuickClip", root.Name);
            // The expected order Mail then Work differs from the listing order work then mail.
            Assert.Equal(new[] { "Mail", "Work" }, root.ChildNodes.Select(g => g.Name));
            // Deeper hangs two levels below Work, under Inner, although it was listed first.
            Assert.Same(deeper, Assert.Single(Assert.Single(work.ChildNodes).ChildNodes));
            Assert.Same(note, Assert.Single(deeper.Items));
            // A group whose parent is missing is not reachable from the root at all; the lost
            // item's group is missing too.
            Assert.Null(root.FindByID(orphan.ID));
        }

        [Fact]
        public void TheTrayMenuOfAGroupLeavesOutDeletedEntries()
        {
            ClipGroup mail = new ClipGroup("Mail");
            ClipGroup work = new ClipGroup("Work");
            work.Items.Add(new ClipItem("Address", "Street 1"));
            ClipGroup old = new ClipGroup("Old");
            // Deleted entries stay in their lists but must not reach the menu.
            old.Delete();
            mail.ChildNodes.AddRange(new[] { work, old });
            ClipItem signature = new ClipItem("Signature", "Regards");
            ClipItem dropped = new ClipItem("Dropped");
            dropped.Delete();
            mail.Items.AddRange(new[] { signature, dropped });

            // A null argument is enough to build the menu here.
            ToolStripMenuItem menu = mail.GetToolstripMenuItem(null);

            // Subgroups come before items, and the deleted Old and Dropped are both absent.
            Assert.Equal(new[] { "Work", "Signature" }, menu.DropDownItems.Cast<ToolStripItem>().Select(i => i.Text));
            ClipGroupMenuItem submenu = Assert.IsType<ClipGroupMenuItem>(menu.DropDownItems[0]);
            // The submenu for Work carries its own item, so the menu is built recursively.
            ClipItemMenuItem address = Assert.IsType<ClipItemMenuItem>(Assert.Single(submenu.DropDownItems.Cast<ToolStripItem>()));
            Assert.Equal("Street 1", address.ClipItem.Content);
            Assert.Same(signature, ((ClipItemMenuItem)menu.DropDownItems[1]).ClipItem);
        }

        [Fact]
        public void AnExportedTreeImportsWithItsGroupsAndSnippets()
        {
            ClipGroup root = new ClipGroup("QuickClip");
            ClipGroup mail = new ClipGroup("Mail & more");
            mail.ChildNodes.Add(new ClipGroup("Empty"));
            // An ampersand in the name and CR LF plus angle brackets in the content must survive
            // the round trip unchanged.
            mail.Items.Add(new ClipItem("Signature", "Regards,\r\n<Demo>"));
            root.ChildNodes.Add(mail);
            string file = Path.GetTempFileName();
            try
            {
                Assert.True(ImExporter.Export(file, root));
                ClipGroup imported = ImExporter.Import(file);

                ClipGroup mailBack = Assert.Single(imported.ChildNodes);
                Assert.Equal("Mail & more", mailBack.Name);
                Assert.Equal("Empty", Assert.Single(mailBack.ChildNodes).Name);
                ClipItem item = Assert.Single(mailBack.Items);
                Assert.Equal("Signature", item.Title);
                Assert.Equal("Regards,\r\n<Demo>", item.Content);
                // Imported items come back marked dirty, so they count as changes still to save.
                Assert.True(item.IsDirty);

                // A file that differs from what Export writes makes Import return null instead of
                // a partial tree.
                File.WriteAllText(file, "<quickclip><group name=\"other\"/></quickclip>");
                Assert.Null(ImExporter.Import(file));
            }
            finally
            {
                File.Delete(file);
            }
        }

        [Fact]
        public void EveryTextTheProgramAsksForIsThere()
        {
            string dir = AppDomain.CurrentDomain.BaseDirectory;
            // Walks up from the test output folder until the folder holding QuickClip.sln is
            // reached.
            while (!File.Exists(Path.Combine(dir, "QuickClip.sln")))
                dir = Path.GetDirectoryName(dir.TrimEnd(Path.DirectorySeparatorChar));
            string[] sources = Directory.GetFiles(Path.Combine(dir, "QuickClip", "src"), "*.cs", SearchOption.AllDirectories);
            // The pattern only matches literal word keys in GetString("key") or GetString(@"key");
            // keys built at run time are not found.
            string[] keys = sources
                .SelectMany(f => Regex.Matches(File.ReadAllText(f), "GetString\\(@?\"(\\w+)\"\\)").Cast<Match>())
                .Select(m => m.Groups[1].Value).Distinct().ToArray();

            // A lower bound keeps the test from passing when the pattern matches nothing.
            Assert.True(keys.Length > 30);
            // The key is passed as the failure message, so a failing run names the key with no
            // text.
            Assert.All(keys, key => Assert.False(string.IsNullOrEmpty(Translator.GetString(key)), key));
        }
    }
}
