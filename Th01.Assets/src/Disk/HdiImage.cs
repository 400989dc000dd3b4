using System;
using System.Collections.Generic;
using System.IO;
using Th01.Assets.Text;

namespace Th01.Assets.Disk;

/// <summary>
/// An Anex86 .hdi hard disk image, read in memory: the image header, the PC-98 partition table,
/// and the first partition that holds a FAT12 file system.
/// </summary>
/// <remarks>
/// The header is eight little-endian 32-bit fields: reserved, drive type, header size, data size,
/// sector size, sectors per track, heads, cylinders. The disk's sectors follow the header. Its
/// partition table holds 16 entries of 32 bytes; an entry's start is a 0-based sector, a head and
/// a cylinder at bytes 8, 9 and 10. A damaged image throws <see cref="InvalidDataException"/>.
/// </remarks>
public sealed class HdiImage
{
    /// <summary>FAT12 is told from FAT16 by its cluster count, which stays below this.</summary>
    private const int Fat12MaxClusters = 4085;

    private const int DirEntrySize = 32;

    private readonly byte[] _data;
    private readonly long _fat;
    private readonly long _root;
    private readonly int _rootEntries;
    private readonly long _clusters;
    private readonly int _clusterBytes;
    private readonly int _clusterCount;

    /// <exception cref="InvalidDataException">The bytes are not an .hdi image with a FAT12 partition.</exception>
    public HdiImage(byte[] data)
    {
        ArgumentNullException.ThrowIfNull(data);
        _data = data;
        if (data.Length < 32)
        {
            throw new InvalidDataException("The file is too short for an .hdi header.");
        }
        int headerSize = BitConverter.ToInt32(data, 8);
        int sectorSize = BitConverter.ToInt32(data, 16);
        int sectorsPerTrack = BitConverter.ToInt32(data, 20);
        int heads = BitConverter.ToInt32(data, 24);
        if (headerSize < 32 || headerSize >= data.Length || !IsSectorSize(sectorSize) ||
            sectorsPerTrack <= 0 || heads <= 0)
        {
            throw new InvalidDataException("The .hdi header is not valid.");
        }

        // The partition table follows the 512-byte boot loader, or its first sector when
        // sectors are larger.
        long table = headerSize + (long)Math.Max(sectorSize, 512);
        for (int n = 0; n < 16 && table + (n + 1) * 32 <= data.Length; n++)
        {
            long entry = table + n * 32;
            // A system byte of zero marks an unused entry.
            if (data[entry + 1] == 0)
            {
                continue;
            }
            long sector = data[entry + 8];
            long head = data[entry + 9];
            long cylinder = BitConverter.ToUInt16(data, (int)entry + 10);
            long start = headerSize + ((cylinder * heads + head) * sectorsPerTrack + sector) * sectorSize;
            if (TryVolume(start, out _fat, out _root, out _rootEntries, out _clusters,
                out _clusterBytes, out _clusterCount))
            {
                return;
            }
        }
        throw new InvalidDataException("The disk image holds no FAT12 partition.");
    }

    /// <summary>Every file and directory of the partition, directories walked recursively.</summary>
    /// <remarks>Deleted entries, volume labels and the "." and ".." entries are skipped.</remarks>
    public IEnumerable<HdiEntry> Enumerate()
    {
        // Each directory is walked once, so a damaged image whose directories point back at an
        // ancestor still ends.
        var seen = new HashSet<int>();
        var pending = new Stack<(string Prefix, byte[] Dir)>();
        pending.Push(("", Slice(_root, _rootEntries * DirEntrySize)));
        while (pending.Count > 0)
        {
            var (prefix, dir) = pending.Pop();
            for (int at = 0; at + DirEntrySize <= dir.Length; at += DirEntrySize)
            {
                byte first = dir[at];
                // A zero first byte ends the directory; 0xE5 marks a deleted entry.
                if (first == 0)
                {
                    break;
                }
                byte attributes = dir[at + 11];
                if (first is 0xE5 or (byte)'.' || (attributes & 0x08) != 0)
                {
                    continue;
                }
                string path = prefix + Name(dir.AsSpan(at, 11));
                int cluster = BitConverter.ToUInt16(dir, at + 26);
                bool isDirectory = (attributes & 0x10) != 0;
                if (isDirectory && seen.Add(cluster))
                {
                    pending.Push((path + "/", Chain(cluster, long.MaxValue)));
                }
                yield return new HdiEntry(path, isDirectory ? 0 : BitConverter.ToUInt32(dir, at + 28),
                    isDirectory, cluster);
            }
        }
    }

    /// <summary>The contents of a file, following its clusters.</summary>
    public byte[] ReadFile(HdiEntry entry)
    {
        ArgumentNullException.ThrowIfNull(entry);
        return entry.Size == 0 ? Array.Empty<byte>() : Chain(entry.FirstCluster, entry.Size);
    }

    /// <summary>Reads the boot sector at <paramref name="start"/>; false when it is not FAT12.</summary>
    private bool TryVolume(long start, out long fat, out long root, out int rootEntries,
        out long clusters, out int clusterBytes, out int clusterCount)
    {
        fat = root = clusters = 0;
        rootEntries = clusterBytes = clusterCount = 0;
        if (start + 512 > _data.Length)
        {
            return false;
        }
        int bytesPerSector = BitConverter.ToUInt16(_data, (int)start + 0x0B);
        int sectorsPerCluster = _data[start + 0x0D];
        int reserved = BitConverter.ToUInt16(_data, (int)start + 0x0E);
        int fats = _data[start + 0x10];
        rootEntries = BitConverter.ToUInt16(_data, (int)start + 0x11);
        long total = BitConverter.ToUInt16(_data, (int)start + 0x13);
        int sectorsPerFat = BitConverter.ToUInt16(_data, (int)start + 0x16);
        if (total == 0)
        {
            total = BitConverter.ToUInt32(_data, (int)start + 0x20);
        }
        if (!IsSectorSize(bytesPerSector) || sectorsPerCluster == 0 || fats == 0 ||
            sectorsPerFat == 0 || rootEntries == 0)
        {
            return false;
        }
        fat = start + (long)reserved * bytesPerSector;
        root = fat + (long)fats * sectorsPerFat * bytesPerSector;
        long rootSectors = ((long)rootEntries * DirEntrySize + bytesPerSector - 1) / bytesPerSector;
        clusters = root + rootSectors * bytesPerSector;
        long count = (total - (clusters - start) / bytesPerSector) / sectorsPerCluster;
        clusterBytes = sectorsPerCluster * bytesPerSector;
        clusterCount = (int)Math.Clamp(count, 0, int.MaxValue);
        return count is > 0 and < Fat12MaxClusters && clusters <= _data.Length;
    }

    /// <summary>Up to <paramref name="size"/> bytes from the clusters chained from <paramref name="first"/>.</summary>
    private byte[] Chain(int first, long size)
    {
        using var output = new MemoryStream();
        int cluster = first;
        // A chain can hold each cluster at most once, so a longer one loops.
        for (int steps = 0; output.Length < size && cluster < 0xFF8; steps++)
        {
            if (cluster < 2 || cluster >= _clusterCount + 2 || steps > _clusterCount)
            {
                throw new InvalidDataException($"The disk image has a broken cluster chain at {cluster}.");
            }
            long take = Math.Min(_clusterBytes, size - output.Length);
            output.Write(Slice(_clusters + (long)(cluster - 2) * _clusterBytes, (int)take));
            cluster = Next(cluster);
        }
        if (size != long.MaxValue && output.Length < size)
        {
            throw new InvalidDataException("A file on the disk image is shorter than its size.");
        }
        return output.ToArray();
    }

    /// <summary>The FAT12 entry of a cluster: 12 bits, two entries packed in three bytes.</summary>
    private int Next(int cluster)
    {
        int pair = BitConverter.ToUInt16(Slice(_fat + cluster + cluster / 2, 2));
        return (cluster & 1) == 0 ? pair & 0xFFF : pair >> 4;
    }

    private byte[] Slice(long offset, int length)
    {
        if (offset < 0 || offset + length > _data.Length)
        {
            throw new InvalidDataException("The disk image is shorter than its file system.");
        }
        return _data.AsSpan((int)offset, length).ToArray();
    }

    /// <summary>An 8.3 name, Shift-JIS, without its padding.</summary>
    private static string Name(ReadOnlySpan<byte> raw)
    {
        byte[] name = raw[..8].TrimEnd((byte)' ').ToArray();
        // 0x05 stands for a first byte of 0xE5, which would otherwise mark a deleted entry.
        if (name.Length > 0 && name[0] == 0x05)
        {
            name[0] = 0xE5;
        }
        ReadOnlySpan<byte> extension = raw[8..11].TrimEnd((byte)' ');
        return extension.IsEmpty
            ? TextCodec.Decode(name)
            : TextCodec.Decode(name) + "." + TextCodec.Decode(extension);
    }

    private static bool IsSectorSize(int size) => size is >= 128 and <= 4096 && (size & (size - 1)) == 0;
}
