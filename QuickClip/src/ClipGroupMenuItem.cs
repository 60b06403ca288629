/*
 * Builds a menu entry for a clip group from its name and a closed-folder icon. It then fills the
 * entry's dropdown with entries for the group's child groups, followed by its items, and skips any
 * that are marked deleted.
 */
using System;
using System.Windows.Forms;



namespace QuickClip
{
    public class ClipGroupMenuItem : ToolStripMenuItem
    {
        public ClipGroup ClipGroup;

        /// <summary>
        /// The same OnClick is used for this entry and passed to each child's GetToolstripMenuItem.
        /// </summary>
        public ClipGroupMenuItem(ClipGroup ClipGroup, EventHandler OnClick)
            : base(
                        ClipGroup.Name,
                        Properties.Icon_Resources.VSFolder_closed.ToBitmap(),
                        OnClick
                    )
        {
            this.ClipGroup = ClipGroup;

            foreach (ClipGroup node in this.ClipGroup.ChildNodes)
            {
                if (!node.IsDeleted)
                    this.DropDownItems.Add(node.GetToolstripMenuItem(OnClick));
            }

            foreach (ClipItem item in this.ClipGroup.Items)
            {
                if (!item.IsDeleted)
                    this.DropDownItems.Add(item.GetToolstripMenuItem(OnClick));
            }
        }
    }
}
