/*
 * Reads the connection settings stored under registry key 1 of the current user and returns them
 * as a dynamic bundle, passing the stored password through Decrypt first.
 */
using Act.Security.Cryptography;
using Microsoft.Win32;

namespace ActOutlookAddIn.Services
{
    /// <summary>
    /// Reads the stored database credentials.
    /// </summary>
    static class Crypto
    {
        /// <summary>
        /// Decrypt given encrypted text.
        /// </summary>
        /// <param name="inPassword">   Encrypted text to decrypt. </param>
        /// <returns>
        /// Plain text.
        /// </returns>
        internal static string Decrypt(string inPassword)
        {
            var encrypt = new Security();
            // The Security instance is passed by reference, so InitDebugSession may set it up or
            // replace it before Decrypt runs.
            DebugHelper.InitDebugSession(ref encrypt);

            return encrypt.Decrypt(inPassword);
        }

        internal static object GetAuthBundle()
        {
            dynamic authBundle = new System.Dynamic.ExpandoObject();
            using RegistryKey key = Registry.CurrentUser.OpenSubKey("Software\\ACT\\APFWOutlookAddressBooks\\1");// Crypto - during initialization - defaults always will be 1.
            // Without the key the ExpandoObject has no members, so reading User or any other
            // member from the result throws at run time instead of giving an empty string.
            if (key == null) return authBundle;

            object value = key.GetValue("user");
            string user = (value != null) ? value.ToString() : string.Empty;

            value = key.GetValue("password");
            string password = (value != null) ? value.ToString() : string.Empty;
            // An absent password reaches Decrypt as an empty string.
            password = Decrypt(password);

            value = key.GetValue("host");
            string host = (value != null) ? value.ToString() : string.Empty;

            value = key.GetValue("database");
            string database = (value != null) ? value.ToString() : string.Empty;

            value = key.GetValue("WebAPIURL");
            string webApiUrl = (value != null) ? value.ToString() : string.Empty;

            // Callers read these member names dynamically, so renaming one breaks them only at run
            // time.
            authBundle.User = user;
            authBundle.Password = password;
            authBundle.Host = host;
            authBundle.Database = database;
            authBundle.WebAPIUrl = webApiUrl;

            return authBundle;
        }
    }
}
