using System;
using System.Collections.Generic;
using System.IO;
using System.Threading.Tasks;
using Xamarin.Essentials;

namespace TechClient.Mobile.Services
{

    /// <summary>
    /// Base class for the stores: the item methods throw unless overridden, and it also persists
    /// connection settings as text files in the app data folder, the private key in secure storage.
    /// </summary>
    public class IDataStore<T>
    {
        public virtual Task<bool> AddItemAsync(T item)
        {
            throw new NotImplementedException();
        }

        public virtual Task<bool> UpdateItemAsync(T item)
        {
            throw new NotImplementedException();
        }

        public virtual Task<bool> DeleteItemAsync(string id)
        {
            throw new NotImplementedException();
        }

        public virtual Task<T> GetItemAsync(string id, bool forceRefresh = false)
        {
            throw new NotImplementedException();
        }

        public virtual Task<IEnumerable<T>> GetItemsAsync(bool forceRefresh = false) 
        { 
            throw new NotImplementedException(); 
        }

        public static string DataPath { get { return FileSystem.AppDataDirectory; } }

        string PrivateKeyPath { get { return Path.Combine(IDataStore<T>.DataPath, "prk.txt");  } }
        string ClientGuidPath { get { return Path.Combine(IDataStore<T>.DataPath, "cg.txt"); } }
        string HostPath { get { return Path.Combine(IDataStore<T>.DataPath, "host.txt"); } }

        private string _PrivateKey = "";
        /// <summary>
        /// Read lazily from secure storage and kept in memory; an empty string means not yet
        /// loaded, so an empty stored value is read again on every access. A key left in the plain
        /// file by an older version is moved into secure storage on first read.
        /// </summary>
        public string PrivateKey
        {
            get
            {
                if (_PrivateKey == "")
                {
                    if (File.Exists(PrivateKeyPath))
                    {
                        PrivateKey = File.ReadAllText(PrivateKeyPath);
                    }
                    _PrivateKey = SecureStorage.GetAsync("prk").GetAwaiter().GetResult() ?? "";
                }
                return _PrivateKey;
            }
            set
            {
                _PrivateKey = value;
                SecureStorage.SetAsync("prk", _PrivateKey).GetAwaiter().GetResult();
                File.Delete(PrivateKeyPath);

                // Changing any connection setting resets lastUpdate so the next fetch skips the
                // cache and uses the new value.
                this.lastUpdate = DateTime.MinValue;

            }
        }

        private string _ClientGuid = "";
        public string ClientGuid
        {
            get
            {
                if (_ClientGuid == "")
                {
                    if (File.Exists(ClientGuidPath))
                    {
                        _ClientGuid = File.ReadAllText(ClientGuidPath);
                    }
                }
                return _ClientGuid;
            }
            set
            {
                _ClientGuid = value;
                File.WriteAllText(ClientGuidPath, _ClientGuid);

                this.lastUpdate = DateTime.MinValue;
            }
        }
        private string _Host = "";
        public string Host
        {
            get
            {
                if (_Host == "")
                {
                    if (File.Exists(HostPath))
                    {
                        _Host = File.ReadAllText(HostPath);
                    }
                    else
                    {
                        // With no saved host file, the current library default is used and kept
                        // for the rest of the session.
                        _Host = Telreria.Consts.CentralHostAddress;
                    }
                }
                return _Host;
            }
            set
            {
                _Host = value;
                File.WriteAllText(HostPath, _Host);

                this.lastUpdate = DateTime.MinValue;
            }
        }

        /// <summary>
        /// DateTime.MinValue marks the cache as stale, forcing a reload on the next fetch.
        /// </summary>
        protected DateTime lastUpdate = DateTime.MinValue;
    }
}
