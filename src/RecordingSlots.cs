namespace AutoTask.Core;

/// <summary>
/// One target -> one recording. A Param recording never overwrites the Normal
/// one (and vice versa). "none" is represented by an empty slot.
/// </summary>
public sealed class RecordingSlots
{
    private IReadOnlyList<RecEvent> _normal = Array.Empty<RecEvent>();
    private IReadOnlyList<RecEvent> _param = Array.Empty<RecEvent>();

    public IReadOnlyList<RecEvent> Normal => _normal;

    public IReadOnlyList<RecEvent> Param => _param;

    public void Store(AppTarget target, IReadOnlyList<RecEvent> events)
    {
        ArgumentNullException.ThrowIfNull(events);

        var copy = events.ToArray();
        if (target == AppTarget.Normal)
        {
            _normal = copy;
        }
        else
        {
            _param = copy;
        }
    }

    public IReadOnlyList<RecEvent> For(AppTarget target) =>
        target == AppTarget.Normal ? _normal : _param;

    public bool Has(AppTarget target) => For(target).Count > 0;
}
