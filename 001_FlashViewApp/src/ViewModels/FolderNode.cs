/*
 * Builds a folder tree that loads lazily for a tree view. A node whose directory has visible
 * subdirectories gets one shared placeholder child, so the view can show an expander. Expanding
 * the node probes the disk on a worker thread and replaces the placeholder with real child nodes,
 * and EnsureChildrenLoaded does the same work synchronously. RefreshChildren brings an already
 * loaded node back in line with the disk. An unloaded node only gains or loses its placeholder.
 */
using System.Collections.ObjectModel;
using System.IO;

namespace FlashView.App.ViewModels;

public sealed class FolderNode : ViewModelBase
{
    public string Path { get; init; } = "";
    public string Name { get; init; } = "";
    public ObservableCollection<FolderNode> Children { get; } = [];

    /// <summary>
    /// One instance is shared by every node, and RefreshChildren recognises it by reference
    /// identity.
    /// </summary>
    private static readonly FolderNode Placeholder = new() { Name = "…" };

    private bool _isExpanded;
    public bool IsExpanded
    {
        get => _isExpanded;
        // Only a change to true starts loading, and the returned task is not awaited.
        set { if (Set(ref _isExpanded, value) && value) _ = EnsureChildrenLoadedAsync(); }
    }

    private bool _isSelected;
    public bool IsSelected { get => _isSelected; set => Set(ref _isSelected, value); }

    private bool _childrenLoaded;
    private bool _loadStarted;

    public void EnsureChildrenLoaded()
    {
        if (_childrenLoaded) return;
        LoadChildrenFromProbe(ProbeChildren(Path));
    }

    private async Task EnsureChildrenLoadedAsync()
    {
        // _loadStarted stops a second expand from starting another probe while the first one is
        // still running.
        if (_childrenLoaded || _loadStarted) return;
        _loadStarted = true;
        var probe = await Task.Run(() => ProbeChildren(Path));
        // A synchronous EnsureChildrenLoaded may have finished during the await, so skipping here
        // keeps its children instead of rebuilding them.
        if (_childrenLoaded) return;
        LoadChildrenFromProbe(probe);
    }

    /// <summary>
    /// Each child is probed one level deeper only to decide whether it gets a placeholder. For
    /// example, subdirectories b and A come back as A then b.
    /// </summary>
    public static List<ChildProbe> ProbeChildren(string path) =>
        EnumVisibleSubdirs(path)
            .OrderBy(p => p, StringComparer.OrdinalIgnoreCase)
            .Select(dir => new ChildProbe(dir, EnumVisibleSubdirs(dir).Any()))
            .ToList();

    public readonly record struct ChildProbe(string Dir, bool HasSubdirs);

    public void LoadChildrenFromProbe(IReadOnlyList<ChildProbe> probe)
    {
        _childrenLoaded = true;
        Children.Clear();
        foreach (var (dir, hasSubdirs) in probe)
        {
            var child = new FolderNode { Path = dir, Name = System.IO.Path.GetFileName(dir) };
            if (hasSubdirs) child.Children.Add(Placeholder);
            Children.Add(child);
        }
    }

    public void RefreshChildren()
    {
        if (!_childrenLoaded)
        {
            var hasSubdirs = EnumVisibleSubdirs(Path).Any();
            var hasPlaceholder = Children.Count == 1 && ReferenceEquals(Children[0], Placeholder);
            if (hasSubdirs && Children.Count == 0) Children.Add(Placeholder);
            else if (!hasSubdirs && hasPlaceholder) Children.Clear();
            return;
        }

        var desired = EnumVisibleSubdirs(Path).OrderBy(p => p, StringComparer.OrdinalIgnoreCase).ToList();
        var desiredSet = new HashSet<string>(desired, StringComparer.OrdinalIgnoreCase);

        // Walking backwards means RemoveAt never shifts an index that is still to be visited.
        for (int i = Children.Count - 1; i >= 0; i--)
            if (!desiredSet.Contains(Children[i].Path))
                Children.RemoveAt(i);

        var existing = new Dictionary<string, FolderNode>(Children.Count, StringComparer.OrdinalIgnoreCase);
        foreach (var c in Children) existing[c.Path] = c;

        // Kept children are already in sorted order, so inserting each new directory at its index
        // in desired rebuilds the sorted list. For example, [a, c] with desired [a, b, c] inserts
        // b at index 1.
        for (int i = 0; i < desired.Count; i++)
        {
            var dir = desired[i];
            existing.TryGetValue(dir, out var existingNode);
            if (existingNode is null)
            {
                var node = new FolderNode { Path = dir, Name = System.IO.Path.GetFileName(dir) };
                if (EnumVisibleSubdirs(dir).Any()) node.Children.Add(Placeholder);
                Children.Insert(i, node);
            }
            else
            {
                existingNode.RefreshChildren();
            }
        }
    }

    private static IEnumerable<string> EnumVisibleSubdirs(string path)
    {
        IEnumerable<DirectoryInfo> dirs;
        // A missing or unreadable directory yields nothing instead of throwing.
        try { dirs = new DirectoryInfo(path).EnumerateDirectories(); }
        catch { yield break; }

        const FileAttributes skip = FileAttributes.Hidden | FileAttributes.System;
        foreach (var d in dirs)
        {
            if (d.Name.Length == 0 || d.Name[0] == '.') continue;
            if ((d.Attributes & skip) != 0) continue;
            yield return d.FullName;
        }
    }
}
