namespace FlashView.App.Services;

/// <summary>What FlashView remembers per library root (AppSettings.RootPrefs).</summary>
public sealed class RootPrefs
{
    /// <summary>The image last shown under this root, reopened when the root is opened again.</summary>
    public string? LastImagePath { get; set; }
}
