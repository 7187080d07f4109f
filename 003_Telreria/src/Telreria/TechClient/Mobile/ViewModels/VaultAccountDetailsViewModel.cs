/*
 * Shows one vault password. It is loaded from the shared selection in the same way as the tech
 * details page, and usage is posted against the vault password id.
 */
using Telreria.Unencrypted;

namespace Telreria.TechClient.Mobile.ViewModels;

public class VaultAccountDetailsViewModel : AccountDetailsViewModel<UnencryptedVaultPassword>
{
    public VaultAccountDetailsViewModel()
    { }

    /// <summary>
    /// True only for a shared password that has a second factor, and false when Account is null.
    /// </summary>
    public bool IsSFVisible => (Account?.IsShared == true) && HasSecondFactor;

    protected override void LoadItem()
    {
        Account = App.AppViewModel.DetailsVault;

        if (Account == null)
            return;

        HasSecondFactor = !string.IsNullOrEmpty(Account.SecondFactor);
        // IsSFVisible is computed, so the view is told to read it again after HasSecondFactor is
        // set.
        OnPropertyChanged(nameof(IsSFVisible));

        PostUsage();

        RunTimer(true);
    }

    protected override void UnloadItem()
    {
        Account = null;
        App.AppViewModel.DetailsVault = null;
    }

    protected override void PostUsage(string usageType = "view mobile")
    {
        App.AppViewModel.CentralHost.tech.PostVaultPasswordUsageSigned(Account.VaultPasswordId, usageType,
            App.AppViewModel.Keys.RSAWrapper);
    }
}
