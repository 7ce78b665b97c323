using System.Diagnostics;
using System.IO.Enumeration;

namespace FlashView.App.Services;

/// <summary>
/// Finds the photo editors a photo can be handed over to: the usual installs under the Program
/// Files folders, plus the executables the user added in the settings.
/// </summary>
public static class ExternalEditorLocator
{
    /// <summary>Known editors: name, folder pattern below Program Files (one pattern per level),
    /// executable pattern, and whether the editor opens and saves PSDs.</summary>
    private static readonly (string Name, string Folder, string Exe, bool SupportsPsd)[] Known =
    [
        ("Adobe Photoshop", @"Adobe\Adobe Photoshop*", "Photoshop.exe", true),
        ("Affinity Photo", @"Affinity\Photo*", "Photo.exe", true),
        ("GIMP", @"GIMP*\bin", "gimp-?.*.exe", true),
        ("Krita", @"Krita*\bin", "krita.exe", true),
        ("Paint.NET", "paint.net", "paintdotnet.exe", false),
    ];

    /// <summary>One entry per known editor found (its newest install), then each existing
    /// executable of <paramref name="extraPaths"/>, without duplicates.</summary>
    public static IReadOnlyList<ExternalEditor> FindAll(IReadOnlyList<string>? extraPaths)
    {
        var roots = new[] { Environment.SpecialFolder.ProgramFiles, Environment.SpecialFolder.ProgramFilesX86 }
            .Select(Environment.GetFolderPath).Where(r => r.Length > 0).Distinct(StringComparer.OrdinalIgnoreCase).ToList();
        var found = new List<ExternalEditor>();
        foreach (var (name, folder, exe, psd) in Known)
        {
            var newest = roots.SelectMany(root => Expand(root, folder.Split('\\')))
                .SelectMany(dir => Directory.EnumerateFiles(dir, exe))
                .Order(StringComparer.OrdinalIgnoreCase).LastOrDefault();
            if (newest is not null) found.Add(new ExternalEditor(newest, name, psd));
        }
        foreach (var path in extraPaths ?? [])
        {
            if (!File.Exists(path) || found.Any(e => string.Equals(e.ExePath, path, StringComparison.OrdinalIgnoreCase))) continue;
            var exeName = Path.GetFileName(path);
            var product = FileVersionInfo.GetVersionInfo(path).ProductName;
            found.Add(new ExternalEditor(path, string.IsNullOrWhiteSpace(product) ? Path.GetFileNameWithoutExtension(path) : product,
                Known.Any(k => k.SupportsPsd && FileSystemName.MatchesSimpleExpression(k.Exe, exeName))));
        }
        return found;
    }

    /// <summary>The folders below <paramref name="dir"/> that match the patterns level by level.</summary>
    private static IEnumerable<string> Expand(string dir, IEnumerable<string> patterns)
    {
        IEnumerable<string> dirs = [dir];
        foreach (var pattern in patterns)
            dirs = dirs.SelectMany(d => Directory.Exists(d) ? Directory.EnumerateDirectories(d, pattern) : []);
        return dirs;
    }
}
