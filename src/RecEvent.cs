namespace AutoTask.Core;

/// <summary>
/// One recorded input event, mirroring the 20-byte record layout
/// (Msg, WParam, LParam, Time, Hwnd).
/// </summary>
public readonly record struct RecEvent(uint Msg, uint WParam, uint LParam, uint Time, uint Hwnd);

public sealed class InvalidRecFileException : Exception
{
    public InvalidRecFileException(string message)
        : base(message)
    {
    }
}

/// <summary>
/// Reads and writes the .rec byte format: flat, fixed 20-byte records with no header.
/// </summary>
public static class RecFile
{
    public const int RecordSize = 20;

    public static byte[] Write(IReadOnlyList<RecEvent> events)
    {
        ArgumentNullException.ThrowIfNull(events);

        var bytes = new byte[events.Count * RecordSize];
        for (var i = 0; i < events.Count; i++)
        {
            var offset = i * RecordSize;
            var evt = events[i];
            BitConverter.TryWriteBytes(bytes.AsSpan(offset, 4), evt.Msg);
            BitConverter.TryWriteBytes(bytes.AsSpan(offset + 4, 4), evt.WParam);
            BitConverter.TryWriteBytes(bytes.AsSpan(offset + 8, 4), evt.LParam);
            BitConverter.TryWriteBytes(bytes.AsSpan(offset + 12, 4), evt.Time);
            BitConverter.TryWriteBytes(bytes.AsSpan(offset + 16, 4), evt.Hwnd);
        }

        return bytes;
    }

    public static IReadOnlyList<RecEvent> Read(byte[] data)
    {
        ArgumentNullException.ThrowIfNull(data);

        if (data.Length % RecordSize != 0)
        {
            throw new InvalidRecFileException(
                $"Length {data.Length} bytes is not a multiple of {RecordSize}.");
        }

        var count = data.Length / RecordSize;
        var events = new List<RecEvent>(count);
        for (var i = 0; i < count; i++)
        {
            var offset = i * RecordSize;
            events.Add(new RecEvent(
                BitConverter.ToUInt32(data, offset),
                BitConverter.ToUInt32(data, offset + 4),
                BitConverter.ToUInt32(data, offset + 8),
                BitConverter.ToUInt32(data, offset + 12),
                BitConverter.ToUInt32(data, offset + 16)));
        }

        return events;
    }
}
