/*
 * Builds a menu entry showing a clip's title beside a document icon, keeping the clip so click
 * handlers can read it from the sender.
 */
using System;
using System.Windows.Forms;

namespace QuickClip
{
    public class ClipItemMenuItem : ToolStripMenuItem
    {
        public ClipItem ClipItem;

        public ClipItemMenuItem(ClipItem ClipItem, EventHandler OnClick)
            : base(ClipItem.Title, Properties.Icon_Resources.Document.ToBitmap(), OnClick)
        {
            this.ClipItem = ClipItem;
           
        }
    }
}
