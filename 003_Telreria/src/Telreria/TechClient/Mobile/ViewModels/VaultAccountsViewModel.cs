/*
 * Lists vault passwords using the same refresh window as the tech list. A refresh fetches three
 * things in order (account leafs, vaults, then the vault password list) and writes each to its own
 * cache file. On failure all three are read back from their caches, and the vault keys are rebuilt
 * from the cached vaults before the cached passwords are turned into items. Selecting an item
 * works as in the tech list but navigates to the vault detail page.
 */
using Telreria.Unencrypted;

namespace Telreria.TechClient.Mobile.ViewModels;

public class VaultAccountsViewModel : AccountsViewModel<UnencryptedVaultPassword>
{
    public override List<UnencryptedVaultPassword> AllItems
    {
        get => App.AppViewModel.ItemsVault;
        set { App.AppViewModel.ItemsVault = value; }
    }

    public override async void RefreshItems()
    {
        // Same refresh rule as the tech list: fetch when empty or once LastUpdate plus
        // RefreshMinutes has passed.
        if (AllItems.Count == 0 || LastUpdate.AddMinutes(Consts.RefreshMinutes) < DateTime.Now)
        {
            List<RESTData.VaultPassword> credentials = [];
            try
            {
                // Leafs and vaults are stored on the shared app view model as soon as they arrive,
                // before the password list is requested.
                App.AppViewModel.AccountLeafs = App.AppViewModel.CentralHost.tech.GetLeafs(App.AppViewModel.Keys.RSAWrapper);
                SaveCacheList(Consts.PathForLeafCacheFile, App.AppViewModel.AccountLeafs);

                App.AppViewModel.VaultsData = await App.AppViewModel.CentralHost.RefreshVaultsAsync(App.AppViewModel.Keys.RSAWrapper);
                SaveCacheList(Consts.PathForVaultCacheFile, App.AppViewModel.VaultsData);

                var passwords = await App.AppViewModel.CentralHost.GetVaultPasswordListAsync(App.AppViewModel.Keys.RSAWrapper);
                credentials = passwords.OrderByDescending(a => a.CreatedDateTime).ToList();
                SaveCacheList(Consts.PathForVaultPasswordCacheFile, credentials);

                InfoIsCached = false;

                LastUpdate = DateTime.Now;
            }
            catch (Exception)
            {
                // The fallback runs while credentials is still empty, so a failure in any of the
                // three fetches triggers it and replaces leafs and vaults with their cached
                // copies.
                if (credentials.Count == 0 && File.Exists(Consts.PathForVaultPasswordCacheFile))
                {
                    App.AppViewModel.AccountLeafs = LoadCacheList<RESTData.AccountLeaf>(Consts.PathForLeafCacheFile);

                    App.AppViewModel.VaultsData = LoadCacheList<VaultData>(Consts.PathForVaultCacheFile);
                    // The vault keys are rebuilt from the cached vaults, so the cached credentials open.
                    App.AppViewModel.CentralHost.RefreshVaultKeysFromData(App.AppViewModel.VaultsData, App.AppViewModel.Keys, App.AppViewModel.VaultKeys);

                    credentials = LoadCacheList<RESTData.VaultPassword>(Consts.PathForVaultPasswordCacheFile);

                    InfoIsCached = true;
                }
            }
            AllItems = UnencryptedVaultPassword.FromRestData(credentials).ToList();
            FilterItems();
        }
        IsRefreshing = false;
    }

    protected override async void OnItemSelected(UnencryptedVaultPassword item)
    {
        if (App.AppViewModel.DetailsVault == item)
            return;

        App.AppViewModel.DetailsVault = item;

        await Shell.Current.GoToAsync("VaultDetails");
    }
}
