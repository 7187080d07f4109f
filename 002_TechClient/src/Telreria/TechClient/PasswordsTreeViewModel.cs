/*
 * View model for a tree of account groups built from dotted account paths such as "Work.Mail".
 * ComputeTree rebuilds the tree under a single "All" root, keeps expansion state from the previous
 * tree and indexes every node by path in PathToLeaf. FilterTree applies the search text to the
 * nodes in place. MarkLeaf uses the same index to highlight the node for one path and expand its
 * ancestors.
 */
using Telreria.Unencrypted;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows.Controls;
using RESTData;

namespace Telreria.TechClient
{
  public class PasswordsTreeViewModel<UnencryptedPasswordClass> : PasswordsViewModel<UnencryptedPasswordClass> 
    where UnencryptedPasswordClass : UnencryptedAccount
  {
    private ObservableCollection<AccountNode> originalLeafs = new ObservableCollection<AccountNode>();
    public ObservableCollection<AccountNode> OriginalLeafs { get => originalLeafs; set => SetProperty(ref originalLeafs, value); }

    private ObservableCollection<AccountNode> filteredLeafs = new ObservableCollection<AccountNode>();
    public ObservableCollection<AccountNode> FilteredLeafs { get => filteredLeafs; set => SetProperty(ref filteredLeafs, value); }

    private bool isTreeEmpty = true;
    public bool IsTreeEmpty { get => isTreeEmpty; set => SetProperty(ref isTreeEmpty, value); }

    private bool showHiddenAccounts = false;
    public bool ShowHiddenAccounts { get => showHiddenAccounts; set => SetProperty(ref showHiddenAccounts, value); }

    private List<CheckBox> accountTypeCheckBoxes = new List<CheckBox>();
    public List<CheckBox> AccountTypeCheckBoxes { get => accountTypeCheckBoxes; set => SetProperty(ref accountTypeCheckBoxes, value); }

    private double treeViewWidth = double.NaN;
    public double TreeViewWidth { get => treeViewWidth; set => SetProperty(ref treeViewWidth, value); }

    private string treeSearchText = "";
    public string TreeSearchText { get => treeSearchText; set => SetProperty(ref treeSearchText, value); }

    /// <summary>
    /// Maps each node's full dotted path to the node; the root, whose path is "", is not in it.
    /// </summary>
    private Dictionary<string, AccountNode> PathToLeaf = new Dictionary<string, AccountNode>();

    public void ComputeTree(List<AccountLeaf> AccountLeafs)
    {
      List<string> previousExpanded = new List<string>();
      // Expansion state of the old tree is carried over by path, so nodes that still exist reopen
      // after a rebuild.
      if (OriginalLeafs.Count > 0 && OriginalLeafs.First().Children.Count > 0)
        previousExpanded = OriginalLeafs.First().FlattenExpanded().ToList();
          
      PathToLeaf.Clear();

      // Blank paths are dropped and duplicates merged.
      IEnumerable<string> paths = AccountLeafs.Select(leaf => leaf.Path).Where(path => !string.IsNullOrEmpty(path)).Distinct();

      RootNode root = new RootNode { Name = "All", Path = "", IsExpanded = true };
      foreach (string path in paths)
      {
        AccountNode current = root;
        // Example: "Work.Mail" and "Work.Web" give All > Work > Mail and Web, with paths "Work",
        // "Work.Mail" and "Work.Web". Names match case-sensitively, so "work" would start a
        // separate branch. Nodes directly under the root are marked IsPrimary.
        foreach (string split in path.Split('.'))
        {
          AccountNode? child = current.Children.FirstOrDefault(child => child.Name == split);
          if (child != null)
          {
            current = child;
          }
          else
          {
            child = new AccountNode()
            {
              Name = split,
              Path = string.IsNullOrEmpty(current.Path) ? split : current.Path + "." + split,
              IsPrimary = (current == root),
              ParentPath = current.Path,
            };
            child.IsExpanded = previousExpanded.Contains(child.Path);
            current.Children.Add(child);
            PathToLeaf.Add(child.Path, child);
            current = child;
          }
        }
      }

      IsTreeEmpty = (root.Children.Count == 0);
      this.OriginalLeafs = new ObservableCollection<AccountNode>() { root };
      
      // A NaN width fails the comparison and stays NaN; a numeric width under 100 is raised to
      // 100.
      if (!IsTreeEmpty && (TreeViewWidth < 100.0))  // if IsNaN, then treeview is newly added.
        TreeViewWidth = 100.0;
      // Emptied so FilterTree starts over from the new root; an empty tree leaves it empty.
      FilteredLeafs.Clear();
      if (!IsTreeEmpty)
        FilterTree();
    }

    public void FilterTree()
    {
      if (OriginalLeafs.Count == 0)
      {
        FilteredLeafs = OriginalLeafs;
        return;
      }

      // After a rebuild FilteredLeafs becomes the same collection as OriginalLeafs, and match
      // state is set on the nodes themselves.
      if (FilteredLeafs.Count == 0)
        FilteredLeafs = OriginalLeafs;

      // "Work . Mail" becomes ["Work", "Mail"]; empty segments are dropped, so blank text gives an
      // empty list.
      List<string> splits = TreeSearchText.Split('.').Select(s => s.Trim()).Where(s => !string.IsNullOrWhiteSpace(s)).ToList();
      FilteredLeafs[0].IsPathSearchMatch(splits);

      // Raised by hand because the collection reference has not changed, so SetProperty would not
      // notify.
      OnPropertyChanged("FilteredLeafs");
    }

    public string MarkLeaf(string path = "")
    {

      // Clears the previous highlight and closes it and its ancestors where they were opened
      // automatically rather than by the user.
      var tuple = PathToLeaf.Where(l => l.Value.IsCorresponding);
      foreach (var l in tuple)
      {
        l.Value.IsCorresponding = false;
        // Walks up through ParentPath until GetLeafNode returns null at the root, collapsing only
        // nodes the user did not expand.
        for (var node = l.Value; node != null; node = GetLeafNode(node.ParentPath))
          if (node.IsExpanded && !node.UserExpanded)
            node.IsExpanded = false;
      }

      string firstParentPath = "";
      if (!string.IsNullOrEmpty(path))
      {
        if (PathToLeaf.TryGetValue(path, out var leaf))
        {
          leaf.IsCorresponding = true;
          // Expands each ancestor, and firstParentPath ends as the top-level ancestor's path. For
          // example, "Work.Mail.Inbox" returns "Work", while a top-level or unknown path returns
          // "".
          while (leaf.ParentPath != "")
          {
            firstParentPath = leaf.ParentPath;
            if (PathToLeaf.TryGetValue(firstParentPath, out var parent))
            {
              parent.IsExpanded = true;
              leaf = parent;
            }
          }
        }
      }
      OnPropertyChanged("FilteredLeafs");
      return firstParentPath;
    }

    public AccountNode? GetLeafNode(string path)
    {
      // Null for empty or unknown paths, which also stops the upward walks at the root.
      return (string.IsNullOrEmpty(path) || !PathToLeaf.TryGetValue(path, out var node)) 
        ? null : node;
    }
  }
}
