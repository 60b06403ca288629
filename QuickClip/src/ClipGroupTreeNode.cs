/*
 * Builds a tree-view node for a clip group, with image index 0 when unselected and 1 when
 * selected, and adds nodes for its child groups followed by its items.
 */
using System.Windows.Forms;

namespace QuickClip
{
    public class ClipGroupTreeNode : ClipTreeNode
    {
        public ClipGroup ClipGroup;

        public ClipGroupTreeNode(ClipGroup ClipGroup):
            base(ClipGroup.ID, ClipGroup.Name, 0,1)
        {
            this.ClipGroup = ClipGroup;

            

            foreach (ClipGroup node in ClipGroup.ChildNodes)
            {
                Nodes.Add(node.GetTreeNode());
            }

            foreach (ClipItem item in this.ClipGroup.Items)
            {
                Nodes.Add(item.GetTreeNode());
            }


        }
    }
}
