using System.IO;

namespace Th01.Assets.Disk;

/// <summary>One entry of the image: its path relative to the partition root, '/'-separated.</summary>
/// <param name="Path">Path relative to the partition root, '/'-separated.</param>
/// <param name="Size">File size in bytes; 0 for directories.</param>
/// <param name="IsDirectory">True for directories.</param>
/// <param name="FirstCluster">First cluster; 0 for an empty file or the root directory.</param>
public sealed record HdiEntry(string Path, long Size, bool IsDirectory, int FirstCluster);
