// Stands in for the Godot engine's math types: vectors, rectangles, colours, 2D transforms and Mathf.
using System.Globalization;

namespace Godot;

public static class Mathf
{
    public const float Pi = MathF.PI;
    public const float Tau = MathF.Tau;
    public static bool IsEqualApprox(float a, float b)
    {
        if (a == b) return true;
        var tolerance = MathF.Max(1e-6f * MathF.Abs(a), 1e-6f);
        return MathF.Abs(a - b) < tolerance;
    }
    public static float Abs(float s) => MathF.Abs(s);
    public static float Clamp(float value, float min, float max) => value < min ? min : value > max ? max : value;
    public static float Cos(float s) => MathF.Cos(s);
    public static float Lerp(float from, float to, float weight) => from + (to - from) * weight;
    public static float Max(float a, float b) => a > b ? a : b;
    public static float Min(float a, float b) => a < b ? a : b;
    public static float Sin(float s) => MathF.Sin(s);
    public static int Max(int a, int b) => a > b ? a : b;
    public static int RoundToInt(float s) => (int)MathF.Round(s);
    internal static string F(float v) => v.ToString(CultureInfo.InvariantCulture);
}

public enum Side { Left = 0, Top = 1, Right = 2, Bottom = 3 }
public enum HorizontalAlignment { Left = 0, Center = 1, Right = 2 }
public enum VerticalAlignment { Center = 1 }

public struct Vector2 : IEquatable<Vector2>
{
    public float X;
    public float Y;
    public Vector2(float x, float y) { X = x; Y = y; }
    public static Vector2 Zero => new(0, 0);
    public static Vector2 One => new(1, 1);
    public static Vector2 operator +(Vector2 a, Vector2 b) => new(a.X + b.X, a.Y + b.Y);
    public static Vector2 operator -(Vector2 a, Vector2 b) => new(a.X - b.X, a.Y - b.Y);
    public static Vector2 operator -(Vector2 v) => new(-v.X, -v.Y);
    public static Vector2 operator *(Vector2 a, Vector2 b) => new(a.X * b.X, a.Y * b.Y);
    public static Vector2 operator *(Vector2 v, float s) => new(v.X * s, v.Y * s);
    public static Vector2 operator /(Vector2 v, float s) => new(v.X / s, v.Y / s);
    public static bool operator ==(Vector2 a, Vector2 b) => a.Equals(b);
    public static bool operator !=(Vector2 a, Vector2 b) => !a.Equals(b);
    public Vector2 Lerp(Vector2 to, float weight) => new(Mathf.Lerp(X, to.X, weight), Mathf.Lerp(Y, to.Y, weight));
    public Vector2 Normalized()
    {
        var length = MathF.Sqrt(LengthSquared());
        return length == 0 ? Zero : new(X / length, Y / length);
    }
    public Vector2 Rotated(float angle)
    {
        var (sin, cos) = MathF.SinCos(angle);
        return new(X * cos - Y * sin, X * sin + Y * cos);
    }
    public bool IsEqualApprox(Vector2 other) => Mathf.IsEqualApprox(X, other.X) && Mathf.IsEqualApprox(Y, other.Y);
    public float DistanceTo(Vector2 to) => MathF.Sqrt((X - to.X) * (X - to.X) + (Y - to.Y) * (Y - to.Y));
    public float Dot(Vector2 with) => X * with.X + Y * with.Y;
    public float LengthSquared() => X * X + Y * Y;
    public bool Equals(Vector2 other) => X == other.X && Y == other.Y;
    public override bool Equals(object? obj) => obj is Vector2 other && Equals(other);
    public override int GetHashCode() => HashCode.Combine(X, Y);
    public override string ToString() => $"({Mathf.F(X)}, {Mathf.F(Y)})";
}

public struct Vector2I : IEquatable<Vector2I>
{
    public int X;
    public int Y;
    public Vector2I(int x, int y) { X = x; Y = y; }
    public static bool operator ==(Vector2I a, Vector2I b) => a.Equals(b);
    public static bool operator !=(Vector2I a, Vector2I b) => !a.Equals(b);
    public bool Equals(Vector2I other) => X == other.X && Y == other.Y;
    public override bool Equals(object? obj) => obj is Vector2I other && Equals(other);
    public override int GetHashCode() => HashCode.Combine(X, Y);
    public override string ToString() => $"({X}, {Y})";
}

public struct Rect2 : IEquatable<Rect2>
{
    Vector2 _position, _size;
    public Rect2(Vector2 position, Vector2 size) { _position = position; _size = size; }
    public Rect2(float x, float y, float width, float height) : this(new Vector2(x, y), new Vector2(width, height)) { }
    /// <summary>
    /// Position and Size are read-only in this stub, and End has no setter either. In Godot all
    /// three can be set, so here a changed rectangle must be built anew.
    /// </summary>
    public readonly Vector2 Position => _position;
    public readonly Vector2 Size => _size;
    public readonly Vector2 End => _position + _size;
    public readonly Rect2 Grow(float by) => new(_position.X - by, _position.Y - by, _size.X + 2 * by, _size.Y + 2 * by);
    public readonly Vector2 GetCenter() => _position + _size / 2;
    public readonly bool Encloses(Rect2 b) =>
        b.Position.X >= Position.X && b.Position.Y >= Position.Y && b.End.X <= End.X && b.End.Y <= End.Y;
    public readonly bool HasPoint(Vector2 point) =>
        point.X >= Position.X && point.Y >= Position.Y && point.X < End.X && point.Y < End.Y;
    public readonly bool Intersects(Rect2 b, bool includeBorders = false) => includeBorders
        ? Position.X <= b.End.X && End.X >= b.Position.X && Position.Y <= b.End.Y && End.Y >= b.Position.Y
        : Position.X < b.End.X && End.X > b.Position.X && Position.Y < b.End.Y && End.Y > b.Position.Y;
    public readonly bool Equals(Rect2 other) => _position == other._position && _size == other._size;
    public override readonly bool Equals(object? obj) => obj is Rect2 other && Equals(other);
    public override readonly int GetHashCode() => HashCode.Combine(_position, _size);
    public override readonly string ToString() => $"[P: {_position}, S: {_size}]";
}

public struct Rect2I : IEquatable<Rect2I>
{
    /// <summary>
    /// These fields are internal, and the struct offers no Position, Size or End, unlike Godot's
    /// Rect2I. Code outside this assembly can only build it, compare it, print it or convert it to
    /// Rect2.
    /// </summary>
    internal int X, Y, Width, Height;
    public Rect2I(int x, int y, int width, int height) { X = x; Y = y; Width = width; Height = height; }
    public static implicit operator Rect2(Rect2I r) => new(r.X, r.Y, r.Width, r.Height);
    public readonly bool Equals(Rect2I other) => X == other.X && Y == other.Y && Width == other.Width && Height == other.Height;
    public override readonly bool Equals(object? obj) => obj is Rect2I other && Equals(other);
    public override readonly int GetHashCode() => HashCode.Combine(X, Y, Width, Height);
    public override readonly string ToString() => $"[P: ({X}, {Y}), S: ({Width}, {Height})]";
}

public struct Color : IEquatable<Color>
{
    public float R;
    public float G;
    public float B;
    public float A;
    public Color(float r, float g, float b, float a = 1) { R = r; G = g; B = b; A = a; }
    public Color(Color c, float a = 1) : this(c.R, c.G, c.B, a) { }
    /// <summary>An html code ("302418", "#302418", "8b2922cc", "#abc").</summary>
    public Color(string code) => this = FromHtml(code);

    public static Color FromHtml(ReadOnlySpan<char> rgba)
    {
        var text = rgba.ToString();
        var code = rgba.StartsWith("#") ? rgba[1..] : rgba;
        int Hex(ReadOnlySpan<char> digits)
        {
            if (!int.TryParse(digits, NumberStyles.AllowHexSpecifier, CultureInfo.InvariantCulture, out var value))
                throw new ArgumentOutOfRangeException(nameof(rgba), $"Invalid color code: {text}");
            return value;
        }
        switch (code.Length)
        {
            case 3: case 4:
                return new Color(Hex(code[0..1]) / 15f, Hex(code[1..2]) / 15f, Hex(code[2..3]) / 15f, code.Length == 4 ? Hex(code[3..4]) / 15f : 1);
            case 6: case 8:
                return new Color(Hex(code[0..2]) / 255f, Hex(code[2..4]) / 255f, Hex(code[4..6]) / 255f, code.Length == 8 ? Hex(code[6..8]) / 255f : 1);
            default:
                throw new ArgumentOutOfRangeException(nameof(rgba), $"Invalid color code: {text}");
        }
    }

    public static bool operator ==(Color a, Color b) => a.Equals(b);
    public static bool operator !=(Color a, Color b) => !a.Equals(b);
    public readonly Color Darkened(float amount) => new(R * (1 - amount), G * (1 - amount), B * (1 - amount), A);
    public readonly Color Lerp(Color to, float weight) =>
        new(Mathf.Lerp(R, to.R, weight), Mathf.Lerp(G, to.G, weight), Mathf.Lerp(B, to.B, weight), Mathf.Lerp(A, to.A, weight));
    public readonly bool IsEqualApprox(Color other) =>
        Mathf.IsEqualApprox(R, other.R) && Mathf.IsEqualApprox(G, other.G) && Mathf.IsEqualApprox(B, other.B) && Mathf.IsEqualApprox(A, other.A);
    public readonly bool Equals(Color other) => R == other.R && G == other.G && B == other.B && A == other.A;
    public override readonly bool Equals(object? obj) => obj is Color other && Equals(other);
    public override readonly int GetHashCode() => HashCode.Combine(R, G, B, A);
    public override readonly string ToString() => $"({Mathf.F(R)}, {Mathf.F(G)}, {Mathf.F(B)}, {Mathf.F(A)})";
}

public static class Colors
{
    public static Color Transparent => new(1, 1, 1, 0);
    public static Color White => new(1, 1, 1, 1);
}

/// <summary>A 2D affine transform: columns X and Y and the origin.</summary>
public struct Transform2D : IEquatable<Transform2D>
{
    /// <summary>
    /// X, Y, Origin, this constructor and Identity are internal in this stub, while Godot offers
    /// all of them publicly.
    /// </summary>
    internal Vector2 X, Y, Origin;
    internal Transform2D(Vector2 x, Vector2 y, Vector2 origin) { X = x; Y = y; Origin = origin; }
    internal static Transform2D Identity => new(new Vector2(1, 0), new Vector2(0, 1), Vector2.Zero);
    internal static Transform2D Make(Vector2 position, float rotation, Vector2 scale, Vector2 pivot)
    {
        var (sin, cos) = MathF.SinCos(rotation);
        var x = new Vector2(cos, sin) * scale.X;
        var y = new Vector2(-sin, cos) * scale.Y;
        var t = new Transform2D(x, y, Vector2.Zero);
        // Rotates and scales about the pivot, then moves to the position.
        t.Origin = position + pivot - t.BasisXform(pivot);
        return t;
    }
    readonly Vector2 BasisXform(Vector2 v) => new(X.X * v.X + Y.X * v.Y, X.Y * v.X + Y.Y * v.Y);

    public static Vector2 operator *(Transform2D t, Vector2 v) => t.BasisXform(v) + t.Origin;
    public static Transform2D operator *(Transform2D a, Transform2D b) => new(a.BasisXform(b.X), a.BasisXform(b.Y), a * b.Origin);
    public static Rect2 operator *(Transform2D t, Rect2 r)
    {
        Vector2 p0 = t * r.Position, p1 = t * (r.Position + new Vector2(r.Size.X, 0)),
            p2 = t * (r.Position + new Vector2(0, r.Size.Y)), p3 = t * r.End;
        float minX = MathF.Min(MathF.Min(p0.X, p1.X), MathF.Min(p2.X, p3.X)), maxX = MathF.Max(MathF.Max(p0.X, p1.X), MathF.Max(p2.X, p3.X));
        float minY = MathF.Min(MathF.Min(p0.Y, p1.Y), MathF.Min(p2.Y, p3.Y)), maxY = MathF.Max(MathF.Max(p0.Y, p1.Y), MathF.Max(p2.Y, p3.Y));
        return new Rect2(minX, minY, maxX - minX, maxY - minY);
    }
    public readonly Transform2D AffineInverse()
    {
        var det = X.X * Y.Y - X.Y * Y.X;
        // A singular basis gives the identity here, where Godot throws InvalidOperationException
        // for a zero determinant. For example, X (1, 2) and Y (2, 4) give det = 1*4 - 2*2 = 0, so
        // the result is Identity.
        if (det == 0) return Identity;
        var inv = new Transform2D(new Vector2(Y.Y / det, -X.Y / det), new Vector2(-Y.X / det, X.X / det), Vector2.Zero);
        inv.Origin = -inv.BasisXform(Origin);
        return inv;
    }
    public readonly bool Equals(Transform2D other) => X == other.X && Y == other.Y && Origin == other.Origin;
    public override readonly bool Equals(object? obj) => obj is Transform2D other && Equals(other);
    public override readonly int GetHashCode() => HashCode.Combine(X, Y, Origin);
    public override readonly string ToString() => $"[X: {X}, Y: {Y}, O: {Origin}]";
}
