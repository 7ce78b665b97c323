/*
 * Tests FolderNode's folder tree: probing a folder lists its subfolders by name and leaves out the
 * dot-named .cache. RefreshChildren then picks up removed and added folders on disk while keeping
 * the node objects of folders that still exist.
 */
using FlashView.App.ViewModels;

namespace FlashView.Tests.Browse;

public sealed class FolderTreeTests : IDisposable
{
    private readonly string _dir = Directory.CreateTempSubdirectory("fv-tree-").FullName;

    public void Dispose() => Directory.Delete(_dir, recursive: true);

    [Fact]
    public void The_tree_lists_visible_subfolders_and_F5_picks_up_changes_keeping_its_nodes()
    {
        // Creates b with a subfolder, a without one, and .cache, which the expected list leaves
        // out.
        foreach (var d in new[] { "b/inner", "a", ".cache/x" }) Directory.CreateDirectory(Path.Combine(_dir, d));
        var root = new FolderNode { Path = _dir, Name = "root" };
        // ProbeChildren reads the disk and LoadChildrenFromProbe applies the result to the node,
        // so the probe and the update are separate calls.
        root.LoadChildrenFromProbe(FolderNode.ProbeChildren(_dir));
        Assert.Equal(["a", "b"], root.Children.Select(c => c.Name));
        var b = root.Children[1];
        // A folder with subfolders shows an expander until it is opened.
        Assert.Equal([0, 1], root.Children.Select(c => c.Children.Count));

        Directory.Delete(Path.Combine(_dir, "a"));
        Directory.Delete(Path.Combine(_dir, "b", "inner"));
        Directory.CreateDirectory(Path.Combine(_dir, "c"));
        root.RefreshChildren();

        Assert.Equal(["b", "c"], root.Children.Select(c => c.Name));
        // Assert.Same shows the refresh reuses b's node rather than building a new one, and b
        // loses its expander entry because inner is gone.
        Assert.Same(b, root.Children[0]);
        Assert.Empty(b.Children);
    }
}
