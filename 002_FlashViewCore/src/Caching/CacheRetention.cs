using System;
using System.Collections.Generic;

namespace FlashView.Core.Caching;

/// <summary>
/// Retention ordering for the decode cache.
///
/// Items that aren't part of the currently loaded list are evicted first.
/// Among the rest, items on the same side of the cursor as the given
/// navigation direction are ranked ahead of the others, and within each
/// group the farthest-from-cursor items go first.
///
/// The <see cref="SelectEvictions"/> helper is pure, so it is trivially
/// testable.
/// </summary>
public static class CacheRetention
{
    /// <summary>
    /// Pure cache-trim ordering helper. Decoupled from the actual store so it
    /// can be unit-tested without bitmaps.
    /// </summary>
    /// <param name="items">All cached items; <c>Index</c> may be null for
    /// items that aren't part of the currently loaded list (source-keyed
    /// extras still in memory).</param>
    /// <param name="currentIndex">Cursor position. Anything with Index null
    /// (index-less) gets evicted first.</param>
    /// <param name="direction">+1 forward, -1 backward, 0 unknown.</param>
    /// <param name="budgetBytes">Maximum allowed total bytes.</param>
    /// <param name="protectedRadius">Items within this many positions of the
    /// cursor are protected from eviction (always kept).</param>
    public static List<string> SelectEvictions(
        IReadOnlyList<Item> items,
        int currentIndex,
        int direction,
        long budgetBytes,
        int protectedRadius)
    {
        long total = 0;
        foreach (var item in items) total += item.Bytes;

        // Under budget nothing is evicted, whatever the cursor position.
        if (total <= budgetBytes)
            return new List<string>();

        var ranked = new List<(long score, Item item)>(items.Count);
        foreach (var item in items)
        {
            if (item.Index is not int idx)
            {
                // long.MaxValue sorts index-less items ahead of every indexed one, so they are
                // evicted first.
                ranked.Add((long.MaxValue, item));
                continue;
            }

            var distance = idx - currentIndex;
            var abs = Math.Abs(distance);
            // Protected items never enter the ranking, so if only they remain the total can stay
            // above budget.
            if (abs <= protectedRadius) continue; // protected

            long score = abs;
            if (direction != 0 && Math.Sign(distance) == direction)
            {
                // Lifts same-direction items above the opposite side. With cursor 10 and direction
                // +1, index 15 scores 2147483652 and index 2 scores 8, so 15 goes first.
                score += int.MaxValue;
            }

            ranked.Add((score, item));
        }

        // Descending, so the highest score is evicted first.
        ranked.Sort((a, b) => b.score.CompareTo(a.score));

        var evictions = new List<string>();
        foreach (var (_, item) in ranked)
        {
            // Stops once the total fits. If the ranking runs out first, the returned total can
            // still exceed budget.
            if (total <= budgetBytes) break;
            evictions.Add(item.Key);
            total -= item.Bytes;
        }

        return evictions;
    }

    /// <summary>Lightweight view used by <see cref="SelectEvictions"/>.</summary>
    public readonly record struct Item(string Key, long Bytes, int? Index);
}
