using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;

namespace Telreria.TechClient;
public class AccountNode : INotifyPropertyChanged {
    public event PropertyChangedEventHandler? PropertyChanged;
    public bool IsRoot { get; set; }
    public bool IsPrimary { get; set; }
    /// <summary>
    /// A node with no children counts as a leaf, so an empty folder does too.
    /// </summary>
    public bool IsLeafy => Children.Count == 0;
    public string Name { get; set; } = ""; //Folder Name or "Username"
    public string Path { get; set; } = ""; //Folder and then "Username"
    /// <summary>
    /// "" for top-level folders and the root, so walking up ends there.
    /// </summary>
    public string ParentPath { get; set; } = "";
    public ObservableCollection<AccountNode> Children { get; set; } = new ObservableCollection<AccountNode>();
    public bool IsSelected { get; set; } = false;
    public bool IsFocused { get; set; } = false;
    private bool isExpanded = true;
    public bool IsExpanded { get => isExpanded; set => Set(ref isExpanded, value, nameof(IsExpanded)); }
    /// <summary>
    /// Set when the user opened the folder, so an automatic close leaves it open.
    /// </summary>
    public bool UserExpanded { get; set; } = false;
    private bool isCorresponding = false;
    /// <summary>
    /// Marks the folder of the selected account.
    /// </summary>
    public bool IsCorresponding { get => isCorresponding; set => Set(ref isCorresponding, value, nameof(IsCorresponding)); }
    private bool isSearchMatch = true;
    /// <summary>
    /// False hides the folder while a tree search finds nothing in it.
    /// </summary>
    public bool IsSearchMatch { get => isSearchMatch; set => Set(ref isSearchMatch, value, nameof(IsSearchMatch)); }

    private void Set(ref bool field, bool value, string name) {
        if(field == value) { return; }
        field = value;
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
    }

    /// <summary>
    /// A folder matches when its path holds every search part (ignoring case); it stays shown when
    /// it or a folder below it matches, and opens when a match lies below it. No parts shows all.
    /// </summary>
    public bool IsPathSearchMatch(List<string> splits) {
        bool childMatch = false;
        foreach(var child in Children) {
            childMatch |= child.IsPathSearchMatch(splits);
        }
        bool match = IsRoot || splits.All(s => Path.Contains(s, StringComparison.OrdinalIgnoreCase));
        if(splits.Count > 0 && childMatch) { IsExpanded = true; }
        IsSearchMatch = match || childMatch;
        return IsSearchMatch;
    }

    public IEnumerable<AccountNode> Flatten() {
        // Order is post-order: all descendants come first and this node comes last.
        return Children.SelectMany(c => c.Flatten()).Append(this);
    }

    public IEnumerable<string> FlattenPaths() {
        return Children.SelectMany(c => c.FlattenPaths()).Append(Path);
    }

    /// <summary>
    /// Collapsed nodes and leaves give nothing, so only expanded folders with children are listed,
    /// by path with blank paths left out.
    /// </summary>
    public IEnumerable<string> FlattenExpanded() {
        if(Children.Count == 0 || !IsExpanded) { return Enumerable.Empty<string>(); }
        return Children.SelectMany(c => c.FlattenExpanded()).Append(Path).Where((string path) => { return !String.IsNullOrWhiteSpace(path); });
    }
}

public class RootNode : AccountNode {
    public RootNode() {
        IsRoot = true;
    }
}
