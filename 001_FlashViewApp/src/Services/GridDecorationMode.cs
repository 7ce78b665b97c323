namespace FlashView.App.Services;

/// <summary>
/// Whether a grid decoration is drawn. Every cell of this grid is an image, so both modes
/// decorate; a value outside the enum draws nothing.
/// </summary>
public static class GridDecorationMode
{
    public static bool IsActive(GridDecoration decoration) => Enum.IsDefined(decoration);
}
