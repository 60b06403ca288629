/*
 * Looks up localized strings by key from the application's resource table. A missing key yields
 * null from ResourceManager, while any exception during lookup yields an empty string.
 */
using System.Text;

using System.Resources;

namespace QuickClip
{
    class Translator
    {

        private static ResourceManager _ResMan = new ResourceManager("QuickClip.Properties.Resources", typeof(MainForm).Assembly);

        public static ResourceManager Resources
        {
            get { return _ResMan; }
        }

        public static string GetString(string Key)
        {
            try
            {
                return Resources.GetString(Key);
            }catch {
                return "";
            }
        }
    }
}
