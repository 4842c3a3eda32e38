namespace AutoTask.Core;

/// <summary>An inclusive-left/top, exclusive-right/bottom screen rectangle.</summary>
public readonly record struct IntRect(int Left, int Top, int Right, int Bottom)
{
    public bool Contains(int x, int y) => x >= Left && x < Right && y >= Top && y < Bottom;
}

/// <summary>
/// Pre-save cleanup: mouse-button events whose coordinates fall inside an
/// application-owned window are removed, and trailing mouse moves to points
/// inside it are dropped, so recording does not capture the application's own UI.
/// <see cref="CleanMany"/> does the same for a set of owned regions.
/// </summary>
public static class RecCleanup
{
    public static IReadOnlyList<RecEvent> Clean(IReadOnlyList<RecEvent> records, IntRect ownWindow)
    {
        ArgumentNullException.ThrowIfNull(records);

        var cleaned = new List<RecEvent>(records.Count);
        foreach (var evt in records)
        {
            if (IsMouseButton(evt.Msg) && ownWindow.Contains((int)evt.WParam, (int)evt.LParam))
            {
                continue;
            }

            cleaned.Add(evt);
        }

        while (cleaned.Count > 0 &&
               cleaned[^1].Msg == PlaybackMapping.WmMouseMove &&
               ownWindow.Contains((int)cleaned[^1].WParam, (int)cleaned[^1].LParam))
        {
            cleaned.RemoveAt(cleaned.Count - 1);
        }

        return cleaned;
    }

    private static bool IsMouseButton(uint msg) =>
        msg is PlaybackMapping.WmLButtonDown or PlaybackMapping.WmLButtonUp
            or PlaybackMapping.WmRButtonDown or PlaybackMapping.WmRButtonUp;

    /// <summary>
    /// Multi-region form of <see cref="Clean"/>: drops left/right button
    /// events and any trailing mouse moves whose coordinates fall inside any of
    /// <paramref name="ownedRegions"/>. An empty region list returns a copy of
    /// the input unchanged.
    /// </summary>
    public static IReadOnlyList<RecEvent> CleanMany(
        IReadOnlyList<RecEvent> records,
        IReadOnlyList<IntRect> ownedRegions)
    {
        ArgumentNullException.ThrowIfNull(records);
        ArgumentNullException.ThrowIfNull(ownedRegions);

        if (ownedRegions.Count == 0)
        {
            return records.ToArray();
        }

        var cleaned = new List<RecEvent>(records.Count);
        foreach (var evt in records)
        {
            if (IsMouseButton(evt.Msg) && InAnyRegion(ownedRegions, (int)evt.WParam, (int)evt.LParam))
            {
                continue;
            }

            cleaned.Add(evt);
        }

        while (cleaned.Count > 0 &&
               cleaned[^1].Msg == PlaybackMapping.WmMouseMove &&
               InAnyRegion(ownedRegions, (int)cleaned[^1].WParam, (int)cleaned[^1].LParam))
        {
            cleaned.RemoveAt(cleaned.Count - 1);
        }

        return cleaned;
    }

    private static bool InAnyRegion(IReadOnlyList<IntRect> regions, int x, int y)
    {
        foreach (var region in regions)
        {
            if (region.Contains(x, y))
            {
                return true;
            }
        }

        return false;
    }
}
