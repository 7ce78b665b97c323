using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;

namespace FlashView.Core.Editing;

/// <summary>A named, reusable grade.</summary>
public sealed record EditPreset(string Name, EditGradeData Grade);

/// <summary>The preset list and its JSON form (presets.json). Names compare without case; every
/// change returns a new list.</summary>
public static class PresetStore
{
    /// <summary>The stored presets; empty for null or malformed JSON. Entries without a name or
    /// grade are dropped.</summary>
    public static IReadOnlyList<EditPreset> Deserialize(string? json)
    {
        if (string.IsNullOrWhiteSpace(json)) return Array.Empty<EditPreset>();
        try
        {
            var list = JsonSerializer.Deserialize<List<EditPreset>>(json, RecipeStore.Options);
            return list?.Where(p => p is { Name: not null, Grade: not null }).ToList() ?? new List<EditPreset>();
        }
        catch (JsonException)
        {
            return Array.Empty<EditPreset>();
        }
    }

    public static string Serialize(IReadOnlyList<EditPreset> presets) => JsonSerializer.Serialize(presets, RecipeStore.Options);

    /// <summary>The list with <paramref name="preset"/> replacing the one of the same name in place,
    /// or appended when there is none.</summary>
    public static IReadOnlyList<EditPreset> Upsert(IReadOnlyList<EditPreset> presets, EditPreset preset)
    {
        var list = presets.ToList();
        int i = list.FindIndex(p => SameName(p.Name, preset.Name));
        if (i >= 0) list[i] = preset;
        else list.Add(preset);
        return list;
    }

    public static IReadOnlyList<EditPreset> Remove(IReadOnlyList<EditPreset> presets, string name)
        => presets.Where(p => !SameName(p.Name, name)).ToList();

    private static bool SameName(string a, string b) => string.Equals(a, b, StringComparison.OrdinalIgnoreCase);
}
