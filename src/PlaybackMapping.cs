namespace AutoTask.Core;

/// <summary>
/// Maps a decoded <see cref="RecEvent"/> to the input action it represents,
/// using the Win32 message vocabulary
/// (WM_KEYDOWN=0x100, WM_KEYUP=0x101, WM_MOUSEMOVE=0x200, WM_LBUTTONDOWN=0x201,
/// WM_LBUTTONUP=0x202, WM_RBUTTONDOWN=0x204, WM_RBUTTONUP=0x205). For keys,
/// the WParam low byte is the virtual key and the high byte the scan code,
/// falling back to the LParam low byte. Pure; fully unit-testable.
/// </summary>
public static class PlaybackMapping
{
    public const uint WmKeyDown = 0x0100;
    public const uint WmKeyUp = 0x0101;
    public const uint WmMouseMove = 0x0200;
    public const uint WmLButtonDown = 0x0201;
    public const uint WmLButtonUp = 0x0202;
    public const uint WmRButtonDown = 0x0204;
    public const uint WmRButtonUp = 0x0205;

    public static PlaybackAction Map(RecEvent evt, int screenWidth, int screenHeight) =>
        evt.Msg switch
        {
            WmKeyDown => KeyAction(InputActionKind.KeyDown, evt),
            WmKeyUp => KeyAction(InputActionKind.KeyUp, evt),
            WmMouseMove => new PlaybackAction(
                InputActionKind.MouseMove,
                X: (int)evt.WParam,
                Y: (int)evt.LParam,
                AbsoluteX: MouseAbsoluteScale.ToAbsolute((int)evt.WParam, screenWidth),
                AbsoluteY: MouseAbsoluteScale.ToAbsolute((int)evt.LParam, screenHeight)),
            WmLButtonDown => new PlaybackAction(InputActionKind.MouseLeftDown, X: (int)evt.WParam, Y: (int)evt.LParam),
            WmLButtonUp => new PlaybackAction(InputActionKind.MouseLeftUp, X: (int)evt.WParam, Y: (int)evt.LParam),
            WmRButtonDown => new PlaybackAction(InputActionKind.MouseRightDown, X: (int)evt.WParam, Y: (int)evt.LParam),
            WmRButtonUp => new PlaybackAction(InputActionKind.MouseRightUp, X: (int)evt.WParam, Y: (int)evt.LParam),
            _ => new PlaybackAction(InputActionKind.None),
        };

    private static PlaybackAction KeyAction(InputActionKind kind, RecEvent evt)
    {
        var vk = (ushort)(evt.WParam & 0xff);
        var scan = (byte)((evt.WParam >> 8) & 0xff);
        if (scan == 0)
        {
            scan = (byte)(evt.LParam & 0xff);
        }

        return new PlaybackAction(kind, VirtualKey: vk, ScanCode: scan);
    }
}
