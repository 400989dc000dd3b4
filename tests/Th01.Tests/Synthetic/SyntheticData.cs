using System.Text;
using Th01.Assets;
using Th01.Assets.Formats;
using Th01.Assets.Text;

namespace Th01.Tests.Synthetic;

/// <summary>
/// Small made-up files in the formats the game's loaders read, for tests: the data archive,
/// GRP, STAGE, PTN, BOS and GRC, a data folder that passes <see cref="GameDataCheck"/>, and an
/// Anex86 .hdi image with a FAT12 partition. Nothing here comes from the game.
/// </summary>
public static class SyntheticData
{
    /// <summary>A grey ramp: entry i is (i, i, i).</summary>
    public static byte[] Palette()
    {
        var palette = new byte[48];
        for (int i = 0; i < palette.Length; i++)
        {
            palette[i] = (byte)(i / 3);
        }
        return palette;
    }

    /// <summary>
    /// The data archive with every entry stored uncompressed and XORed with
    /// <see cref="PackFile.DefaultKey"/>.
    /// </summary>
    public static byte[] Archive(IReadOnlyDictionary<string, byte[]> entries)
    {
        using var output = new MemoryStream();
        output.Write(new byte[PackFile.HeaderSize]);
        var header = new byte[PackFile.HeaderSize];
        int n = 0;
        foreach (var (name, data) in entries)
        {
            Span<byte> e = header.AsSpan(n++ * PackFile.EntrySize, PackFile.EntrySize);
            // Any first byte but a 0x95 pair marks a stored entry.
            e[0] = 1;
            for (int i = 0; i < name.Length; i++)
            {
                e[3 + i] = (byte)~name[i];
            }
            BitConverter.TryWriteBytes(e[16..], data.Length);
            BitConverter.TryWriteBytes(e[20..], data.Length);
            BitConverter.TryWriteBytes(e[24..], (int)output.Position);
            output.Write(data.Select(static b => (byte)(b ^ PackFile.DefaultKey)).ToArray());
        }
        output.Position = 0;
        output.Write(header);
        return output.ToArray();
    }

    /// <summary>A GRP image of one colour; width times height must be at least 2.</summary>
    public static byte[] Grp(int width = 640, int height = 400, int color = 0)
    {
        var bits = new StringBuilder();
        // The first pixel's rank in the starting table is (16 - color) % 16; the second repeats
        // it at rank 0.
        int rank = (16 - color) % 16;
        bits.Append(rank switch
        {
            < 2 => "1" + rank,
            < 4 => "00" + (rank - 2),
            < 8 => "010" + Convert.ToString(rank - 4, 2).PadLeft(2, '0'),
            _ => "011" + Convert.ToString(rank - 8, 2).PadLeft(3, '0'),
        });
        bits.Append("10");
        // Then one run copying the last pair, long enough to fill the image: the decoder clips it.
        int shift = 0;
        while ((1 << shift) < width * height / 2)
        {
            shift++;
        }
        bits.Append("00").Append('1', shift).Append('0').Append('0', shift);
        bits.Append('0', (8 - bits.Length % 8) % 8);
        var data = new byte[bits.Length / 8];
        for (int i = 0; i < data.Length; i++)
        {
            data[i] = Convert.ToByte(bits.ToString(i * 8, 8), 2);
        }
        byte[] head = [(byte)'P', (byte)'i', 0x1A, 0, 0, 0, 0, 4, 0, 0, 0, 0, 0, 0,
            (byte)(width >> 8), (byte)width, (byte)(height >> 8), (byte)height];
        return [.. head, .. Palette(), .. data];
    }

    /// <summary>A STAGE?.DAT of five stages, each with one card at row 0, column 0 and no obstacles.</summary>
    public static byte[] Stage()
    {
        var data = new byte[StageDat.HeaderSize + StageDat.StagesPerScene * StageDat.StageSize];
        "STAGE"u8.CopyTo(data);
        for (int s = 0; s < StageDat.StagesPerScene; s++)
        {
            data[StageDat.HeaderSize + s * StageDat.StageSize] = 0x08;
        }
        return data;
    }

    /// <summary>A PTN sheet of 32x32 sprites in colour 0.</summary>
    public static byte[] Ptn(int count = 4)
    {
        var data = new byte[6 + 48 + count * 513];
        "HPTN"u8.CopyTo(data);
        data[5] = (byte)count;
        Palette().CopyTo(data, 6);
        return data;
    }

    /// <summary>A BOS sheet of opaque sprites in colour 0, width given in bytes of 8 pixels.</summary>
    public static byte[] Bos(int widthBytes = 4, int height = 32, int count = 4)
    {
        var data = new byte[0x40 + count * 5 * widthBytes * height];
        "BOSS"u8.CopyTo(data);
        data[4] = (byte)widthBytes;
        data[6] = (byte)height;
        data[8] = (byte)count;
        Palette().CopyTo(data, 0x10);
        return data;
    }

    /// <summary>A GRC sheet of empty one-plane sprites, width given in bytes of 8 pixels.</summary>
    public static byte[] Grc(int widthBytes = 4, int height = 32, int count = 4)
    {
        var data = new byte[0x40 + count * widthBytes * height];
        "GRCG"u8.CopyTo(data);
        BitConverter.TryWriteBytes(data.AsSpan(4), (short)widthBytes);
        BitConverter.TryWriteBytes(data.AsSpan(6), (short)height);
        data[8] = (byte)count;
        return data;
    }

    /// <summary>Every entry the game reads from the archive, each in its own format.</summary>
    public static Dictionary<string, byte[]> ArchiveEntries() => ExpectedFiles.PackEntries.ToDictionary(
        static name => name,
        static name => Path.GetExtension(name) switch
        {
            ".DAT" => Stage(),
            ".BOS" => Bos(),
            ".GRC" => Grc(),
            _ => Ptn(),
        });

    /// <summary>
    /// The files a data folder needs to pass the check: the archive, ST0.GRP and the two
    /// executables (which hold no texts, so the edition stays unknown).
    /// </summary>
    public static Dictionary<string, byte[]> DataFiles(IReadOnlyDictionary<string, byte[]>? archive = null) => new()
    {
        [ExpectedFiles.ArchiveName] = Archive(archive ?? ArchiveEntries()),
        ["ST0.GRP"] = Grp(),
        ["OP.EXE"] = [(byte)'M', (byte)'Z', .. new byte[62]],
        ["REIIDEN.EXE"] = [(byte)'M', (byte)'Z', .. new byte[62]],
    };

    /// <summary>Writes the files into the folder, creating it, and returns the folder.</summary>
    public static string WriteFolder(string folder, IReadOnlyDictionary<string, byte[]> files)
    {
        Directory.CreateDirectory(folder);
        foreach (var (name, data) in files)
        {
            File.WriteAllBytes(Path.Combine(folder, name), data);
        }
        return folder;
    }

    /// <summary>Writes a complete minimal data folder and returns it.</summary>
    public static string WriteDataFolder(string folder) => WriteFolder(folder, DataFiles());

    /// <summary>A new empty folder under the system's temporary folder; the caller deletes it.</summary>
    public static string TempFolder() => Directory.CreateTempSubdirectory("th01-test-").FullName;

    /// <summary>Writes the top-level files of a folder as an .hdi image at the path, and returns the path.</summary>
    public static string WriteHdi(string path, string folder)
    {
        File.WriteAllBytes(path, Hdi(Directory.GetFiles(folder).ToDictionary(
            static f => Path.GetFileName(f), static f => File.ReadAllBytes(f))));
        return path;
    }

    /// <summary>
    /// An Anex86 .hdi image (512-byte sectors, one head, 32 sectors a track) whose one partition,
    /// from cylinder 1, holds a FAT12 file system with a volume label and the files in its root.
    /// </summary>
    public static byte[] Hdi(IReadOnlyDictionary<string, byte[]> files)
    {
        const int Header = 4096, Sector = 512, Track = 32, ClusterSectors = 4, RootEntries = 224;
        const int ClusterBytes = ClusterSectors * Sector;
        int clusters = 2 + files.Values.Sum(static d => (d.Length + ClusterBytes - 1) / ClusterBytes);
        int fatSectors = ((clusters + 2) * 3 / 2 + Sector) / Sector;
        int rootSectors = RootEntries * 32 / Sector;
        int volumeSectors = 1 + 2 * fatSectors + rootSectors + clusters * ClusterSectors;
        int cylinders = 1 + (volumeSectors + Track - 1) / Track;
        var disk = new byte[Header + cylinders * Track * Sector];
        var header = new[] { 0, 0, Header, disk.Length - Header, Sector, Track, 1, cylinders };
        Buffer.BlockCopy(header, 0, disk, 0, 32);

        // The partition table entry: a bootable FAT12 system starting at cylinder 1.
        int table = Header + Sector;
        disk[table] = 0xA0;
        disk[table + 1] = 0xA1;
        BitConverter.TryWriteBytes(disk.AsSpan(table + 10), (ushort)1);
        BitConverter.TryWriteBytes(disk.AsSpan(table + 14), (ushort)(cylinders - 1));

        // The boot sector's parameter block.
        int volume = Header + Track * Sector;
        Span<byte> boot = disk.AsSpan(volume, Sector);
        BitConverter.TryWriteBytes(boot[0x0B..], (ushort)Sector);
        boot[0x0D] = ClusterSectors;
        BitConverter.TryWriteBytes(boot[0x0E..], (ushort)1);
        boot[0x10] = 2;
        BitConverter.TryWriteBytes(boot[0x11..], (ushort)RootEntries);
        BitConverter.TryWriteBytes(boot[0x13..], (ushort)volumeSectors);
        boot[0x15] = 0xF8;
        BitConverter.TryWriteBytes(boot[0x16..], (ushort)fatSectors);

        var fat = new byte[fatSectors * Sector];
        SetFat(fat, 0, 0xFF8);
        SetFat(fat, 1, 0xFFF);
        int root = volume + (1 + 2 * fatSectors) * Sector;
        int data = root + rootSectors * Sector;
        DirEntry(disk.AsSpan(root, 32), "GAMEDISK", 0x08, 0, 0);
        int next = 2;
        int slot = 1;
        foreach (var (name, bytes) in files)
        {
            int count = (bytes.Length + ClusterBytes - 1) / ClusterBytes;
            DirEntry(disk.AsSpan(root + slot++ * 32, 32), name, 0x20, count == 0 ? 0 : next, bytes.Length);
            bytes.CopyTo(disk, data + (next - 2) * ClusterBytes);
            for (int i = 0; i < count; i++, next++)
            {
                SetFat(fat, next, i == count - 1 ? 0xFFF : next + 1);
            }
        }
        fat.CopyTo(disk, volume + Sector);
        fat.CopyTo(disk, volume + (1 + fatSectors) * Sector);
        return disk;
    }

    /// <summary>Sets one 12-bit FAT entry; two entries share three bytes.</summary>
    private static void SetFat(byte[] fat, int cluster, int value)
    {
        int at = cluster + cluster / 2;
        int pair = BitConverter.ToUInt16(fat, at);
        pair = (cluster & 1) == 0 ? (pair & 0xF000) | value : (pair & 0x000F) | (value << 4);
        BitConverter.TryWriteBytes(fat.AsSpan(at), (ushort)pair);
    }

    /// <summary>Writes an 8.3 directory entry with a Shift-JIS name.</summary>
    private static void DirEntry(Span<byte> entry, string name, byte attributes, int cluster, int size)
    {
        int dot = name.LastIndexOf('.');
        entry[..11].Fill((byte)' ');
        TextCodec.Encode(dot < 0 ? name : name[..dot]).CopyTo(entry);
        if (dot >= 0)
        {
            TextCodec.Encode(name[(dot + 1)..]).CopyTo(entry[8..]);
        }
        entry[11] = attributes;
        BitConverter.TryWriteBytes(entry[26..], (ushort)cluster);
        BitConverter.TryWriteBytes(entry[28..], size);
    }
}
