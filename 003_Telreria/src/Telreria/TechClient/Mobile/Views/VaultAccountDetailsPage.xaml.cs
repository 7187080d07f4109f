/*
 * Ties the generic account details page to the vault view model and the unencrypted vault password
 * type, then loads the page's XAML.
 */
using Telreria.TechClient.Mobile.ViewModels;
using Telreria.Unencrypted;

namespace Telreria.TechClient.Mobile.Views;

public partial class VaultAccountDetailsPage : AccountsDetailsPage<VaultAccountDetailsViewModel, UnencryptedVaultPassword>
{
    public VaultAccountDetailsPage()
    {
        InitializeComponent();
    }
}
