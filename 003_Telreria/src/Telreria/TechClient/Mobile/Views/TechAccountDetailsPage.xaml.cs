/*
 * Ties the generic account details page to the tech account view model and the unencrypted tech
 * account type, then loads the page's XAML.
 */
using Telreria.TechClient.Mobile.ViewModels;
using Telreria.Unencrypted;

namespace Telreria.TechClient.Mobile.Views;

public partial class TechAccountDetailsPage : AccountsDetailsPage<TechAccountDetailsViewModel, UnencryptedTechAccount>
{
    public TechAccountDetailsPage()
    {
        InitializeComponent();
    }
}
