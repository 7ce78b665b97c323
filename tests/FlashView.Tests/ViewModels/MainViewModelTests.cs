/*
 * Tests pieces of the main view model's jobs without loading MainViewModel itself. A stub grid
 * host backs a GridSelectionModel to check range, toggle, snapshot and undo behaviour. The private
 * WalkLibrary method of SearchViewModel is invoked by reflection on a small temp tree.
 */
using System.Reflection;
using System.Runtime.CompilerServices;
using FlashView.App.ViewModels;
using FlashView.Core.Domain;

namespace FlashView.Tests.ViewModels;

// MainViewModel's type cannot be loaded here (its fields hold PresentationCore types), so these tests
// run the pieces its jobs call that no other test covers: the grid selection a rating batch and its
// undo work on, and the search index walk.
public sealed class MainViewModelTests : IDisposable
{
    private readonly string _dir = Directory.CreateTempSubdirectory("fv-vm-").FullName;

    /// <summary>
    /// Deletion failures from files still held open are ignored, so cleanup cannot fail a test.
    /// </summary>
    public void Dispose() { try { Directory.Delete(_dir, recursive: true); } catch (IOException) { } }

    private sealed class Grid(IReadOnlyList<ThumbItem> items) : IGridSelectionHost
    {
        public IReadOnlyList<ThumbItem> GridItems => items;
        public ThumbItem? Focus { get; private set; }
        /// <summary>
        /// Records only the focused item; the index is ignored.
        /// </summary>
        public void SetFocus(ThumbItem item, int index) => Focus = item;
    }

    [Fact]
    public void The_selection_a_rating_batch_targets_grows_by_range_and_toggle_and_undo_restores_it()
    {
        var items = "abcde".Select(c => new ThumbItem(new ImageEntry { Path = $"/p/{c}.jpg", FolderPath = "/p", FileName = $"{c}.jpg", Extension = ".jpg" })).ToList();
        var grid = new Grid(items);
        var selection = new GridSelectionModel(grid);
        string Marked() => string.Concat(items.Where(i => i.IsMultiSelected).Select(i => i.FileName[0]));

        selection.FocusAt(1);
        // The range runs from the focused item at 1 to 3, marking b, c and d.
        selection.ExtendRangeTo(3);
        Assert.Equal("bcd", Marked());
        // The range is rebuilt from the same anchor, so moving its end to 2 unmarks d instead of
        // adding to the marks.
        selection.ExtendRangeTo(2);
        Assert.Equal("bc", Marked());
        var snapshot = selection.Snapshot();
        // A toggle adds e to the marks and also moves focus to it.
        selection.ToggleAt(4);
        Assert.Equal(("bce", 3, "e.jpg"), (Marked(), selection.Count, grid.Focus!.FileName));

        // Undo puts back the selection the batch was made on, paths not in the grid included.
        snapshot.Add("/q/elsewhere.jpg");
        // The restored set includes the outside path, so Count is 3 while only b and c are marked
        // in the grid.
        selection.ResetTo(snapshot);
        Assert.Equal(("bc", 3), (Marked(), selection.Count));
        // A rebuild keeps only the paths present in the grid, dropping the outside one: 2.
        selection.ReapplyAfterRebuild();
        Assert.Equal(2, selection.Count);
        selection.Clear();
        Assert.False(selection.HasAny);
    }

    [Fact]
    public void Search_indexes_the_supported_files_and_visible_folders_of_the_tree()
    {
        foreach (var name in new[] { "trip/day1/beach.jpg", "trip/notes.txt", "trip/beach.CR3", ".thumbs/beach.jpg", "city.png" })
        {
            var path = Path.Combine(_dir, name);
            Directory.CreateDirectory(Path.GetDirectoryName(path)!);
            File.WriteAllBytes(path, [1]);
        }
        // The method is private and static, so it is called by reflection with a null target.
        var walk = typeof(SearchViewModel).GetMethod("WalkLibrary", BindingFlags.NonPublic | BindingFlags.Static)!;
        // The root is passed with a trailing separator, and the result is read as a tuple: files
        // first, then folders.
        var index = (ITuple)walk.Invoke(null, [_dir + Path.DirectorySeparatorChar, CancellationToken.None])!;
        static List<string> Values(object? list, string property)
            => ((System.Collections.IEnumerable)list!).Cast<object>().Select(o => (string)o.GetType().GetProperty(property)!.GetValue(o)!).Order().ToList();

        // The .txt file is left out, the .CR3 raw file is kept, and the file under .thumbs is
        // skipped.
        Assert.Equal(["beach.CR3", "beach.jpg", "city.png"], Values(index[0], "Name"));
        // Folder paths are relative to the root; the root itself and the dot-named folder are not
        // listed.
        Assert.Equal(["trip", Path.Combine("trip", "day1")], Values(index[1], "RelativePath"));
    }
}
