// Stands in for the Godot engine's Variant: a boxed value of one of the engine's types.
namespace Godot;

public readonly struct Variant : IDisposable
{
    readonly object? _value;
    Variant(object? value) => _value = value;
    public object? Obj => _value;

    public static implicit operator Variant(bool value) => new(value);
    public static implicit operator Variant(int value) => new(value);
    public static implicit operator Variant(float value) => new(value);
    public static implicit operator Variant(string value) => new(value);
    public static explicit operator bool(Variant value) => value.AsBool();
    public static explicit operator int(Variant value) => value.AsInt32();
    public static explicit operator string(Variant value) => value.AsString();

    public bool AsBool() => _value switch { bool b => b, int i => i != 0, float f => f != 0, string s => s.Length > 0, null => false, _ => true };
    public int AsInt32() => _value switch { int i => i, float f => (int)f, bool b => b ? 1 : 0, string s => int.TryParse(s, out var n) ? n : 0, _ => 0 };
    public string AsString() => _value switch { null => "", bool b => b ? "true" : "false", IFormattable f => f.ToString(null, System.Globalization.CultureInfo.InvariantCulture), _ => _value.ToString() ?? "" };
    public override string ToString() => AsString();
    public void Dispose() { }
}
