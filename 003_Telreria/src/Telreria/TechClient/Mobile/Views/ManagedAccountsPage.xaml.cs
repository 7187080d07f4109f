namespace Telreria.TechClient.Mobile.Views;

using Telreria.TechClient.Mobile.ViewModels;

/// <summary>
/// Page for managing list of account type systems
/// </summary>
public partial class ManagedAccountsPage : ContentPage
{
    /// <summary>
    /// ManagedAccountsPage constructor
    /// </summary>
    public ManagedAccountsPage()
    {
        // Builds the XAML, which also creates the ManagedAccountsViewModel used as BindingContext;
        // the handlers below silently do nothing if that context is replaced by another type.
        this.InitializeComponent();
    }

    /// <summary>
    /// Appearing handler
    /// </summary>
    protected override void OnAppearing()
    {
        // The base call runs first, then the view model's appearing logic.
        base.OnAppearing();
        (this.BindingContext as ManagedAccountsViewModel)?.OnAppearing();
    }

    /// <summary>
    /// Disappearing handler, forces everything to unfocus (such as the keyboard)
    /// </summary>
    protected override void OnDisappearing()
    {
        this.Unfocus();
        base.OnDisappearing();
    }

    /// <summary>
    /// Event when SearchBar text is changed
    /// </summary>
    private void SearchBar_TextChanged(object sender, TextChangedEventArgs e)
    {
        (this.BindingContext as ManagedAccountsViewModel)?.SearchBar_TextChanged();
    }
}
