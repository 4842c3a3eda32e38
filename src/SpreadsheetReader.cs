namespace AutoTask.Core;

/// <summary>
/// Czyta pierwszy arkusz pliku arkusza kalkulacyjnego. Wykrywa format po sygnaturze
/// (nie po rozszerzeniu): CFB/OLE2 → .xls (BIFF), PK → .xlsx (OOXML). Zwraca <see cref="ParamTable"/>
/// zbudowaną przez <see cref="ParamTableAudit"/>.
///
/// Nie używamy Excela bądź LibreOffice — parser własny.
/// </summary>
public static class SpreadsheetReader
{
    /// <summary>Odczytuje pierwszy arkusz pliku.</summary>
    public static SpreadsheetReadStatus TryReadFirstSheet(string path, out ParamTable table)
    {
        table = ParamTable.Empty;
        var read = SpreadsheetFileReader.TryReadAllBytes(path, out var bytes);
        if (read != SpreadsheetReadStatus.Ok)
            return read;

        return TryReadFirstSheet(bytes, out table);
    }

    /// <inheritdoc cref="TryReadFirstSheet(string, out ParamTable)"/>
    public static SpreadsheetReadStatus TryReadFirstSheet(byte[] bytes, out ParamTable table)
    {
        var read = TryReadFirstSheetRows(bytes, out var rows);
        table = read == SpreadsheetReadStatus.Ok
            ? ParamTableAudit.ToTable(rows)
            : ParamTable.Empty;
        return read;
    }

    /// <summary>Surowe wiersze pierwszego arkusza.</summary>
    public static SpreadsheetReadStatus TryReadFirstSheetRows(string path, out IReadOnlyList<SourceRow> rows)
    {
        rows = Array.Empty<SourceRow>();
        var read = SpreadsheetFileReader.TryReadAllBytes(path, out var bytes);
        if (read != SpreadsheetReadStatus.Ok)
            return read;
        return TryReadFirstSheetRows(bytes, out rows);
    }

    /// <inheritdoc cref="TryReadFirstSheetRows(string, out IReadOnlyList{SourceRow})"/>
    public static SpreadsheetReadStatus TryReadFirstSheetRows(byte[] bytes, out IReadOnlyList<SourceRow> rows)
    {
        rows = Array.Empty<SourceRow>();
        if (bytes is null || bytes.Length == 0)
            return SpreadsheetReadStatus.NotSpreadsheet;

        var read = Ole2Reader.LooksLikeOle2(bytes)
            ? XlsReader.TryReadFirstSheetRows(bytes, out rows)
            : bytes.Length >= 2 && bytes[0] == 0x50 && bytes[1] == 0x4B
                ? XlsxReader.TryReadFirstSheetRows(bytes, out rows)
                : SpreadsheetReadStatus.NotSpreadsheet;

        if (read == SpreadsheetReadStatus.NotSpreadsheet)
            return read;
        return read == SpreadsheetReadStatus.Ok && rows.All(r => r.IsBlank)
            ? SpreadsheetReadStatus.Empty
            : read;
    }
}
