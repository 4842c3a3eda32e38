/*
 * Reads a whole file into memory without altering it. TryReadAllBytes first reads the path
 * directly. Only when that throws an IO or access error does it copy the file into a uniquely
 * named temp file, read the copy and delete it. A blank or nonexistent path gives Missing, and a
 * failed copy or a failed read of the copy gives FileInUse.
 */
namespace AutoTask.Core;

/// <summary>
/// Bezpieczny odczyt pliku arkusza. Gdy plik jest zablokowany przez inny program, kopiujemy go
/// do pliku tymczasowego z szerokim współdzieleniem i czytamy kopię, którą potem usuwamy.
/// Pliku źródłowego nigdy nie zmieniamy.
/// </summary>
internal static class SpreadsheetFileReader
{
    public static SpreadsheetReadStatus TryReadAllBytes(string path, out byte[] bytes)
    {
        // Set first so that every result other than Ok leaves an empty array rather than null.
        bytes = Array.Empty<byte>();
        if (string.IsNullOrWhiteSpace(path) || !File.Exists(path))
            return SpreadsheetReadStatus.Missing;

        try
        {
            bytes = File.ReadAllBytes(path);
            return SpreadsheetReadStatus.Ok;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            if (!TryCopyToTemp(path, out var tempPath))
                return SpreadsheetReadStatus.FileInUse;

            try
            {
                bytes = File.ReadAllBytes(tempPath);
                return SpreadsheetReadStatus.Ok;
            }
            catch (Exception tempEx) when (tempEx is IOException or UnauthorizedAccessException)
            {
                return SpreadsheetReadStatus.FileInUse;
            }
            finally
            {
                // Runs after both the successful and the failed read of the copy; a failed delete
                // is ignored.
                TryDelete(tempPath);
            }
        }
    }

    private static bool TryCopyToTemp(string path, out string temp)
    {
        temp = string.Empty;
        try
        {
            var dest = Path.Combine(Path.GetTempPath(), $"autotask-{Guid.NewGuid():N}.dat");
            // Allowing write and delete sharing lets the open succeed while another program holds
            // the file for writing, which File.ReadAllBytes refuses.
            using (var source = new FileStream(path, FileMode.Open, FileAccess.Read,
                FileShare.Read | FileShare.Write | FileShare.Delete))
            using (var copy = new FileStream(dest, FileMode.CreateNew, FileAccess.Write, FileShare.None))
            {
                source.CopyTo(copy);
            }
            // temp is set only after both streams close, so a failed copy returns false with an
            // empty path.
            temp = dest;
            return true;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or ArgumentException)
        {
            return false;
        }
    }

    private static void TryDelete(string path)
    {
        try
        {
            File.Delete(path);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
        }
    }
}
