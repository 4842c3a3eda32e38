/*
 * Tests PlaybackMapping.Map from recorded messages to input actions, MouseAbsoluteScale between
 * pixels and the 0..65535 absolute range, and PlaybackTiming's delays and double-click detection.
 * Clicks builds alternating left-button downs and ups at the given times, with zero coordinates.
 */
namespace AutoTask.Core.Tests;

public class PlaybackTests
{
    [Fact]
    public void Map_turns_recorded_events_into_input_actions()
    {
        // The key-down takes scan code 0x1E from the WParam high byte, not the 0x99 in LParam. The
        // key-up, whose WParam has no high byte, takes it from LParam.
        Assert.Equal(
            new PlaybackAction(InputActionKind.KeyDown, VirtualKey: 0x41, ScanCode: 0x1E),
            PlaybackMapping.Map(new RecEvent(PlaybackMapping.WmKeyDown, 0x1E41, 0x99, 0, 0), 1920, 1080));
        Assert.Equal(
            new PlaybackAction(InputActionKind.KeyUp, VirtualKey: 0x41, ScanCode: 0x1E),
            PlaybackMapping.Map(new RecEvent(PlaybackMapping.WmKeyUp, 0x41, 0x1E, 0, 0), 1920, 1080));
        // The screen centre 960,540 maps to absolute 32768 on both axes.
        Assert.Equal(
            new PlaybackAction(InputActionKind.MouseMove, X: 960, Y: 540, AbsoluteX: 32768, AbsoluteY: 32768),
            PlaybackMapping.Map(new RecEvent(PlaybackMapping.WmMouseMove, 960, 540, 0, 0), 1920, 1080));

        var buttons = new[]
        {
            (PlaybackMapping.WmLButtonDown, InputActionKind.MouseLeftDown),
            (PlaybackMapping.WmLButtonUp, InputActionKind.MouseLeftUp),
            (PlaybackMapping.WmRButtonDown, InputActionKind.MouseRightDown),
            (PlaybackMapping.WmRButtonUp, InputActionKind.MouseRightUp),
        };
        foreach (var (msg, kind) in buttons)
        {
            // Button actions carry the pixel position only, with no absolute one.
            Assert.Equal(new PlaybackAction(kind, X: 3, Y: 4), PlaybackMapping.Map(new RecEvent(msg, 3, 4, 0, 0), 1920, 1080));
        }

        // An unmapped message plays back as None.
        Assert.Equal(InputActionKind.None, PlaybackMapping.Map(new RecEvent(0x020A, 3, 4, 0, 0), 1920, 1080).Kind);
    }

    [Fact]
    public void Every_pixel_comes_back_from_its_absolute_position()
    {
        foreach (var size in new[] { 1920, 1080 })
        {
            for (var pixel = 0; pixel < size; pixel++)
            {
                Assert.Equal(pixel, MouseAbsoluteScale.FromAbsolute(MouseAbsoluteScale.ToAbsolute(pixel, size), size));
            }
        }

        // An absolute position does not depend on the screen: 640 of 1280 comes back as 960 of
        // 1920.
        Assert.Equal(960, MouseAbsoluteScale.FromAbsolute(MouseAbsoluteScale.ToAbsolute(640, 1280), 1920));
    }

    [Fact]
    public void ToAbsolute_is_zero_off_screen_and_clamped_past_it()
    {
        Assert.Equal(0u, MouseAbsoluteScale.ToAbsolute(-5, 1920));
        Assert.Equal(0u, MouseAbsoluteScale.ToAbsolute(5, 0));
        // A pixel equal to the size clamps to 65535, and a zero size reads back as 0.
        Assert.Equal(65535u, MouseAbsoluteScale.ToAbsolute(1920, 1920));
        Assert.Equal(0, MouseAbsoluteScale.FromAbsolute(65535, 0));
    }

    [Fact]
    public void Delay_scales_with_speed_and_holds_after_a_double_click()
    {
        // A 300 ms gap waits 300 at speed 0, 600 at speed 1, 100 at speed 3 and 1 at the turbo
        // speed 100. After a double click it waits 500, and a gap that runs backwards waits 0.
        Assert.Equal(300, PlaybackTiming.DelayMs(1000, 1300, 0));
        Assert.Equal(600, PlaybackTiming.DelayMs(1000, 1300, 1));
        Assert.Equal(100, PlaybackTiming.DelayMs(1000, 1300, 3));
        Assert.Equal(1, PlaybackTiming.DelayMs(1000, 1300, 100));
        Assert.True(PlaybackTiming.IsTurbo(100));
        Assert.False(PlaybackTiming.IsTurbo(99));
        Assert.Equal(500, PlaybackTiming.DelayMs(1000, 1300, 0, afterDoubleClick: true));
        Assert.Equal(0, PlaybackTiming.DelayMs(1300, 1000, 0));
    }

    [Fact]
    public void Double_click_ends_are_found_within_the_window_only()
    {
        // Even indexes are downs and odd ones are ups, so index 2 is the down at 200 ms.
        var events = Clicks(0, 100, 200, 300, 400, 5000, 5100, 5600);

        // 0/100/200 is a double click; its second down cannot open another; 5000..5600 is too slow.
        Assert.Equal(new[] { 2 }, PlaybackTiming.DoubleClickEndIndexes(events));

        // A mouse move between the first up and the second down keeps that pair from counting as a
        // double click.
        var moved = events[..2].Append(new RecEvent(PlaybackMapping.WmMouseMove, 0, 0, 150, 0)).Concat(events[2..3]).ToArray();
        Assert.Empty(PlaybackTiming.DoubleClickEndIndexes(moved));
    }

    /// <summary>Alternating left-button downs and ups at the given times.</summary>
    private static RecEvent[] Clicks(params uint[] times) =>
        times.Select((time, i) => new RecEvent(
            i % 2 == 0 ? PlaybackMapping.WmLButtonDown : PlaybackMapping.WmLButtonUp, 0, 0, time, 0)).ToArray();
}
