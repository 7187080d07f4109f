/*
 * Keeps an in-memory list of the tech's own password entries, fetched from the central host and
 * decrypted with the private key from the inherited settings. ReloadFromCentralHost rebuilds the
 * whole list when the inherited lastUpdate is older than thirty minutes and restores the previous
 * list on any failure. GetItemsAsync and GetItemAsync force a reload by clearing lastUpdate when
 * the cache is empty or a refresh is requested.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

using TechClient.Mobile.Models;
using Telreria;
using Telreria.TechClient;

namespace TechClient.Mobile.Services
{
    public class TechAccountDataStore : IDataStore<TechAccount>
    {
        /// <summary>
        /// GetItemsAsync returns this instance by reference, so callers see later reloads.
        /// </summary>
        readonly List<TechAccount> items;

        public TechAccountDataStore()
        {
            items = new List<TechAccount>();
        }

        async Task<bool> ReloadFromCentralHost()
        {
            List<TechAccount> old_items = new List<TechAccount>(items);
            try
            {
                if (lastUpdate < DateTime.Now.AddMinutes(-30))
                {
                    // Stamped before the fetch; on failure the old list is restored and the
                    // timestamp cleared again, so the next call retries.
                    lastUpdate = DateTime.Now;
                    items.Clear();
                    // An empty Host leaves the address already in Consts. The inherited Host
                    // getter itself falls back to Consts.CentralHostAddress when no host file
                    // exists.
                    if (Host != "")
                    {
                        Consts.CentralHostAddress = Host;
                    }

                    // A new central host client is built on each reload from the stored client
                    // GUID. It carries the public key derived from the private key that later
                    // decrypts the returned fields.
                    var ch = new CentralHost(ClientGuid);

                    RSA RSA = new RSA();
                    RSA.PrivateKey = PrivateKey;

                    ch.TechPublicKey = RSA.PublicKeyFromPrivateKey();

                    foreach (var a in await ch.tech.GetTechPasswordListAsync(new SimpleRSAWrapper(RSA)))
                    {
                        // TechAccountId is TechPasswordId as text, so id 42 becomes "42", the
                        // value later matched by GetItemAsync.
                        var it = new TechAccount()
                        {
                            UserName = RSA.DecryptS(a.EncryptedUserName),
                            Password = RSA.DecryptS(a.EncryptedPassword),
                            SecondFactor = RSA.DecryptS(a.EncryptedSecondFactor),
                            Site = a.Site,
                            Description = a.Description,
                            Name = a.Name,
                            LastChanged = a.CreatedDateTime.ToLocalTime(),                            
                            TechAccountId = a.TechPasswordId.ToString(),
                            TechPasswordId = a.TechPasswordId
                        };

                        items.Add(it);
                    }
                }
            }
            catch (Exception)
            {
                // Puts back the snapshot and resets lastUpdate to MinValue, so the next call
                // fetches again instead of waiting thirty minutes.
                items.Clear();
                items.AddRange(old_items);
                lastUpdate = DateTime.MinValue;
            }

            // True is returned even when the fetch failed.
            return true;
        }

        /// <summary>
        /// Add, update and delete only return true; the cache changes only through reloads.
        /// </summary>
        public override async Task<bool> AddItemAsync(TechAccount item)
        {
            return await Task.FromResult(true);
        }

        public override async Task<bool> UpdateItemAsync(TechAccount item)
        {
            return await Task.FromResult(true);
        }

        public override async Task<bool> DeleteItemAsync(string TechAccountId)
        {
            return await Task.FromResult(true);
        }

        /// <summary>
        /// Reloads only when the cache is empty or refresh is forced, ignoring the thirty-minute
        /// check; an unknown id gives null.
        /// </summary>
        public override async Task<TechAccount> GetItemAsync(string techAccountId, bool forceRefresh = false)
        {
            if ((items.Count == 0) || (forceRefresh))
            {
                lastUpdate = DateTime.MinValue;
                await ReloadFromCentralHost();
            }

            return await Task.FromResult(items.FirstOrDefault(s => s.TechAccountId == techAccountId));
        }

        public override async Task<IEnumerable<TechAccount>> GetItemsAsync(bool forceRefresh = false)
        {
            // Both operands are evaluated. Either an empty cache or a forced refresh makes the
            // thirty-minute check pass.
            if ((items.Count == 0) | (forceRefresh))
            {
                lastUpdate = DateTime.MinValue;
            }

            await ReloadFromCentralHost();

            return await Task.FromResult(items);
        }
    }
}
