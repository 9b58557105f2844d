// Stands in for the Godot engine's ProjectSettings: reads project.godot from the project folder.
namespace Godot;

public static class ProjectSettings
{
    /// <summary>res:// maps to the project folder and user:// to the user data folder; other paths pass through.</summary>
    public static string GlobalizePath(string path)
    {
        if (path.StartsWith("res://")) return Path.GetFullPath(Path.Combine(StandIn.ProjectDirectory, path["res://".Length..]));
        if (path.StartsWith("user://")) return Path.GetFullPath(Path.Combine(StandIn.UserDirectory, path["user://".Length..]));
        return path;
    }

    /// <summary>"section/key" reads key in [section]; a name without a section is read before any section.</summary>
    public static Variant GetSetting(string name, Variant defaultValue = default)
    {
        var file = Path.Combine(StandIn.ProjectDirectory, "project.godot");
        if (!File.Exists(file)) return defaultValue;
        var slash = name.IndexOf('/');
        var (section, key) = slash < 0 ? ("", name) : (name[..slash], name[(slash + 1)..]);
        var current = "";
        foreach (var raw in File.ReadLines(file))
        {
            var line = raw.Trim();
            if (line.Length == 0 || line.StartsWith(';')) continue;
            if (line.StartsWith('[') && line.EndsWith(']')) { current = line[1..^1]; continue; }
            var equals = line.IndexOf('=');
            if (equals < 0 || current != section || line[..equals].Trim() != key) continue;
            return Parse(line[(equals + 1)..].Trim());
        }
        return defaultValue;
    }

    static Variant Parse(string value)
    {
        if (value.Length >= 2 && value[0] == '"' && value[^1] == '"') return value[1..^1].Replace("\\\"", "\"").Replace("\\\\", "\\");
        if (value == "true" || value == "false") return value == "true";
        if (int.TryParse(value, System.Globalization.NumberStyles.Integer, System.Globalization.CultureInfo.InvariantCulture, out var number)) return number;
        if (float.TryParse(value, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out var real)) return real;
        return value;
    }
}
