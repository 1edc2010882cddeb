using Microsoft.Win32;

namespace ActOutlookAddIn
{
    public class Utilities
    {
        /// <summary>
        /// Registry helpers; the members are static, and the constructor does nothing.
        /// </summary>
        public Utilities()
        {
        }

        /// <summary>
        /// A value under HKLM\SOFTWARE\&lt;key&gt; in the default registry view, or null.
        /// </summary>
        public static string HKLMSOFTWARE_KeyValue(string key, string valueName)
        {
            return KeyValue(RegistryView.Default, key, valueName);
        }

        /// <summary>
        /// The same value read in the 64-bit registry view.
        /// </summary>
        public static string HKLMSOFTWARE_KeyValue64(string key, string valueName)
        {
            return KeyValue(RegistryView.Registry64, key, valueName);
        }

        private static string KeyValue(RegistryView view, string key, string valueName)
        {
            using (RegistryKey hklm = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, view))
            using (RegistryKey subKey = hklm.OpenSubKey(@"SOFTWARE\" + key))
            {
                return subKey?.GetValue(valueName) as string;
            }
        }
    }
}
