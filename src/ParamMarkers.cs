namespace AutoTask.Core;

/// <summary>
/// One PARAM marker slot: its number in recording order from 0 (slot i takes column i of a
/// table row) and the indexes of its P and M key-downs in the recording.
/// </summary>
public readonly record struct ParamSlot(int Index, int FirstEvent, int LastEvent);

/// <summary>
/// Finds the PARAM marker slots of a recording. While recording in Param mode the user types
/// the word PARAM into each field where a table value goes. A slot is one run of five
/// consecutive WM_KEYDOWN events whose virtual keys (the WParam low byte) are P, A, R, A, M.
/// Only key-downs count: Shift key-downs, key-ups and mouse events between them are skipped, so
/// "PARAM" and "param" both mark a slot. Any other key-down breaks the word, and may itself start
/// a new one ("PARAPARAM" marks one slot).
/// </summary>
public static class ParamMarkers
{
    private static readonly byte[] Word = { 0x50, 0x41, 0x52, 0x41, 0x4D };

    private const ushort VkShift = 0x10;
    private const ushort VkRightShift = 0xA1;

    public static IReadOnlyList<ParamSlot> Detect(IReadOnlyList<RecEvent> events)
    {
        ArgumentNullException.ThrowIfNull(events);

        var slots = new List<ParamSlot>();
        var matched = 0;
        var first = -1;
        for (var i = 0; i < events.Count; i++)
        {
            if (events[i].Msg != PlaybackMapping.WmKeyDown)
            {
                continue;
            }

            var vk = (ushort)(events[i].WParam & 0xff);
            if (vk is VkShift or RecordSampler.VkLeftShift or VkRightShift)
            {
                continue;
            }

            if (vk != Word[matched])
            {
                // A key that breaks the word may itself open a new one.
                matched = 0;
                if (vk != Word[0])
                {
                    continue;
                }
            }

            if (matched == 0)
            {
                first = i;
            }

            matched++;
            if (matched == Word.Length)
            {
                slots.Add(new ParamSlot(slots.Count, first, i));
                matched = 0;
            }
        }

        return slots;
    }
}
