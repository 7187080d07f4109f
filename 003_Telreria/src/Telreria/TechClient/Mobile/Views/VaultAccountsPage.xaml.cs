/*
 * Code-behind that hands page appearance and search-text changes to a VaultAccountsViewModel when
 * that is the binding context; with any other or no context, only the base behaviour runs.
 */
using Telreria.Unencrypted;
using Telreria.TechClient.Mobile.ViewModels;

namespace Telreria.TechClient.Mobile.Views
{
    public partial class VaultAccountsPage : ContentPage
    {
        public VaultAccountsPage()
        {
            InitializeComponent();
        }

        protected override void OnAppearing()
        {
            base.OnAppearing();

            // The type check also covers a binding context that is not yet set.
            if (BindingContext is VaultAccountsViewModel vm)
                vm.OnAppearing();
        }

        protected override void OnDisappearing()
        {
            Unfocus();
            base.OnDisappearing();
        }

        private void SearchBar_TextChanged(object sender, TextChangedEventArgs e)
        {
            // The event's text is not passed on, so the view model must read the search text
            // itself.
            if (BindingContext is VaultAccountsViewModel vm)
                vm.SearchBar_TextChanged();
        }
    }
}
