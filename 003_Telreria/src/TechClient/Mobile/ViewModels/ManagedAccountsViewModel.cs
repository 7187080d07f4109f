/*
 * Holds the browsable list of managed accounts. Loading fetches accounts from the data store into
 * AllItems, and the bound Items collection is rebuilt from AllItems whenever a load finishes or
 * the Search text changes. Refresh differs from load only in asking the store to force a reload.
 * Assigning SelectedItem or running ItemTapped opens the account's detail page with its id in the
 * query string. OnAppearing clears the selection and sets IsBusy.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Collections.ObjectModel;

using Xamarin.Forms;

using TechClient.Mobile.Models;
using TechClient.Mobile.Views;
using TechClient.Mobile.Services;

namespace TechClient.Mobile.ViewModels
{
    public class ManagedAccountsViewModel : BaseViewModel
    {
        private ManagedAccount _selectedItem;

        /// <summary>
        /// Resolved through DependencyService on each read rather than kept in a field.
        /// </summary>
        public ManagedAccountDataStore DataStore => DependencyService.Get<ManagedAccountDataStore>();

        string _Search = "";

        /// <summary>
        /// Items is the bound, filtered view; AllItems keeps the full result of the last load so
        /// that filtering can be redone without another store call.
        /// </summary>
        public ObservableCollection<ManagedAccount> Items { get; }
        public List<ManagedAccount> AllItems { get; }
        public Command LoadItemsCommand { get; }
        public Command AddItemCommand { get; }
        public Command RefreshItemsCommand { get; }
        public Command<ManagedAccount> ItemTapped { get; }

        public ManagedAccountsViewModel()
        {
            Title = "Browse";
            Items = new ObservableCollection<ManagedAccount>();
            AllItems = new List<ManagedAccount>();
            LoadItemsCommand = new Command(async () => await ExecuteLoadItemsCommand());

            ItemTapped = new Command<ManagedAccount>(OnItemSelected);

            AddItemCommand = new Command(OnAddItem);
            RefreshItemsCommand = new Command(async () => { await ExecuteRefreshItemsCommand(); });
        }

        public string Search
        {
            get => _Search;
            // Assigning Search refilters Items at once but raises no property-changed notification
            // for Search itself.
            set
            {
                _Search = value;
                UpdateItemsFromAllItems();
            }
        }

        string title = string.Empty;
        public string Title
        {
            get => title;
            set => SetProperty(ref title, value);
        }


        bool isBusy = false;
        public bool IsBusy
        {
            get => isBusy;
            set
            {
                SetProperty(ref isBusy, value);
            }
        }
        /// <summary>
        /// Matching is a case-insensitive substring test on domain, machine, friendly and RMM
        /// names, and an account is added once even if several fields match. Example: the search
        /// "SRV" becomes "srv", which matches a MachineName of "Srv01".
        /// </summary>
        public void UpdateItemsFromAllItems()
        {
            // Items is cleared first so that repeated calls never pile up duplicates.
            Items.Clear();
            var search = Search?.ToLower();
            if ((search is null) || (search == ""))
            {
                foreach (var nextItem in AllItems)
                {
                    Items.Add(nextItem);
                }
            }
            else
            {
                foreach (var nextItem in AllItems)
                {
                    var add = false;
                    if (nextItem.DomainName.ToLower().Contains(search))
                    {
                        add = true;
                    }
                    else if (nextItem.MachineName.ToLower().Contains(search))
                    {
                        add = true;
                    }
                    else if (nextItem.FriendlyName.ToLower().Contains(search))
                    {
                        add = true;
                    }
                    else if (nextItem.RMMName.ToLower().Contains(search))
                    {
                        add = true;
                    }

                    if (add)
                    {
                        Items.Add(nextItem);
                    }
                }
            }
        }

        async Task ExecuteRefreshItemsCommand()
        {
            await InnerLoadItemsCommand(true);
        }
        async Task ExecuteLoadItemsCommand()
        {
            await InnerLoadItemsCommand(false);
        }
        /// <summary>
        /// IsBusy is reset in finally, so a failing store call still clears the busy flag. If the
        /// store throws, the exception is swallowed, AllItems stays empty and Items keeps its
        /// previous contents.
        /// </summary>
        async Task InnerLoadItemsCommand(bool forceReload)
        {
            IsBusy = true;

            try
            {
                AllItems.Clear();
                var loadedItems = await DataStore.GetItemsAsync(forceReload);
                foreach (var nextItem in loadedItems)
                {
                    AllItems.Add(nextItem);
                }
                UpdateItemsFromAllItems();
            }
            catch (Exception)
            {
            }
            finally
            {
                IsBusy = false;
            }
        }

        /// <summary>
        /// Nulling the selection lets the same account register as a new selection later; the null
        /// is passed to OnItemSelected, which returns at once.
        /// </summary>
        internal override void OnAppearing()
        {
            IsBusy = true;
            SelectedItem = null;
        }

        public ManagedAccount SelectedItem
        {
            get => _selectedItem;
            set
            {
                SetProperty(ref _selectedItem, value);
                OnItemSelected(value);
            }
        }

        /// <summary>
        /// Pushes the page registered under the NewItemPage type name.
        /// </summary>
        async void OnAddItem(object obj)
        {
            await Shell.Current.GoToAsync(nameof(NewItemPage));
        }

        /// <summary>
        /// Uses relative navigation and names the query parameter after
        /// ManagedAccountDetailViewModel.ManagedAccountId, so the detail view model receives the id
        /// through its query property.
        /// </summary>
        async void OnItemSelected(ManagedAccount item)
        {
            if (item == null)
                return;

            // This will push the ManagedAccountDetailPage onto the navigation stack
            await Shell.Current.GoToAsync($"{nameof(ManagedAccountDetailPage)}?{nameof(ManagedAccountDetailViewModel.ManagedAccountId)}={item.ManagedAccountId}");
        }
    }
}
