/*
 * Base tree node for groups and items that carries the entry's ID and exposes the dirty flag of
 * the group or item behind it.
 */
using System;
using System.Windows.Forms;



namespace QuickClip
{
    public abstract class ClipTreeNode : TreeNode
    {
        public Guid ID { get; set; }

        public ClipTreeNode(Guid ID, string Title, int ImageIndex, int SelectedImageIndex):base(Title, ImageIndex, SelectedImageIndex)
        {
            this.ID = ID;
        }

        public bool IsDirty
        {
            get
            {
                // Compares the exact type, so any node that is not exactly a ClipGroupTreeNode is
                // cast to ClipItemTreeNode.
                if (this.GetType().Equals(typeof(ClipGroupTreeNode)))
                {
                    return ((ClipGroupTreeNode)this).ClipGroup.IsDirty;
                }
                else
                {
                    return ((ClipItemTreeNode)this).ClipItem.IsDirty;
                }

            }
        }
    }
}
