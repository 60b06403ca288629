/*
 * Reads and writes settings under a per-user registry key and manages the product's value in the
 * current user's Run key. Each key is opened writable on first use, created if missing, and cached
 * in a static field for the rest of the process. Getters return the default only when the value is
 * absent.
 */
using System.Text;
using Microsoft.Win32;
using System.Windows.Forms;

namespace QuickClip
{
    class RegistryHelper
    {

        private static string RootPath = @"Software\Welnovio.nl\QuickClip";
        private static string RunPath = @"Software\Microsoft\Windows\CurrentVersion\Run";
        private static RegistryKey _RootKey;
        private static RegistryKey _RunKey;

        /// <summary>
        /// Opens the key writable and falls back to CreateSubKey when it does not exist.
        /// </summary>
        private static RegistryKey GetKey(string Path)
        {
            RegistryKey key = Registry.CurrentUser.OpenSubKey(Path, true);
            if (key == null)
                key = Registry.CurrentUser.CreateSubKey(Path);
            return key;
        }

        public static RegistryKey RootKey
        {
            get
            {
                if (_RootKey == null)
                    _RootKey = GetKey(RootPath);

                return _RootKey;
            }
        }

        public static RegistryKey RunKey
        {
            get
            {
                if (_RunKey == null)
                    _RunKey = GetKey(RunPath);

                return _RunKey;
            }
        }


        public static int GetInt(string name)
        {
            return RegistryHelper.GetInt(name, 0);
        }

        public static int GetInt(string name, int defaultvalue)
        {
            // If the stored value does not parse, TryParse sets i to 0. For example, a stored
            // "abc" makes GetInt("x", 5) return 0, while an absent value returns 5.
            object val = RegistryHelper.RootKey.GetValue(name, defaultvalue);
            int i = defaultvalue;
            int.TryParse(val.ToString(), out i);
            return i;
        }

        public static void SetInt(string name, int value)
        {
            RegistryHelper.RootKey.SetValue(name, value);
        }

        public static long GetLong(string name, long defaultvalue)
        {
            object val = RegistryHelper.RootKey.GetValue(name, defaultvalue);
            long i = defaultvalue;
            // As in GetInt, an unparsable stored value gives 0 rather than the default.
            long.TryParse(val.ToString(), out i);
            return i;
        }

        public static void SetLong(string name, long value)
        {
            RegistryHelper.RootKey.SetValue(name, value);
        }


        public static string GetString(string name)
        {
            return RegistryHelper.GetString(name, "");
        }


        public static string GetString(string name, string defaultvalue)
        {
            // Any stored type is returned through ToString; an absent value with a null default
            // throws.
            return RegistryHelper.RootKey.GetValue(name, defaultvalue).ToString();
        }

        public static void SetString(string name, string value)
        {
            RegistryHelper.RootKey.SetValue(name, value);
        }

        public static bool IsInRunKey()
        {
            // The entry is keyed by product name and holds the executable path written by
            // AddToRunKey.
            return RegistryHelper.RunKey.GetValue(Application.ProductName) != null;
        }


        public static void AddToRunKey()
        {
            RegistryHelper.RunKey.SetValue(Application.ProductName, Application.ExecutablePath);
        }

        public static void RemoveFromRunKey()
        {
            // DeleteValue with one argument throws ArgumentException if the entry is absent.
            RegistryHelper.RunKey.DeleteValue(Application.ProductName);
        }


    }
}
