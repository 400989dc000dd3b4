namespace Th01.Assets;

/// <summary>Reads the top-level game files from a folder (case-insensitively).</summary>
/// <remarks>
/// Only the folder's top level is read, and there is no default location.
/// </remarks>
public sealed class FolderAssetSource : IAssetSource
{
    private readonly string _root;
    private readonly Dictionary<string, string> _files;

    /// <exception cref="DirectoryNotFoundException"><paramref name="root"/> does not exist.</exception>
    public FolderAssetSource(string root)
    {
        if (!Directory.Exists(root))
        {
            throw new DirectoryNotFoundException(root);
        }
        _root = root;
        _files = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        // The listing is taken once, here; files added to the folder later are not seen by Exists,
        // GetSize or Open.
        foreach (string path in Directory.EnumerateFiles(root))
        {
            // Last match wins when names only differ by case on disk.
            _files[Path.GetFileName(path)] = path;
        }
    }

    public string Root => _root;

    public bool Exists(string name) => _files.ContainsKey(name);

    public long? GetSize(string name) => _files.TryGetValue(name, out string? path)
        ? new FileInfo(path).Length
        : null;

    public Stream Open(string name)
    {
        if (!_files.TryGetValue(name, out string? path))
        {
            throw new FileNotFoundException("Missing game file: " + name, name);
        }
        // FileShare.Read lets other readers open the same file at the same time; the caller
        // disposes the stream.
        return new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read);
    }
}
