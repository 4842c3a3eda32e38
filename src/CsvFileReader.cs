/*
 * Reads a whole file into a string while other processes may still read, write or delete it.
 */
namespace AutoTask.Core;

/// <summary>CSV テキストを他プロセスとの共有を許可して開き、読み込む。</summary>
public static class CsvFileReader
{
    public static string ReadAllText(string path)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(path);

        using var stream = new FileStream(
            path,
            FileMode.Open,
            FileAccess.Read,
            FileShare.ReadWrite | FileShare.Delete);
        // Decodes as UTF-8 unless a byte order mark at the start selects another encoding.
        using var reader = new StreamReader(stream, System.Text.Encoding.UTF8, detectEncodingFromByteOrderMarks: true);
        return reader.ReadToEnd();
    }
}
