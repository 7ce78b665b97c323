/*
 * Tracks a cursor over a fixed list of image entries and moves it one step, to either end, or to a
 * given index, recording the sign of the last move. Every move method returns false and changes
 * nothing when the list is empty or the cursor would not move. Reposition sets the cursor without
 * those checks, clamping the index instead. PreloadWindow lists the current entry and then its
 * neighbours, nearest first.
 */
namespace FlashView.Core.Navigation;

using System;
using System.Collections.Generic;
using FlashView.Core.Domain;

public sealed class ImageNavigator(IReadOnlyList<ImageEntry> entries, int startIndex = 0)
{
    private readonly IReadOnlyList<ImageEntry> _entries = entries ?? throw new ArgumentNullException(nameof(entries));

    /// <summary>
    /// Clamped at construction; for an empty list Math.Max keeps the bound at 0, so CurrentIndex is
    /// 0 and Current is null.
    /// </summary>
    public int CurrentIndex { get; private set; } = Math.Clamp(startIndex, 0, Math.Max(0, entries.Count - 1));

    public int Count => _entries.Count;

    public bool HasItems => _entries.Count > 0;

    public ImageEntry? Current => HasItems ? _entries[CurrentIndex] : null;

    public IReadOnlyList<ImageEntry> Entries => _entries;

    /// <summary>
    /// 1 after a forward move, -1 after a backward one, 0 before any move.
    /// </summary>
    public int LastDirection { get; private set; }

    public bool Next()
    {
        if (!HasItems || CurrentIndex >= _entries.Count - 1)
        {
            return false;
        }

        CurrentIndex++;
        LastDirection = 1;
        return true;
    }

    public bool Previous()
    {
        if (!HasItems || CurrentIndex <= 0)
        {
            return false;
        }

        CurrentIndex--;
        LastDirection = -1;
        return true;
    }

    public bool Home()
    {
        if (!HasItems || CurrentIndex == 0)
        {
            return false;
        }

        CurrentIndex = 0;
        LastDirection = -1;
        return true;
    }

    public bool End()
    {
        if (!HasItems || CurrentIndex == _entries.Count - 1)
        {
            return false;
        }

        CurrentIndex = _entries.Count - 1;
        LastDirection = 1;
        return true;
    }

    public bool MoveTo(int index)
    {
        if (index < 0 || index >= _entries.Count)
        {
            return false;
        }

        if (index == CurrentIndex)
        {
            return false;
        }

        // Taken before CurrentIndex changes, so moving from 7 to 3 gives -1.
        LastDirection = Math.Sign(index - CurrentIndex);
        CurrentIndex = index;
        return true;
    }

    public void Reposition(int index, int direction = 0)
    {
        // Unlike MoveTo, an out-of-range index is clamped, so 50 on 10 entries gives 9, and the
        // direction is overwritten even when the index is unchanged.
        CurrentIndex = Math.Clamp(index, 0, Math.Max(0, _entries.Count - 1));
        LastDirection = Math.Sign(direction);
    }

    public IReadOnlyList<ImageEntry> PreloadWindow(int radius = 5)
    {
        if (!HasItems)
        {
            return Array.Empty<ImageEntry>();
        }

        // Entries alternate forward then backward by distance; at index 1 with radius 2 in 10
        // entries the window is 1, 2, 0, 3, since index -1 is skipped.
        var result = new List<ImageEntry>(radius * 2 + 1) { _entries[CurrentIndex] };
        for (var offset = 1; offset <= radius; offset++)
        {
            if (CurrentIndex + offset < _entries.Count)
            {
                result.Add(_entries[CurrentIndex + offset]);
            }

            if (CurrentIndex - offset >= 0)
            {
                result.Add(_entries[CurrentIndex - offset]);
            }
        }

        return result;
    }
}
