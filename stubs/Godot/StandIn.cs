// Stands in for the Godot engine: no engine runs here. These are the stand-in's own hooks, the few
// calls through which a host (the example that does the engine's part, or a test) sets it up.
namespace Godot;

public static class StandIn
{
    /// <summary>The game's project folder, the one holding project.godot, that res:// names.</summary>
    public static string ProjectDirectory { get; set; } = FindProjectDirectory();

    /// <summary>The per-user data folder that user:// names.</summary>
    public static string UserDirectory { get; set; } = System.IO.Path.Combine(
        System.Environment.GetFolderPath(System.Environment.SpecialFolder.ApplicationData), "Godot", "app_userdata", "Loot Empire");

    /// <summary>Command-line arguments of the process, as the engine would have received them.</summary>
    public static string[] CommandLine { get; set; } = System.Environment.GetCommandLineArgs().Skip(1).ToArray();

    static string FindProjectDirectory()
    {
        // Walks up from the program's folder to the first folder holding project.godot or src/project.godot.
        for (var directory = new System.IO.DirectoryInfo(AppContext.BaseDirectory); directory != null; directory = directory.Parent)
        {
            if (File.Exists(Path.Combine(directory.FullName, "project.godot"))) return directory.FullName;
            if (File.Exists(Path.Combine(directory.FullName, "src", "project.godot"))) return Path.Combine(directory.FullName, "src");
        }
        return Directory.GetCurrentDirectory();
    }
}
