/*
 * Base for account list pages. AllItems holds every loaded account, and Items is the bound view
 * that FilterItems rebuilds from the search text. OnAppearing and ForceRefreshItems only set
 * IsRefreshing. The loading itself is in RefreshItems, which subclasses override and
 * LoadItemsCommand invokes. Static helpers save and load cached lists as encrypted JSON files.
 */
using System.Collections.ObjectModel;
using Telreria.Unencrypted;

namespace Telreria.TechClient.Mobile.ViewModels;

public class AccountsViewModel<AccountTypeClass> : ViewModelBase where AccountTypeClass : UnencryptedAccount
{
    private bool isRefreshing;
    private AccountTypeClass selectedItem;
    private string searchText = "";
    protected bool infoIsCached = false;

    public Command LoadItemsCommand { get; protected set; }
    public Command RefreshItemsCommand { get; protected set; }
    public Command SearchTextChangedCommand { get; protected set; }
    public ObservableCollection<AccountTypeClass> Items { get; protected set; } = new ObservableCollection<AccountTypeClass>();
    public virtual List<AccountTypeClass> AllItems { get; set; } = new List<AccountTypeClass>();
    public Command<AccountTypeClass> ItemTapped { get; protected set; }

    /// <summary>
    /// MinValue marks the list as stale. ForceRefreshItems resets it to that value so that the next
    /// refresh refetches.
    /// </summary>
    protected DateTime LastUpdate = DateTime.MinValue;

    public AccountsViewModel()
    {
        LoadItemsCommand = new Command(RefreshItems);
        RefreshItemsCommand = new Command(ForceRefreshItems);
        ItemTapped = new Command<AccountTypeClass>(OnItemSelected);
        SearchTextChangedCommand = new Command(FilterItems);
    }

    internal override async Task OnAppearing()
    {
        SelectedItem = null;
        IsRefreshing = true;
    }

    public void ForceRefreshItems()
    {
        LastUpdate = DateTime.MinValue;
        IsRefreshing = true;
    }

    public bool IsRefreshing
    {
        get => isRefreshing;
        set => SetProperty(ref isRefreshing, value);
    }

    public string SearchText
    {
        get => searchText;
        set => SetProperty(ref searchText, value);
    }

    public IEnumerable<AccountTypeClass> GetFilteredList()
    {
        if (!string.IsNullOrWhiteSpace(SearchText))
        {
            // The Where is lazy, so matching runs only when a caller such as FilterItems
            // enumerates the result. The lowered, trimmed text is recomputed for each account
            // tested.
            return AllItems.Where(a => a.SearchHashMatchesText(SearchText.ToLower().Trim(), true));
        }
        else
        {
            return AllItems;
        }
    }

    public void SearchBar_TextChanged()
    {
        // Only an emptied search box refilters here, which restores the full list. Non-empty text
        // is applied through SearchTextChangedCommand.
        if (string.IsNullOrWhiteSpace(SearchText))
        {
            FilterItems();
        }
    }

    public virtual async void RefreshItems()
    {
    }

    protected virtual async void OnItemSelected(AccountTypeClass item)
    {
    }

    public void FilterItems()
    {
        // Items is cleared and refilled one item at a time rather than replaced, so bindings keep
        // the same collection and see each change.
        Items.Clear();
        foreach (var item in GetFilteredList())
        {
            Items.Add(item);
        }
    }

    public AccountTypeClass SelectedItem
    {
        get => selectedItem;
        set => SetProperty(ref selectedItem, value);
    }

    public bool InfoIsCached
    {
        get => infoIsCached;
        set => SetProperty(ref infoIsCached, value);
    }


    protected static string LoadTextFile(string path)
    {
        return File.ReadAllText(path);
    }

    protected static List<T> LoadCacheList<T>(string path)
    {
        if (File.Exists(path))
        {
            // The file text is decrypted with the app's keys before it is parsed as a list of T. A
            // missing file yields an empty list rather than null.
            return JSON.Deserialize<List<T>>(App.AppViewModel.Keys.TryDecryptS(LoadTextFile(path)))!;
        }

        return new List<T>();
    }

    protected static void SaveCacheList<T>(string path, List<T> srcList)
    {
        // An empty list writes nothing, so an existing cache file keeps its older contents.
        if (srcList.Count > 0)
        {
            if (!Directory.Exists(Consts.PathForCache))
            {
                Directory.CreateDirectory(Consts.PathForCache);
            }

            try
            {
                var encoded = JSON.Serialize(srcList);
                // The JSON is encrypted with the app's keys so that LoadCacheList can decrypt it.
                // Any exception from serializing, encrypting or writing is caught here and goes no
                // further.
                var enc = App.AppViewModel.Keys.EncryptS(encoded, "Tech");
                File.WriteAllText(path, enc);
            }
            catch (Exception ex)
            {
            }
        }
    }
}
