/*
 * Forwards page appearance and search bar text changes to a bound TechAccountsViewModel, and
 * clears focus when the page disappears.
 */
using Telreria.TechClient.Mobile.ViewModels;

namespace Telreria.TechClient.Mobile.Views;

public partial class TechAccountsPage : ContentPage
{
    public TechAccountsPage()
    {
        InitializeComponent();
    }

    protected override void OnAppearing()
    {
        base.OnAppearing();
        (BindingContext as TechAccountsViewModel)?.OnAppearing();
    }

    protected override void OnDisappearing()
    {
        Unfocus();
        base.OnDisappearing();
    }

    /// <summary>
    /// If BindingContext is null or another type, the event is silently ignored.
    /// </summary>
    private void SearchBar_TextChanged(object sender, TextChangedEventArgs e)
    {
        (BindingContext as TechAccountsViewModel)?.SearchBar_TextChanged();
    }
}
