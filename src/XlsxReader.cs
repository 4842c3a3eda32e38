using System.Globalization;
using System.IO.Compression;
using System.Xml;
using System.Xml.Linq;

namespace AutoTask.Core;

/// <summary>
/// Reads the cell values of the first worksheet of an .xlsx (OOXML) workbook.
///
/// <para>Only values are read. A formula cell reads as its cached result. Rows are built as
/// <see cref="XlsReader"/> builds them.</para>
/// </summary>
public static class XlsxReader
{
    private static readonly XNamespace Main = "http://schemas.openxmlformats.org/spreadsheetml/2006/main";
    private static readonly XNamespace DocumentRelationships =
        "http://schemas.openxmlformats.org/officeDocument/2006/relationships";
    private static readonly XNamespace PackageRelationships =
        "http://schemas.openxmlformats.org/package/2006/relationships";

    /// <summary>
    /// Every stored row of the first worksheet, one <see cref="SourceRow"/> apiece.
    /// </summary>
    public static SpreadsheetReadStatus TryReadFirstSheetRows(byte[] bytes, out IReadOnlyList<SourceRow> rows)
    {
        rows = Array.Empty<SourceRow>();

        try
        {
            using var zip = new ZipArchive(new MemoryStream(bytes), ZipArchiveMode.Read);
            var sheet = LoadFirstSheet(zip);
            if (sheet?.Root is null)
            {
                return SpreadsheetReadStatus.NotSpreadsheet;
            }

            rows = XlsReader.BuildSourceRows(ReadCells(sheet.Root, ReadSharedStrings(zip)));
            return SpreadsheetReadStatus.Ok;
        }
        catch (Exception exception) when (exception is InvalidDataException or XmlException)
        {
            return SpreadsheetReadStatus.NotSpreadsheet;
        }
    }

    /// <summary>
    /// The first &lt;sheet&gt; of xl/workbook.xml, found through its r:id in
    /// xl/_rels/workbook.xml.rels. A target is relative to xl/, or from the package root when it
    /// starts with "/".
    /// </summary>
    private static XDocument? LoadFirstSheet(ZipArchive zip)
    {
        var id = Load(zip, "xl/workbook.xml")?.Root?
            .Element(Main + "sheets")?
            .Element(Main + "sheet")?
            .Attribute(DocumentRelationships + "id")?.Value;
        if (id is null)
        {
            return null;
        }

        var target = Load(zip, "xl/_rels/workbook.xml.rels")?.Root?
            .Elements(PackageRelationships + "Relationship")
            .FirstOrDefault(relationship => relationship.Attribute("Id")?.Value == id)?
            .Attribute("Target")?.Value;
        if (target is null)
        {
            return null;
        }

        return Load(zip, target.StartsWith('/') ? target[1..] : "xl/" + target);
    }

    private static IReadOnlyList<string> ReadSharedStrings(ZipArchive zip) =>
        Load(zip, "xl/sharedStrings.xml")?.Root?
            .Elements(Main + "si")
            .Select(StringItemText)
            .ToArray()
        ?? Array.Empty<string>();

    private static SortedDictionary<int, SortedDictionary<int, string>> ReadCells(
        XElement worksheet, IReadOnlyList<string> sharedStrings)
    {
        var rows = new SortedDictionary<int, SortedDictionary<int, string>>();

        // Rows and cells are zero-based here; a missing reference means the next one.
        var row = -1;
        foreach (var rowElement in worksheet.Elements(Main + "sheetData").Elements(Main + "row"))
        {
            row = RowIndex(rowElement.Attribute("r")?.Value) ?? row + 1;
            var column = -1;
            foreach (var cell in rowElement.Elements(Main + "c"))
            {
                column = ColumnIndex(cell.Attribute("r")?.Value) ?? column + 1;
                var text = CellText(cell, sharedStrings);
                if (text is not null)
                {
                    XlsReader.SetCell(rows, row, column, text);
                }
            }
        }

        return rows;
    }

    /// <summary>The value of a cell, or null when it holds none.</summary>
    private static string? CellText(XElement cell, IReadOnlyList<string> sharedStrings)
    {
        var type = cell.Attribute("t")?.Value;
        if (type == "inlineStr")
        {
            var inline = cell.Element(Main + "is");
            return inline is null ? null : StringItemText(inline);
        }

        var value = cell.Element(Main + "v")?.Value;
        if (value is null)
        {
            return null;
        }

        return type switch
        {
            "s" => int.TryParse(value, NumberStyles.None, CultureInfo.InvariantCulture, out var index)
                && index < sharedStrings.Count
                    ? sharedStrings[index]
                    : string.Empty,
            "b" => value == "1" ? "TRUE" : "FALSE",
            _ => value,
        };
    }

    /// <summary>A shared or inline string: its text, or the text of its rich-text runs joined.</summary>
    private static string StringItemText(XElement item) =>
        string.Concat(item.Elements(Main + "t")
            .Concat(item.Elements(Main + "r").Elements(Main + "t"))
            .Select(text => text.Value));

    /// <summary>The zero-based row of a one-based row number, or null when there is none.</summary>
    private static int? RowIndex(string? reference) =>
        int.TryParse(reference, NumberStyles.None, CultureInfo.InvariantCulture, out var line) ? line - 1 : null;

    /// <summary>The zero-based column of a cell reference ("C7" → 2), or null when there is none.</summary>
    private static int? ColumnIndex(string? reference)
    {
        if (string.IsNullOrEmpty(reference) || !char.IsAsciiLetterUpper(reference[0]))
        {
            return null;
        }

        var column = 0;
        foreach (var letter in reference.TakeWhile(char.IsAsciiLetterUpper))
        {
            column = column * 26 + (letter - 'A' + 1);
        }

        return column - 1;
    }

    private static XDocument? Load(ZipArchive zip, string name)
    {
        var entry = zip.GetEntry(name);
        if (entry is null)
        {
            return null;
        }

        using var stream = entry.Open();
        return XDocument.Load(stream, LoadOptions.PreserveWhitespace);
    }
}
