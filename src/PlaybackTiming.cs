namespace AutoTask.Core;

/// <summary>
/// Pure timing rules for playback: speed scaling, the 200 ms hold added after
/// a left-button down that completes a recorded double click (down, up, down
/// again within 500 ms), and turbo mode. All functions are pure integer
/// arithmetic so they stay unit-testable.
/// </summary>
public static class PlaybackTiming
{
    public const int MinSpeed = 0;
    public const int MaxSpeed = 100;
    public const int DoubleClickDelayMs = 200;
    public const int DoubleClickWindowMs = 500;

    /// <summary>Turbo plays back as fast as possible (the 100-speed extreme).</summary>
    public static bool IsTurbo(int speed) => speed >= MaxSpeed;

    /// <summary>
    /// Milliseconds to wait before sending the event at <paramref name="nextTime"/>, given the
    /// previous event's timestamp. Speed 0 or less keeps the recorded interval, speed 1 doubles
    /// it, higher speeds divide it, speed 100 = turbo (1 ms), plus an extra hold after a double click.
    /// </summary>
    public static int DelayMs(uint previousTime, uint nextTime, int speed, bool afterDoubleClick = false)
    {
        var scaled = ScaledDelayMs(previousTime, nextTime, speed);
        return afterDoubleClick ? scaled + DoubleClickDelayMs : scaled;
    }

    /// <summary>
    /// Indexes of left-button-down events that complete a recorded double click:
    /// the first down, its up and the next down occur within
    /// <see cref="DoubleClickWindowMs"/>. Indexes point at the second button-down.
    /// </summary>
    public static IReadOnlyList<int> DoubleClickEndIndexes(IReadOnlyList<RecEvent> events)
    {
        ArgumentNullException.ThrowIfNull(events);

        var completed = new List<int>();
        var firstUpPending = -1;
        for (var i = 0; i < events.Count; i++)
        {
            var msg = events[i].Msg;
            if (msg == PlaybackMapping.WmLButtonDown)
            {
                if (firstUpPending < 0)
                {
                    firstUpPending = i;
                }

                continue;
            }

            if (msg != PlaybackMapping.WmLButtonUp)
            {
                firstUpPending = -1;
                continue;
            }

            if (firstUpPending < 0)
            {
                continue;
            }

            if (i + 1 >= events.Count || events[i + 1].Msg != PlaybackMapping.WmLButtonDown)
            {
                firstUpPending = -1;
                continue;
            }

            if (!IsWithinWindow(events[firstUpPending].Time, events[i + 1].Time))
            {
                firstUpPending = -1;
                continue;
            }

            completed.Add(i + 1);
            firstUpPending = -1;

            // Skip the consumed second down so it cannot open another double click.
            i++;
        }

        return completed;
    }

    private static int ScaledDelayMs(uint previousTime, uint nextTime, int speed)
    {
        var elapsedLong = nextTime >= previousTime ? nextTime - previousTime : 0L;
        var elapsedMs = elapsedLong > int.MaxValue ? int.MaxValue : (int)elapsedLong;

        if (IsTurbo(speed))
        {
            return 1;
        }

        if (speed <= MinSpeed)
        {
            return elapsedMs;
        }

        return speed == 1 ? elapsedMs * 2 : elapsedMs / speed;
    }

    private static bool IsWithinWindow(uint firstDown, uint secondDown)
    {
        if (secondDown < firstDown)
        {
            return false;
        }

        return (secondDown - firstDown) <= DoubleClickWindowMs;
    }
}
