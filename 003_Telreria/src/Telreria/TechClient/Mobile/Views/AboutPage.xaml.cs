namespace Telreria.TechClient.Mobile.Views;

/// <summary>
/// Setup, login and status; bound to the app-wide view model, which also takes the page's query
/// (Login after setup).
/// </summary>
public partial class AboutPage : ContentPage
{
    public AboutPage()
    {
        InitializeComponent();
    }
}
