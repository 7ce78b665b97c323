using System;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace FlashView.Core.Editing;

/// <summary>
/// JSON form of <see cref="EditRecipe"/>. Serialize is deterministic (fixed property order, no
/// computed members), so its output also serves as a fingerprint of the recipe.
/// </summary>
public static class RecipeStore
{
    internal static readonly JsonSerializerOptions Options = new()
    {
        WriteIndented = true,
        // Drops computed members such as CropRect.CenterX, RedactRegion.HalfW and HasAnyEffect.
        IgnoreReadOnlyProperties = true,
        Converters = { new JsonStringEnumConverter() },
    };

    public static string Serialize(EditRecipe recipe) => JsonSerializer.Serialize(recipe, Options);

    /// <summary>The recipe, or null for null, malformed JSON or a recipe without its file names.
    /// Missing redactions or grade read as none and neutral.</summary>
    public static EditRecipe? Deserialize(string? json)
    {
        if (string.IsNullOrWhiteSpace(json)) return null;
        try
        {
            var r = JsonSerializer.Deserialize<EditRecipe>(json, Options);
            if (r?.Source is null || r.Target is null) return null;
            return r with
            {
                Redactions = r.Redactions ?? Array.Empty<RedactRegion>(),
                Grade = r.Grade ?? EditGradeData.Neutral,
            };
        }
        catch (JsonException)
        {
            return null;
        }
    }
}
