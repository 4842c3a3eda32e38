/*
 * Tests SpreadsheetReader, XlsReader and XlsxReader end to end: the fixture, the read statuses,
 * BIFF5 code-page text, BIFF8 cell records, and the .xlsx sheet choice and cell types. .xls bytes
 * come from TestWorkbook and .xlsx packages from Zip. Lines flattens each row into its source line
 * and its cells joined by "|", so a gap in the lines shows a dropped row and "||" shows an empty
 * cell.
 */
using System.IO.Compression;
using System.Text;
using static AutoTask.Core.Tests.TestWorkbook;

namespace AutoTask.Core.Tests;

public class SpreadsheetTests
{
    [Fact]
    public void Xls_saved_by_LibreOffice_reads_as_the_param_table()
    {
        Assert.Equal(SpreadsheetReadStatus.Ok, SpreadsheetReader.TryReadFirstSheet(Fixture, out var table));

        Assert.Equal(
            new[]
            {
                (1, "Name|Count|Ratio"),
                (2, "Größe 東京|12|2.5"),
                (3, "Beta|-7|-1.25"),
                (5, "Gamma|300|3.14159265358979"),
            },
            Lines(table.Rows));
    }

    [Fact]
    public void Statuses_tell_missing_foreign_blank_and_encrypted_files()
    {
        var directory = Directory.CreateTempSubdirectory().FullName;
        var text = Path.Combine(directory, "table.xls");
        File.WriteAllText(text, "Name,Count\n");
        var blank = Path.Combine(directory, "blank.xls");
        // The sheet holds one BIFF8 label of two spaces, so its only row is blank and reading ends
        // as Empty with no rows.
        File.WriteAllBytes(blank, Xls(Biff8, [], Record(0x0204, Cell(0, 0), [2, 0, 0, (byte)' ', (byte)' '])));

        Assert.Equal(SpreadsheetReadStatus.Missing, SpreadsheetReader.TryReadFirstSheet(Path.Combine(directory, "none.xls"), out _));
        // Text in a file named .xls still reads as NotSpreadsheet.
        Assert.Equal(SpreadsheetReadStatus.NotSpreadsheet, SpreadsheetReader.TryReadFirstSheet(text, out _));
        Assert.Equal(SpreadsheetReadStatus.Empty, SpreadsheetReader.TryReadFirstSheet(blank, out var table));
        Assert.Empty(table.Rows);
        Assert.Equal(SpreadsheetReadStatus.Empty, XlsReader.TryReadFirstSheet(blank, out _));
        // A FILEPASS record among the globals marks the workbook as encrypted. This overload takes
        // bytes instead of a path.
        Assert.Equal(
            SpreadsheetReadStatus.Encrypted,
            SpreadsheetReader.TryReadFirstSheet(Xls(Biff8, [Record(0x002F, new byte[6])]), out _));
        Directory.Delete(directory, recursive: true);
    }

    [Fact]
    public void Biff5_labels_and_string_results_decode_with_the_workbook_codepage()
    {
        // The CODEPAGE record sets 1250. The label has a 16-bit length and one byte per character
        // in that code page. The formula at column 1 has a string result, marked by FF FF at the
        // end of its result. Its text follows in a STRING record that in BIFF5 has no option byte.
        var bytes = Xls(
            Biff5,
            [Record(0x0042, U16(1250))],
            Record(0x0204, Cell(0, 0), U16(4), [0xA3, 0xF3, 0x64, 0x9F]),
            Record(0x0006, Cell(0, 1), [0, 0, 0, 0, 0, 0, 0xFF, 0xFF], new byte[6]),
            Record(0x0207, U16(2), [0x8A, 0x61]));

        Assert.Equal(SpreadsheetReadStatus.Ok, XlsReader.TryReadFirstSheet(bytes, out var table));
        Assert.Equal(new[] { (1, "Łódź|Ša") }, Lines(table.Rows));

        // Under 1258 each byte yields one character, the combining tilde included, and nothing is
        // composed.
        var vietnamese = Xls(Biff5, [Record(0x0042, U16(1258))], Record(0x0204, Cell(0, 0), U16(4), [0xDD, 0xDE, 0xF1, 0xFF]));
        Assert.Equal(SpreadsheetReadStatus.Ok, XlsReader.TryReadFirstSheet(vietnamese, out table));
        Assert.Equal(new[] { (1, "\u01AF\u0303\u00F1\u00FF") }, Lines(table.Rows));
    }

    [Fact]
    public void Biff8_shared_strings_formula_results_booleans_errors_and_rk_numbers()
    {
        // Puts a formula in row 1 at the given column, with the given 8-byte result and six zero
        // bytes after it.
        byte[] Formula(ushort column, params byte[] result) => Record(0x0006, Cell(1, column), result, new byte[6]);
        // Row 0 reads two SST entries: "Alpha", and "Gr", whose declared five characters run on
        // into a CONTINUE record that switches to 16-bit characters and gives "Größe". Row 1 holds
        // formula results: a string from the next STRING record (option byte 0, 8-bit text), a
        // boolean (type 1, value 1), an error (type 2, code 0x07) and a plain double 0.5. Row 2 is
        // two BOOLERR cells, each a value then a flag. Row 3 is one MULRK: -250 with both low bits
        // set is an integer divided by 100, giving -2.5; 0x3FF80000 is the high half of the double
        // 1.5.
        var bytes = Xls(
            Biff8,
            [
                Record(0x00FC, U32(2), U32(2), U16(5), [0], "Alpha"u8.ToArray(), U16(5), [0], "Gr"u8.ToArray()),
                Record(0x003C, [1], Encoding.Unicode.GetBytes("öße")),
            ],
            Record(0x00FD, Cell(0, 0), U32(0)),
            Record(0x00FD, Cell(0, 1), U32(1)),
            Formula(0, 0, 0, 0, 0, 0, 0, 0xFF, 0xFF),
            Record(0x0207, U16(2), [0], "ok"u8.ToArray()),
            Formula(1, 1, 0, 1, 0, 0, 0, 0xFF, 0xFF),
            Formula(2, 2, 0, 0x07, 0, 0, 0, 0xFF, 0xFF),
            Formula(3, BitConverter.GetBytes(0.5)),
            Record(0x0205, Cell(2, 0), [1, 0]),
            Record(0x0205, Cell(2, 1), [0x2A, 1]),
            Record(0x00BD, U16(3), U16(0), [0, 0], U32(unchecked((uint)(-250 << 2) | 3)), [0, 0], U32(0x3FF80000), U16(1)));

        Assert.Equal(SpreadsheetReadStatus.Ok, SpreadsheetReader.TryReadFirstSheetRows(bytes, out var rows));
        Assert.Equal(
            new[] { (1, "Alpha|Größe"), (2, "ok|TRUE|#DIV/0!|0.5"), (3, "TRUE|#N/A"), (4, "-2.5|1.5") },
            Lines(rows));
    }

    [Fact]
    public void Xlsx_reads_the_first_sheet_with_its_source_lines()
    {
        // The first sheet element is chosen even though its sheetId is 2. Its rId2 target starts
        // with "/", so it is read from the package root and not from under xl/; sheet1.xml stays
        // unread.
        var bytes = Zip(
            ("xl/workbook.xml",
                """<workbook xmlns="http://schemas.openxmlformats.org/spreadsheetml/2006/main" xmlns:r="http://schemas.openxmlformats.org/officeDocument/2006/relationships"><sheets><sheet name="First" sheetId="2" r:id="rId2"/><sheet name="Second" sheetId="1" r:id="rId1"/></sheets></workbook>"""),
            ("xl/_rels/workbook.xml.rels",
                """<Relationships xmlns="http://schemas.openxmlformats.org/package/2006/relationships"><Relationship Id="rId1" Target="worksheets/sheet1.xml"/><Relationship Id="rId2" Target="/xl/worksheets/first.xml"/></Relationships>"""),
            ("xl/sharedStrings.xml",
                """<sst xmlns="http://schemas.openxmlformats.org/spreadsheetml/2006/main"><si><t>Name</t></si><si><r><t>Ri</t></r><r><rPr/><t>ch</t></r></si></sst>"""),
            ("xl/worksheets/sheet1.xml", """<worksheet xmlns="http://schemas.openxmlformats.org/spreadsheetml/2006/main"/>"""),
            ("xl/worksheets/first.xml",
                """
                <worksheet xmlns="http://schemas.openxmlformats.org/spreadsheetml/2006/main"><sheetData>
                <row r="1"><c r="A1" t="s"><v>0</v></c><c r="C1" t="inlineStr"><is><t>inline</t></is></c></row>
                <row r="3"><c r="A3" t="s"><v>1</v></c><c r="B3"><v>2.5</v></c><c r="C3" t="b"><v>1</v></c></row>
                <row><c><v>-4</v></c><c t="b"><v>0</v></c><c t="str"><v>x</v></c></row>
                </sheetData></worksheet>
                """));

        Assert.Equal(SpreadsheetReadStatus.Ok, SpreadsheetReader.TryReadFirstSheet(bytes, out var table));
        // A1 is a shared string, B1 is absent and reads empty, and C1 is inline. Row 2 is absent.
        // The second shared string joins its runs. The last row and its cells have no references,
        // so they take the next row and columns, and t="str" keeps its value.
        Assert.Equal(new[] { (1, "Name||inline"), (3, "Rich|2.5|TRUE"), (4, "-4|FALSE|x") }, Lines(table.Rows));
    }

    [Fact]
    public void Xlsx_without_a_workbook_or_a_zip_is_not_a_spreadsheet()
    {
        var noWorkbook = Zip(("xl/worksheets/sheet1.xml", "<worksheet/>"));

        // A zip with no xl/workbook.xml reads as NotSpreadsheet, and so do bytes that start with
        // PK but are not a zip.
        Assert.Equal(SpreadsheetReadStatus.NotSpreadsheet, SpreadsheetReader.TryReadFirstSheet(noWorkbook, out _));
        Assert.Equal(SpreadsheetReadStatus.NotSpreadsheet, SpreadsheetReader.TryReadFirstSheet("PK not a zip"u8.ToArray(), out _));
    }

    private static (int, string)[] Lines(IEnumerable<SourceRow> rows) =>
        rows.Select(row => (row.Line, string.Join("|", row.Cells))).ToArray();

    private static byte[] Zip(params (string Name, string Text)[] entries)
    {
        using var buffer = new MemoryStream();
        // The archive is disposed before ToArray so that its central directory is written into the
        // buffer.
        using (var zip = new ZipArchive(buffer, ZipArchiveMode.Create))
        {
            foreach (var (name, text) in entries)
            {
                using var writer = new StreamWriter(zip.CreateEntry(name).Open());
                writer.Write(text);
            }
        }

        return buffer.ToArray();
    }
}
