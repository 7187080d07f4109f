/*
 * Shows one tech account. LoadItem takes the account selected in the shared app view model,
 * records whether it has a second factor, posts a signed "view mobile" usage entry and starts the
 * timer. UnloadItem clears both the local and the shared selection.
 */
using Telreria.Unencrypted;

namespace Telreria.TechClient.Mobile.ViewModels;

public class TechAccountDetailsViewModel : AccountDetailsViewModel<UnencryptedTechAccount>
{
	public TechAccountDetailsViewModel()
	{
	}

    protected override void LoadItem()
    {
        Account = App.AppViewModel.DetailsTech;

        if (Account == null)
            return;

        HasSecondFactor = !string.IsNullOrEmpty(Account?.SecondFactor);

        PostUsage();

        RunTimer(true);
    }

    protected override void UnloadItem()
    {
        Account = null;
        App.AppViewModel.DetailsTech = null;
    }

    protected override void PostUsage(string usageType = "view mobile")
    {
        App.AppViewModel.CentralHost.tech.PostTechPasswordUsageSigned(Account.TechPasswordId, usageType,
            App.AppViewModel.Keys.RSAWrapper);
    }
}
