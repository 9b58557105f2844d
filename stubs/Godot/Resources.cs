// Stands in for the Godot engine's resources: loading, textures (sizes from PNG headers), images, fonts, styles, scenes.
using System.Buffers.Binary;

namespace Godot;

public class Resource : RefCounted
{
    internal Resource() { }
    /// <summary>The res:// path it was loaded from ("" for one made in code).</summary>
    internal string ResourcePath = "";
    public Resource Duplicate(bool subresources = false)
    {
        // The subresources argument is ignored and the copy is always shallow, whereas Godot also
        // duplicates subresources when it is true.
        var copy = (Resource)MemberwiseClone();
        copy.ResourcePath = "";
        copy.Cloned();
        return copy;
    }
    internal virtual void Cloned() { }
}

public class AudioStream : Resource { internal AudioStream() { } }

public class Texture : Resource { internal Texture() { } }

/// <summary>Knows its size; its pixels are not read: they are all blank (opaque white), see Image.</summary>
public class Texture2D : Texture
{
    internal Texture2D() { }
    internal Vector2I Dimensions;
    internal virtual Vector2I TextureSize => Dimensions;
    public int GetWidth() => TextureSize.X;
    public int GetHeight() => TextureSize.Y;
    public Image GetImage() => new(TextureSize.X, TextureSize.Y);

    /// <summary>The width and height in a PNG file's header, or 0 x 0.</summary>
    internal static Vector2I PngSize(string file)
    {
        try
        {
            using var stream = File.OpenRead(file);
            Span<byte> header = stackalloc byte[24];
            if (stream.Read(header) < 24 || header[1] != (byte)'P' || header[2] != (byte)'N' || header[3] != (byte)'G') return new(0, 0);
            return new(BinaryPrimitives.ReadInt32BigEndian(header[16..]), BinaryPrimitives.ReadInt32BigEndian(header[20..]));
        }
        catch (IOException) { return new(0, 0); }
    }
}

public class AtlasTexture : Texture2D
{
    public AtlasTexture() { }
    public Rect2 Region { get; set; }
    public Texture2D Atlas { get; set; } = null!;
    internal override Vector2I TextureSize => Region.Size != Vector2.Zero
        ? new((int)Region.Size.X, (int)Region.Size.Y)
        : Atlas?.TextureSize ?? new(0, 0);
}

public class ImageTexture : Texture2D
{
    internal ImageTexture() { }
    public static ImageTexture CreateFromImage(Image image) => new() { Dimensions = image.GetSize() };
}

public class ViewportTexture : Texture2D
{
    readonly Viewport? _viewport;
    internal ViewportTexture(Viewport viewport) => _viewport = viewport;
    internal override Vector2I TextureSize => _viewport?.ViewportSize ?? new(0, 0);
}

/// <summary>An image of a size whose pixels are all blank (opaque white): regions and resizes keep the size
/// arithmetic.</summary>
public class Image : Resource
{
    public enum Interpolation { Bilinear = 1, Lanczos = 4 }
    int _width, _height;
    internal Image(int width, int height) { _width = Math.Max(0, width); _height = Math.Max(0, height); }

    public Vector2I GetSize() => new(_width, _height);
    public Color GetPixel(int x, int y)
    {
        if (x < 0 || y < 0 || x >= _width || y >= _height) { GD.PushError($"Index ({x}, {y}) is out of bounds ({_width}, {_height})."); return new Color(0, 0, 0, 0); }
        return Colors.White;
    }
    public Rect2I GetUsedRect() => new(0, 0, _width, _height);
    public Image GetRegion(Rect2I region) => new(region.Width, region.Height);
    /// <summary>
    /// The interpolation is ignored, since there are no pixels to resample.
    /// </summary>
    public void Resize(int width, int height, Interpolation interpolation = Interpolation.Bilinear)
    {
        if (width <= 0 || height <= 0) { GD.PushError("Image size must be greater than 0."); return; }
        _width = width; _height = height;
    }

    /// <summary>Nothing is drawn, so there are no pixels to save: writes no file.</summary>
    public Error SavePng(string path) => Error.Ok;
}

public class TextServer : RefCounted
{
    internal TextServer() { }
    public enum AutowrapMode { Off = 0, Arbitrary = 1, WordSmart = 3 }
    public enum Direction { Auto = 0 }
    [Flags] public enum JustificationFlag : long { Kashida = 1, WordBound = 2 }
    public enum Orientation { Horizontal = 0 }
    public enum OverrunBehavior { TrimEllipsis = 3 }
}

/// <summary>Measures text by an estimate: no glyphs are read, each character is about half the font size wide.</summary>
public class Font : Resource
{
    internal Font() { }
    internal virtual float Embolden => 0;
    public Vector2 GetStringSize(string text, HorizontalAlignment alignment = HorizontalAlignment.Left, float width = -1, int fontSize = 16,
        TextServer.JustificationFlag justificationFlags = TextServer.JustificationFlag.Kashida | TextServer.JustificationFlag.WordBound,
        TextServer.Direction direction = TextServer.Direction.Auto, TextServer.Orientation orientation = TextServer.Orientation.Horizontal)
    {
        // Alignment, justification flags, direction and orientation are ignored here, and a
        // positive width only caps the widest line.
        var lines = (text ?? "").Split('\n');
        float Advance(char c) => c == ' ' ? 0.28f : char.IsUpper(c) || char.IsDigit(c) ? 0.6f : char.IsPunctuation(c) ? 0.3f : 0.5f;
        var widest = lines.Max(line => line.Sum(c => Advance(c) * fontSize + Embolden * fontSize * 0.05f));
        if (width > 0 && widest > width) widest = width;
        return new(MathF.Ceiling(widest), MathF.Ceiling(fontSize * 1.2f) * lines.Length);
    }
}

public class FontFile : Font { internal FontFile() { } }

public class FontVariation : Font
{
    public FontVariation() { }
    public Font BaseFont { get; set; } = null!;
    public float VariationEmbolden { get; set; }
    internal override float Embolden => VariationEmbolden + (BaseFont?.Embolden ?? 0);
}

public class StyleBox : Resource
{
    internal StyleBox() { }
    public float ContentMarginBottom { get; set; } = -1;
    public float ContentMarginLeft { get; set; } = -1;
    public float ContentMarginRight { get; set; } = -1;
    public float ContentMarginTop { get; set; } = -1;
    public void SetContentMarginAll(float offset) => ContentMarginBottom = ContentMarginLeft = ContentMarginRight = ContentMarginTop = offset;
}

public class StyleBoxEmpty : StyleBox { public StyleBoxEmpty() { } }

public class StyleBoxFlat : StyleBox
{
    public StyleBoxFlat() { }
    public Color BgColor { get; set; } = new(0.6f, 0.6f, 0.6f);
    public Color BorderColor { get; set; } = new(0.8f, 0.8f, 0.8f);
    public Color ShadowColor { get; set; } = new(0, 0, 0, 0.6f);
    public int BorderWidthBottom { get; set; }
    public int BorderWidthLeft { get; set; }
    public int BorderWidthRight { get; set; }
    public int BorderWidthTop { get; set; }
    public int CornerRadiusBottomLeft { get; set; }
    public int CornerRadiusBottomRight { get; set; }
    public int CornerRadiusTopLeft { get; set; }
    public int CornerRadiusTopRight { get; set; }
    public int ShadowSize { get; set; }
    public void SetBorderWidthAll(int width) => BorderWidthBottom = BorderWidthLeft = BorderWidthRight = BorderWidthTop = width;
    public void SetCornerRadiusAll(int radius) => CornerRadiusBottomLeft = CornerRadiusBottomRight = CornerRadiusTopLeft = CornerRadiusTopRight = radius;
}

public class StyleBoxTexture : StyleBox
{
    public enum AxisStretchMode { Tile = 1 }
    public StyleBoxTexture() { }
    public Color ModulateColor { get; set; } = Colors.White;
    public AxisStretchMode AxisStretchHorizontal { get; set; }
    public AxisStretchMode AxisStretchVertical { get; set; }
    public Texture2D Texture { get; set; } = null!;
    public bool DrawCenter { get; set; } = true;
    public float ExpandMarginBottom { get; set; }
    public float ExpandMarginLeft { get; set; }
    public float ExpandMarginRight { get; set; }
    public float ExpandMarginTop { get; set; }
    public float TextureMarginBottom { get; set; }
    public float TextureMarginLeft { get; set; }
    public float TextureMarginRight { get; set; }
    public float TextureMarginTop { get; set; }
}

/// <summary>A scene the host registered for a res:// path (StandIn.RegisterScene): Instantiate builds it anew.</summary>
public class PackedScene : Resource
{
    internal PackedScene() { }
    public enum GenEditState { Disabled = 0 }
    internal Func<Node> Build = null!;
    public T Instantiate<T>(GenEditState editState = GenEditState.Disabled) where T : class
    {
        var root = Build();
        StandIn.Own(root);
        return (T)(object)root;
    }
}

public static class GD
{
    static readonly Dictionary<string, Resource> Cache = [];

    /// <summary>Loads what is at a res:// path: a registered scene, a texture (.png/.jpg/.webp/.svg), a font
    /// (.ttf/.otf/.woff/.woff2) or audio (.wav/.ogg/.mp3). A missing file pushes an error and gives null.</summary>
    public static T Load<T>(string path) where T : class
    {
        var resource = LoadResource(path, typeof(T));
        if (resource == null) return null!;
        if (resource is not T typed) { PushError($"Resource at '{path}' is a {resource.GetType().Name}, not a {typeof(T).Name}."); return null!; }
        return typed;
    }

    internal static Resource? LoadResource(string path, Type type)
    {
        path = Normalize(path);
        if (Cache.TryGetValue(path, out var cached)) return cached;
        Resource? resource;
        if (StandIn.Scenes.TryGetValue(path, out var build)) resource = new PackedScene { Build = build };
        else
        {
            var file = ProjectSettings.GlobalizePath(path);
            if (!File.Exists(file))
            {
                PushError($"Resource file not found: {path} (expected type: {type.Name})");
                return null;
            }
            var extension = Path.GetExtension(file).ToLowerInvariant();
            // Only a PNG's size is read, so a JPEG, WebP or SVG texture reports 0 x 0 where Godot
            // gives its real size. Any other extension yields a fresh default instance of the
            // requested type when that type is a concrete Resource with a public parameterless
            // constructor. The file's contents are left unread, whereas Godot reads them.
            resource = extension switch
            {
                ".png" => new Texture2D { Dimensions = Texture2D.PngSize(file) },
                ".jpg" or ".jpeg" or ".webp" or ".svg" => new Texture2D(),
                ".ttf" or ".otf" or ".woff" or ".woff2" => new FontFile(),
                ".wav" or ".ogg" or ".mp3" => new AudioStream(),
                _ => type.IsSubclassOf(typeof(Resource)) && !type.IsAbstract && type.GetConstructor(Type.EmptyTypes) != null
                    ? (Resource)Activator.CreateInstance(type)! : null,
            };
            if (resource == null) { PushError($"No loader found for resource: {path} (expected type: {type.Name})"); return null; }
        }
        resource.ResourcePath = path;
        Cache[path] = resource;
        return resource;
    }

    internal static string Normalize(string path) => path.StartsWith("res://") ? "res://" + path["res://".Length..].Replace('\\', '/').TrimStart('/') : path;

    public static void Print(string what) => Console.WriteLine(what);
    public static void PushError(string message) => Console.Error.WriteLine("ERROR: " + message);
    internal static void PushWarning(string message) => Console.Error.WriteLine("WARNING: " + message);
}

public static class ResourceLoader
{
    /// <summary>
    /// The type hint is ignored, and any existing file counts, whether or not a loader would accept
    /// it.
    /// </summary>
    public static bool Exists(string path, string typeHint = "") =>
        StandIn.Scenes.ContainsKey(GD.Normalize(path)) || File.Exists(ProjectSettings.GlobalizePath(path));
}
