/*
 * Tests Ole2Reader on the LibreOffice fixture and on input it must refuse, and tests CsvFileReader
 * on a UTF-16 file that another handle keeps open for writing.
 */
using System.Text;

namespace AutoTask.Core.Tests;

public class FileTests
{
    [Fact]
    public void Ole2_streams_of_a_real_xls_come_back_by_name()
    {
        var bytes = File.ReadAllBytes(TestWorkbook.Fixture);

        Assert.True(Ole2Reader.LooksLikeOle2(bytes));
        Assert.True(Ole2Reader.TryRead(bytes, out var file));
        Assert.Contains("\u0005SummaryInformation", file!.StreamNames);
        Assert.True(file.TryGetStream("Workbook", out var workbook));
        // 0x09 0x08 is the BOF record type 0x0809 in little-endian order, the same record
        // TestWorkbook.Xls writes first.
        Assert.Equal(new byte[] { 0x09, 0x08 }, workbook[..2]);
        var stream = Assert.Single(file.Streams, stream => stream.Name == "Workbook");
        Assert.Equal(workbook.Length, stream.Size);
    }

    [Fact]
    public void Ole2_rejects_other_and_damaged_input()
    {
        var bytes = File.ReadAllBytes(TestWorkbook.Fixture);

        Assert.False(Ole2Reader.LooksLikeOle2("PK"u8));
        // A real file cut to its first 600 bytes must fail to read.
        Assert.False(Ole2Reader.TryRead(bytes[..600], out _));
    }

    [Fact]
    public void Csv_reads_while_another_handle_writes_and_honours_the_bom()
    {
        var path = Path.GetTempFileName();
        File.WriteAllText(path, "Name,Wert\nÄ,1\n", Encoding.Unicode);
        // The open write handle shares ReadWrite, so ReadAllText has to open the file while a
        // writer holds it and decode by the BOM that Encoding.Unicode wrote.
        using (new FileStream(path, FileMode.Open, FileAccess.Write, FileShare.ReadWrite))
        {
            Assert.Equal("Name,Wert\nÄ,1\n", CsvFileReader.ReadAllText(path));
        }

        File.Delete(path);
        Assert.Throws<ArgumentException>(() => CsvFileReader.ReadAllText(" "));
    }
}
