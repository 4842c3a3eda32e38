namespace AutoTask.Core;

/// <summary>
/// RDP 等で画面解像度が異なるセッションでも、記録した絶対座標 (SendInput 65535 スケール) を
/// 論理ピクセル位置へ復元できるように CSV 保存値と一致させる共通処理。
/// </summary>
public static class MouseAbsoluteScale
{
    private const long MouseCoordinateMax = 65535;

    /// <summary>論理ピクセル → SendInput MOUSEEVENTF_ABSOLUTE の 0–65535 へ。</summary>
    public static uint ToAbsolute(int pixel, int screenSize)
    {
        if (screenSize <= 0 || pixel <= 0) return 0;
        long v = ((long)pixel * (MouseCoordinateMax + 1L) + screenSize - 1L) / screenSize;
        return v > MouseCoordinateMax ? (uint)MouseCoordinateMax : (uint)v;
    }

    /// <summary>記録された絶対値を、現在の仮想画面上の論理ピクセルへ。</summary>
    public static int FromAbsolute(uint absolute, int screenSize) =>
        screenSize <= 0 ? 0 : (int)((long)absolute * screenSize / (MouseCoordinateMax + 1L));
}
