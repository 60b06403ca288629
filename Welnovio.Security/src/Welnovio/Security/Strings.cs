/*
 * Looks up text by key in a resource set embedded in the running assembly. The static constructor
 * creates the lookup once, before the first Get call.
 */
using System.Text;
using System.Diagnostics;

namespace Welnovio.Security
{
    /// <summary>
    /// Strings from resource.
    /// </summary>
    internal static class Strings
    {
        private static readonly System.Resources.ResourceManager m_resources;

        public static string Get(string key)
        {
            Debug.Assert(null != key);
            Debug.Assert(0 < key.Length);

            string value = m_resources.GetString(key);

            // Debug.Assert is removed in release builds, so there a missing key returns null to
            // the caller.
            Debug.Assert(null != value);
            return value;
        }

        /// <summary>
        /// Create the resource source.
        /// </summary>
        static Strings()
        {
            System.Reflection.Assembly assembly = System.Reflection.Assembly.GetExecutingAssembly();
            m_resources = new System.Resources.ResourceManager("Welnovio.Security.Credentials.Strings", assembly);
        }
    }
}
