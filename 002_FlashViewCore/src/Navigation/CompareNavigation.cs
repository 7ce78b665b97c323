using System;

namespace FlashView.Core.Navigation;

/// <summary>Compare mode's place in the filtered list: the pinned reference and the candidate
/// shown beside it.</summary>
public readonly record struct CompareCursor(int Reference, int Candidate);

/// <summary>Navigation in compare mode: only the candidate moves, and never onto the reference.</summary>
public static class CompareNavigation
{
    /// <summary>The cursor with the candidate moved one step in the direction of
    /// <paramref name="delta"/>, passing over the reference; unchanged at either end of a list of
    /// <paramref name="count"/> entries or for a zero delta.</summary>
    public static CompareCursor StepCandidate(CompareCursor cursor, int delta, int count)
    {
        int step = Math.Sign(delta);
        int next = cursor.Candidate + step;
        if (next == cursor.Reference) next += step;
        return step == 0 || next < 0 || next >= count ? cursor : cursor with { Candidate = next };
    }
}
