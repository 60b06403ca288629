/*
 * Wraps a clip item as a tree node titled with its Title, using image 3 in both states.
 */
using System.Windows.Forms;

namespace QuickClip
{
    public class ClipItemTreeNode : ClipTreeNode
    {
        public ClipItem ClipItem;

        public ClipItemTreeNode(ClipItem ClipItem):
            base(ClipItem.ID, ClipItem.Title, 3, 3)
        {
            this.ClipItem = ClipItem;

        }
    }
}
