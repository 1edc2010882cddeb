// Stand-in for the CRM web API client library's database configuration and its password
// handling, which cannot be had here. A database is a numbered key under HKCU\Software\<base>,
// holding user, password, host, database and WebAPIURL; the base key's DefaultDatabase value
// names the default one.
// The password is kept in this stand-in's own reversible encoding (Base64 of its UTF-8 bytes),
// not the product's: Security.Encrypt writes it and Security.Decrypt reverses it.
using System;
using System.Linq;
using System.Text;
using Microsoft.Win32;

namespace Act.WebAPI
{
    public class ActDatabaseConfiguration
    {
        public const string DefaultValueName = "DefaultDatabase";

        public ActDatabaseConfiguration(string registryBase, int index)
        {
            Index = index;
            using (var key = Registry.CurrentUser.OpenSubKey(KeyPath(registryBase) + "\\" + index))
            {
                User = key?.GetValue("user") as string;
                Password = Act.Security.Cryptography.Security.DecryptStored(key?.GetValue("password") as string);
                Host = key?.GetValue("host") as string;
                Database = key?.GetValue("database") as string;
                WebAPIUrl = key?.GetValue("WebAPIURL") as string;
            }
        }

        public int Index { get; }
        public string User { get; }
        public string Password { get; }
        public string Host { get; }
        public string Database { get; }
        public string WebAPIUrl { get; }
        public string BearerToken { get; set; }

        public bool IsInitialized() => !string.IsNullOrEmpty(User) && !string.IsNullOrEmpty(Database) && !string.IsNullOrEmpty(WebAPIUrl);

        /// <summary>Callers may write the base with doubled backslashes; empty parts are dropped.</summary>
        public static string KeyPath(string registryBase)
            => "Software\\" + string.Join("\\", registryBase.Split(new[] { '\\' }, StringSplitOptions.RemoveEmptyEntries));

        public static string[] GetConfiguredDatabases(string registryBase)
        {
            using (var key = Registry.CurrentUser.OpenSubKey(KeyPath(registryBase)))
                return key?.GetSubKeyNames().OrderBy(n => n).ToArray() ?? new string[0];
        }

        public static string GetDefaultDb(string registryBase)
        {
            using (var key = Registry.CurrentUser.OpenSubKey(KeyPath(registryBase)))
                return key?.GetValue(DefaultValueName) as string;
        }

        /// <summary>Writes a database's entry, as the CRM's own set-up does.</summary>
        public static void Register(string registryBase, int index, string user, string password, string host,
            string database, string webApiUrl, bool isDefault)
        {
            using (var baseKey = Registry.CurrentUser.CreateSubKey(KeyPath(registryBase)))
            using (var key = baseKey.CreateSubKey(index.ToString()))
            {
                key.SetValue("user", user);
                key.SetValue("password", new Act.Security.Cryptography.Security().Encrypt(password));
                key.SetValue("host", host);
                key.SetValue("database", database);
                key.SetValue("WebAPIURL", webApiUrl);
                if (isDefault)
                    baseKey.SetValue(DefaultValueName, index.ToString());
            }
        }
    }
}

namespace Act.Security.Cryptography
{
    public class Security
    {
        public string Encrypt(string plainText) => Convert.ToBase64String(Encoding.UTF8.GetBytes(plainText ?? string.Empty));

        public string Decrypt(string encrypted) => Encoding.UTF8.GetString(Convert.FromBase64String(encrypted ?? string.Empty));

        internal static string DecryptStored(string encrypted)
        {
            var security = new Security();
            DebugHelper.InitDebugSession(ref security);
            return security.Decrypt(encrypted);
        }
    }

    /// <summary>Would swap in a debugging Security; this stand-in keeps the one it is given.</summary>
    public static class DebugHelper
    {
        public static void InitDebugSession(ref Security security) { }
    }
}
