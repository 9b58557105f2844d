// Stands in for the Godot engine's Variant: a boxed value of one of the engine's types.
using System.Globalization;

namespace Godot;

public readonly struct Variant : IDisposable
{
    readonly object? _value;
    Variant(object? value) => _value = value;
    public Variant() => _value = null;
    public object? Obj => _value;
    internal static Variant From(object? value) => new(value);

    public static implicit operator Variant(bool value) => new(value);
    public static implicit operator Variant(int value) => new(value);
    public static implicit operator Variant(float value) => new(value);
    public static implicit operator Variant(string value) => new(value);
    public static implicit operator Variant(Vector2 value) => new(value);
    public static implicit operator Variant(GodotObject value) => new(value);
    public static explicit operator bool(Variant value) => value.AsBool();
    public static explicit operator int(Variant value) => value.AsInt32();
    public static explicit operator string(Variant value) => value.AsString();

    public bool AsBool() => _value switch { bool b => b, int i => i != 0, long l => l != 0, float f => f != 0, double d => d != 0, string s => s.Length > 0, null => false, _ => true };
    public int AsInt32() => _value switch
    {
        int i => i, long l => (int)l, float f => (int)f, double d => (int)d, bool b => b ? 1 : 0,
        string s => int.TryParse(s, NumberStyles.Integer, CultureInfo.InvariantCulture, out var n) ? n : 0, _ => 0,
    };
    public string AsString() => _value switch
    {
        null => "", bool b => b ? "true" : "false",
        IFormattable f => f.ToString(null, CultureInfo.InvariantCulture), _ => _value.ToString() ?? "",
    };
    internal float AsSingle() => _value switch
    {
        float f => f, double d => (float)d, int i => i, long l => l, bool b => b ? 1 : 0,
        string s => float.TryParse(s, NumberStyles.Float, CultureInfo.InvariantCulture, out var n) ? n : 0, _ => 0,
    };

    /// <summary>The value converted to a property's type (numbers widen or narrow as the engine would).</summary>
    internal object? To(Type type)
    {
        if (_value != null && type.IsInstanceOfType(_value)) return _value;
        if (type == typeof(bool)) return AsBool();
        if (type == typeof(int)) return AsInt32();
        if (type == typeof(long)) return (long)AsInt32();
        if (type == typeof(float)) return AsSingle();
        if (type == typeof(double)) return (double)AsSingle();
        if (type == typeof(string)) return AsString();
        if (type.IsEnum) return Enum.ToObject(type, AsInt32());
        return _value ?? (type.IsValueType ? Activator.CreateInstance(type) : null);
    }

    public override string ToString() => AsString();
    /// <summary>
    /// Does nothing here, whereas Godot's Variant releases its native value.
    /// </summary>
    public void Dispose() { }
}
