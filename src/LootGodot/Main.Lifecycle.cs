/*
 * Declares the end, help and abandon overlay references and intro flags for Main.
 */
using Godot;

namespace LootGodot;

public partial class Main
{
    private Control? _endOverlay;
    private Button? _abandonButton;
    private Control? _helpOverlay;
    private bool _introducing;
    private bool _introDealing;
    private bool _introMarker;
}
