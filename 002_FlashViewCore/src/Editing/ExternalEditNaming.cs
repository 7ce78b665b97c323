using System.Text.RegularExpressions;

namespace FlashView.Core.Editing;

/// <summary>
/// Pure naming/detection rules for external-editor round trips — no filesystem, no processes.
/// <c>{base}_ext{N}.psd</c> is the handover file; <c>{base}_ext{N}.psd.jpg</c> is its baked
/// partner. Any other <c>.jpg</c> is not treated as a bake.
/// </summary>
public static class ExternalEditNaming
{
    public const string PsdExtension = ".psd";
    public const string BakeExtension = ".jpg";
    private const string ExtToken = "_ext";

    /// <summary>The handover file name for a photo: <c>{base}_ext{N}.psd</c>; index 1 is the
    /// un-numbered form. First strips the adjacent-edit suffix and any trailing <c>_extNN</c>
    /// already on the base, then applies the requested index so the name is deterministic.</summary>
    public static string HandoverName(string sourcePathOrName, int index = 1)
        => $"{StripExtSuffix(EditCopyNaming.StripEditSuffix(Path.GetFileNameWithoutExtension(sourcePathOrName) ?? ""))}"
           + $"{(index <= 1 ? ExtToken : ExtToken + index)}{PsdExtension}";

    /// <summary>Strip ALL trailing <c>_extNN</c> tokens, repeating until none is left. Used before
    /// applying a target index so the new name is deterministic regardless of what was already on
    /// the base.</summary>
    public static string StripExtSuffix(string nameWithoutExtension)
    {
        // A null argument is treated as the empty stem.
        string n = nameWithoutExtension ?? "";
        while (ExtSuffix.IsMatch(n)) n = ExtSuffix.Replace(n, "");
        return n;
    }

    /// <summary>Path for the flattened <c>.psd.jpg</c> bake of a handover PSD (alongside it).</summary>
    public static string BakeName(string psdPathOrName) => psdPathOrName + BakeExtension;

    /// <summary>True when the name has a <c>.psd</c> extension (case-insensitive).</summary>
    public static bool IsPsd(string pathOrName)
        => !string.IsNullOrEmpty(pathOrName)
           && Path.GetExtension(pathOrName.AsSpan()).Equals(PsdExtension, StringComparison.OrdinalIgnoreCase);

    /// <summary><c>true</c> for a handover bake candidate: ends <c>.psd.jpg</c>.</summary>
    public static bool IsBakeCandidate(string fileName)
    {
        // Null or empty input is reported as not a bake, so PsdForBake can rely on this check.
        if (string.IsNullOrEmpty(fileName)) return false;
        ReadOnlySpan<char> outer = Path.GetExtension(fileName.AsSpan());
        // Both the outer extension and the inner one must match. For example, "x.psd.jpg" passes,
        // while "x.jpg" and "x_psd.jpg" do not.
        return outer.Equals(BakeExtension, StringComparison.OrdinalIgnoreCase)
               && Path.GetExtension(Path.GetFileNameWithoutExtension(fileName.AsSpan()))
                   .Equals(PsdExtension, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>The sibling PSD name a bake partners with, or null when not a bake candidate.</summary>
    public static string? PsdForBake(string bakePathOrName)
        => IsBakeCandidate(bakePathOrName)
            ? bakePathOrName[..^BakeExtension.Length]
            : null;

    /// <summary>True when the bake's partner PSD name is in the known-name set.</summary>
    public static bool IsClaimedBake(string fileName, System.Collections.Generic.ISet<string> psdNames)
    {
        // An empty set answers false without parsing the name at all.
        if (psdNames.Count == 0) return false;
        var partnerPsd = PsdForBake(fileName);
        return partnerPsd is not null && psdNames.Contains(partnerPsd);
    }

    // `_ext` followed by optional digits, end of stem.
    private static readonly Regex ExtSuffix = new(@"_ext\d*$",
        RegexOptions.IgnoreCase | RegexOptions.Compiled);
}
