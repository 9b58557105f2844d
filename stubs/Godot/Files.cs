// Stands in for the Godot engine's FileAccess and DirAccess, on the folders res:// and user:// name.
namespace Godot;

public class FileAccess : RefCounted
{
    public enum ModeFlags { Read = 1 }
    readonly string _file;
    long _position;
    FileAccess(string file) => _file = file;

    /// <summary>Opens a file for reading; null when it cannot be read.</summary>
    public static FileAccess Open(string path, ModeFlags flags)
    {
        var file = ProjectSettings.GlobalizePath(path);
        if (flags != ModeFlags.Read) { GD.PushError($"Can't open file '{path}': only reading is supported here."); return null!; }
        if (!File.Exists(file)) return null!;
        return new FileAccess(file);
    }

    public static string GetFileAsString(string path)
    {
        var file = ProjectSettings.GlobalizePath(path);
        if (File.Exists(file)) return File.ReadAllText(file);
        GD.PushError($"Can't open file from path '{path}'.");
        return "";
    }

    public string GetAsText(bool skipCr = false)
    {
        var bytes = File.ReadAllBytes(_file);
        var text = System.Text.Encoding.UTF8.GetString(bytes, (int)Math.Min(_position, bytes.Length), (int)Math.Max(0, bytes.Length - _position));
        _position = bytes.Length;
        if (text.Length > 0 && text[0] == '\uFEFF') text = text[1..];
        return skipCr ? text.Replace("\r", "") : text;
    }
}

public class DirAccess : RefCounted
{
    readonly string _directory;
    DirAccess(string directory) => _directory = directory;

    /// <summary>Opens a folder; null when it does not exist.</summary>
    public static DirAccess Open(string path)
    {
        var directory = ProjectSettings.GlobalizePath(path);
        return Directory.Exists(directory) ? new DirAccess(directory) : null!;
    }

    /// <summary>The names of the files in the folder (not subfolders), sorted.</summary>
    public string[] GetFiles() => Directory.GetFiles(_directory).Select(Path.GetFileName).OfType<string>()
        .OrderBy(name => name, StringComparer.OrdinalIgnoreCase).ToArray();
}
