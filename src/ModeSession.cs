/*
 * Keeps the recorded events for the Normal and Param modes and the PARAM marker slots found in
 * them. Events go into `_slots`, and every load or store re-runs `ParamMarkers.Detect` on the
 * Param recording. Normal is always given an empty slot list. Callers then query events, slots,
 * summaries and save file names by `AppTarget`.
 */
using System.Collections.Generic;

namespace AutoTask.Core;

/// <summary>モードごとのイベント数と PARAM マーカースロット数。</summary>
public readonly record struct ModeSummary(int EventCount, int ParamSlotCount);

public sealed class ModeSession
{
    private readonly RecordingSlots _slots = new();
    /// <summary>
    /// Filled by `LoadStartup` or `StoreRecording`. Until one of them runs, `ParamSlotsFor` returns
    /// empty lists.
    /// </summary>
    private readonly Dictionary<AppTarget, IReadOnlyList<ParamSlot>> _paramSlots = new();

    public void LoadStartup(IReadOnlyList<RecEvent> normal, IReadOnlyList<RecEvent> param)
    {
        ArgumentNullException.ThrowIfNull(normal);
        ArgumentNullException.ThrowIfNull(param);

        _slots.Store(AppTarget.Normal, normal);
        _slots.Store(AppTarget.Param, param);
        _paramSlots[AppTarget.Normal] = Array.Empty<ParamSlot>();
        // Only the Param recording is scanned for markers.
        _paramSlots[AppTarget.Param] = ParamMarkers.Detect(param);
    }

    public IReadOnlyList<RecEvent> EventsFor(AppTarget target) => _slots.For(target);

    public bool HasEvents(AppTarget target) => _slots.Has(target);

    /// <summary>
    /// Normal always yields no slots, even if the dictionary has an entry, and so does any target
    /// not yet stored.
    /// </summary>
    public IReadOnlyList<ParamSlot> ParamSlotsFor(AppTarget target) =>
        target != AppTarget.Normal
            && _paramSlots.TryGetValue(target, out var slots)
                ? slots
                : Array.Empty<ParamSlot>();

    /// <summary>指定モードの記録を保存し、PARAM スロットを検出し直す。</summary>
    public void StoreRecording(AppTarget target, IReadOnlyList<RecEvent> events)
    {
        ArgumentNullException.ThrowIfNull(events);
        _slots.Store(target, events);
        _paramSlots[AppTarget.Normal] = Array.Empty<ParamSlot>();
        // Detects from the stored Param recording whatever the target is. So storing Normal events
        // still refreshes the Param slots from the current Param events.
        _paramSlots[AppTarget.Param] = ParamMarkers.Detect(_slots.Param);
    }

    /// <summary>録画結果やファイルから読み込んだ記録をセッションへ渡す。</summary>
    public void LoadRecording(AppTarget target, IReadOnlyList<RecEvent> events) =>
        StoreRecording(target, events);

    public ModeSummary SummaryFor(AppTarget target) =>
        new(EventsFor(target).Count, ParamSlotsFor(target).Count);

    /// <summary>保存時のファイル名。</summary>
    public static string FileNameFor(AppTarget target) => target switch
    {
        AppTarget.Param => "last-param.rec",
        _ => "last.rec",
    };
}
