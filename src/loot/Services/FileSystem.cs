using System;
using System.IO;
using System.Threading.Tasks;

namespace loot.Services;

internal static class FileSystem
{
    /// <summary>
    /// Built once per process with a new GUID, so each smoke-test run gets its own empty save
    /// folder.
    /// </summary>
    private static readonly string TestDirectory = Path.Combine(
        Godot.ProjectSettings.GlobalizePath("res://"), "..", "_local", "godot-verification", "saves-" + Guid.NewGuid().ToString("N"));

    public static string AppDataDirectory
    {
        get
        {
            string directory = Godot.OS.GetCmdlineUserArgs().Contains("--smoke-test") ? TestDirectory : Godot.ProjectSettings.GlobalizePath("user://");
            // Created on every access, so callers can write into the path without checking for it
            // first.
            Directory.CreateDirectory(directory);
            return directory;
        }
    }

    public static Task<Stream> OpenAppPackageFileAsync(string name)
    {
        // The name must match the manifest resource name exactly; a missing resource throws
        // FileNotFoundException instead of returning null.
        return Task.FromResult<Stream>(typeof(FileSystem).Assembly.GetManifestResourceStream(name)
            ?? throw new FileNotFoundException("Missing catalog", name));
    }
}
