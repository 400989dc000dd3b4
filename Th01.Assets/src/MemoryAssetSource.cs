using System;
using System.Collections.Generic;
using System.IO;

namespace Th01.Assets;

/// <summary>
/// An asset source held entirely in memory, filled in by the caller.
/// Nothing is read from or written to disk.
/// </summary>
public sealed class MemoryAssetSource : IAssetSource
{
    /// <summary>
    /// Names ignore case, so adding a name that differs only in case replaces the earlier file.
    /// </summary>
    private readonly Dictionary<string, byte[]> _files =
        new(StringComparer.OrdinalIgnoreCase);

    /// <summary>Adds a file under the name the game asks for.</summary>
    public void Add(string name, byte[] data) => _files[name] = data;

    /// <inheritdoc/>
    public bool Exists(string name) => _files.ContainsKey(name);

    /// <inheritdoc/>
    public long? GetSize(string name) =>
        _files.TryGetValue(name, out byte[]? data) ? data.Length : null;

    /// <inheritdoc/>
    public Stream Open(string name)
    {
        if (!_files.TryGetValue(name, out byte[]? data))
        {
            throw new FileNotFoundException("Missing game file: " + name, name);
        }
        // Each Open gets its own read-only stream over the stored array, so readers keep separate
        // positions and cannot change the data.
        return new MemoryStream(data, writable: false);
    }
}
