/*
 * A generic base holding, as bindable properties set through SetProperty, the state that every
 * credential list view shares. That state covers the row collection, the selected row, the search
 * text, online and cache status, and flags for which actions and panels are available. Only
 * ShowAccountDetails has logic, which ties it to the main window's pass phrase confirmation.
 */
using System.Collections.ObjectModel;
using System.Windows;

namespace Telreria.TechClient
{
  /// <summary>
  /// State shared by every credential list: the rows, the selected row and what may be done with it.
  /// </summary>
  public class PasswordsViewModel<T> : ViewModelBase
  {
    private ObservableCollection<T> accounts = new ObservableCollection<T>();
    /// <summary>
    /// The setter swaps the whole collection; code that holds the old instance keeps that one.
    /// </summary>
    public ObservableCollection<T> Accounts { get => accounts; set => SetProperty(ref accounts, value); }

    private T? selectedAccount;
    public T? SelectedAccount { get => selectedAccount; set => SetProperty(ref selectedAccount, value); }

    private string searchText = "";
    public string SearchText { get => searchText; set => SetProperty(ref searchText, value); }

    private bool infoIsCached = false;
    public bool InfoIsCached { get => infoIsCached; set => SetProperty(ref infoIsCached, value); }

    private bool isOnline = false;
    public bool IsOnline { get => isOnline; set => SetProperty(ref isOnline, value); }

    private bool hasSecondFactor = false;
    public bool HasSecondFactor { get => hasSecondFactor; set => SetProperty(ref hasSecondFactor, value); }

    private bool passwordItemsEnabled = false;
    public bool PasswordItemsEnabled { get => passwordItemsEnabled; set => SetProperty(ref passwordItemsEnabled, value); }

    private bool userNameItemsEnabled = false;
    public bool UserNameItemsEnabled { get => userNameItemsEnabled; set => SetProperty(ref userNameItemsEnabled, value); }

    private bool showAccountDetails = false;
    /// <summary>
    /// Details are shown only while the pass phrase is confirmed, both when read and when stored.
    /// </summary>
    public bool ShowAccountDetails
    {
      // The getter checks confirmation again, so details read as hidden as soon as confirmation
      // lapses, even though the stored flag stays true. A true set while unconfirmed is stored as
      // false, so after confirming, the flag must be set again.
      get => showAccountDetails && IsPassPhraseConfirmed();
      set => SetProperty(ref showAccountDetails, value && IsPassPhraseConfirmed());
    }

    private bool showOneTimeShare = false;
    public bool ShowOneTimeShare { get => showOneTimeShare; set => SetProperty(ref showOneTimeShare, value); }

    private bool showChangePassword = false;
    public bool ShowChangePassword { get => showChangePassword; set => SetProperty(ref showChangePassword, value); }

    private bool showAddCredential = false;
    public bool ShowAddCredential { get => showAddCredential; set => SetProperty(ref showAddCredential, value); }

    private string hiddenSpecialWarning = "";
    public string HiddenSpecialWarning { get => hiddenSpecialWarning; set => SetProperty(ref hiddenSpecialWarning, value); }

    private string displayedRemainingSeconds = "";
    public string DisplayedRemainingSeconds { get => displayedRemainingSeconds; set => SetProperty(ref displayedRemainingSeconds, value); }

    private static bool IsPassPhraseConfirmed()
    {
      // No running application, or a main window of another type, counts as not confirmed.
      return (Application.Current?.MainWindow as MainWindow)?.IsPassPhraseConfirmed() == true;
    }
  }
}
