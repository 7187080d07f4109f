using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;

namespace TechClient;
public class AccountNode {
    public bool IsRoot { get; set; }
    public bool IsPrimary { get; set; }
    /// <summary>
    /// A node with no children counts as a leaf, so an empty folder does too.
    /// </summary>
    public bool IsLeafy => Children.Count == 0;
    public string Name { get; set; } = ""; //Folder Name or "Username"
    public string Path { get; set; } = ""; //Folder and then "Username"
    public ObservableCollection<AccountNode> Children { get; set; } = new ObservableCollection<AccountNode>();
    public bool IsSelected { get; set; } = false;
    public bool IsFocused { get; set; } = false;
    public bool IsExpanded { get; set; } = true;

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
