/*
 * Parses an OLE2 compound file held fully in memory into a map of stream names to bytes. `TryRead`
 * checks the length and signature, then `Read` takes fields from the header and gathers FAT sector
 * ids from the header and the DIFAT chain. It then builds the FAT, reads the directory, loads the
 * mini stream and mini FAT, and reads each stream entry from mini or regular sectors. Every sector
 * walk goes through `Chain`, which stops at end-of-chain markers, at ids past the table or at a
 * count limit. Malformed input shows up as one of the exceptions `TryRead` turns into false.
 */
using System.Buffers.Binary;
using System.IO;
using System.Text;

namespace AutoTask.Core;

/// <summary>OLE2 Compound File Binary (.DOC, .XLS, .MSI など) を読み込む最小リーダ。</summary>
public static class Ole2Reader
{
    private const int HeaderSize = 512;
    private const uint EndOfChain = 0xFFFFFFFE;
    private const uint FreeSector = 0xFFFFFFFF;

    private readonly record struct DirectoryEntry(string Name, byte Type, uint StartSector, int Size);

    public static bool LooksLikeOle2(ReadOnlySpan<byte> bytes) =>
        bytes.Length >= 8
            && bytes[0] == 0xD0 && bytes[1] == 0xCF && bytes[2] == 0x11 && bytes[3] == 0xE0
            && bytes[4] == 0xA1 && bytes[5] == 0xB1 && bytes[6] == 0x1A && bytes[7] == 0xE1;

    /// <summary>
    /// Needs at least one 512-byte header and the eight-byte signature. Failed reads of the caught
    /// kinds give false with a null file, which includes out-of-range spans (an
    /// `ArgumentException`) and block copies past an array's end. Exceptions of other types
    /// propagate.
    /// </summary>
    public static bool TryRead(byte[] bytes, out Ole2File? file)
    {
        file = null;
        if (bytes is null || bytes.Length < HeaderSize || !LooksLikeOle2(bytes)) return false;
        try
        {
            file = Read(bytes);
            return true;
        }
        catch (Exception ex) when (ex is ArgumentException or IndexOutOfRangeException
            or InvalidOperationException or OverflowException)
        {
            return false;
        }
    }

    private static Ole2File Read(byte[] bytes)
    {
        ushort sectorShift = BinaryPrimitives.ReadUInt16LittleEndian(bytes.AsSpan(30));
        ushort miniSectorShift = BinaryPrimitives.ReadUInt16LittleEndian(bytes.AsSpan(32));
        // A shift of 9 gives 512-byte sectors and 6 gives 64-byte mini sectors. Shifts outside the
        // allowed ranges fail early.
        if (sectorShift is < 7 or > 16 || miniSectorShift is < 2 or > 16)
            throw new InvalidOperationException("Invalid OLE2 sector size.");

        int sectorSize = 1 << sectorShift;
        int miniSectorSize = 1 << miniSectorShift;
        uint miniStreamCutoff = BinaryPrimitives.ReadUInt32LittleEndian(bytes.AsSpan(56));
        uint firstDirectorySector = BinaryPrimitives.ReadUInt32LittleEndian(bytes.AsSpan(48));
        uint firstMiniFatSector = BinaryPrimitives.ReadUInt32LittleEndian(bytes.AsSpan(60));
        uint firstDifatSector = BinaryPrimitives.ReadUInt32LittleEndian(bytes.AsSpan(68));
        uint difatSectorCount = BinaryPrimitives.ReadUInt32LittleEndian(bytes.AsSpan(72));

        var fatSectorIds = ReadDifat(bytes, sectorSize, firstDifatSector, difatSectorCount);
        uint[] fat = ReadFat(bytes, sectorSize, fatSectorIds);
        var directory = ReadDirectory(bytes, sectorSize, fat, firstDirectorySector);

        // The root entry (type 5) holds the mini stream's start and size. Without one, the default
        // entry has size 0, so the mini stream is empty.
        var root = directory.FirstOrDefault(entry => entry.Type == 5);
        byte[] miniStream = ReadRegularStream(bytes, sectorSize, fat, root.StartSector, root.Size);
        uint[] miniFat = ReadMiniFat(bytes, sectorSize, fat, firstMiniFatSector);
        // A header cutoff of 0 falls back to 4096 bytes.
        uint miniCutoff = miniStreamCutoff == 0 ? 4096u : miniStreamCutoff;

        var streams = new Dictionary<string, byte[]>(StringComparer.Ordinal);
        foreach (var entry in directory)
        {
            if (entry.Type != 2) continue; // STGTY_STREAM only.
            // For example, with a 4096 cutoff a 100-byte stream is read from 64-byte mini sectors,
            // and a 5000-byte one from regular sectors.
            byte[] data = entry.Size < miniCutoff
                ? ReadMiniStream(miniStream, miniSectorSize, miniFat, entry.StartSector, entry.Size)
                : ReadRegularStream(bytes, sectorSize, fat, entry.StartSector, entry.Size);
            // A repeated name keeps the last entry's data.
            streams[entry.Name] = data;
        }

        return new Ole2File(streams);
    }

    private static List<uint> ReadDifat(byte[] bytes, int sectorSize, uint firstDifatSector, uint difatSectorCount)
    {
        var ids = new List<uint>();
        // The header itself holds the first 109 FAT sector ids, four bytes each from offset 76.
        // Free slots are skipped.
        for (int i = 0; i < 109; i++)
        {
            uint sector = BinaryPrimitives.ReadUInt32LittleEndian(bytes.AsSpan(76 + i * 4));
            if (sector != FreeSector) ids.Add(sector);
        }

        uint next = firstDifatSector;
        // The last four bytes of each DIFAT sector link to the next DIFAT sector. With 512-byte
        // sectors that leaves 127 ids per sector.
        int idsPerDifatSector = sectorSize / 4 - 1;
        int guard = 0;
        // Follows at most the header's DIFAT count, capped at one million, so a looping chain
        // ends.
        int maxGuard = (int)Math.Min(difatSectorCount, 1_000_000);
        while (next < EndOfChain && guard++ < maxGuard)
        {
            int offset = SectorOffset(next, sectorSize);
            for (int i = 0; i < idsPerDifatSector; i++)
            {
                uint sector = BinaryPrimitives.ReadUInt32LittleEndian(bytes.AsSpan(offset + i * 4));
                if (sector != FreeSector) ids.Add(sector);
            }
            next = BinaryPrimitives.ReadUInt32LittleEndian(bytes.AsSpan(offset + idsPerDifatSector * 4));
        }

        return ids;
    }

    private static uint[] ReadFat(byte[] bytes, int sectorSize, List<uint> fatSectorIds)
    {
        int entriesPerSector = sectorSize / 4;
        // FAT sectors are laid end to end in DIFAT order, so the index into `fat` is the sector
        // number. Two 512-byte FAT sectors give 256 entries.
        var fat = new uint[Math.Max(0, fatSectorIds.Count) * entriesPerSector];
        int index = 0;
        foreach (uint sectorId in fatSectorIds)
        {
            int offset = SectorOffset(sectorId, sectorSize);
            for (int i = 0; i < entriesPerSector; i++)
                fat[index++] = BinaryPrimitives.ReadUInt32LittleEndian(bytes.AsSpan(offset + i * 4));
        }
        return fat;
    }

    private static List<DirectoryEntry> ReadDirectory(byte[] bytes, int sectorSize, uint[] fat, uint firstSector)
    {
        var entries = new List<DirectoryEntry>();
        int guard = 0;
        foreach (int sector in Chain(firstSector, fat, maxSectors: 1_000_000))
        {
            int offset = SectorOffset(sector, sectorSize);
            // Directory entries are 128 bytes, four to a 512-byte sector.
            int count = sectorSize / 128;
            for (int i = 0; i < count; i++)
            {
                int entryOffset = offset + i * 128;
                ushort nameLengthBytes = BinaryPrimitives.ReadUInt16LittleEndian(bytes.AsSpan(entryOffset + 64));
                // The name length in bytes includes a two-byte terminator. Lengths of 2 or less
                // mark unused entries and are skipped.
                if (nameLengthBytes <= 2) continue;
                // Reads at most 64 bytes, which is 32 UTF-16 characters.
                string name = Encoding.Unicode.GetString(bytes, entryOffset, Math.Min(nameLengthBytes - 2, 64));
                byte type = bytes[entryOffset + 66];
                uint start = BinaryPrimitives.ReadUInt32LittleEndian(bytes.AsSpan(entryOffset + 116));
                ulong size = BinaryPrimitives.ReadUInt64LittleEndian(bytes.AsSpan(entryOffset + 120));
                // The 64-bit size is clamped to `int.MaxValue` so it fits the int fields used in
                // reading.
                entries.Add(new DirectoryEntry(name, type, start, ClampSize(size)));
            }
            if (++guard > 1_000_000) break;
        }
        return entries;
    }

    private static uint[] ReadMiniFat(byte[] bytes, int sectorSize, uint[] fat, uint firstSector)
    {
        var values = new List<uint>();
        foreach (int sector in Chain(firstSector, fat, maxSectors: 1_000_000))
        {
            int offset = SectorOffset(sector, sectorSize);
            int entries = sectorSize / 4;
            for (int i = 0; i < entries; i++)
                values.Add(BinaryPrimitives.ReadUInt32LittleEndian(bytes.AsSpan(offset + i * 4)));
        }
        return values.ToArray();
    }

    private static byte[] ReadRegularStream(byte[] bytes, int sectorSize, uint[] fat, uint startSector, int size)
    {
        if (size <= 0) return [];
        // Bounds the buffer by the file length, so a huge declared size cannot allocate more than
        // the input.
        int capacity = Math.Min(size, bytes.Length);
        var data = new byte[capacity];
        var destination = 0;
        foreach (int sector in Chain(startSector, fat, maxSectors: 1_000_000))
        {
            int offset = SectorOffset(sector, sectorSize);
            int count = Math.Min(sectorSize, capacity - destination);
            if (count <= 0) break;
            Buffer.BlockCopy(bytes, offset, data, destination, count);
            destination += count;
            if (destination >= capacity) break;
        }
        // If the chain ends early, only the bytes copied so far are returned. For example, a
        // 1000-byte stream with 512-byte sectors copies 512 then 488 bytes and returns the full
        // buffer.
        if (destination == size) return data;
        var truncated = new byte[destination];
        Buffer.BlockCopy(data, 0, truncated, 0, destination);
        return truncated;
    }

    private static byte[] ReadMiniStream(byte[] miniStream, int miniSectorSize, uint[] miniFat, uint startSector, int size)
    {
        if (size <= 0) return [];
        int capacity = Math.Min(size, miniStream.Length);
        var data = new byte[capacity];
        var destination = 0;
        foreach (int sector in Chain(startSector, miniFat, maxSectors: 1_000_000))
        {
            // Mini sector offsets start at zero in the mini stream, because it has no header slot.
            int offset = sector * miniSectorSize;
            int count = Math.Min(miniSectorSize, capacity - destination);
            if (count <= 0 || offset < 0) break;
            // Stops before a mini sector that would run past the mini stream's end, and returns
            // what was read.
            if (offset + count > miniStream.Length) break;
            Buffer.BlockCopy(miniStream, offset, data, destination, count);
            destination += count;
            if (destination >= capacity) break;
        }
        if (destination == size) return data;
        var truncated = new byte[destination];
        Buffer.BlockCopy(data, 0, truncated, 0, destination);
        return truncated;
    }

    private static IEnumerable<int> Chain(uint startSector, uint[] fat, int maxSectors)
    {
        uint sector = startSector;
        int guard = 0;
        // Stops at `EndOfChain` and at anything above it (such as `FreeSector`), at a sector with
        // no table entry, or after `maxSectors` steps.
        while (sector < EndOfChain && sector < fat.Length && guard++ < maxSectors)
        {
            yield return (int)sector;
            sector = fat[(int)sector];
        }
    }

    private static int SectorOffset(long sector, int sectorSize)
    {
        // Adds one because the header occupies the first sector-sized slot. With 512-byte sectors,
        // sector 0 starts at byte 512 and sector 3 at 2048.
        long offset = (sector + 1L) * sectorSize;
        if (offset < 0 || offset > int.MaxValue)
            throw new OverflowException("OLE2 sector offset is out of range.");
        return (int)offset;
    }

    private static int ClampSize(ulong size) => size <= int.MaxValue ? (int)size : int.MaxValue;
}
