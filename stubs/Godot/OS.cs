// Stands in for the Godot engine's OS class.
namespace Godot;

public static class OS
{
    /// <summary>The engine hands the game only the arguments after "--".</summary>
    public static string[] GetCmdlineUserArgs()
    {
        var index = Array.IndexOf(StandIn.CommandLine, "--");
        return index < 0 ? [] : StandIn.CommandLine[(index + 1)..];
    }
}
