/*
 * Tests how RecordSampler turns key-state snapshots into events, how RecCleanup drops events
 * inside window regions, and RecFile's fixed-size records. It also tests how ModeSession keeps
 * both recordings but counts PARAM slots for the Param one only, and how ParamMarkers.Detect finds
 * slots. Downs builds bare key-downs. Typing drives a real RecordSampler, so the session test sees
 * the events a recording produces.
 */
namespace AutoTask.Core.Tests;

public class RecordingTests
{
    private const ushort VkShift = 0x10;
    private const ushort VkP = 0x50;
    private const ushort VkA = 0x41;
    private const ushort VkR = 0x52;
    private const ushort VkM = 0x4D;
    private const ushort VkX = 0x58;
    private const ushort RightShift = 0xA1;

    /// <summary>
    /// The test expects 199,199 to fall inside this window and 200,200 outside, so the far edges
    /// are excluded.
    /// </summary>
    private static readonly IntRect Window = new(100, 100, 200, 200);

    [Fact]
    public void Sampler_reports_one_transition_per_sample_and_not_keys_held_at_seed()
    {
        // The delegate gives each virtual key its scan code: A gives 0x1E, every other key 0.
        var sampler = new RecordSampler(vk => vk == VkA ? (byte)0x1E : (byte)0);
        var keys = new byte[256];
        keys[VkX] = 0x80;
        // X is already down in the seed snapshot, so it is never reported as pressed.
        sampler.Seed(keys, 10, 20);

        keys[RecordSampler.VkLeftButton] = 0x80;
        keys[VkA] = 0x80;
        // The left button and A go down together but come back one per Sample call, the button
        // first. The last two Sample arguments become the event's last two fields.
        Assert.Equal(new RecEvent(PlaybackMapping.WmLButtonDown, 10, 20, 1, 7), Assert.Single(sampler.Sample(keys, 10, 20, 1, 7)));
        // A key-down's WParam packs the scan code above the virtual key (0x1E41), and its LParam
        // holds the scan code.
        Assert.Equal(new RecEvent(PlaybackMapping.WmKeyDown, 0x1E41, 0x1E, 2, 7), Assert.Single(sampler.Sample(keys, 10, 20, 2, 7)));
        Assert.Empty(sampler.Sample(keys, 10, 20, 3, 7));
    }

    [Fact]
    public void Sampler_skips_left_shift_reports_moves_and_needs_a_full_snapshot()
    {
        var sampler = new RecordSampler();
        var keys = new byte[256];
        sampler.Seed(keys, 0, 0);

        keys[RecordSampler.VkLeftShift] = 0x80;
        Assert.Empty(sampler.Sample(keys, 0, 0, 1, 0));

        keys[RecordSampler.VkRightButton] = 0x80;
        Assert.Equal(PlaybackMapping.WmRButtonDown, Assert.Single(sampler.Sample(keys, 5, 6, 2, 0)).Msg);
        keys[RecordSampler.VkRightButton] = 0;
        Assert.Equal(PlaybackMapping.WmRButtonUp, Assert.Single(sampler.Sample(keys, 5, 6, 3, 0)).Msg);
        keys[VkX] = 0x80;
        sampler.Sample(keys, 5, 6, 4, 0);
        keys[VkX] = 0;
        Assert.Equal(PlaybackMapping.WmKeyUp, Assert.Single(sampler.Sample(keys, 5, 6, 5, 0)).Msg);
        // With no key or button change, a new cursor position comes back as one MouseMove with its
        // coordinates.
        Assert.Equal(
            new RecEvent(PlaybackMapping.WmMouseMove, 7, 8, 6, 0),
            Assert.Single(sampler.Sample(keys, 7, 8, 6, 0)));

        // A snapshot must cover 256 virtual keys; 255 bytes throw.
        Assert.Throws<ArgumentException>(() => sampler.Seed(new byte[255]));
        Assert.Throws<ArgumentException>(() => sampler.Sample(new byte[255], 0, 0, 0, 0));
    }

    [Fact]
    public void Cleanup_drops_clicks_and_trailing_moves_inside_the_window()
    {
        var outsideClick = new RecEvent(PlaybackMapping.WmLButtonDown, 50, 50, 1, 0);
        var key = new RecEvent(PlaybackMapping.WmKeyDown, VkX, 0, 2, 0);
        var moveInside = new RecEvent(PlaybackMapping.WmMouseMove, 150, 150, 3, 0);
        var clickInside = new RecEvent(PlaybackMapping.WmLButtonUp, 150, 150, 4, 0);
        var keyAfter = new RecEvent(PlaybackMapping.WmKeyUp, VkX, 0, 5, 0);

        // The click inside the window is dropped. The move before it stays because a key event
        // follows; without that key event the move is trailing and is dropped too.
        Assert.Equal(
            new[] { outsideClick, key, moveInside, keyAfter },
            RecCleanup.Clean(new[] { outsideClick, key, moveInside, clickInside, keyAfter }, Window));
        Assert.Equal(new[] { outsideClick, key }, RecCleanup.Clean(new[] { outsideClick, key, moveInside, clickInside }, Window));
    }

    [Fact]
    public void CleanMany_drops_events_inside_any_region_and_keeps_all_without_regions()
    {
        var other = new IntRect(0, 0, 10, 10);
        var inOther = new RecEvent(PlaybackMapping.WmRButtonDown, 5, 5, 1, 0);
        var inWindow = new RecEvent(PlaybackMapping.WmRButtonUp, 199, 199, 2, 0);
        var edge = new RecEvent(PlaybackMapping.WmLButtonDown, 200, 200, 3, 0);
        var trailingMove = new RecEvent(PlaybackMapping.WmMouseMove, 5, 5, 4, 0);
        var events = new[] { inOther, inWindow, edge, trailingMove };

        // Events inside either region are dropped, the trailing move included. The click at
        // 200,200 lies on the window's excluded edge and stays.
        Assert.Equal(new[] { edge }, RecCleanup.CleanMany(events, new[] { Window, other }));
        Assert.Equal(events, RecCleanup.CleanMany(events, Array.Empty<IntRect>()));
    }

    [Fact]
    public void RecFile_round_trips_20_byte_records_and_rejects_a_bad_length()
    {
        var events = new[]
        {
            new RecEvent(PlaybackMapping.WmKeyDown, 0x1E41, 0x1E, 1000, 0x10),
            new RecEvent(PlaybackMapping.WmMouseMove, 1919, 1079, uint.MaxValue, 0),
        };

        var bytes = RecFile.Write(events);

        // Each event takes 20 bytes. The first eight hold the message 0x0100 and WParam 0x1E41 as
        // little-endian 32-bit values.
        Assert.Equal(40, bytes.Length);
        Assert.Equal(new byte[] { 0x00, 0x01, 0, 0, 0x41, 0x1E, 0, 0 }, bytes[..8]);
        Assert.Equal(events, RecFile.Read(bytes));
        Assert.Throws<InvalidRecFileException>(() => RecFile.Read(new byte[21]));
    }

    [Fact]
    public void Session_keeps_each_recording_and_counts_param_slots_of_the_param_one()
    {
        // Both Shifts go down and PARAM is typed key by key, then the Shifts come up. X and PARAM
        // follow, so there are two slots, the second right after the X.
        var param = Typing(
            [VkShift, RightShift], [VkP], [VkP], [VkA], [VkA], [VkR], [VkR], [VkA], [VkA], [VkM], [VkM], [VkShift, RightShift],
            [VkX], [VkX], [VkP], [VkP], [VkA], [VkA], [VkR], [VkR], [VkA], [VkA], [VkM], [VkM]);
        var session = new ModeSession();

        // Both recordings get the same events, but only the Param target counts slots, so Normal
        // reports 0.
        session.LoadStartup(param, param);

        Assert.Equal(new ModeSummary(param.Count, 2), session.SummaryFor(AppTarget.Param));
        Assert.Equal(new ModeSummary(param.Count, 0), session.SummaryFor(AppTarget.Normal));
        var first = session.ParamSlotsFor(AppTarget.Param)[0];
        // With the default sampler these WParams are the bare virtual keys, so the first slot runs
        // from a P down to an M down.
        Assert.Equal((0, VkP, VkM), (first.Index, param[first.FirstEvent].WParam, param[first.LastEvent].WParam));

        session.StoreRecording(AppTarget.Param, Typing([VkP], [VkP], [VkA], [VkA], [VkR], [VkR], [VkA], [VkA], [VkM], [VkM]));
        Assert.Equal(new ModeSummary(10, 1), session.SummaryFor(AppTarget.Param));
        session.LoadRecording(AppTarget.Normal, Array.Empty<RecEvent>());
        Assert.False(session.HasEvents(AppTarget.Normal));
        Assert.True(session.HasEvents(AppTarget.Param));
        Assert.Equal(("last.rec", "last-param.rec"), (ModeSession.FileNameFor(AppTarget.Normal), ModeSession.FileNameFor(AppTarget.Param)));
    }

    [Fact]
    public void ParamMarkers_break_on_other_key_downs_and_restart_inside_a_word()
    {
        // In PARAPARAM the second P breaks the first word and opens the slot, which spans indexes
        // 4 to 8.
        Assert.Equal(
            new[] { new ParamSlot(0, 4, 8) },
            ParamMarkers.Detect(Downs(VkP, VkA, VkR, VkA, VkP, VkA, VkR, VkA, VkM)));
        Assert.Empty(ParamMarkers.Detect(Downs(VkP, VkA, VkR, VkX, VkA, VkM)));

        // A click and a right Shift inside the word are skipped, so the slot spans indexes 0 to 6.
        var withClick = Downs(VkP, VkA, VkR).Append(new RecEvent(PlaybackMapping.WmLButtonDown, 1, 1, 0, 0))
            .Concat(Downs(RightShift, VkA, VkM)).ToArray();
        Assert.Equal(new[] { new ParamSlot(0, 0, 6) }, ParamMarkers.Detect(withClick));
    }

    private static RecEvent[] Downs(params ushort[] keys) =>
        keys.Select(vk => new RecEvent(PlaybackMapping.WmKeyDown, vk, 0, 0, 0)).ToArray();

    /// <summary>Records the given steps through a RecordSampler: each step toggles its keys.</summary>
    private static List<RecEvent> Typing(params ushort[][] steps)
    {
        var sampler = new RecordSampler();
        var keys = new byte[256];
        sampler.Seed(keys, 0, 0);
        var events = new List<RecEvent>();
        foreach (var step in steps)
        {
            foreach (var vk in step)
            {
                keys[vk] ^= 0x80;
            }

            IReadOnlyList<RecEvent> sampled;
            // Sample reports one transition per call, so it is called until it returns nothing.
            // Each event's time is the event count before its sample.
            while ((sampled = sampler.Sample(keys, 0, 0, (uint)events.Count, 0)).Count > 0)
            {
                events.AddRange(sampled);
            }
        }

        return events;
    }
}
