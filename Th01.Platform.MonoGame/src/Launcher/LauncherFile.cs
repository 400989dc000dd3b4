namespace Th01.Platform.MonoGame.Launcher;

using System.IO;
using System.Text.Json;
using System.Text.Json.Nodes;

/// <summary>Access to the launcher's JSON settings file.
/// <para>Every change goes through a read-modify-write of the whole document, so keys this
/// launcher does not know survive.</para></summary>
internal static class LauncherFile
{
    /// <summary>The settings file as a mutable object; empty when the file is absent, unreadable
    /// or is not a JSON object.</summary>
    public static JsonObject Read(string path)
    {
        try
        {
            // Valid JSON that is not an object, such as an array, is treated like a missing file.
            if (File.Exists(path) && JsonNode.Parse(File.ReadAllText(path)) is JsonObject obj)
            {
                return obj;
            }
        }
        catch (Exception ex) when (ex is JsonException or IOException or UnauthorizedAccessException)
        {
        }

        // A fresh empty object, so a caller can always add keys to it.
        return [];
    }

    /// <summary>Read-modify-write: apply <paramref name="change"/> to the whole document and put
    /// it back, so the other keys survive.</summary>
    public static void Update(string path, Action<JsonObject> change)
    {
        JsonObject root = Read(path);
        change(root);
        string? directory = Path.GetDirectoryName(Path.GetFullPath(path));
        // Create the folder first so the first save on a fresh profile succeeds.
        if (directory != null) { Directory.CreateDirectory(directory); }
        // The write comes after the change, so a change that throws leaves the file untouched.
        File.WriteAllText(path, root.ToJsonString());
    }
}
