/*
 * Holds the bindable state for the vault requests control: a credential tree, whether it is empty,
 * whether hidden accounts are shown, and a tree view width. Each setter goes through SetProperty
 * from ViewModelBase, and the constructor starts the tree as an empty collection.
 */
using Telreria.TechClient;
using Telreria;
using System.Collections.ObjectModel;

namespace TechClient
{
    public class VaultRequestsControlViewModel : ViewModelBase
    {

        #region bound UI properties

        // for actual account passwords

        private ObservableCollection<AccountNode> credentialTree;

        public ObservableCollection<AccountNode> CredentialTree
        {
            get { return credentialTree; }
            set { SetProperty(ref credentialTree, value); }
        }

        /// <summary>
        /// Starts true to match the empty tree created in the constructor.
        /// </summary>
        private bool isTreeEmpty = true;

        public bool IsTreeEmpty
        {
            get { return isTreeEmpty; }
            set { SetProperty(ref isTreeEmpty, value); }
        }

        private bool showHiddenAccounts;

        public bool ShowHiddenAccounts
        {
            get { return showHiddenAccounts; }
            set { SetProperty(ref showHiddenAccounts, value); }
        }

        /// <summary>
        /// Starts as NaN rather than a fixed width.
        /// </summary>
        private double treeViewWidth = double.NaN;

        public double TreeViewWidth
        {
            get { return treeViewWidth; }
            set { SetProperty(ref treeViewWidth, value); }
        }

        public VaultRequestsControlViewModel()
        {
            CredentialTree = new ObservableCollection<AccountNode>();
        }
        #endregion
    }

}
