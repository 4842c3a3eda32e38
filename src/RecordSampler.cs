namespace AutoTask.Core;

/// <summary>
/// Key-press detection of the recorder. <see cref="Sample"/> compares the
/// current key-state snapshot against the previous snapshot and reports at
/// most one event per call: the first key or mouse-button transition, or
/// otherwise a mouse move when the cursor position changed.
/// </summary>
public sealed class RecordSampler
{
    /// <summary>The left mouse-button virtual key.</summary>
    public const ushort VkLeftButton = 0x01;

    public const ushort VkRightButton = 0x02;

    /// <summary>
    /// VK_LSHIFT. Its transitions are tracked in the snapshot but never
    /// reported as events.
    /// </summary>
    public const ushort VkLeftShift = 0xA0;

    private readonly Func<ushort, byte> _scanCodeOf;
    private readonly byte[] _previousKeys = new byte[256];
    private int? _lastX;
    private int? _lastY;

    public RecordSampler(
        Func<ushort, byte>? scanCodeOf = null,
        int? initialCursorX = null,
        int? initialCursorY = null)
    {
        _scanCodeOf = scanCodeOf ?? (_ => 0);
        _lastX = initialCursorX;
        _lastY = initialCursorY;
    }

    /// <summary>
    /// Seeds the previous-key snapshot so that any key already held when
    /// recording starts is not reported as a key-down on the next
    /// <see cref="Sample"/> call, and resets the last known cursor position.
    /// </summary>
    public void Seed(ReadOnlySpan<byte> keyDown, int? cursorX = null, int? cursorY = null)
    {
        if (keyDown.Length < 256)
        {
            throw new ArgumentException("Cần 256 phần tử trạng thái phím.", nameof(keyDown));
        }

        for (var idx = 0; idx < 256; idx++)
        {
            _previousKeys[idx] = keyDown[idx] != 0 ? (byte)1 : (byte)0;
        }

        _lastX = cursorX;
        _lastY = cursorY;
    }

    public IReadOnlyList<RecEvent> Sample(
        ReadOnlySpan<byte> keyDown,
        int cursorX,
        int cursorY,
        uint time,
        uint hwnd)
    {
        if (keyDown.Length < 256)
        {
            throw new ArgumentException("Cần 256 phần tử trạng thái phím.", nameof(keyDown));
        }

        RecEvent? buttonEvent = null;

        for (var vk = 1; vk < 255; vk++)
        {
            var down = keyDown[vk] != 0 ? (byte)1 : (byte)0;
            if (down == _previousKeys[vk])
            {
                continue;
            }

            _previousKeys[vk] = down;
            if (vk == VkLeftShift)
            {
                continue;
            }

            // Only one transition per tick.
            buttonEvent = BuildEvent((ushort)vk, down != 0, cursorX, cursorY, time, hwnd);
            break;
        }

        var moved = _lastX != cursorX || _lastY != cursorY;
        _lastX = cursorX;
        _lastY = cursorY;

        if (buttonEvent is not null)
        {
            return new[] { buttonEvent.Value };
        }

        return moved
            ? new[] { new RecEvent(PlaybackMapping.WmMouseMove, (uint)cursorX, (uint)cursorY, time, hwnd) }
            : Array.Empty<RecEvent>();
    }

    private RecEvent BuildEvent(ushort vk, bool down, int x, int y, uint time, uint hwnd)
    {
        // Win32 vocabulary: WM_KEYDOWN=0x100, WM_KEYUP=0x101,
        // WM_LBUTTONDOWN=0x201, WM_LBUTTONUP=0x202, WM_RBUTTONDOWN=0x204,
        // WM_RBUTTONUP=0x205, with the keyboard payload carried as
        // `WParam = (scanCode << 8) | vk`, `LParam = scanCode`.
        if (vk is VkLeftButton or VkRightButton)
        {
            return new RecEvent(
                vk == VkLeftButton
                    ? (down ? PlaybackMapping.WmLButtonDown : PlaybackMapping.WmLButtonUp)
                    : (down ? PlaybackMapping.WmRButtonDown : PlaybackMapping.WmRButtonUp),
                (uint)x,
                (uint)y,
                time,
                hwnd);
        }

        var scanCode = _scanCodeOf(vk);
        return new RecEvent(
            down ? PlaybackMapping.WmKeyDown : PlaybackMapping.WmKeyUp,
            (uint)scanCode << 8 | vk,
            scanCode,
            time,
            hwnd);
    }
}
