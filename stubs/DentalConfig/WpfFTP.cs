// Stand-in for the host program's credential store (WpfFTP.CredentialProvider): it keeps the saved
// credentials of each storage name in memory for the life of the process. No WPF type.
using System.Collections.Generic;

namespace WpfFTP
{
    /// <summary>
    /// Username, Password and RememberCredentials are the working values; Save*, Clear* and
    /// RetrieveCredentials move them to and from the store. useFtpCredentials picks the FTP
    /// credentials of the storage name instead of its own.
    /// </summary>
    public class CredentialProvider
    {
        private class Saved
        {
            public string Username;
            public string Password;
            public bool Remember;
        }

        private static readonly Dictionary<string, Saved> _store = new Dictionary<string, Saved>();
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
            lock (_store)
            {
                _store.TryGetValue(Key(useFtpCredentials), out Saved saved);
                Username = saved?.Username;
                Password = saved?.Password;
                RememberCredentials = saved != null && saved.Remember;
            }
        }

        public void SaveCredentials(bool useFtpCredentials)
        {
            lock (_store)
            {
                _store[Key(useFtpCredentials)] = new Saved { Username = Username, Password = Password, Remember = RememberCredentials };
            }
        }

        /// <summary>Saves the user name alone, with no password.</summary>
        public void SaveUsername(bool useFtpCredentials)
        {
            lock (_store)
            {
                _store[Key(useFtpCredentials)] = new Saved { Username = Username };
            }
        }

        /// <summary>Clears the saved values (all but the user name if keepUsername); the working values stay.</summary>
        public void ClearCredentials(bool useFtpCredentials, bool keepUsername)
        {
            lock (_store)
            {
                string key = Key(useFtpCredentials);
                if (keepUsername && _store.TryGetValue(key, out Saved saved))
                    _store[key] = new Saved { Username = saved.Username };
                else
                    _store.Remove(key);
            }
        }
    }
}
