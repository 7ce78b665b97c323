namespace FlashView.Core.Editing;

using System;

/// <summary>
/// Verweis auf ein fertiges Render zu einem Original: Pfad, Aenderungszeit und Groesse des Renders.
/// </summary>
public readonly record struct RenderRef(string Path, DateTimeOffset ModifiedUtc, long SizeBytes);
