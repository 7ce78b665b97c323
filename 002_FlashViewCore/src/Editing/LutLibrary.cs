using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace FlashView.Core.Editing;

/// <summary>A look file found on disk: its display name (the file name without extension) and path.</summary>
public sealed record LutEntry(string Name, string Path);

/// <summary>Finds the <c>.cube</c> look files of the look folders.</summary>
public static class LutLibrary
{
    private static readonly EnumerationOptions CubeFiles = new() { MatchCasing = MatchCasing.CaseInsensitive };

    /// <summary>Every <c>*.cube</c> directly in each folder, folder by folder in the order given and
    /// by name within a folder. Folders that do not exist are skipped.</summary>
    public static IReadOnlyList<LutEntry> Discover(IEnumerable<string> dirs)
    {
        var found = new List<LutEntry>();
        foreach (var dir in dirs)
        {
            if (!Directory.Exists(dir)) continue;
            foreach (var path in Directory.EnumerateFiles(dir, "*.cube", CubeFiles).Order(StringComparer.OrdinalIgnoreCase))
                found.Add(new LutEntry(System.IO.Path.GetFileNameWithoutExtension(path), path));
        }
        return found;
    }
}
