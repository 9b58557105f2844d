// Stands in for the Godot engine's OS class.
using System.Runtime.InteropServices;

namespace Godot;

public static class OS
{
    /// <summary>The engine hands the game only the arguments after "--".</summary>
    public static string[] GetCmdlineUserArgs()
    {
        var index = Array.IndexOf(StandIn.CommandLine, "--");
        return index < 0 ? [] : StandIn.CommandLine[(index + 1)..];
    }

    /// <summary>The arguments the engine itself received: those before "--".</summary>
    public static string[] GetCmdlineArgs()
    {
        var index = Array.IndexOf(StandIn.CommandLine, "--");
        return index < 0 ? [.. StandIn.CommandLine] : StandIn.CommandLine[..index];
    }

    /// <summary>The real system's name, as the engine names it: "Linux", "Windows", "macOS", "FreeBSD".</summary>
    public static string GetName() =>
        OperatingSystem.IsWindows() ? "Windows" : OperatingSystem.IsMacOS() ? "macOS" : OperatingSystem.IsFreeBSD() ? "FreeBSD"
        : OperatingSystem.IsAndroid() ? "Android" : OperatingSystem.IsIOS() ? "iOS" : "Linux";

    /// <summary>The features of a release build on this system: its OS name, "pc", "64", the architecture,
    /// "release" and "template" (never "editor", "debug" or a store's tag).</summary>
    public static bool HasFeature(string tagName)
    {
        var arch = RuntimeInformation.OSArchitecture switch
        {
            Architecture.X64 => "x86_64", Architecture.Arm64 => "arm64", Architecture.X86 => "x86_32", Architecture.Arm => "arm32", _ => "",
        };
        string[] features = [GetName().ToLowerInvariant(), "pc", Environment.Is64BitProcess ? "64" : "32", arch, "release", "template"];
        return features.Contains(tagName);
    }

    public static bool IsDebugBuild() => false;

    /// <summary>Opens nothing: prints the address it would open.</summary>
    public static Error ShellOpen(string uri)
    {
        Console.WriteLine("OS.ShellOpen: " + uri);
        return Error.Ok;
    }
}
