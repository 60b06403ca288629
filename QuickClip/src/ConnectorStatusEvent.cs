using System.Drawing;

namespace QuickClip
{
    public class ConnectorStatusEvent
    {
        public string Text;
        public Icon Icon;

        /// <summary>
        /// Chains to the two-argument constructor with no icon.
        /// </summary>
        public ConnectorStatusEvent(string Text): this(Text,null)
        {
        }

        public ConnectorStatusEvent(string Text, Icon icon)
        {
            this.Text = Text;
            this.Icon = icon;
        }
    }
}
