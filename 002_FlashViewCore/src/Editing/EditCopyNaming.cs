using System;
using System.IO;
using System.Text.RegularExpressions;

namespace FlashView.Core.Editing;

/// <summary>
/// Naming rules of edited copies: a recipe sits beside its source as <c>{file}.fvedit</c>, its render is
/// <c>{base}_edit.jpg</c>, and saved copies are <c>{base}_edit{N}.jpg</c>.
/// </summary>
public static class EditCopyNaming
{
    public const string RecipeExtension = ".fvedit";
    private const string RenderExtension = ".jpg";

    /// <summary>The recipe file of a source: the full path plus <c>.fvedit</c>.</summary>
    public static string RecipePath(string sourcePath) => sourcePath + RecipeExtension;

    /// <summary>The bare file name of the render of a source name or path.</summary>
    public static string DefaultTargetName(string sourceNameOrPath)
        => StripEditSuffix(Path.GetFileNameWithoutExtension(sourceNameOrPath)) + "_edit" + RenderExtension;

    /// <summary>True for a <c>.jpg</c> whose base ends in <c>_edit</c> or <c>_editN</c>.</summary>
    public static bool IsRenderCandidate(string fileName)
        => !string.IsNullOrEmpty(fileName)
           && Path.GetExtension(fileName).Equals(RenderExtension, StringComparison.OrdinalIgnoreCase)
           && EditSuffix.IsMatch(Path.GetFileNameWithoutExtension(fileName));

    /// <summary>The base name without a trailing <c>_edit</c> or <c>_editN</c>.</summary>
    public static string StripEditSuffix(string nameWithoutExtension)
        => EditSuffix.Replace(nameWithoutExtension ?? "", "");

    private static readonly Regex EditSuffix = new(@"_edit\d*$", RegexOptions.IgnoreCase | RegexOptions.Compiled);
}
