namespace FlashView.Core.Editing;

using System.Collections.Generic;
using FlashView.Core.Domain;

/// <summary>
/// Bindet fertige Renders an Bildeintraege bzw. loest diese Bindung wieder.
/// </summary>
public static class LivingEdit
{
    /// <summary>
    /// Entfernt bei allen Eintraegen mit Render die Render-Bindung (Pfad, Zeit, Groesse).
    /// </summary>
    public static void UnbindRenders(List<ImageEntry> entries)
    {
        // ImageEntry is rebuilt field by field, so any property not listed here comes back with
        // its default value.
        for (var i = 0; i < entries.Count; i++)
        {
            var e = entries[i];
            // Entries without a render stay the same instance.
            if (e.RenderPath == null) continue;
            entries[i] = new ImageEntry
            {
                Path = e.Path, FolderPath = e.FolderPath, FileName = e.FileName, Extension = e.Extension,
                FileSizeBytes = e.FileSizeBytes, Width = e.Width, Height = e.Height,
                ModifiedUtc = e.ModifiedUtc, IsCloudOnly = e.IsCloudOnly,
                RenderPath = null, RenderModifiedUtc = default, RenderSizeBytes = 0,
                Rating = e.Rating, ColorLabel = e.ColorLabel, IsPicked = e.IsPicked, IsRejected = e.IsRejected,
            };
        }
    }

    /// <summary>
    /// Eintraege ohne Render, deren Original-Pfad in <paramref name="rendersBySource"/> liegt, erhalten
    /// die Bindung an dieses Render.
    /// </summary>
    public static void BindRenders(List<ImageEntry> entries, IReadOnlyDictionary<string, RenderRef> rendersBySource)
    {
        // With an empty map there is nothing to bind, so the list is never walked.
        if (rendersBySource.Count == 0) return;
        for (var i = 0; i < entries.Count; i++)
        {
            var e = entries[i];
            // An existing binding is never overwritten; to rebind, call UnbindRenders first.
            if (e.RenderPath != null) continue;
            // The lookup uses the dictionary's own key comparer, so whether path case matters
            // depends on how the caller built the map.
            if (!rendersBySource.TryGetValue(e.Path, out var r)) continue;
            entries[i] = new ImageEntry
            {
                Path = e.Path, FolderPath = e.FolderPath, FileName = e.FileName, Extension = e.Extension,
                FileSizeBytes = e.FileSizeBytes, Width = e.Width, Height = e.Height,
                ModifiedUtc = e.ModifiedUtc, IsCloudOnly = e.IsCloudOnly,
                RenderPath = r.Path, RenderModifiedUtc = r.ModifiedUtc, RenderSizeBytes = r.SizeBytes,
                Rating = e.Rating, ColorLabel = e.ColorLabel, IsPicked = e.IsPicked, IsRejected = e.IsRejected,
            };
        }
    }
}
