using System.Drawing;

namespace QuickClip
{
    public class ConnectorStatusEvent
    {
        public string Text;
        public Icon Icon;

        /// <summary>
        /// Chains to the two-argument constructor with no icon; the repeated Text assignment has no
        /// further effect.
        /// </summary>
        public ConnectorStatusEvent(string Text): this(Text,null)
        {
            this.Text = Text;
        }

        public ConnectorStatusEvent(string Text, Icon icon)
        {
            this.Text = Text;
            this.Icon = icon;
        }
    }
}
