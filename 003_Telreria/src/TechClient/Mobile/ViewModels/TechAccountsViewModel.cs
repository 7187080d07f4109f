/*
 * Backs the tech password list page. It loads entries from the TechAccountDataStore obtained
 * through DependencyService into AllItems, then copies them into the bound Items collection,
 * filtered by the Search text. The Load and Refresh commands differ only in whether the store is
 * forced to reload. Changing Search refilters AllItems without contacting the store. Selecting or
 * tapping an entry navigates through Shell to the detail page, passing the entry's TechAccountId
 * as a query parameter. The add command navigates to the new item page.
 */
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using Xamarin.Essentials;
using Xamarin.Forms;

using TechClient.Mobile.Models;
using TechClient.Mobile.Services;
using TechClient.Mobile.ViewModels;
using TechClient.Mobile.Views;
using System;
using System.Collections.Generic;

namespace TechClient.Mobile.ViewModels
{
    // https://docs.microsoft.com/en-us/xamarin/xamarin-forms/enterprise-application-patterns/mvvm
    public class TechAccountsViewModel : BaseViewModel
    {
        /// <summary>
        /// Looked up through DependencyService on each access rather than kept in a field.
        /// </summary>
        public TechAccountDataStore DataStore => DependencyService.Get<TechAccountDataStore>();

        public ObservableCollection<TechAccount> Items { get; }
        /// <summary>
        /// Unfiltered copy of the last load. Items is rebuilt from it whenever Search changes or a
        /// load completes.
        /// </summary>
        public List<TechAccount> AllItems { get; }
        public Command LoadItemsCommand { get; }
        public Command AddItemCommand { get; }
        public Command RefreshItemsCommand { get; }
        public Command<TechAccount> ItemTapped { get; }

        private String _Search = "";

        public TechAccountsViewModel()
        {
            Title = "Browse";
            Items = new ObservableCollection<TechAccount>();
            AllItems = new List<TechAccount>();

            LoadItemsCommand = new Command(async () => await ExecuteLoadItemsCommand());

            ItemTapped = new Command<TechAccount>(OnItemSelected);

            AddItemCommand = new Command((obj) => OnAddItem(obj));
            RefreshItemsCommand = new Command(async () => await ExecuteRefreshItemsCommand());
        }

        public string Search
        {
            get { return _Search; }
            // Setting the text refilters at once; no change notification is raised for Search
            // itself.
            set { _Search = value; UpdateItemsFromAllItems(); }
        }

        private string title = string.Empty;
        public string Title
        {
            get => title;
            set => SetProperty(ref title, value);
        }

        private bool isBusy;
        public bool IsBusy
        {
            get { return isBusy; }
            set { SetProperty(ref isBusy, value); }
        }

        public void UpdateItemsFromAllItems()
        {
            Items.Clear();
            // Matching is case-insensitive, by lowercasing both sides. A null or empty Search
            // shows every item.
            string s = (Search ?? "").ToLower();
            if ((s == null) || (s == ""))
            {
                foreach (var v in AllItems)
                {
                    Items.Add(v);
                }
            }
            else
            {
                foreach (var v in AllItems)
                {
                    Boolean has_match = false;
                    // An entry matches when its Name, Site or Description contains the text,
                    // checked in that order. For example, "vpn" matches a Site of "VPN-Gate".
                    if (v.Name.ToLower().Contains(s))
                    {
                        has_match = true;
                    }
                    else if (v.Site.ToLower().Contains(s))
                    {
                        has_match = true;
                    }
                    else if (v.Description.ToLower().Contains(s))
                    {
                        has_match = true;
                    }
                    if (has_match)
                    {
                        Items.Add(v);
                    }
                }
            }
        }

        private async Task ExecuteRefreshItemsCommand()
        {
            await InnerLoadItemsCommand(true);
        }

        private async Task ExecuteLoadItemsCommand()
        {
            await InnerLoadItemsCommand(false);
        }

        private async Task InnerLoadItemsCommand(bool forceReload)
        {
            IsBusy = true;

            try
            {
                // Cleared before the await. If the store throws, AllItems stays empty while Items
                // keeps the previous filtered view, because the refilter is skipped.
                AllItems.Clear();
                var items = await DataStore.GetItemsAsync(forceReload);
                foreach (var item in items)
                {
                    AllItems.Add(item);
                }
                UpdateItemsFromAllItems();
            }
            catch (Exception)
            {
            }
            finally
            {
                // Done in finally, so a failed load also ends the busy state.
                IsBusy = false;
            }
        }

        internal override void OnAppearing()
        {
            // Clearing the selection goes through the SelectedItem setter, where OnItemSelected
            // ignores null, so no navigation happens.
            IsBusy = true;
            SelectedItem = null;
        }

        TechAccount _selectedItem;
        public TechAccount SelectedItem
        {
            get { return _selectedItem; }
            set
            {
                SetProperty(ref _selectedItem, value);
                // Every set navigates, including setting the same item again; null does nothing.
                OnItemSelected(value);
            }
        }

        private async void OnAddItem(object obj)
        {
            await Shell.Current.GoToAsync(nameof(NewItemPage));
        }

        async void OnItemSelected(TechAccount item)
        {
            // The null from clearing the selection ends here.
            if (item == null)
                return;

            // This will push the TechAccountDetailPage onto the navigation stack
            await Shell.Current.GoToAsync($"{nameof(TechAccountDetailPage)}?{nameof(TechAccountDetailViewModel.TechAccountId)}={item.TechAccountId}");
        }
    }

}
