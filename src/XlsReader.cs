using System.Buffers.Binary;
using System.Globalization;
using System.Text;

namespace AutoTask.Core;

/// <summary>
/// Reads the cell values of the first worksheet of a legacy .xls (BIFF) workbook.
///
/// <para>Only values are read. A formula cell reads as its cached result; a cached text result is
/// taken from the STRING record that follows the formula.</para>
/// </summary>
public static class XlsReader
{
    // BIFF record types of the workbook stream we care about.
    private const ushort BofRecord = 0x0809;
    private const ushort EofRecord = 0x000A;
    private const ushort BoundSheetRecord = 0x0085;
    private const ushort CodePageRecord = 0x0042;
    private const ushort FilePassRecord = 0x002F;
    private const ushort SstRecord = 0x00FC;
    private const ushort ContinueRecord = 0x003C;
    private const ushort LabelRecord = 0x0204;
    private const ushort LabelSstRecord = 0x00FD;
    private const ushort NumberRecord = 0x0203;
    private const ushort RkRecord = 0x027E;
    private const ushort MulRkRecord = 0x00BD;
    private const ushort FormulaRecord = 0x0006;
    private const ushort StringRecord = 0x0207;
    private const ushort ShrFmlaRecord = 0x04BC;
    private const ushort ArrayRecord = 0x0221;
    private const ushort TableRecord = 0x0236;
    private const ushort BoolErrRecord = 0x0205;
    private const ushort IntegerRecord = 0x0002;
    private const ushort BlankRecord = 0x0201;
    private const ushort MulBlankRecord = 0x00BE;

    // BIFF versions as stored in the BOF record.
    private const ushort Biff5 = 0x0500;
    private const ushort Biff8 = 0x0600;

    // Worksheet dimensions.
    private const int MaxRows = 1048576;
    private const int MaxColumns = 16384;

    /// <summary>A gap no larger than this between two stored rows is presented as blank rows, so a
    /// formula range that spans them is intact; a larger gap is left unfilled rather than
    /// materialised.</summary>
    private const int MaxRowGap = 10000;

    public static SpreadsheetReadStatus TryReadFirstSheet(string path, out ParamTable table)
    {
        table = ParamTable.Empty;
        var status = SpreadsheetFileReader.TryReadAllBytes(path, out var bytes);
        if (status != SpreadsheetReadStatus.Ok)
        {
            return status;
        }

        var result = TryReadFirstSheet(bytes, out table);
        if (result == SpreadsheetReadStatus.Ok && table.Rows.Count == 0)
        {
            return SpreadsheetReadStatus.Empty;
        }

        return result;
    }

    public static SpreadsheetReadStatus TryReadFirstSheet(byte[] bytes, out ParamTable table)
    {
        var status = TryReadFirstSheetRows(bytes, out var sourceRows);
        table = status == SpreadsheetReadStatus.Ok ? ParamTableAudit.ToTable(sourceRows) : ParamTable.Empty;
        return status;
    }

    /// <summary>
    /// Every stored row of the first worksheet, one <see cref="SourceRow"/> apiece.
    /// </summary>
    public static SpreadsheetReadStatus TryReadFirstSheetRows(
        byte[] bytes, out IReadOnlyList<SourceRow> rows)
    {
        rows = Array.Empty<SourceRow>();

        if (!Ole2Reader.TryRead(bytes, out var ole))
        {
            return SpreadsheetReadStatus.NotSpreadsheet;
        }

        if (!ole.TryGetStream("Workbook", out var workbook) && !ole.TryGetStream("Book", out workbook))
        {
            return ole.StreamNames.Contains("EncryptionInfo") || ole.StreamNames.Contains("EncryptedPackage")
                ? SpreadsheetReadStatus.Encrypted
                : SpreadsheetReadStatus.NotSpreadsheet;
        }

        try
        {
            return ParseWorkbook(workbook, out rows);
        }
        catch (Exception exception) when (
            exception is ArgumentException or IndexOutOfRangeException or OverflowException or InvalidOperationException)
        {
            rows = Array.Empty<SourceRow>();
            return SpreadsheetReadStatus.NotSpreadsheet;
        }
    }

    private static SpreadsheetReadStatus ParseWorkbook(byte[] workbook, out IReadOnlyList<SourceRow> sourceRows)
    {
        sourceRows = Array.Empty<SourceRow>();

        if (workbook.Length < 8 || ReadUInt16(workbook, 0) != BofRecord)
        {
            return SpreadsheetReadStatus.NotSpreadsheet;
        }

        // BIFF5 and BIFF7 share the BIFF5 file format; BIFF8 is the modern Unicode one.
        var version = ReadUInt16(workbook, 4);
        if (version is not (Biff5 or Biff8))
        {
            return SpreadsheetReadStatus.NotSpreadsheet;
        }

        var codepage = 1252;
        uint? sheetOffset = null;
        List<string>? sharedStrings = null;

        var offset = 0;
        var globalsDone = false;
        ushort type;
        ReadOnlySpan<byte> body;
        while (!globalsDone && TryReadRecord(workbook, ref offset, out type, out body))
        {
            switch (type)
            {
                case EofRecord:
                    globalsDone = true;
                    break;

                case FilePassRecord:
                    return SpreadsheetReadStatus.Encrypted;

                case CodePageRecord when body.Length >= 2:
                    codepage = ReadUInt16(body, 0);
                    break;

                case BoundSheetRecord when body.Length >= 4 && sheetOffset is null:
                    sheetOffset = ReadUInt32(body, 0);
                    break;

                case SstRecord when version == Biff8:
                    // The shared string table is gone after the globals substream; keep hold of it.
                    sharedStrings = ReadSharedStrings(workbook, ref offset, body);
                    break;
            }
        }

        if (sheetOffset is null || sheetOffset >= (uint)workbook.Length)
        {
            return SpreadsheetReadStatus.NotSpreadsheet;
        }

        var rows = new SortedDictionary<int, SortedDictionary<int, string>>();

        offset = (int)sheetOffset.Value;
        while (TryReadRecord(workbook, ref offset, out type, out body))
        {
            if (type == EofRecord)
            {
                break;
            }

            switch (type)
            {
                case NumberRecord when body.Length >= 14:
                    SetCell(rows, ReadUInt16(body, 0), ReadUInt16(body, 2),
                        FormatNumber(BitConverter.Int64BitsToDouble(BinaryPrimitives.ReadInt64LittleEndian(body[6..14]))));
                    break;

                case RkRecord when body.Length >= 10:
                    SetCell(rows, ReadUInt16(body, 0), ReadUInt16(body, 2), FormatNumber(DecodeRk(ReadUInt32(body, 6))));
                    break;

                case MulRkRecord when body.Length >= 6:
                    ReadMulRk(body, rows);
                    break;

                case LabelRecord when body.Length >= 8:
                    ReadLabel(body, version, codepage, rows);
                    break;

                case LabelSstRecord when body.Length >= 10 && sharedStrings is not null:
                    var index = (int)ReadUInt32(body, 6);
                    SetCell(rows, ReadUInt16(body, 0), ReadUInt16(body, 2),
                        index >= 0 && index < sharedStrings.Count ? sharedStrings[index] : string.Empty);
                    break;

                case FormulaRecord when body.Length >= 14:
                    ReadFormula(workbook, ref offset, body, version, codepage, rows);
                    break;

                case BoolErrRecord when body.Length >= 8:
                    SetCell(rows, ReadUInt16(body, 0), ReadUInt16(body, 2),
                        body[7] == 0 ? (body[6] != 0 ? "TRUE" : "FALSE") : ErrorText(body[6]));
                    break;

                case IntegerRecord when body.Length >= 8:
                    SetCell(rows, ReadUInt16(body, 0), ReadUInt16(body, 2), ReadUInt16(body, 6)
                        .ToString(CultureInfo.InvariantCulture));
                    break;
            }
        }

        sourceRows = BuildSourceRows(rows);
        return SpreadsheetReadStatus.Ok;
    }

    private static void ReadMulRk(ReadOnlySpan<byte> body, SortedDictionary<int, SortedDictionary<int, string>> rows)
    {
        var row = ReadUInt16(body, 0);
        var firstColumn = ReadUInt16(body, 2);
        var cellCount = (body.Length - 6) / 6;
        for (var index = 0; index < cellCount; index++)
        {
            var rkOffset = 4 + (index * 6) + 2; // skip the XF index word
            var rk = ReadUInt32(body, rkOffset);
            SetCell(rows, row, firstColumn + index, FormatNumber(DecodeRk(rk)));
        }
    }

    private static void ReadLabel(
        ReadOnlySpan<byte> body, ushort version, int codepage, SortedDictionary<int, SortedDictionary<int, string>> rows)
    {
        var row = ReadUInt16(body, 0);
        var column = ReadUInt16(body, 2);
        // BIFF8 stores a u16 character count followed by the flag byte; BIFF5 a u16 byte length.
        var text = version == Biff8
            ? ReadBiff8String(body, 6, out _)
            : ReadBiff5String(body, 6, codepage, out _);
        SetCell(rows, row, column, text);
    }

    private static void ReadFormula(
        byte[] workbook, ref int offset, ReadOnlySpan<byte> body, ushort version, int codepage,
        SortedDictionary<int, SortedDictionary<int, string>> rows)
    {
        var row = ReadUInt16(body, 0);
        var column = ReadUInt16(body, 2);
        var result = body.Slice(6, 8);

        // A result whose last two bytes are 0xFFFF is not a number; its first byte tells its kind.
        if (result[6] == 0xFF && result[7] == 0xFF)
        {
            switch (result[0])
            {
                case 0x00:
                    // A string result: the STRING record carrying it follows.
                    SetCell(rows, row, column,
                        TryReadStringResult(workbook, ref offset, version, codepage, out var text) ? text : string.Empty);
                    return;

                case 0x01:
                    SetCell(rows, row, column, result[2] != 0 ? "TRUE" : "FALSE");
                    return;

                case 0x02:
                    SetCell(rows, row, column, ErrorText(result[2]));
                    return;

                default:
                    SetCell(rows, row, column, string.Empty);
                    return;
            }
        }

        var number = BitConverter.Int64BitsToDouble(BinaryPrimitives.ReadInt64LittleEndian(result));
        SetCell(rows, row, column, FormatNumber(number));
    }

    /// <summary>
    /// Gathers the CONTINUE records of an SST record into one run and reads its strings.
    /// <para>
    /// Strings may straddle a CONTINUE boundary with a fresh high-byte flag, so they are decoded
    /// from this combined segment list rather than per record.</para>
    /// </summary>
    private static List<string> ReadSharedStrings(byte[] workbook, ref int offset, ReadOnlySpan<byte> sstBody)
    {
        var segments = new List<byte[]> { sstBody.ToArray() };
        while (TryPeekRecord(workbook, offset, out var type, out var length) && type == ContinueRecord)
        {
            segments.Add(workbook.AsSpan(offset + 4, length).ToArray());
            offset += 4 + length;
        }

        var reader = new SstReader(segments);
        reader.ReadUInt32(); // cstTotal
        var uniqueCount = reader.ReadUInt32();

        var strings = new List<string>((int)Math.Min(uniqueCount, 1_000_000u));
        for (var index = 0; index < uniqueCount && !reader.AtEnd; index++)
        {
            strings.Add(reader.ReadString());
        }

        return strings;
    }

    /// <summary>
    /// After a FORMULA whose result is a string, the value is stored in a following STRING record
    /// (possibly preceded by SHRFMLA/ARRAY/TABLE records defining a shared formula).
    /// </summary>
    private static bool TryReadStringResult(
        byte[] workbook, ref int offset, ushort version, int codepage, out string text)
    {
        text = string.Empty;
        var look = offset;

        // Walk forward a short way looking for the STRING record.
        for (var step = 0; step < 8; step++)
        {
            if (!TryPeekRecord(workbook, look, out var type, out var length))
            {
                return false;
            }

            if (type is ShrFmlaRecord or ArrayRecord or TableRecord)
            {
                look += 4 + length;
                continue;
            }

            if (type != StringRecord)
            {
                return false;
            }

            var segments = new List<byte[]> { workbook.AsSpan(look + 4, length).ToArray() };
            var next = look + 4 + length;
            while (TryPeekRecord(workbook, next, out var extraType, out var extraLength) && extraType == ContinueRecord)
            {
                segments.Add(workbook.AsSpan(next + 4, extraLength).ToArray());
                next += 4 + extraLength;
            }

            // A BIFF8 string split by CONTINUE records is read the way a shared string is.
            text = version == Biff8
                ? segments.Count == 1
                    ? ReadBiff8String(segments[0], 0, out _)
                    : new SstReader(segments).ReadString()
                : ReadBiff5Segments(segments, codepage);
            offset = next;
            return true;
        }

        return false;
    }

    /// <summary>A BIFF5 string held across segments: the first segment carries a two-byte length
    /// before the characters, and later segments (CONTINUE records) are wholly character
    /// continuation, so the bytes are joined first and cut to the declared count.</summary>
    private static string ReadBiff5Segments(List<byte[]> segments, int codepage)
    {
        var first = segments[0];
        var length = first.Length >= 2 ? ReadUInt16(first, 0) : 0;
        var bytes = new List<byte>(length);
        if (first.Length > 2)
        {
            bytes.AddRange(first.AsSpan(2).ToArray());
        }

        for (var index = 1; index < segments.Count; index++)
        {
            bytes.AddRange(segments[index]);
        }

        var count = Math.Min(length, bytes.Count);
        return SingleByteCodepage.Decode(bytes.GetRange(0, count).ToArray(), codepage);
    }

    internal static IReadOnlyList<SourceRow> BuildSourceRows(SortedDictionary<int, SortedDictionary<int, string>> rows)
    {
        var result = new List<SourceRow>(rows.Count);

        // Source lines are one-based: row index 0 stands at line 1.
        var nextLine = 1;
        foreach (var (rowIndex, cells) in rows)
        {
            var sourceLine = rowIndex + 1;

            // Rows not stored between two stored rows are filled in as empty rows, so a formula
            // range that spans them still reaches its blank rows, unless the gap is too large.
            var rowGap = sourceLine - nextLine;
            if (rowGap > 0 && rowGap <= MaxRowGap)
            {
                for (; nextLine < sourceLine; nextLine++)
                {
                    result.Add(new SourceRow(nextLine, Array.Empty<string>()));
                }
            }

            sourceLine = Math.Max(sourceLine, nextLine);

            if (cells.Count == 0)
            {
                result.Add(new SourceRow(sourceLine, Array.Empty<string>()));
                nextLine = sourceLine + 1;
                continue;
            }

            var lastColumn = cells.Keys.Max();
            var width = lastColumn + 1;
            var values = new string[width];
            for (var column = 0; column < width; column++)
            {
                values[column] = cells.TryGetValue(column, out var value) ? value : string.Empty;
            }

            // A row holding only blank values is kept as an empty row.
            result.Add(values.All(string.IsNullOrWhiteSpace)
                ? new SourceRow(sourceLine, Array.Empty<string>())
                : new SourceRow(sourceLine, values));
            nextLine = sourceLine + 1;
        }

        return result;
    }

    internal static void SetCell(
        SortedDictionary<int, SortedDictionary<int, string>> rows, int row, int column, string value)
    {
        if (row is < 0 or >= MaxRows || column is < 0 or >= MaxColumns)
        {
            return;
        }

        if (!rows.TryGetValue(row, out var cells))
        {
            cells = new SortedDictionary<int, string>();
            rows[row] = cells;
        }

        cells[column] = value;
    }

    private static double DecodeRk(uint rk)
    {
        // Bit 1: the value is an integer; bit 0: the value was stored multiplied by 100.
        if ((rk & 0x2) != 0)
        {
            // The high 30 bits are a signed integer.
            var integer = (int)rk >> 2;
            return (rk & 0x1) != 0 ? integer / 100.0 : integer;
        }

        var raw = (long)(rk & 0xFFFFFFFC) << 32;
        var value = BitConverter.Int64BitsToDouble(raw);
        return (rk & 0x1) != 0 ? value / 100.0 : value;
    }

    private static string FormatNumber(double value)
    {
        if (double.IsNaN(value) || double.IsInfinity(value))
        {
            return string.Empty;
        }

        if (value == Math.Truncate(value) && Math.Abs(value) < 1e15)
        {
            return ((long)value).ToString(CultureInfo.InvariantCulture);
        }

        return value.ToString("R", CultureInfo.InvariantCulture);
    }

    /// <summary>A BIFF5 byte string: a two-byte length then the codepage bytes.</summary>
    private static string ReadBiff5String(ReadOnlySpan<byte> body, int start, int codepage, out int consumed)
    {
        if (body.Length < start + 2)
        {
            consumed = body.Length;
            return string.Empty;
        }

        var length = ReadUInt16(body, start);
        var count = Math.Max(0, Math.Min(length, body.Length - start - 2));
        consumed = start + 2 + length;
        return SingleByteCodepage.Decode(body.Slice(start + 2, count), codepage);
    }

    /// <summary>A BIFF8 XLUnicodeString: a length (in characters), an option flags byte, optional
    /// rich-text run count and extended-string size, then Latin-1 or UTF-16LE characters.</summary>
    private static string ReadBiff8String(ReadOnlySpan<byte> body, int start, out int consumed)
    {
        consumed = body.Length;
        if (body.Length < start + 3)
        {
            return string.Empty;
        }

        var characterCount = ReadUInt16(body, start);
        var flags = body[start + 2];
        var wide = (flags & 0x01) != 0;
        var rich = (flags & 0x08) != 0;
        var far = (flags & 0x04) != 0;

        var offset = start + 3;
        var richRuns = 0;
        if (rich)
        {
            if (offset + 2 > body.Length)
            {
                return string.Empty;
            }

            richRuns = ReadUInt16(body, offset);
            offset += 2;
        }

        uint extendedSize = 0;
        if (far)
        {
            if (offset + 4 > body.Length)
            {
                return string.Empty;
            }

            extendedSize = ReadUInt32(body, offset);
            offset += 4;
        }

        var byteCount = wide ? characterCount * 2 : characterCount;
        var available = Math.Max(0, Math.Min(byteCount, body.Length - offset));
        var text = wide
            ? Encoding.Unicode.GetString(body.Slice(offset, available))
            : Encoding.Latin1.GetString(body.Slice(offset, available));

        offset += byteCount;
        offset += richRuns * 4;
        var tail = Math.Max(0, body.Length - offset);
        offset += (int)Math.Min(extendedSize, (uint)tail);

        consumed = Math.Min(offset, body.Length);
        return text;
    }

    private static string ErrorText(byte code)
    {
        return code switch
        {
            0x00 => "#NULL!",
            0x07 => "#DIV/0!",
            0x0F => "#VALUE!",
            0x17 => "#REF!",
            0x1D => "#NAME?",
            0x24 => "#NUM!",
            0x2A => "#N/A",
            _ => "#ERR",
        };
    }

    /// <summary>
    /// Reads one record at <paramref name="offset"/>: its type and body, then moves past it.
    /// A record whose body runs past the end of the stream is not read.
    /// </summary>
    private static bool TryReadRecord(byte[] data, scoped ref int offset, out ushort type, out ReadOnlySpan<byte> body)
    {
        type = 0;
        body = default;
        if (offset < 0 || offset + 4 > data.Length)
        {
            return false;
        }

        type = ReadUInt16(data, offset);
        var length = ReadUInt16(data, offset + 2);
        if (offset + 4 + length > data.Length)
        {
            return false;
        }

        body = data.AsSpan(offset + 4, length);
        offset += 4 + length;
        return true;
    }

    /// <summary>
    /// Peeks the record at <paramref name="offset"/> without consuming it; false when its body
    /// would run past the end of the stream.
    /// </summary>
    private static bool TryPeekRecord(byte[] data, int offset, out ushort type, out int length)
    {
        type = 0;
        length = 0;
        if (offset < 0 || offset + 4 > data.Length)
        {
            return false;
        }

        type = ReadUInt16(data, offset);
        length = ReadUInt16(data, offset + 2);
        return offset + 4 + length <= data.Length;
    }

    private static ushort ReadUInt16(ReadOnlySpan<byte> data, int offset)
    {
        return BinaryPrimitives.ReadUInt16LittleEndian(data.Slice(offset, 2));
    }

    private static uint ReadUInt32(ReadOnlySpan<byte> data, int offset)
    {
        return BinaryPrimitives.ReadUInt32LittleEndian(data.Slice(offset, 4));
    }

    /// <summary>
    /// Reads values that may run across the segments of a record and its CONTINUE records.
    /// </summary>
    private sealed class SstReader
    {
        private readonly List<byte[]> _segments;
        private int _segment;
        private int _offset;

        public SstReader(List<byte[]> segments)
        {
            _segments = segments;
        }

        public bool AtEnd => _segment >= _segments.Count;

        public uint ReadUInt32()
        {
            return BinaryPrimitives.ReadUInt32LittleEndian(ReadFixed(4));
        }

        public ushort ReadUInt16()
        {
            return BinaryPrimitives.ReadUInt16LittleEndian(ReadFixed(2));
        }

        public byte ReadByte()
        {
            return ReadFixed(1)[0];
        }

        /// <summary>A BIFF8 XLUnicodeRichExtendedString, whose characters may continue in the next
        /// segment.</summary>
        public string ReadString()
        {
            if (AtEnd)
            {
                return string.Empty;
            }

            var characterCount = Math.Min((int)ReadUInt16(), 32767);
            var flags = ReadByte();
            var wide = (flags & 0x01) != 0;
            var rich = (flags & 0x08) != 0;
            var far = (flags & 0x04) != 0;

            var richRuns = rich ? ReadUInt16() : 0;
            var extendedSize = far ? ReadUInt32() : 0u;

            var text = ReadChars(characterCount, wide);
            if (richRuns > 0)
            {
                Skip(richRuns * 4);
            }

            if (extendedSize > 0)
            {
                Skip((int)Math.Min(extendedSize, (uint)int.MaxValue));
            }

            return text;
        }

        private string ReadChars(int count, bool highByte)
        {
            var builder = new StringBuilder(count);
            while (count > 0 && _segment < _segments.Count)
            {
                var segment = _segments[_segment];
                if (_offset >= segment.Length)
                {
                    // A continuation segment opens with its own high-byte flag.
                    _segment++;
                    _offset = 0;
                    if (_segment >= _segments.Count)
                    {
                        break;
                    }

                    var next = _segments[_segment];
                    if (next.Length != 0)
                    {
                        highByte = (next[0] & 0x01) != 0;
                        _offset = 1;
                    }

                    continue;
                }

                var width = highByte ? 2 : 1;
                var fits = (segment.Length - _offset) / width;
                if (fits <= 0)
                {
                    _offset = segment.Length;
                    continue;
                }

                var take = Math.Min(count, fits);
                builder.Append(highByte
                    ? Encoding.Unicode.GetString(segment, _offset, take * 2)
                    : Encoding.Latin1.GetString(segment, _offset, take));
                _offset += take * width;
                count -= take;
            }

            return builder.ToString();
        }

        private byte[] ReadFixed(int count)
        {
            var buffer = new byte[count];
            var filled = 0;
            while (filled < count)
            {
                while (_segment < _segments.Count && _offset >= _segments[_segment].Length)
                {
                    _segment++;
                    _offset = 0;
                }

                if (_segment >= _segments.Count)
                {
                    break;
                }

                var take = Math.Min(count - filled, _segments[_segment].Length - _offset);
                Buffer.BlockCopy(_segments[_segment], _offset, buffer, filled, take);
                _offset += take;
                filled += take;
            }

            return buffer;
        }

        private void Skip(int count)
        {
            while (count > 0 && _segment < _segments.Count)
            {
                var left = _segments[_segment].Length - _offset;
                if (left <= 0)
                {
                    _segment++;
                    _offset = 0;
                    continue;
                }

                var take = Math.Min(count, left);
                _offset += take;
                count -= take;
            }
        }
    }
}
