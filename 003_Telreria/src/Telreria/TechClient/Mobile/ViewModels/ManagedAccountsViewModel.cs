/*
 * Loads managed accounts for the list page. It fetches leaves and account info from the host when
 * the list is empty or older than Consts.RefreshMinutes, and falls back to the encrypted cache
 * files when the fetch throws.
 */
using Telreria.Unencrypted;

namespace Telreria.TechClient.Mobile.ViewModels;

public class ManagedAccountsViewModel : AccountsViewModel<UnencryptedManagedAccount>
{
    /// <summary>
    /// Backed by the shared App.AppViewModel list instead of a field, so the loaded accounts
    /// outlive this view model.
    /// </summary>
    public override List<UnencryptedManagedAccount> AllItems { get => App.AppViewModel.ItemsManaged; set => App.AppViewModel.ItemsManaged = value; }

    public override async void RefreshItems()
    {
        // For example, with LastUpdate at 10:00 and RefreshMinutes of 5, a call at 10:06 refetches
        // and a call at 10:03 does not. ForceRefreshItems resets LastUpdate so that the next call
        // always refetches.
        if (AllItems.Count == 0 || 
            LastUpdate.AddMinutes(Consts.RefreshMinutes) < DateTime.Now)
        {
            var accounts = new List<RESTData.AccountInfo>();

            try
            {
                App.AppViewModel.AccountLeafs = App.AppViewModel.CentralHost.tech.GetLeafs(App.AppViewModel.Keys.RSAWrapper);
                SaveCacheList(Consts.PathForLeafCacheFile, App.AppViewModel.AccountLeafs);
                var unsortedList = await App.AppViewModel.CentralHost.tech.GetAccountInfoListAsync(App.AppViewModel.Keys.RSAWrapper);

                // Newest accounts come first by CreatedDateTime, and this sorted list is what gets
                // cached.
                accounts = unsortedList.OrderByDescending(a => a.CreatedDateTime).ToList();
                SaveCacheList(Consts.PathForManagedPasswordCacheFile, accounts);
                InfoIsCached = false;
                LastUpdate = DateTime.Now;
            }
            catch (Exception ex)
            {
                // The cache is used only when nothing was fetched and a cache file exists.
                // LastUpdate is not advanced, so the next call tries the host again.
                if (accounts.Count == 0 && File.Exists(Consts.PathForManagedPasswordCacheFile))
                {
                    App.AppViewModel.AccountLeafs = LoadCacheList<RESTData.AccountLeaf>(Consts.PathForLeafCacheFile);
                    accounts = LoadCacheList<RESTData.AccountInfo>(Consts.PathForManagedPasswordCacheFile);
                    InfoIsCached = true;
                }
            }

            AllItems = UnencryptedManagedAccount.FromRestData(accounts).ToList();

            FilterItems();
        }

        // Cleared on every path, so the refresh indicator ends even when the list was fresh and
        // nothing was reloaded.
        IsRefreshing = false;
    }

    protected override async void OnItemSelected(UnencryptedManagedAccount item)
    {
        // Tapping the account that is already selected does not navigate a second time.
        if (App.AppViewModel.DetailsManaged == item)
        {
            return;
        }

        App.AppViewModel.DetailsManaged = item;
        await Shell.Current.GoToAsync($"{Consts.PageRoute.ManagedDetails}");
    }
}
