namespace AutoTask.Core;

/// <summary>
/// A normalized input action produced from a recorded event for playback.
/// </summary>
public readonly record struct PlaybackAction(
    InputActionKind Kind,
    ushort VirtualKey = 0,
    byte ScanCode = 0,
    int X = 0,
    int Y = 0,
    uint AbsoluteX = 0,
    uint AbsoluteY = 0);
