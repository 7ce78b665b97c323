using FlashView.Core.Domain;

namespace FlashView.App.Services;

/// <summary>When (and on what kind of cell) the unified grid overlays filename / rating / color-label badges.</summary>
public enum GridDecoration
{
    /// <summary>
    /// Always decorates every cell, while Image limits the badges to image cells.
    /// </summary>
    Always,
    Image,
}
