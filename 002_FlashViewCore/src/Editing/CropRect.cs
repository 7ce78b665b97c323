namespace FlashView.Core.Editing;

/// <summary>An axis-aligned crop rectangle, in pixels or normalised to 0..1, as its user says.</summary>
public readonly record struct CropRect(double X, double Y, double Width, double Height)
{
    public double CenterX => X + Width / 2;

    public double CenterY => Y + Height / 2;
}
