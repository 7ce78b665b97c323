using System;

namespace FlashView.Core.Navigation;

/// <summary>
/// Pfad-Scope-Vergleich nach Entfernen abschliessender Trennzeichen. Damit gilt
/// ein Geschwisterordner mit demselben Praefix (<c>Photos2</c> neben
/// <c>Photos</c>) nicht als enthalten. Der Vergleich ignoriert Gross-/
/// Kleinschreibung und loest keine Pfade auf.
/// Eingabepfade sind vor dem Aufruf zu normalisieren.
/// </summary>
public static class PathScope
{
    /// <summary>Ist <paramref name="path"/> gleich <paramref name="root"/> oder
    /// liegt darunter (hinter dem Praefix der Wurzel muss ein Trennzeichen ein
    /// neues Segment beginnen)?</summary>
    public static bool IsSameOrUnder(string path, string root)
    {
        // Trailing separators are trimmed so "Photos/" and "Photos" compare equal; a root of only
        // separators trims to empty and every path then counts as under it.
        ReadOnlySpan<char> path2 = path.AsSpan().TrimEnd(Separators);
        ReadOnlySpan<char> root2 = root.AsSpan().TrimEnd(Separators);
        // A prefix match alone is not enough, since "Photos2" starts with "Photos".
        if (path2.Length < root2.Length || !path2.StartsWith(root2, StringComparison.OrdinalIgnoreCase))
        {
            return false;
        }

        // The char right after the root prefix must start a new segment, e.g. "Photos/a" passes
        // but "Photos2" fails at index 6.
        return path2.Length == root2.Length
               || path2[root2.Length] == System.IO.Path.DirectorySeparatorChar
               || path2[root2.Length] == System.IO.Path.AltDirectorySeparatorChar;
    }

    // Beide Trennzeichen-Varianten von Path.
    private static readonly char[] Separators =
    [
        System.IO.Path.DirectorySeparatorChar,
        System.IO.Path.AltDirectorySeparatorChar,
    ];
}
