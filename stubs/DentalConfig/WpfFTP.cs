// Stand-in for the host program's credential store (WpfFTP.CredentialProvider): it keeps the saved
// credentials of each storage name in one file of the current user, WpfFTP\credentials.xml under
// local application data, the password protected for the current user with ProtectedData
// (Windows' data protection). No WPF type.
using System;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Xml.Linq;

namespace WpfFTP
{
    /// <summary>
    /// Username, Password and RememberCredentials are the working values; Save*, Clear* and
    /// RetrieveCredentials move them to and from the store. useFtpCredentials picks the FTP
    /// credentials of the storage name instead of its own.
    /// </summary>
    public class CredentialProvider
    {
        private static readonly object _lock = new object();
        private static readonly string _file = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "WpfFTP", "credentials.xml");
        private readonly string _storageName;

        private CredentialProvider(string storageName)
        {
            _storageName = storageName ?? "";
        }

        public static CredentialProvider GetByStorageName(string storageName)
        {
            return new CredentialProvider(storageName);
        }

        public string Username { get; set; }
        public string Password { get; set; }
        public bool RememberCredentials { get; set; }

        private string Key(bool useFtpCredentials)
        {
            return (useFtpCredentials ? "ftp:" : "own:") + _storageName;
        }

        /// <summary>Loads the saved values; with nothing saved they become empty.</summary>
        public void RetrieveCredentials(bool useFtpCredentials)
        {
            lock (_lock)
            {
                XElement saved = Find(Load(), useFtpCredentials);
                string password = (string)saved?.Attribute("Password");
                Username = (string)saved?.Attribute("Username");
                Password = password == null ? null : Encoding.UTF8.GetString(
                    ProtectedData.Unprotect(Convert.FromBase64String(password), null, DataProtectionScope.CurrentUser));
                RememberCredentials = (bool?)saved?.Attribute("Remember") ?? false;
            }
        }

        public void SaveCredentials(bool useFtpCredentials)
        {
            string password = Password == null ? null : Convert.ToBase64String(
                ProtectedData.Protect(Encoding.UTF8.GetBytes(Password), null, DataProtectionScope.CurrentUser));
            Store(useFtpCredentials, Username, password, RememberCredentials);
        }

        /// <summary>Saves the user name alone, with no password.</summary>
        public void SaveUsername(bool useFtpCredentials)
        {
            Store(useFtpCredentials, Username, null, false);
        }

        /// <summary>Clears the saved values (all but the user name if keepUsername); the working values stay.</summary>
        public void ClearCredentials(bool useFtpCredentials, bool keepUsername)
        {
            lock (_lock)
            {
                string username = keepUsername ? (string)Find(Load(), useFtpCredentials)?.Attribute("Username") : null;
                Store(useFtpCredentials, username, null, false);
            }
        }

        private void Store(bool useFtpCredentials, string username, string protectedPassword, bool remember)
        {
            lock (_lock)
            {
                XDocument doc = Load();
                Find(doc, useFtpCredentials)?.Remove();
                if (username != null || protectedPassword != null)
                {
                    doc.Root.Add(new XElement("Credentials", new XAttribute("Key", Key(useFtpCredentials)),
                        username == null ? null : new XAttribute("Username", username),
                        protectedPassword == null ? null : new XAttribute("Password", protectedPassword),
                        new XAttribute("Remember", remember)));
                }
                Directory.CreateDirectory(Path.GetDirectoryName(_file));
                doc.Save(_file);
            }
        }

        private static XDocument Load()
        {
            return File.Exists(_file) ? XDocument.Load(_file) : new XDocument(new XElement("CredentialStore"));
        }

        private XElement Find(XDocument doc, bool useFtpCredentials)
        {
            return doc.Root.Elements("Credentials").FirstOrDefault(e => (string)e.Attribute("Key") == Key(useFtpCredentials));
        }
    }
}
