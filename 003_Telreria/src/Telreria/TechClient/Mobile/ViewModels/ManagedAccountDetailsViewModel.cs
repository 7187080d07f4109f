/*
 * Detail page model for a managed account. It takes the account chosen in the list from
 * App.AppViewModel.DetailsManaged, posts a usage record to the host on each load or copy, and
 * toggles the account's JIT status. A toggle posts the goal status to the host and shows an
 * in-progress status at once. It then polls every 15 seconds until the status changes, ten polls
 * pass, or the page is left.
 */
using System.Threading.Tasks;
using Telreria.Unencrypted;

namespace Telreria.TechClient.Mobile.ViewModels;

public class ManagedAccountDetailsViewModel : AccountDetailsViewModel<UnencryptedManagedAccount>
{
    public ManagedAccountDetailsViewModel()
    {
        ToggleJITEnabled = new Command(OnToggleJITEnabled);
    }

    protected override void LoadItem()
    {
        // UpdateStatus also calls this after replacing the shared account, which posts usage again
        // and restarts the code timer.
        Account = App.AppViewModel.DetailsManaged;
        if (Account == null)
        {
            return;
        }

        HasSecondFactor = !string.IsNullOrEmpty(Account.SecondFactor);
        PostUsage();
        RunTimer(true);
    }

    protected override void UnloadItem()
    {
        // Clearing the shared selection as well lets OnItemSelected in the list open this same
        // account again later.
        Account = null!;
        App.AppViewModel.DetailsManaged = null;
    }

    protected override void PostUsage(string usageType = "view mobile")
    {
        App.AppViewModel.CentralHost.tech.PostAccountUsageSigned(Account.DomainId, usageType, App.AppViewModel.Keys.RSAWrapper);
    }

    public Command ToggleJITEnabled { get; }

    /// <summary>
    /// Both the enable and enabling statuses show "Disable", so a pending enable can be reversed
    /// before the host finishes it.
    /// </summary>
    public string JITEnableStatus => Account?.Status == Consts.AccountStatus.jit_enable || Account?.Status == Consts.AccountStatus.jit_enabling ?
        "Disable" :
        "Enable";

    private int updateAttempts = 0;

    private void ScheduleUpdate()
    {
        // Task.Run puts UpdateStatus on a thread-pool thread, so the polling and the property
        // changes it raises happen off the UI thread.
        Task.Run(UpdateStatus);
    }

    private async void UpdateStatus()
    {
        await Task.Delay(TimeSpan.FromSeconds(15));
        // Leaving the page clears Account, which ends the poll.
        if (Account == null)
        {
            updateAttempts = 0;
            return;
        }
        updateAttempts++;
        string oldStatus = Account.Status;
        // gets update status if it changed...
        var info = (await App.AppViewModel.CentralHost.tech.GetAccountInfoAsync(Account.DomainId, App.AppViewModel.Keys.RSAWrapper)).FirstOrDefault();
        if (info != null)
        {
            App.AppViewModel.DetailsManaged = new UnencryptedManagedAccount(info);
            Account = App.AppViewModel.DetailsManaged;
        }
        LoadItem();
        // Polls again only while the status is unchanged and fewer than ten attempts have run. A
        // status stuck at enabling is therefore checked ten times, about 150 seconds, before the
        // counter resets.
        if (updateAttempts < 10 && oldStatus == Account.Status)
        {
            ScheduleUpdate();
        }
        else
        {
            updateAttempts = 0;
        }
        OnPropertyChanged(nameof(Account));
    }

    private void OnToggleJITEnabled()
    {
        if (Account == null)
        {
            return;
        }

        // Enable or enabling moves toward disable, and any other status moves toward enable. The
        // local status is set to the matching in-progress value without waiting for the host's
        // reply.
        var goalStatus = Account.Status == Consts.AccountStatus.jit_enable || Account.Status == Consts.AccountStatus.jit_enabling ?
            Consts.AccountStatus.jit_disable : Consts.AccountStatus.jit_enable;
        var status = goalStatus == Consts.AccountStatus.jit_enable ?
            Consts.AccountStatus.jit_enabling : Consts.AccountStatus.jit_disabling;
        App.AppViewModel.CentralHost.tech.PostAccountRequest(Account.DomainId, goalStatus, App.AppViewModel.Keys.RSAWrapper);
        Account.Status = status;

        OnPropertyChanged(nameof(Account));
        ScheduleUpdate();
    }
}
