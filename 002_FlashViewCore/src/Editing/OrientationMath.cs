namespace FlashView.Core.Editing;

/// <summary>
/// The eight EXIF orientations as a group. Each one shows the stored image mirrored horizontally
/// (or not) and then turned clockwise by a number of quarter turns: 1 = (0, no), 2 = (0, mirrored),
/// 3 = (2, no), 4 = (2, mirrored), 5 = (3, mirrored), 6 = (1, no), 7 = (1, mirrored), 8 = (3, no).
/// </summary>
public static class OrientationMath
{
    private static readonly int[] Turns = [0, 0, 0, 2, 2, 3, 1, 1, 3];
    private static readonly bool[] Mirrored = [false, false, true, false, true, true, false, true, false];

    /// <summary>The orientation after a further quarter turn clockwise. Unknown values count as 1.</summary>
    public static int RotateCw(int orientation) => Compose(6, orientation);

    /// <summary>The orientation after a further quarter turn counter-clockwise. Unknown values count as 1.</summary>
    public static int RotateCcw(int orientation) => Compose(8, orientation);

    /// <summary>The orientation that, applied to an image already shown in <paramref name="container"/>,
    /// shows it in <paramref name="effective"/>; 1 when both are the same.</summary>
    public static int Between(int container, int effective) => Compose(effective, Inverse(container));

    /// <summary><paramref name="second"/> applied after <paramref name="first"/>.</summary>
    private static int Compose(int second, int first)
    {
        second = Valid(second);
        first = Valid(first);
        int turns = Mirrored[second] ? Turns[second] - Turns[first] : Turns[second] + Turns[first];
        return FromParts(((turns % 4) + 4) % 4, Mirrored[second] != Mirrored[first]);
    }

    private static int Inverse(int orientation)
    {
        orientation = Valid(orientation);
        // A mirrored orientation undoes itself; a plain turn is undone by the opposite turn.
        return Mirrored[orientation] ? orientation : FromParts((4 - Turns[orientation]) % 4, false);
    }

    private static int FromParts(int turns, bool mirrored)
    {
        for (int o = 1; o <= 8; o++)
            if (Turns[o] == turns && Mirrored[o] == mirrored) return o;
        return 1;
    }

    private static int Valid(int orientation) => orientation is >= 1 and <= 8 ? orientation : 1;
}
