/*
 * Xls lays out the globals and one sheet, and points BOUNDSHEET at the sheet's BOF. Ole2 wraps
 * that stream in a compound file whose header, FAT and directory are written by hand. Record and
 * Cell supply the framing that every record and cell record shares.
 */
using System.Buffers.Binary;

namespace AutoTask.Core.Tests;

/// <summary>
/// Builds .xls bytes for the tests: a workbook stream of BIFF records (BOF, the given globals,
/// BOUNDSHEET, EOF, then the sheet's BOF, cells and EOF) inside a minimal OLE2 compound file.
/// </summary>
internal static class TestWorkbook
{
    public const ushort Biff5 = 0x0500;
    public const ushort Biff8 = 0x0600;

    /// <summary>The table.xls fixture that LibreOffice saved.</summary>
    public static readonly string Fixture = Path.Combine(AppContext.BaseDirectory, "data", "table.xls");

    private const int SectorSize = 512;
    private const uint EndOfChain = 0xFFFFFFFE;

    public static byte[] Record(ushort type, params byte[][] parts)
    {
        var body = parts.SelectMany(part => part).ToArray();
        // Each record is a 16-bit type, a 16-bit body length, then the body.
        return [.. U16(type), .. U16((ushort)body.Length), .. body];
    }

    public static byte[] U16(ushort value) => BitConverter.GetBytes(value);

    public static byte[] U32(uint value) => BitConverter.GetBytes(value);

    /// <summary>Row, column and XF index: the head of every cell record.</summary>
    public static byte[] Cell(ushort row, ushort column) => [.. U16(row), .. U16(column), 0, 0];

    public static byte[] Xls(ushort version, byte[][] globals, params byte[][] cells)
    {
        // A BIFF8 name has an option byte after its length (0 means one byte per character); a
        // BIFF5 name does not.
        var sheetName = version == Biff8 ? new byte[] { 1, 0, (byte)'S' } : [1, (byte)'S'];
        byte[] Bof(ushort kind) => Record(0x0809, U16(version), U16(kind), new byte[4]);
        var eof = Record(0x000A);

        var head = Bof(0x0005).Concat(globals.SelectMany(record => record)).ToArray();
        // The sheet BOF comes after the globals, the BOUNDSHEET record and an EOF. The record is
        // measured with six placeholder bytes, the size of its offset and flag fields.
        var sheetOffset = head.Length + Record(0x0085, new byte[6], sheetName).Length + eof.Length;
        byte[] stream =
        [
            .. head, .. Record(0x0085, U32((uint)sheetOffset), [0, 0], sheetName), .. eof,
            .. Bof(0x0010), .. cells.SelectMany(record => record), .. eof,
        ];
        return Ole2(stream);
    }

    /// <summary>
    /// One "Workbook" stream in a version 3 compound file: sector 0 holds the FAT, sector 1 the
    /// directory, and the stream, padded to the 4096-byte mini-stream cutoff, the sectors after.
    /// </summary>
    private static byte[] Ole2(byte[] stream)
    {
        // Streams under 4096 bytes would go to the mini stream, so padding keeps the stream in
        // regular sectors. Sector n sits at file offset (n + 1) × 512. A 100-byte stream takes 8
        // sectors, and the file takes 11 × 512 = 5632 bytes.
        var size = Math.Max(stream.Length, 4096);
        var streamSectors = (size + SectorSize - 1) / SectorSize;
        var file = new byte[SectorSize * (3 + streamSectors)];
        var span = file.AsSpan();

        new byte[] { 0xD0, 0xCF, 0x11, 0xE0, 0xA1, 0xB1, 0x1A, 0xE1 }.CopyTo(span);
        // Minor version, major version 3, byte order, sector size 2^9 and mini sector size 2^6,
        // then one FAT sector, the directory at sector 1, the cutoff, and no mini FAT or DIFAT
        // sectors.
        BinaryPrimitives.WriteUInt16LittleEndian(span[24..], 0x3E);
        BinaryPrimitives.WriteUInt16LittleEndian(span[26..], 3);
        BinaryPrimitives.WriteUInt16LittleEndian(span[28..], 0xFFFE);
        BinaryPrimitives.WriteUInt16LittleEndian(span[30..], 9);
        BinaryPrimitives.WriteUInt16LittleEndian(span[32..], 6);
        BinaryPrimitives.WriteUInt32LittleEndian(span[44..], 1);
        BinaryPrimitives.WriteUInt32LittleEndian(span[48..], 1);
        BinaryPrimitives.WriteUInt32LittleEndian(span[56..], 4096);
        BinaryPrimitives.WriteUInt32LittleEndian(span[60..], EndOfChain);
        BinaryPrimitives.WriteUInt32LittleEndian(span[68..], EndOfChain);
        // The header's FAT sector list is set to free, except its first entry, which points at
        // sector 0.
        span[76..SectorSize].Fill(0xFF);
        BinaryPrimitives.WriteUInt32LittleEndian(span[76..], 0);

        var fat = span.Slice(SectorSize, SectorSize);
        fat.Fill(0xFF);
        // Entry 0 marks sector 0 as a FAT sector, and entry 1 ends the one-sector directory chain.
        BinaryPrimitives.WriteUInt32LittleEndian(fat, 0xFFFFFFFD);
        BinaryPrimitives.WriteUInt32LittleEndian(fat[4..], EndOfChain);
        for (var sector = 2; sector < 2 + streamSectors; sector++)
        {
            // Sector 1 + streamSectors is the stream's last sector and ends its chain; each
            // earlier one points at the next.
            var next = sector == 1 + streamSectors ? EndOfChain : (uint)sector + 1;
            BinaryPrimitives.WriteUInt32LittleEndian(fat[(sector * 4)..], next);
        }

        var directory = span.Slice(2 * SectorSize, SectorSize);
        // The root has no mini stream, so its start is end of chain, and its child is directory
        // entry 1, the Workbook stream, which starts at sector 2.
        WriteEntry(directory, "Root Entry", 5, EndOfChain, 0, child: 1);
        WriteEntry(directory[128..], "Workbook", 2, 2, size, child: uint.MaxValue);
        stream.CopyTo(span[(3 * SectorSize)..]);
        return file;
    }

    private static void WriteEntry(Span<byte> entry, string name, byte type, uint start, int size, uint child)
    {
        System.Text.Encoding.Unicode.GetBytes(name).CopyTo(entry);
        // The name length is in bytes and counts the UTF-16 terminator. Both sibling fields are
        // set to none.
        BinaryPrimitives.WriteUInt16LittleEndian(entry[64..], (ushort)((name.Length + 1) * 2));
        entry[66] = type;
        BinaryPrimitives.WriteUInt32LittleEndian(entry[68..], uint.MaxValue);
        BinaryPrimitives.WriteUInt32LittleEndian(entry[72..], uint.MaxValue);
        BinaryPrimitives.WriteUInt32LittleEndian(entry[76..], child);
        BinaryPrimitives.WriteUInt32LittleEndian(entry[116..], start);
        BinaryPrimitives.WriteUInt32LittleEndian(entry[120..], (uint)size);
    }
}
