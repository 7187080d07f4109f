/*
 * Holds the bindable state for a managed-password view: an account-node tree, a flat account list,
 * search text, type-filter checkboxes, the selected account and a tree width. Each setter goes
 * through the base class's SetProperty, and no code here ties one property to another.
 */
using Telreria.TechClient;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Runtime.CompilerServices;
using System.Windows.Controls;
using TechClient.Unencrypted;

namespace TechClient
{
    public class ManagedPasswordControlViewModel : ViewModelBase
    {
        private ObservableCollection<AccountNode> credentialTree = new ObservableCollection<AccountNode>();
        public ObservableCollection<AccountNode> CredentialTree
        {
            get => credentialTree;
            set => SetProperty(ref credentialTree, value);
        }
        /// <summary>
        /// Starts true to match the empty tree, but this class never recomputes it, so whoever
        /// fills or replaces CredentialTree must also set it.
        /// </summary>
        private bool isTreeEmpty = true;
        public bool IsTreeEmpty
        {
            get => isTreeEmpty;
            set => SetProperty(ref isTreeEmpty, value);
        }
        private bool showHiddenAccounts = false;
        public bool ShowHiddenAccounts
        {
            get => showHiddenAccounts;
            set => SetProperty(ref showHiddenAccounts, value);
        }
        /// <summary>
        /// The null-forgiving default leaves this null until assigned, so do not enumerate it
        /// before a value is set; the same holds for AccountTypeCheckBoxes.
        /// </summary>
        private ObservableCollection<UnencryptedManagedAccount> managedAccounts = default!;
        public ObservableCollection<UnencryptedManagedAccount> ManagedAccounts
        {
            get => managedAccounts;
            set => SetProperty(ref managedAccounts, value);
        }
        private string searchText = string.Empty;
        public string SearchText
        {
            get => searchText;
            set => SetProperty(ref searchText, value);
        }
        private List<CheckBox> accountTypeCheckBoxes = default!;

        public List<CheckBox> AccountTypeCheckBoxes
        {
            get => accountTypeCheckBoxes;
            set => SetProperty(ref accountTypeCheckBoxes, value);
        }
        private UnencryptedManagedAccount? selectedAccount;

        public UnencryptedManagedAccount? SelectedAccount
        {
            get => selectedAccount;
            set => SetProperty(ref selectedAccount, value);
        }

        /// <summary>
        /// NaN is WPF's automatic size, so a Width bound to this starts sized to its content.
        /// </summary>
        private double treeViewWidth = Double.NaN;
        public double TreeViewWidth
        {
            get => treeViewWidth;
            set => SetProperty(ref treeViewWidth, value);
        }
    }
}
