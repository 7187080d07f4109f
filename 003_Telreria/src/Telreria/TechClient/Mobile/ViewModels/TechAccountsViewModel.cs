/*
 * Lists the tech passwords held in the shared app view model, fetching from the server at most
 * once per refresh window and falling back to a local cache file when the fetch fails. Selecting
 * an item stores it as the shared detail item and navigates to the detail page.
 */
using Telreria.Unencrypted;

namespace Telreria.TechClient.Mobile.ViewModels;

public class TechAccountsViewModel : AccountsViewModel<UnencryptedTechAccount>
{
    public override List<UnencryptedTechAccount> AllItems
    {
        get => App.AppViewModel.ItemsTech;
        set { App.AppViewModel.ItemsTech = value; }
    }

    public override async void RefreshItems()
    {
        // A server fetch happens when the list is empty or when LastUpdate plus RefreshMinutes is
        // already past; otherwise only IsRefreshing is cleared.
        if (AllItems.Count == 0 || LastUpdate.AddMinutes(Consts.RefreshMinutes) < DateTime.Now)
        {
            List<RESTData.TechPassword> accounts = [];
            try
            {
                var passwords = await App.AppViewModel.CentralHost.tech.GetTechPasswordListAsync(App.AppViewModel.Keys.RSAWrapper);
                accounts = passwords.OrderByDescending(a => a.CreatedDateTime).ToList();

                // A successful fetch overwrites the cache file with the list sorted newest first,
                // and that file is what the fallback reads.
                SaveCacheList(Consts.PathForTechPasswordCacheFile, accounts);

                InfoIsCached = false;

                LastUpdate = DateTime.Now;
            }
            catch (Exception)
            {
                // If the fetch fails and no cache file exists, accounts stays empty and the list
                // below is cleared.
                if (accounts.Count == 0 && File.Exists(Consts.PathForTechPasswordCacheFile))
                {
                    accounts = LoadCacheList<RESTData.TechPassword>(Consts.PathForTechPasswordCacheFile);

                    InfoIsCached = true;
                }
            }
            AllItems = UnencryptedTechAccount.FromRestData(accounts).ToList();
            FilterItems();
        }
        IsRefreshing = false;
    }

    protected override async void OnItemSelected(UnencryptedTechAccount item)
    {
        // Selecting the item that is already shown does not navigate again.
        if (App.AppViewModel.DetailsTech == item)
            return;

        App.AppViewModel.DetailsTech = item;

        await Shell.Current.GoToAsync("TechDetails");
    }
}
