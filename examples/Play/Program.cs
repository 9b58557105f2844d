// The start: does the engine's part for Loot Empire. The engine would load the project's main scene and run
// its frames; here this program points res:// at src/, registers the Card scene, builds the Main scene in
// code (Scenes.cs: no .tscn), adds Main to the tree and runs frames until the tree quits, ending with its
// exit code. It prints what appears (a dialog's title, text and buttons; new overlays of Main) and applies
// commands read from standard input between frames:
//   press NAME   a visible button by name (raises Pressed), or a shown dialog's OK / Cancel
//   key NAME     a key pressed and released through the root viewport (a Godot Key name: Escape, Enter, ...)
//   show         the shown dialogs and the visible labels and buttons, by name and text
//   quit         closes the game's window (as the user would); end of input does the same
using System.Collections.Concurrent;
using Godot;

namespace Play;

public static class Program
{
    public static int Main(string[] args) => Run(Console.In, Console.Out, args);

    /// <summary>The start path: runs the game on input's commands, printing to output; returns the exit code.</summary>
    public static int Run(TextReader input, TextWriter output, string[] args)
    {
        StandIn.ProjectDirectory = FindProjectFolder();
        StandIn.CommandLine = args;
        StandIn.RegisterScene(Scenes.CardPath, Scenes.CardScene);
        var main = Scenes.MainScene();
        var session = new Session(main, output);
        var reader = new Thread(() =>
        {
            while (input.ReadLine() is { } line) session.Commands.Enqueue(line);
            session.Commands.Enqueue("quit");
        }) { IsBackground = true, Name = "stdin" };
        reader.Start();
        var code = StandIn.Run(main, session.Frame);
        output.WriteLine($"The game quit with exit code {code}.");
        output.Flush();
        return code;
    }

    /// <summary>The src folder (holding project.godot), found from the program's folder upwards.</summary>
    static string FindProjectFolder()
    {
        for (var folder = new DirectoryInfo(AppContext.BaseDirectory); folder != null; folder = folder.Parent)
        {
            var src = Path.Combine(folder.FullName, "src");
            if (File.Exists(Path.Combine(src, "project.godot"))) return src;
        }
        throw new DirectoryNotFoundException("No src/project.godot above " + AppContext.BaseDirectory);
    }
}

/// <summary>What the player sees and does, between frames.</summary>
sealed class Session(LootGodot.Main main, TextWriter output)
{
    public readonly ConcurrentQueue<string> Commands = new();
    readonly HashSet<Node> _scene = [.. main.GetChildren()], _reported = [];
    int _closing = -1;

    public void Frame(SceneTree tree)
    {
        Report();
        if (_closing >= 0)
        {
            // The game may finish its own quit (saving, statistics) after the close request; it has 10 s.
            if (--_closing == 0) tree.Quit(0);
            return;
        }
        if (Commands.TryDequeue(out var line)) Apply(line.Trim(), tree);
        else Thread.Sleep(15); // about 60 frames a second while idle
        output.Flush();
    }

    void Apply(string line, SceneTree tree)
    {
        var parts = line.Split(' ', 2, StringSplitOptions.RemoveEmptyEntries);
        var (verb, name) = (parts.ElementAtOrDefault(0) ?? "", parts.ElementAtOrDefault(1)?.Trim() ?? "");
        switch (verb.ToLowerInvariant())
        {
            case "": break;
            case "press": Press(name); break;
            case "key": Key(name); break;
            case "show": Show(); break;
            case "quit": output.WriteLine("Closing the game's window."); _closing = 600; StandIn.CloseRequest(tree); break;
            default: output.WriteLine("Commands: press NAME, key NAME, show, quit"); break;
        }
    }

    /// <summary>Prints dialogs as they are shown, and new overlays of Main (their visible labels).</summary>
    void Report()
    {
        foreach (var dialog in Dialogs().Where(_reported.Add)) Print(dialog);
        _reported.RemoveWhere(node => node is AcceptDialog dialog && !StandIn.IsShown(dialog));
        foreach (var overlay in main.GetChildren().OfType<Control>().Where(c => c.Visible && !_scene.Contains(c)).Where(_reported.Add))
        {
            output.WriteLine($"Overlay {overlay.Name}:");
            foreach (var label in All(overlay).OfType<Label>().Where(l => l.IsVisibleInTree() && l.Text.Length > 0)) output.WriteLine("  " + label.Text);
        }
    }

    void Print(AcceptDialog dialog)
    {
        output.WriteLine($"Dialog \"{dialog.Title}\"");
        output.WriteLine("  " + dialog.DialogText);
        output.WriteLine($"  Buttons: {dialog.OkButtonText}, Cancel (its close button / Escape)");
    }

    void Show()
    {
        foreach (var dialog in Dialogs()) Print(dialog);
        foreach (var node in All(main))
        {
            if (node is Label label && label.IsVisibleInTree()) output.WriteLine($"Label {label.Name}: \"{label.Text}\"");
            if (node is Button button && button.IsVisibleInTree())
                output.WriteLine($"Button {button.Name}: \"{button.Text}\"{(button.Disabled ? " (disabled)" : "")}");
        }
    }

    void Press(string name)
    {
        if (Dialogs().LastOrDefault() is { } dialog)
        {
            // As the stand-in's dialog does for Enter (OK) and Escape (Cancel).
            if (Same(name, "OK") || Same(name, dialog.OkButtonText))
            {
                if (dialog.DialogHideOnOk) dialog.Hide();
                dialog.EmitSignal("confirmed");
            }
            else if (Same(name, "Cancel")) { dialog.Hide(); dialog.EmitSignal("canceled"); }
            else output.WriteLine($"The dialog \"{dialog.Title}\" is open: press OK or Cancel.");
            return;
        }
        var button = All(main).OfType<BaseButton>().FirstOrDefault(b => Same(b.Name, name) && b.IsVisibleInTree());
        if (button == null) output.WriteLine($"No visible button {name} (try show).");
        else if (button.Disabled) output.WriteLine($"{name} is disabled.");
        else
        {
            if (button is CheckBox box) box.ButtonPressed = !box.ButtonPressed;
            button.EmitSignal(BaseButton.SignalName.Pressed);
        }
    }

    void Key(string name)
    {
        if (!Enum.TryParse<Godot.Key>(name, true, out var key) || !Enum.IsDefined(key))
        {
            output.WriteLine($"Unknown key {name}; keys: {string.Join(", ", Enum.GetNames<Godot.Key>())}.");
            return;
        }
        var viewport = main.GetViewport();
        viewport.PushInput(new InputEventKey { Keycode = key, Pressed = true });
        viewport.PushInput(new InputEventKey { Keycode = key, Pressed = false });
    }

    IEnumerable<AcceptDialog> Dialogs() => All(main.GetWindow()).OfType<AcceptDialog>().Where(StandIn.IsShown);

    static IEnumerable<Node> All(Node node) => node.GetChildren().SelectMany(All).Prepend(node);

    static bool Same(string a, string b) => string.Equals(a, b, StringComparison.OrdinalIgnoreCase);
}
