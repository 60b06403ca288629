/*
 * Runs a tray-resident window that shows a tree of clip groups and items, lets the user edit their
 * names and text, and copies an item's text to the clipboard from the tray menu. At construction
 * it prompts for credentials until Connector.Login accepts them or the prompt is dismissed, which
 * exits the application. It then loads the tree from Connector.GetClip and checks for updates when
 * the stored last check is over seven days old. Edits go into the ClipGroup model held in Root and
 * reach Connector only through Save, which CheckDirtySave calls first on close, reload and account
 * change. Window geometry, splitter position and word wrap persist in the registry between runs.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;
using System.Security.Principal;
using Welnovio.Security;
using Microsoft.Win32;

namespace QuickClip
{
    /// <summary>
    /// Closing the window with the user's close button only hides it to the tray; the process keeps
    /// running until Application.Exit or a Ctrl-held close.
    /// </summary>
    public class MainForm : Form
    {
        #region Nested Types

        /// <summary>
        /// Chooses how Save asks before writing: Explicit never shows a question, even when Confirm
        /// is true, while the other three show the Yes/No/Cancel box.
        /// </summary>
        private enum ConfirmSaveType
        {
            Explicit,
            Shutdown,
            Refresh,
            ChangeAccount
        }

        /// <summary>
        /// Has the same signature as Connector_StatusChange, so that method can pass itself to
        /// Invoke when it is raised off the UI thread.
        /// </summary>
        private delegate void UpdateStatus(ConnectorStatusEvent e);

        #endregion

        #region Fields

        private IContainer components;
        private ImageList smallIcons;
        private SplitContainer splitContainer;
        private TreeView groupNodes;
        private TextBox contentView;
        private ContextMenuStrip treeMenu;
        private ToolStripMenuItem addToolStripMenuItem;
        private ToolStripMenuItem groupToolStripMenuItem;
        private ToolStripMenuItem itemToolStripMenuItem;
        private ToolStripMenuItem removeToolStripMenuItem;
        private ToolStripSeparator toolStripMenuItem1;
        private ToolStripMenuItem renameToolStripMenuItem;
        private ContextMenuStrip trayMenu;
        private ToolStripPanel BottomToolStripPanel;
        private ToolStripPanel TopToolStripPanel;
        private ToolStripPanel RightToolStripPanel;
        private ToolStripPanel LeftToolStripPanel;
        private ToolStripContentPanel ContentPanel;
        private StatusStrip statusStrip;
        private ToolStripStatusLabel statusLabel;
        private ToolStripMenuItem refreshToolStripMenuItem;
        private ToolStripSeparator toolStripMenuItem2;
        private ToolStripSeparator toolStripMenuItem3;
        private ToolStripMenuItem saveToolStripMenuItem;
        /// <summary>
        /// Model behind the tree; null until RefreshTree first runs, which is why the save, import,
        /// export and menu code checks it before use.
        /// </summary>
        private ClipGroup _Root;
        private NotifyIcon notifyIcon;
        private ToolStripSeparator imExportMenuItem;
        private ToolStripMenuItem importToolStripMenuItem;
        private ToolStripMenuItem exportToolStripMenuItem;

        #endregion

        #region Constructor

        /// <summary>
        /// InitializeComponent must come first, because the status handler subscribed next writes
        /// to statusLabel and notifyIcon. DoLogin runs inside the constructor, so the credential
        /// prompt appears before the form is ever shown.
        /// </summary>
        public MainForm()
        {
            InitializeComponent();
            Connector.StatusChange += new Connector.StatusChangeEventHandler(Connector_StatusChange);
            string productName = Application.ProductName + " " + Application.ProductVersion;
            notifyIcon.Text = productName;
            Text = productName;
            DoLogin(false);
            // LastUpdateCheck defaults to DateTime.MinValue ticks, so a first run with no stored
            // value always checks. A null sender keeps CheckUpdate silent when no update exists.
            if (LastUpdateCheck < DateTime.Now.AddDays(-7).Ticks)
            {
                CheckUpdate(null, new EventArgs());
            }
        }

        #endregion

        #region Properties

        public ClipGroup Root
        {
            get { return _Root; }
            internal set { _Root = value; }
        }

        /// <summary>
        /// Stored as DateTime ticks; a missing registry value reads as DateTime.MinValue and
        /// therefore always counts as overdue.
        /// </summary>
        public long LastUpdateCheck
        {
            get { return RegistryHelper.GetLong(@"lastupdatecheck", DateTime.MinValue.Ticks); }
            set { RegistryHelper.SetLong(@"lastupdatecheck", value); }
        }

        /// <summary>
        /// Reads the run key on every get, so the tray menu's check mark reflects the registry at
        /// the moment the menu is built.
        /// </summary>
        public bool LaunchWithWindows
        {
            get { return RegistryHelper.IsInRunKey(); }
            set
            {
                if (value)
                {
                    RegistryHelper.AddToRunKey();
                }
                else
                {
                    RegistryHelper.RemoveFromRunKey();
                }
            }
        }

        #endregion

        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                // Mono's NotifyIcon(IContainer) does not add the icon to the container, and a tray
                // icon left to the finalizer hangs or crashes the process at exit.
                notifyIcon.Dispose();
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        #region Windows Form Designer generated code

        /// <summary>
        /// Designer-generated setup: the handlers attached here route tree, context menu, text box,
        /// tray icon and form events into the methods below, and texts and sizes come from the
        /// form's resources.
        /// </summary>
        private void InitializeComponent()
        {
            this.components = new System.ComponentModel.Container();
            System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(MainForm));
            this.splitContainer = new System.Windows.Forms.SplitContainer();
            this.groupNodes = new System.Windows.Forms.TreeView();
            this.treeMenu = new System.Windows.Forms.ContextMenuStrip(this.components);
            this.refreshToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            this.toolStripMenuItem2 = new System.Windows.Forms.ToolStripSeparator();
            this.addToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            this.groupToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            this.itemToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            this.toolStripMenuItem1 = new System.Windows.Forms.ToolStripSeparator();
            this.renameToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            this.removeToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            this.toolStripMenuItem3 = new System.Windows.Forms.ToolStripSeparator();
            this.saveToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            this.imExportMenuItem = new System.Windows.Forms.ToolStripSeparator();
            this.importToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            this.exportToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            this.smallIcons = new System.Windows.Forms.ImageList(this.components);
            this.contentView = new System.Windows.Forms.TextBox();
            this.BottomToolStripPanel = new System.Windows.Forms.ToolStripPanel();
            this.TopToolStripPanel = new System.Windows.Forms.ToolStripPanel();
            this.RightToolStripPanel = new System.Windows.Forms.ToolStripPanel();
            this.LeftToolStripPanel = new System.Windows.Forms.ToolStripPanel();
            this.ContentPanel = new System.Windows.Forms.ToolStripContentPanel();
            this.trayMenu = new System.Windows.Forms.ContextMenuStrip(this.components);
            this.statusStrip = new System.Windows.Forms.StatusStrip();
            this.statusLabel = new System.Windows.Forms.ToolStripStatusLabel();
            this.notifyIcon = new System.Windows.Forms.NotifyIcon(this.components);
            this.splitContainer.Panel1.SuspendLayout();
            this.splitContainer.Panel2.SuspendLayout();
            this.splitContainer.SuspendLayout();
            this.treeMenu.SuspendLayout();
            this.statusStrip.SuspendLayout();
            this.SuspendLayout();
            // 
            // splitContainer
            // 
            resources.ApplyResources(this.splitContainer, "splitContainer");
            this.splitContainer.FixedPanel = System.Windows.Forms.FixedPanel.Panel1;
            this.splitContainer.Name = "splitContainer";
            // 
            // splitContainer.Panel1
            // 
            this.splitContainer.Panel1.Controls.Add(this.groupNodes);
            // 
            // splitContainer.Panel2
            // 
            this.splitContainer.Panel2.Controls.Add(this.contentView);
            // 
            // groupNodes
            // 
            this.groupNodes.ContextMenuStrip = this.treeMenu;
            resources.ApplyResources(this.groupNodes, "groupNodes");
            this.groupNodes.HideSelection = false;
            this.groupNodes.ImageList = this.smallIcons;
            this.groupNodes.Name = "groupNodes";
            this.groupNodes.AfterLabelEdit += new System.Windows.Forms.NodeLabelEditEventHandler(this.groupNodes_AfterLabelEdit);
            this.groupNodes.AfterSelect += new System.Windows.Forms.TreeViewEventHandler(this.groupNodes_AfterSelect);
            this.groupNodes.MouseDown += new System.Windows.Forms.MouseEventHandler(this.groupNodes_MouseDown);
            // 
            // treeMenu
            // 
            this.treeMenu.Items.AddRange(new System.Windows.Forms.ToolStripItem[] {
            this.refreshToolStripMenuItem,
            this.toolStripMenuItem2,
            this.addToolStripMenuItem,
            this.toolStripMenuItem1,
            this.renameToolStripMenuItem,
            this.removeToolStripMenuItem,
            this.toolStripMenuItem3,
            this.saveToolStripMenuItem,
            this.imExportMenuItem,
            this.importToolStripMenuItem,
            this.exportToolStripMenuItem});
            this.treeMenu.Name = "treeMenu";
            resources.ApplyResources(this.treeMenu, "treeMenu");
            this.treeMenu.Opening += new System.ComponentModel.CancelEventHandler(this.treeMenu_Opening);
            // 
            // refreshToolStripMenuItem
            // 
            this.refreshToolStripMenuItem.Image = global::QuickClip.Properties.Icon_Resources.Refresh;
            this.refreshToolStripMenuItem.Name = "refreshToolStripMenuItem";
            resources.ApplyResources(this.refreshToolStripMenuItem, "refreshToolStripMenuItem");
            this.refreshToolStripMenuItem.Click += new System.EventHandler(this.refreshToolStripMenuItem_Click);
            // 
            // toolStripMenuItem2
            // 
            this.toolStripMenuItem2.Name = "toolStripMenuItem2";
            resources.ApplyResources(this.toolStripMenuItem2, "toolStripMenuItem2");
            // 
            // addToolStripMenuItem
            // 
            this.addToolStripMenuItem.DropDownItems.AddRange(new System.Windows.Forms.ToolStripItem[] {
            this.groupToolStripMenuItem,
            this.itemToolStripMenuItem});
            this.addToolStripMenuItem.Image = global::QuickClip.Properties.Icon_Resources.NewCardHS;
            this.addToolStripMenuItem.Name = "addToolStripMenuItem";
            resources.ApplyResources(this.addToolStripMenuItem, "addToolStripMenuItem");
            // 
            // groupToolStripMenuItem
            // 
            this.groupToolStripMenuItem.Image = global::QuickClip.Properties.Icon_Resources.NewFolderHS;
            this.groupToolStripMenuItem.Name = "groupToolStripMenuItem";
            resources.ApplyResources(this.groupToolStripMenuItem, "groupToolStripMenuItem");
            this.groupToolStripMenuItem.Click += new System.EventHandler(this.groupToolStripMenuItem_Click);
            // 
            // itemToolStripMenuItem
            // 
            this.itemToolStripMenuItem.Image = global::QuickClip.Properties.Icon_Resources.NewDocumentHS;
            this.itemToolStripMenuItem.Name = "itemToolStripMenuItem";
            resources.ApplyResources(this.itemToolStripMenuItem, "itemToolStripMenuItem");
            this.itemToolStripMenuItem.Click += new System.EventHandler(this.itemToolStripMenuItem_Click);
            // 
            // toolStripMenuItem1
            // 
            this.toolStripMenuItem1.Name = "toolStripMenuItem1";
            resources.ApplyResources(this.toolStripMenuItem1, "toolStripMenuItem1");
            // 
            // renameToolStripMenuItem
            // 
            this.renameToolStripMenuItem.Image = global::QuickClip.Properties.Icon_Resources.RenameFolderHS;
            this.renameToolStripMenuItem.Name = "renameToolStripMenuItem";
            resources.ApplyResources(this.renameToolStripMenuItem, "renameToolStripMenuItem");
            this.renameToolStripMenuItem.Click += new System.EventHandler(this.renameToolStripMenuItem_Click);
            // 
            // removeToolStripMenuItem
            // 
            this.removeToolStripMenuItem.Image = global::QuickClip.Properties.Icon_Resources.delete;
            this.removeToolStripMenuItem.Name = "removeToolStripMenuItem";
            resources.ApplyResources(this.removeToolStripMenuItem, "removeToolStripMenuItem");
            this.removeToolStripMenuItem.Click += new System.EventHandler(this.removeToolStripMenuItem_Click);
            // 
            // toolStripMenuItem3
            // 
            this.toolStripMenuItem3.Name = "toolStripMenuItem3";
            resources.ApplyResources(this.toolStripMenuItem3, "toolStripMenuItem3");
            // 
            // saveToolStripMenuItem
            // 
            this.saveToolStripMenuItem.Image = global::QuickClip.Properties.Icon_Resources.save;
            this.saveToolStripMenuItem.Name = "saveToolStripMenuItem";
            resources.ApplyResources(this.saveToolStripMenuItem, "saveToolStripMenuItem");
            this.saveToolStripMenuItem.Click += new System.EventHandler(this.saveToolStripMenuItem_Click);
            // 
            // imExportMenuItem
            // 
            this.imExportMenuItem.Name = "imExportMenuItem";
            resources.ApplyResources(this.imExportMenuItem, "imExportMenuItem");
            // 
            // importToolStripMenuItem
            // 
            this.importToolStripMenuItem.Image = global::QuickClip.Properties.Icon_Resources.import;
            this.importToolStripMenuItem.Name = "importToolStripMenuItem";
            resources.ApplyResources(this.importToolStripMenuItem, "importToolStripMenuItem");
            this.importToolStripMenuItem.Click += new System.EventHandler(this.importToolStripMenuItem_Click);
            // 
            // exportToolStripMenuItem
            // 
            this.exportToolStripMenuItem.Image = global::QuickClip.Properties.Icon_Resources.export;
            this.exportToolStripMenuItem.Name = "exportToolStripMenuItem";
            resources.ApplyResources(this.exportToolStripMenuItem, "exportToolStripMenuItem");
            this.exportToolStripMenuItem.Click += new System.EventHandler(this.exportToolStripMenuItem_Click);
            // 
            // smallIcons
            // 
            this.smallIcons.ImageStream = ((System.Windows.Forms.ImageListStreamer)(resources.GetObject("smallIcons.ImageStream")));
            this.smallIcons.TransparentColor = System.Drawing.Color.Fuchsia;
            this.smallIcons.Images.SetKeyName(0, "VSFolder_closed.bmp");
            this.smallIcons.Images.SetKeyName(1, "VSFolder_open.bmp");
            this.smallIcons.Images.SetKeyName(2, "VSFolder_up.bmp");
            this.smallIcons.Images.SetKeyName(3, "Document.bmp");
            // 
            // contentView
            // 
            this.contentView.AcceptsReturn = true;
            this.contentView.AcceptsTab = true;
            resources.ApplyResources(this.contentView, "contentView");
            this.contentView.Name = "contentView";
            this.contentView.Validated += new System.EventHandler(this.contentView_Validated);
            // 
            // BottomToolStripPanel
            // 
            resources.ApplyResources(this.BottomToolStripPanel, "BottomToolStripPanel");
            this.BottomToolStripPanel.Name = "BottomToolStripPanel";
            this.BottomToolStripPanel.Orientation = System.Windows.Forms.Orientation.Horizontal;
            this.BottomToolStripPanel.RowMargin = new System.Windows.Forms.Padding(3, 0, 0, 0);
            // 
            // TopToolStripPanel
            // 
            resources.ApplyResources(this.TopToolStripPanel, "TopToolStripPanel");
            this.TopToolStripPanel.Name = "TopToolStripPanel";
            this.TopToolStripPanel.Orientation = System.Windows.Forms.Orientation.Horizontal;
            this.TopToolStripPanel.RowMargin = new System.Windows.Forms.Padding(3, 0, 0, 0);
            // 
            // RightToolStripPanel
            // 
            resources.ApplyResources(this.RightToolStripPanel, "RightToolStripPanel");
            this.RightToolStripPanel.Name = "RightToolStripPanel";
            this.RightToolStripPanel.Orientation = System.Windows.Forms.Orientation.Horizontal;
            this.RightToolStripPanel.RowMargin = new System.Windows.Forms.Padding(3, 0, 0, 0);
            // 
            // LeftToolStripPanel
            // 
            resources.ApplyResources(this.LeftToolStripPanel, "LeftToolStripPanel");
            this.LeftToolStripPanel.Name = "LeftToolStripPanel";
            this.LeftToolStripPanel.Orientation = System.Windows.Forms.Orientation.Horizontal;
            this.LeftToolStripPanel.RowMargin = new System.Windows.Forms.Padding(3, 0, 0, 0);
            // 
            // ContentPanel
            // 
            resources.ApplyResources(this.ContentPanel, "ContentPanel");
            // 
            // trayMenu
            // 
            this.trayMenu.Name = "trayMenu";
            resources.ApplyResources(this.trayMenu, "trayMenu");
            this.trayMenu.Opening += new System.ComponentModel.CancelEventHandler(this.trayMenu_Opening);
            // 
            // statusStrip
            // 
            this.statusStrip.Items.AddRange(new System.Windows.Forms.ToolStripItem[] {
            this.statusLabel});
            resources.ApplyResources(this.statusStrip, "statusStrip");
            this.statusStrip.Name = "statusStrip";
            // 
            // statusLabel
            // 
            this.statusLabel.Margin = new System.Windows.Forms.Padding(5, 3, 0, 2);
            this.statusLabel.Name = "statusLabel";
            resources.ApplyResources(this.statusLabel, "statusLabel");
            this.statusLabel.Spring = true;
            // 
            // notifyIcon
            // 
            this.notifyIcon.ContextMenuStrip = this.trayMenu;
            resources.ApplyResources(this.notifyIcon, "notifyIcon");
            this.notifyIcon.DoubleClick += new System.EventHandler(this.notifyIcon_DoubleClick);
            // 
            // MainForm
            // 
            resources.ApplyResources(this, "$this");
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.Controls.Add(this.statusStrip);
            this.Controls.Add(this.splitContainer);
            this.KeyPreview = true;
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.Name = "MainForm";
            this.ShowInTaskbar = false;
            this.Deactivate += new System.EventHandler(this.MainForm_Deactivate);
            this.Load += new System.EventHandler(this.MainForm_Load);
            this.FormClosing += new System.Windows.Forms.FormClosingEventHandler(this.MainForm_FormClosing);
            this.KeyDown += new System.Windows.Forms.KeyEventHandler(this.MainForm_KeyDown);
            this.splitContainer.Panel1.ResumeLayout(false);
            this.splitContainer.Panel2.ResumeLayout(false);
            this.splitContainer.Panel2.PerformLayout();
            this.splitContainer.ResumeLayout(false);
            this.treeMenu.ResumeLayout(false);
            this.statusStrip.ResumeLayout(false);
            this.statusStrip.PerformLayout();
            this.ResumeLayout(false);
            this.PerformLayout();

        }

        #endregion

        #region Event Handling

        /// <summary>
        /// Restores the saved layout; each current value serves as the default when its key is
        /// absent. Word wrap is on only when the stored value is exactly 1, and setWordWrap writes
        /// the value back.
        /// </summary>
        private void MainForm_Load(object sender, EventArgs e)
        {
            Left = RegistryHelper.GetInt("left", Left);
            Top = RegistryHelper.GetInt("top", Top);
            Width = RegistryHelper.GetInt("width", Width);
            Height = RegistryHelper.GetInt("height", Height);
            splitContainer.SplitterDistance = RegistryHelper.GetInt("splitterdist", splitContainer.SplitterDistance);
            setWordWrap(RegistryHelper.GetInt("wordwrap") == 1);
        }

        /// <summary>
        /// ModifierKeys must equal Control alone, so Ctrl+Shift while closing still just hides the
        /// window. Other close reasons, such as Application.Exit, save geometry first. They then
        /// ask about unsaved changes, and Cancel there aborts the close.
        /// </summary>
        private void MainForm_FormClosing(object sender, FormClosingEventArgs e)
        {
            if ((e.CloseReason == CloseReason.UserClosing) && (ModifierKeys != Keys.Control))
            {
                e.Cancel = true;
                Visible = false;
            }
            else
            {
                RegistryHelper.SetInt("left", Left);
                RegistryHelper.SetInt("top", Top);
                RegistryHelper.SetInt("width", Width);
                RegistryHelper.SetInt("height", Height);
                RegistryHelper.SetInt("splitterdist", splitContainer.SplitterDistance);
                e.Cancel = CheckDirtySave(true, ConfirmSaveType.Shutdown) == DialogResult.Cancel;
            }
        }

        /// <summary>
        /// KeyPreview is set, so the form sees keys before the focused control. Delete, Insert, F2
        /// and F5 act only while the tree has focus. Ctrl+W and Ctrl+A act only in the text box.
        /// Ctrl+S and Ctrl+L act anywhere.
        /// </summary>
        private void MainForm_KeyDown(object sender, KeyEventArgs e)
        {
            if (splitContainer.ActiveControl == groupNodes)
            {
                switch (e.KeyCode)
                {
                    case Keys.Delete:
                        DeleteNode();
                        break;
                    case Keys.Insert:
                        // Ctrl+Insert adds a group under the selected group, and plain Insert adds
                        // an item.
                        CreateNode(e.Control);
                        break;
                    case Keys.F2:
                        RenameNode();
                        break;
                    case Keys.F5:
                        DialogResult Result = CheckDirtySave(true, ConfirmSaveType.Refresh);
                        // OK means nothing was dirty, Yes that the changes were saved and No that
                        // they are discarded; all three reload from the server, only Cancel stays.
                        if (Result != DialogResult.Cancel)
                        {
                            RefreshTree();
                        }
                        break;
                }
            }
            if ((splitContainer.ActiveControl == contentView) && (e.Control))
            {
                switch (e.KeyCode)
                {
                    case Keys.W:
                        {
                            setWordWrap(!contentView.WordWrap);
                            break;
                        }
                    case Keys.A:
                        {
                            contentView.SelectAll();
                            break;
                        }
                }
            }
            if ((e.Control) && (e.KeyCode == Keys.S))
            {
                // Confirm is false and the type is Explicit, so dirty entries are saved without a
                // question.
                CheckDirtySave(false, ConfirmSaveType.Explicit);
            }
            // Cancel in the save question keeps the current account and its unsaved changes.
            if ((e.Control) && (e.KeyCode == Keys.L) && (CheckDirtySave(true, ConfirmSaveType.ChangeAccount) != DialogResult.Cancel))
            {
                DoLogin(true);
            }
        }

        #endregion

        #region Helper

        /// <summary>
        /// If raised off the UI thread, Invoke re-enters this method on the UI thread and waits for
        /// it. Save calls it directly on the UI thread. Refresh repaints the strip at once, so the
        /// saving text is visible while Root.Save runs. A null Icon leaves the tray icon unchanged.
        /// </summary>
        private void Connector_StatusChange(ConnectorStatusEvent e)
        {
            if (InvokeRequired)
            {
                Invoke(new UpdateStatus(Connector_StatusChange), e);
            }
            else
            {
                statusLabel.Text = e.Text;
                statusStrip.Refresh();
                if (e.Icon != null)
                {
                    notifyIcon.Icon = e.Icon;
                }
            }
        }

        private void MainForm_Deactivate(object sender, EventArgs e)
        {
            // Forces contentView's Validated handler, so typed text reaches the ClipItem before
            // focus leaves the window (ValidateChildren: Mono's Validate does nothing).
            ValidateChildren();
        }

        /// <summary>
        /// Loops until Login succeeds or the prompt returns anything other than OK. AlwaysShowUI is
        /// false only on the first pass and only when forceui is false. Each retry sets it, because
        /// PromptCount is already above zero. If the loop ends without success, the application
        /// exits.
        /// </summary>
        private void DoLogin(bool forceui)
        {
            bool Success = false;
            bool KeepPrompting = true;
            int PromptCount = 0;
            // The false argument makes DeleteValue skip values that are absent instead of
            // throwing.
            RegistryHelper.RootKey.DeleteValue(@"user", false);
            RegistryHelper.RootKey.DeleteValue(@"pass", false);
            while ((!Success) && (KeepPrompting))
            {
                using (PromptForCredential Prompt = new PromptForCredential())
                {
                    Prompt.TargetName = Application.ProductName;
                    Prompt.ExcludeCertificates = true;
                    Prompt.ExpectConfirmation = true;
                    Prompt.GenericCredentials = true;
                    Prompt.AlwaysShowUI = forceui || (PromptCount > 0);
                    Prompt.Persist = true;
                    PromptCount++;
                    if (DialogResult.OK == Prompt.ShowDialog(this))
                    {
                        if (Connector.Login(Prompt.UserName, Prompt.Password))
                        {
                            // ConfirmCredentials is reached only after Login accepted the entered
                            // name and password and the save box was checked.
                            if (Prompt.ExpectConfirmation && Prompt.SaveChecked)
                            {
                                Prompt.ConfirmCredentials();
                            }
                            Success = true;
                        }
                    }
                    else
                    {
                        KeepPrompting = false;
                    }
                }
            }
            if (Success)
            {
                RefreshTree();
            }
            else
            {
                Application.Exit();
            }
        }

        /// <summary>
        /// Replaces Root with a fresh copy from Connector, dropping any unsaved in-memory edits,
        /// and rebuilds the tree while keeping the user's view. Expanded group IDs and the selected
        /// ID are taken from the old nodes before Clear. The new nodes are then re-expanded and
        /// reselected by matching ID. For example, if group A and its subgroup B were open and item
        /// X was selected, A, B and X are restored as long as their IDs still exist.
        /// </summary>
        private void RefreshTree()
        {
            Root = Connector.GetClip();
            groupNodes.BeginUpdate();
            TreeNodeCollection TreeNodes = groupNodes.Nodes;
            List<Guid> ExpandedNodes = new List<Guid>();
            // On the first call the tree is empty, so there is no expansion state to collect.
            if (TreeNodes.Count > 0)
            {
                ExpandedNodes = GetExpandedNodes(TreeNodes[0]);
            }
            Guid ActiveNodeID = GetSelectedNodeID();
            TreeNodes.Clear();
            TreeNodes.Add(Root.GetTreeNode());
            if (ExpandedNodes.Count > 0)
            {
                ExpandNodes(TreeNodes[0], ExpandedNodes);
            }
            // The top node is always expanded, because GetExpandedNodes records only its
            // descendants.
            TreeNodes[0].Expand();
            if (!ActiveNodeID.Equals(Guid.Empty))
            {
                TreeNode ActiveNode = FindNodeByID(ActiveNodeID, TreeNodes[0]);
                if (ActiveNode != null)
                {
                    groupNodes.SelectedNode = ActiveNode;
                }
            }
            groupNodes.EndUpdate();
            Root.IsDirty = false;
        }

        /// <summary>
        /// Rebuilt every time the tray menu opens, so it reflects the current tree, window
        /// visibility and run key. Top-level groups flagged IsDeleted are left out. Each group's
        /// menu item is wired to ClipItemClick. An entry text of "-" becomes a separator. Show is
        /// disabled while the window is already visible.
        /// </summary>
        private void BuildMenu()
        {
            trayMenu.Items.Clear();
            if (Root != null)
            {
                foreach (ClipGroup Node in Root.ChildNodes)
                {
                    if (!Node.IsDeleted)
                    {
                        trayMenu.Items.Add(Node.GetToolstripMenuItem(ClipItemClick));
                    }
                }
            }
            trayMenu.Items.Add(@"-");
            ToolStripItem LaunchItem = new ToolStripMenuItem(Translator.GetString(@"cmShow"), Properties.Icon_Resources.app.ToBitmap(), ShowForm);
            LaunchItem.Enabled = !Visible;
            trayMenu.Items.Add(LaunchItem);
            trayMenu.Items.Add(Translator.GetString(@"cmStartup"), (LaunchWithWindows ? Properties.Icon_Resources._checked : Properties.Icon_Resources._unchecked).ToBitmap(), ToggleStartup);
            trayMenu.Items.Add(Translator.GetString(@"cmAbout"), Properties.Icon_Resources.about.ToBitmap(), ShowAbout);
            trayMenu.Items.Add(@"-");
            trayMenu.Items.Add(Translator.GetString(@"cmCheckUpdates"), Properties.Icon_Resources.update.ToBitmap(), CheckUpdate);
            trayMenu.Items.Add(@"-");
            trayMenu.Items.Add(Translator.GetString(@"cmExit"), Properties.Icon_Resources.exit.ToBitmap(), DoExit);
        }
        /// <summary>
        /// ValidateChildren runs first so text still being typed in contentView reaches its
        /// ClipItem before the dirty check. Returns OK when Root is null or nothing is dirty, and
        /// otherwise returns Save's answer, which callers compare against Cancel.
        /// </summary>
        private DialogResult CheckDirtySave(bool Confirm,ConfirmSaveType SaveType)
        {
            ValidateChildren();
            if(Root!=null&&Root.ChildNodes.HasDirtyEntries)
            {
                return Save(Confirm,SaveType);
            } 
            return DialogResult.OK;
        }
        /// <summary>
        /// Result starts as Yes, so an unconfirmed save or an Explicit save writes immediately. No
        /// skips writing but is returned unchanged, so callers such as close and refresh still go
        /// ahead and discard the changes.
        /// </summary>
        private DialogResult Save(bool Confirm,ConfirmSaveType SaveType)
        {
            DialogResult Result = DialogResult.Yes;
            if(Confirm)
            {
                switch (SaveType) {
					case ConfirmSaveType.Shutdown:
					case ConfirmSaveType.Refresh:
					case ConfirmSaveType.ChangeAccount:
						Result=MessageBox.Show(Translator.GetString(@"mbSave"), Translator.GetString(@"mbSaveTitle"), MessageBoxButtons.YesNoCancel, MessageBoxIcon.Question, MessageBoxDefaultButton.Button1);
						break;
				}
            }
            if (Result == DialogResult.Yes)
            {
            	Connector_StatusChange(new ConnectorStatusEvent(Translator.GetString(@"stSaving"), Properties.Icon_Resources.saving));
            	Root.Save(true,true);
            	Connector_StatusChange(new ConnectorStatusEvent(Translator.GetString(@"stSaved"), Properties.Icon_Resources.app));
            	
            }
            return Result;
        }

        #endregion

        #region Event Handling traymenu

        /// <summary>
        /// Items are rebuilt just before each display, and Cancel ends as false so the menu still
        /// opens.
        /// </summary>
        private void trayMenu_Opening(object sender, CancelEventArgs e)
        {
            e.Cancel = true;
            BuildMenu();
            e.Cancel = false;
        }

        /// <summary>
        /// The sender is not used by ShowForm; any object would do.
        /// </summary>
        private void notifyIcon_DoubleClick(object sender, EventArgs e)
        {
            ShowForm(trayMenu, new EventArgs());
        }

        /// <summary>
        /// ShowInTaskbar is false, so Activate is what brings the restored window to the front.
        /// </summary>
        private void ShowForm(object sender, EventArgs e)
        {
            Visible = true;
            Activate();
        }
        private void ShowAbout(object sender, EventArgs e)
        {
            MessageBox.Show(string.Format(Translator.GetString(@"mbAbout"), Application.ProductName,Application.ProductVersion,Application.CompanyName), Translator.GetString(@"mbAboutTitle"), MessageBoxButtons.OK, MessageBoxIcon.Information);
        }

        private void DoExit(object sender, EventArgs e)
        {
            Application.Exit();
        }

        private void ToggleStartup(object sender, EventArgs e)
        {
            LaunchWithWindows = !LaunchWithWindows;
        }

        /// <summary>
        /// A null sender means the startup check, which stays silent when no update exists. From
        /// the tray menu the sender is the clicked item, so the no-update message is shown. The
        /// time of the check is stored whatever the user answers.
        /// </summary>
        private void CheckUpdate(object sender, EventArgs e)
        {
            ProductUpdate Update = Connector.CheckUpdate();
            if (Update.UpdateAvailable)
            {
                if (MessageBox.Show(string.Format(Translator.GetString("mbUpdate"), Application.ProductName, Update.Version), Translator.GetString("mbUpdateTitle"), MessageBoxButtons.YesNo, MessageBoxIcon.Asterisk, MessageBoxDefaultButton.Button1) == DialogResult.Yes)
                {
                    Connector.DownloadUpdate(Update);
                }
            }
            else if(sender!=null)
            {
                MessageBox.Show(Translator.GetString("mbNoUpdate"), Translator.GetString("mbUpdateTitle"), MessageBoxButtons.OK, MessageBoxIcon.Information);
            }
            LastUpdateCheck = DateTime.Now.Ticks;
        }

        #endregion

        #region Helper Clipnodes

        /// <summary>
        /// Selects the node under the pointer for any mouse button, so a right-click sets the
        /// selection before treeMenu_Opening and the menu actions read it.
        /// </summary>
        private void groupNodes_MouseDown(object sender, MouseEventArgs e)
        {
            TreeNode SelectNode = groupNodes.GetNodeAt(e.X, e.Y);
            if (SelectNode != null)
            {
                groupNodes.SelectedNode = SelectNode;
            }

        }

        /// <summary>
        /// Uses an exact type test. An item node loads its Content into the editor and shows it;
        /// any other node clears and hides the editor.
        /// </summary>
        private void groupNodes_AfterSelect(object sender, TreeViewEventArgs e)
        {
            if (e.Node.GetType().Equals(typeof(ClipItemTreeNode)))
            {
                ClipItemTreeNode typedNode = (ClipItemTreeNode)e.Node;
                contentView.Text = typedNode.ClipItem.Content;
                contentView.Visible = true;
            }
            else
            {
                contentView.Text = @"";
                contentView.Visible = false;
            }
        }

        /// <summary>
        /// Only menu items whose exact type is ClipItemMenuItem copy text. The clipboard is cleared
        /// first, so an item with empty content leaves it empty. Clipboard.SetText throws on an
        /// empty string, which the length check avoids.
        /// </summary>
        private void ClipItemClick(object sender, EventArgs e)
        {
            ToolStripMenuItem ClickedItem = (ToolStripMenuItem)sender;
            if (ClickedItem.GetType().Equals(typeof(ClipItemMenuItem)))
            {
                ClipItem ClickedClipItem = ((ClipItemMenuItem)ClickedItem).ClipItem;
                Clipboard.Clear();
                if(ClickedClipItem.Content.Length>0)
                {
                    Clipboard.SetText(ClickedClipItem.Content);
                }
            }
        }

        #endregion

        #region Helper Tree

        /// <summary>
        /// Depth-first, parent before children, and descends only into expanded children. A group
        /// that is expanded inside a collapsed parent is therefore not recorded. Each expanded
        /// child is cast to ClipGroupTreeNode, and the node passed in is not itself recorded.
        /// </summary>
        private List<Guid> GetExpandedNodes(TreeNode Root)
        {
            List<Guid> nodes = new List<Guid>();
            foreach (TreeNode Child in Root.Nodes)
            {
                if (Child.IsExpanded)
                {
                    nodes.Add(((ClipGroupTreeNode)Child).ClipGroup.ID);
                    nodes.AddRange(GetExpandedNodes(Child));
                }
            }
            return nodes;
        }

        /// <summary>
        /// Mirrors GetExpandedNodes: it expands only group nodes whose ID is listed and recurses
        /// only into those.
        /// </summary>
        private void ExpandNodes(TreeNode Root, List<Guid> Nodes)
        {
            foreach (TreeNode Child in Root.Nodes)
            {
                if (Child.GetType().Equals(typeof(ClipGroupTreeNode)) && Nodes.Contains(((ClipGroupTreeNode)Child).ClipGroup.ID))
                {
                    Child.Expand();
                    ExpandNodes(Child, Nodes);
                }
            }
        }

        /// <summary>
        /// Guid.Empty stands for no selection, and RefreshTree then skips reselecting.
        /// </summary>
        private Guid GetSelectedNodeID()
        {
            if (groupNodes.SelectedNode != null)
            {
                return ((ClipTreeNode)groupNodes.SelectedNode).ID;
            }
            return Guid.Empty;
        }

        /// <summary>
        /// Depth-first search that returns the first child whose ID matches. The node passed as
        /// Root is not compared itself, so a selected top node is not found. Every child is cast to
        /// ClipTreeNode.
        /// </summary>
        private TreeNode FindNodeByID(Guid ID, TreeNode Root)
        {
            TreeNode Result = null;
            foreach (ClipTreeNode Child in Root.Nodes)
            {
                if (Child.ID.Equals(ID))
                {
                    Result = Child;
                    break;
                }
                if (Child.Nodes.Count > 0)
                {
                    Result = FindNodeByID(ID, Child);
                    if (Result != null)
                    {
                        return Result;
                    }
                }
            }
            return Result;
        }

        #endregion

        #region Event Handling tree

        /// <summary>
        /// The top node has no parent and cannot be renamed. LabelEdit is turned on only for this
        /// edit and switched off again in groupNodes_AfterLabelEdit, so clicks alone never start an
        /// edit.
        /// </summary>
        private void RenameNode()
        {
            if ((groupNodes.SelectedNode != null) && (groupNodes.SelectedNode.Parent != null))
            {
                groupNodes.LabelEdit = true;
                groupNodes.SelectedNode.BeginEdit();
            }
        }

        /// <summary>
        /// The question defaults to No (Button2). The model object is deleted first, and then its
        /// tree node is removed. The top node is never deleted.
        /// </summary>
        private void DeleteNode()
        {
            if ((groupNodes.SelectedNode != null) && (groupNodes.SelectedNode.Parent != null) && (MessageBox.Show(string.Format(Translator.GetString(@"mbDelete"), groupNodes.SelectedNode.Text), Translator.GetString(@"mbDeleteTitle"), MessageBoxButtons.YesNo, MessageBoxIcon.Warning, MessageBoxDefaultButton.Button2) == DialogResult.Yes))
            {
                if (groupNodes.SelectedNode.GetType().Equals(typeof(ClipGroupTreeNode)))
                {
                    ClipGroup Node = ((ClipGroupTreeNode)groupNodes.SelectedNode).ClipGroup;
                    Node.Delete();
                }
                else
                {
                    ClipItem Item = ((ClipItemTreeNode)groupNodes.SelectedNode).ClipItem;
                    Item.Delete();
                }
                groupNodes.SelectedNode.Remove();
            }
        }

        /// <summary>
        /// Works only when a group node is selected. A group may be added under any group,
        /// including the top one. An item needs a group that has a parent, so nothing is added
        /// directly under the top node. The new node is selected and put straight into label edit.
        /// </summary>
        private void CreateNode(bool IsGroupNode)
        {
            if ((groupNodes.SelectedNode != null) && (groupNodes.SelectedNode.GetType().Equals(typeof(ClipGroupTreeNode))))
            {
                ClipGroupTreeNode ParentGroupNode = (ClipGroupTreeNode)groupNodes.SelectedNode;
                TreeNode AddNode = null;
                if (IsGroupNode)
                {
                    ClipGroup Node = new ClipGroup(Translator.GetString(@"nwGroup"));
                    Node.ParentID = ParentGroupNode.ClipGroup.ID;
                    ParentGroupNode.ClipGroup.ChildNodes.Add(Node);
                    AddNode = Node.GetTreeNode();
                }
                else if (groupNodes.SelectedNode.Parent != null)
                {
                    ClipItem Item = new ClipItem(Translator.GetString(@"nwItem"));
                    Item.GroupID = ParentGroupNode.ClipGroup.ID;
                    ParentGroupNode.ClipGroup.Items.Add(Item);
                    AddNode = Item.GetTreeNode();
                }
                if (AddNode != null)
                {
                    groupNodes.SelectedNode.Nodes.Add(AddNode);
                    groupNodes.SelectedNode = AddNode;
                    RenameNode();
                }
            }
        }

        /// <summary>
        /// Label is null when the user cancels the edit, and the model then keeps its old name.
        /// Otherwise the new text goes to the group's Name or the item's Title, matching the node's
        /// type.
        /// </summary>
        private void groupNodes_AfterLabelEdit(object sender, NodeLabelEditEventArgs e)
        {
            groupNodes.LabelEdit = false;
            if (e.Label != null)
            {
                if (e.Node.GetType().Equals(typeof(ClipGroupTreeNode)))
                {
                    ClipGroup Node = ((ClipGroupTreeNode)e.Node).ClipGroup;
                    Node.Name = e.Label;
                }
                else
                {
                    ClipItem Item = ((ClipItemTreeNode)e.Node).ClipItem;
                    Item.Title = e.Label;
                }
            }
        }

        /// <summary>
        /// With no selected node, the enabled and visible states left from the last opening stay as
        /// they were.
        /// </summary>
        private void treeMenu_Opening(object sender, CancelEventArgs e)
        {
            TreeNode SelectedNode = groupNodes.SelectedNode;
            if (SelectedNode != null)
            {
                removeToolStripMenuItem.Enabled = SelectedNode.Parent != null;
                renameToolStripMenuItem.Enabled = SelectedNode.Parent != null;
                // Add is allowed only on group nodes, matching CreateNode's own check.
                addToolStripMenuItem.Enabled = SelectedNode.GetType().Equals(typeof(ClipGroupTreeNode));
                saveToolStripMenuItem.Enabled = Root != null && Root.ChildNodes.HasDirtyEntries;
                // Add item needs a non-top node, matching CreateNode's rule that items are never
                // added directly under the top group.
                itemToolStripMenuItem.Enabled = SelectedNode.Parent != null;
                // Import and export, and their separator, appear only when the top node is
                // selected.
                imExportMenuItem.Visible = SelectedNode.Parent == null;
                importToolStripMenuItem.Visible = (SelectedNode.Parent == null);
                exportToolStripMenuItem.Visible = (SelectedNode.Parent == null);
            }
        }

        private void refreshToolStripMenuItem_Click(object sender, EventArgs e)
        {
            RefreshTree();
        }

        private void renameToolStripMenuItem_Click(object sender, EventArgs e)
        {
            RenameNode();
        }

        private void removeToolStripMenuItem_Click(object sender, EventArgs e)
        {
            DeleteNode();
        }

        private void itemToolStripMenuItem_Click(object sender, EventArgs e)
        {
            CreateNode(false);
            
        }

        private void groupToolStripMenuItem_Click(object sender, EventArgs e)
        {
            CreateNode(true);

        }

        /// <summary>
        /// Saves without a question, like Ctrl+S.
        /// </summary>
        private void saveToolStripMenuItem_Click(object sender, EventArgs e)
        {
            CheckDirtySave(false, ConfirmSaveType.Explicit);
		}
		
        /// <summary>
        /// Proposes export.qc2 and writes the whole Root only when the user confirms; the dialog is
        /// disposed after either answer.
        /// </summary>
        private void exportToolStripMenuItem_Click(object sender, EventArgs e)
        {
            if (Root != null)
            {
                    SaveFileDialog CurrentDialog = new SaveFileDialog();
                    CurrentDialog.Title = Translator.GetString(@"sfExportTitle");
                    CurrentDialog.FileName = @"export.qc2";
                    if (CurrentDialog.ShowDialog() == DialogResult.OK)
                    {
                        ImExporter.Export(CurrentDialog.FileName, Root);
                    }
                    CurrentDialog.Dispose();
            }
        }

        /// <summary>
        /// Each top-level group in the imported file is appended to Root and to the top tree node.
        /// The additions stay in memory until the next save. A null from ImExporter.Import adds
        /// nothing.
        /// </summary>
        private void importToolStripMenuItem_Click(object sender, EventArgs e)
        {
            if (Root != null)
            {
                    OpenFileDialog CurrentDialog = new OpenFileDialog();
                    CurrentDialog.Title = Translator.GetString(@"sfImportTitle");
                    CurrentDialog.Filter = @"*.qc2|*.qc2";
                    if (CurrentDialog.ShowDialog() == DialogResult.OK)
                    {
                        ClipGroup NewNodes = ImExporter.Import(CurrentDialog.FileName);
                        if (NewNodes != null)
                        {
                            foreach (ClipGroup NewGroup in NewNodes.ChildNodes)
                            {
                                Root.ChildNodes.Add(NewGroup);
                                groupNodes.Nodes[0].Nodes.Add(NewGroup.GetTreeNode());
                            }
                        }
                    }
                    CurrentDialog.Dispose();
            }
        }

        /// <summary>
        /// Writes back only when the text differs, so focus passing through the editor leaves
        /// Item.Content untouched. The target item is whichever node is selected when validation
        /// fires.
        /// </summary>
        private void contentView_Validated(object sender, EventArgs e)
        {
            TreeNode SelectedNode = groupNodes.SelectedNode;
            if ((SelectedNode != null) && (SelectedNode.GetType().Equals(typeof(ClipItemTreeNode))))
            {
                ClipItem Item = ((ClipItemTreeNode)SelectedNode).ClipItem;
                string NewContent = ((TextBox)sender).Text;
                if (string.Compare(NewContent, Item.Content) != 0)
                {
                    Item.Content = NewContent;
                }
            }
        }

        #endregion

        #region Stuff

        /// <summary>
        /// Wrapped text never grows wider than the box, so only a vertical scroll bar is needed;
        /// unwrapped text gets both. The 1 or 0 written here is what MainForm_Load reads on the
        /// next start.
        /// </summary>
        private void setWordWrap(bool WordWrap)
        {
            contentView.WordWrap = WordWrap;
            contentView.ScrollBars = WordWrap ? ScrollBars.Vertical : ScrollBars.Both;
            RegistryHelper.SetInt("wordwrap", WordWrap ? 1 : 0);
        }

        #endregion
    }
}
