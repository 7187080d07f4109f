using Microsoft.Maui.Controls;
using Telreria.TechClient.Mobile.ViewModels;
using Telreria.Unencrypted;


namespace Telreria.TechClient.Mobile.Views;

public class AccountsDetailsPage<AccountDetailsViewModelClass, AccountTypeClass> : ContentPage
    where AccountDetailsViewModelClass : AccountDetailsViewModel<AccountTypeClass>
    where AccountTypeClass : UnencryptedAccount
{
    protected override void OnAppearing()
    {
        base.OnAppearing();
        // The pattern check skips the refresh when BindingContext is null or not this page's view
        // model type, so a missing context never throws.
        if (BindingContext is AccountDetailsViewModelClass viewModel)
        {
            viewModel.OnAppearing();
        }
    }

    protected override void OnDisappearing()
    {
        // Focus is dropped before the base call, so no control on this page keeps the keyboard
        // open once it has closed.
        Unfocus();
        base.OnDisappearing();
    }

    protected override void OnNavigatedFrom(NavigatedFromEventArgs args)
    {
        base.OnNavigatedFrom(args);
        // Unloads once the page has left the stack; under a page pushed over it (the large-text
        // view) it keeps its item.
        if (!Navigation.NavigationStack.Contains(this) && BindingContext is AccountDetailsViewModelClass viewModel)
        {
            viewModel.OnDisappearing();
        }
    }
}
