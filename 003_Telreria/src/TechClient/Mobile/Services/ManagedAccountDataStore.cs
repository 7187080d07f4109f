/*
 * Keeps an in-memory list of managed accounts fetched from the central host and decrypted with the
 * tech's RSA private key. Both reload paths point Consts.CentralHostAddress at the stored Host,
 * build a CentralHost from ClientGuid and attach the public key derived from PrivateKey. They then
 * decrypt each returned record into a ManagedAccount keyed "TechId-DomainId". GetItemsAsync
 * reloads the whole list at most every thirty minutes, unless the list is empty or a refresh is
 * forced, in which case it clears the inherited lastUpdate. The inherited settings setters also
 * clear lastUpdate. GetItemAsync either loads the full list or refreshes only the requested
 * account's domain.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

using TechClient.Mobile.Models;
using Telreria;
using Telreria.TechClient;
using Xamarin.Essentials;

namespace TechClient.Mobile.Services
{
    public class ManagedAccountDataStore : IDataStore<ManagedAccount>
    {
        /// <summary>
        /// GetItemsAsync hands out this same list instance, so later reloads change the collection
        /// that callers already hold.
        /// </summary>
        readonly List<ManagedAccount> items;

        public ManagedAccountDataStore()
        {
            items = new List<ManagedAccount>();
        }

        /// <summary>
        /// Refreshes every account of the domain that the given account belongs to. The id must
        /// already be cached; otherwise it returns false before asking the host. Any exception is
        /// swallowed and true is returned, keeping whatever entries were replaced before the
        /// failure.
        /// </summary>
        async Task<bool> ReloadFromCentralHost(string ManagedAccountId)
        {
            try
            {
                if (Host != "")
                {
                    Consts.CentralHostAddress = Host;
                }

                var ch = new CentralHost(ClientGuid);
                RSA RSA = new RSA();
                RSA.PrivateKey = PrivateKey;

                ch.TechPublicKey = RSA.PublicKeyFromPrivateKey();

                // The cached entry only supplies the DomainId to query.
                var m = items.Find(a => a.ManagedAccountId == ManagedAccountId);
                if (m == null)
                {
                    return false;
                }

                var AI = await ch.tech.GetAccountInfoAsync(m.DomainId, new SimpleRSAWrapper(RSA));

                foreach (var a in AI)
                {
                    var ad = new ManagedAccount()
                    {
                        UserName = RSA.DecryptS(a.EncryptedUserName),
                        Password = RSA.DecryptS(a.EncryptedPassword),
                        DomainName = a.DomainName,
                        FriendlyName = a.FriendlyName,
                        RMMName = a.RmmName,
                        MachineName = a.MachineName,
                        LastChanged = a.CreatedDateTime.ToLocalTime(),
                        DomainGuid = a.DomainGuid,
                        DomainId = a.DomainId,
                        ManagedAccountId = (a.TechId.ToString() + "-" + a.DomainId.ToString()),
                        AccountType = a.AccountType,
                        Status = a.Status,
                        AgentType = a.AgentType,
                        IsHidden = a.IsHidden
                    };
                    // Drops any entry with the same id before adding the new one. An account with
                    // TechId 7 and DomainId 12 ("7-12") therefore keeps a single slot, which moves
                    // to the end of the list.
                    items.RemoveAll(x => x.ManagedAccountId == ad.ManagedAccountId);
                    items.Add(ad);
                }
            }
            catch (Exception)
            {
            }

            return true;
        }

        async Task<bool> ReloadFromCentralHost()
        {
            // Snapshot taken before the clear, so a failed fetch can put the previous list back.
            List<ManagedAccount> old_items = new List<ManagedAccount>(items);
            try
            {
                // Reloads only when the last successful load is more than thirty minutes old. A
                // lastUpdate of DateTime.MinValue always passes, which is how forced reloads work.
                if (lastUpdate < DateTime.Now.AddMinutes(-30))
                {
                    items.Clear();

                    if (Host != "")
                    {
                        Consts.CentralHostAddress = Host;
                    }
                    
                    var ch = new CentralHost(ClientGuid);

                    RSA RSA = new RSA();
                    RSA.PrivateKey = PrivateKey;

                    ch.TechPublicKey = RSA.PublicKeyFromPrivateKey();

                    var d = await ch.tech.GetAccountInfoListAsync(new SimpleRSAWrapper(RSA));
                    foreach (var a in d)
                    {
                        // Hidden accounts are left out of the list.
                        if (!a.IsHidden)
                        {
                            items.Add(new ManagedAccount()
                            {
                                UserName = RSA.DecryptS(a.EncryptedUserName),
                                Password = RSA.DecryptS(a.EncryptedPassword),
                                SecondFactor = RSA.DecryptS(a.EncryptedSecondFactor),
                                DomainName = a.DomainName,
                                FriendlyName = a.FriendlyName,
                                RMMName = a.RmmName,
                                MachineName = a.MachineName,
                                LastChanged = a.CreatedDateTime.ToLocalTime(),
                                DomainGuid = a.DomainGuid,
                                DomainId = a.DomainId,
                                ManagedAccountId = (a.TechId.ToString() + "-" + a.DomainId.ToString()),
                                AccountType = a.AccountType,
                                Status = a.Status,
                                AgentType = a.AgentType,
                                IsHidden = a.IsHidden
                            });
                        }
                    }
                    // Stamped only after every record is decrypted and added. An exception
                    // therefore leaves lastUpdate at its previous value.
                    lastUpdate = DateTime.Now;
                }
            } catch (Exception)
            {
                // Restores the snapshot. The method returns true whether or not the fetch worked.
                items.Clear();
                items.AddRange(old_items);
            }

            return true;
        }

        /// <summary>
        /// Add, update and delete return true without touching the cache. The list changes only
        /// through reloads.
        /// </summary>
        public override async Task<bool> AddItemAsync(ManagedAccount item)
        {
            return await Task.FromResult(true);
        }

        public override async Task<bool> UpdateItemAsync(ManagedAccount item)
        {

            return await Task.FromResult(true);
        }

        public override async Task<bool> DeleteItemAsync(string DomainGuid)
        {
            return await Task.FromResult(true);
        }

        /// <summary>
        /// When the cache is empty, this does a full list load and does not use forceRefresh.
        /// Otherwise a forced refresh reloads only the requested account's domain. It returns null
        /// when no entry has the id.
        /// </summary>
        public override async Task<ManagedAccount> GetItemAsync(string managedAccountId, bool forceRefresh = false)
        {
            if (items.Count == 0)
            {
                await GetItemsAsync();
            }
            else if (forceRefresh)
            {
                await ReloadFromCentralHost(managedAccountId);
            }

            return await Task.FromResult(items.FirstOrDefault(s => s.ManagedAccountId == managedAccountId));
        }

        public override async Task<IEnumerable<ManagedAccount>> GetItemsAsync(bool forceRefresh = false)
        {
            // The non-short-circuit | evaluates both operands. Either condition clears lastUpdate
            // so the thirty-minute check passes.
            if ((items.Count == 0)|(forceRefresh))
            {
                lastUpdate = DateTime.MinValue;
            }

            await ReloadFromCentralHost();

            // Returns the live cached list, not a copy.
            return await Task.FromResult(items);
        }
    }
}
