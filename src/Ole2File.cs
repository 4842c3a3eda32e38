/*
 * Holds the streams read from an OLE2 compound file as a name-to-bytes map, with lookup by name
 * and a listing with sizes.
 */
namespace AutoTask.Core;

/// <summary>OLE2 複合ファイル内のストリーム内容。</summary>
public readonly record struct Ole2Stream(string Name, int Size, byte[] Data);

/// <summary>読み込んだ OLE2 複合ファイル。</summary>
public sealed class Ole2File
{
    private readonly Dictionary<string, byte[]> _streams;

    /// <summary>
    /// Keeps the given dictionary itself. `Ole2Reader` builds it with ordinal name comparison.
    /// </summary>
    internal Ole2File(Dictionary<string, byte[]> streams)
    {
        _streams = streams;
    }

    public IReadOnlyCollection<string> StreamNames => _streams.Keys;

    /// <summary>
    /// Builds a new array on each access. Each `Size` is its `Data` length.
    /// </summary>
    public IReadOnlyList<Ole2Stream> Streams =>
        _streams.Select(pair => new Ole2Stream(pair.Key, pair.Value.Length, pair.Value)).ToArray();

    public bool TryGetStream(string name, out byte[] data) => _streams.TryGetValue(name, out data!);
}
