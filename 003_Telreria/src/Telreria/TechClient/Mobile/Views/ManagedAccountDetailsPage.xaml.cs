/*
 * Ties the generic account details page to the managed account view model and the unencrypted
 * managed account type, then loads the page's XAML.
 */
using Telreria.TechClient.Mobile.ViewModels;
using Telreria.Unencrypted;

namespace Telreria.TechClient.Mobile.Views;

public partial class ManagedAccountDetailsPage : AccountsDetailsPage<ManagedAccountDetailsViewModel, UnencryptedManagedAccount>
{
    public ManagedAccountDetailsPage()
    {
        InitializeComponent();
    }
}
