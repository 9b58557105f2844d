/*
 * Builds the themed StyleBoxTexture skins from image assets. Each texture is loaded, cropped and
 * resized on first request, then kept in static fields. Every call returns a fresh StyleBoxTexture
 * over the shared texture, so callers can change their copy freely. TitleBar reuses the textures
 * that Panel and CrisisBanner load, so it calls them first to fill the cache.
 */
using Godot;
using System.Collections.Generic;

namespace LootGodot;

public static partial class NordicSkin
{
    static Texture2D _paper, _canvas, _crisis, _button, _dialog, _darkWoodFrame;
    /// <summary>
    /// Holds symbol textures keyed by asset name, so each name is processed once.
    /// </summary>
    static readonly Dictionary<string, Texture2D> _symbols = new();

    public static Texture2D Symbol(string name)
    {
        if (_symbols.TryGetValue(name, out var t)) return t;
        var img = GD.Load<Texture2D>("res://Assets/UI/Nordic/" + name + ".png").GetImage();
        // GetUsedRect crops away fully transparent borders, and the result is then forced to
        // 128x128 whatever its aspect ratio.
        img = img.GetRegion(img.GetUsedRect());
        img.Resize(128, 128, Image.Interpolation.Lanczos);
        _symbols[name] = t = ImageTexture.CreateFromImage(img);
        return t;
    }

    public static StyleBoxTexture Dialog()
    {
        if (_dialog == null)
        {
            var dialogImg = GD.Load<Texture2D>("res://Assets/UI/Nordic/dialog-shell.png").GetImage()
                .GetRegion(new Rect2I(28, 26, 1482, 969));
            // The 1482x969 crop shrinks to 980x641, about two thirds, and the margins below are in
            // these resized pixels.
            dialogImg.Resize(980, 641, Image.Interpolation.Lanczos);
            _dialog = ImageTexture.CreateFromImage(dialogImg);
        }
        // The texture margins mark the nine-slice border, which is drawn unstretched while the
        // middle stretches.
        return new StyleBoxTexture
        {
            Texture = _dialog,
            TextureMarginLeft = 72,
            TextureMarginRight = 72,
            TextureMarginTop = 96,
            TextureMarginBottom = 18
        };
    }

    /// <summary>
    /// Parchment panel: light is the paper inside panel.png's frame, dark the whole framed canvas.
    /// Both share one cached texture; margin is the content margin on every side.
    /// </summary>
    public static StyleBoxTexture Panel(bool dark = false, int margin = 18)
    {
        // Both textures are set together, so checking _canvas alone is enough.
        if (_canvas == null)
        {
            _canvas = GD.Load<Texture2D>("res://Assets/UI/Nordic/panel.png");
            // The same paper region the statistics view shows as its parchment.
            _paper = new AtlasTexture { Atlas = _canvas, Region = new Rect2(105, 139, 1326, 747) };
        }
        var style = new StyleBoxTexture { Texture = dark ? _canvas : _paper };
        style.SetContentMarginAll(margin);
        return style;
    }

    public static StyleBoxTexture DarkWoodFrame()
    {
        if (_darkWoodFrame == null)
        {
            var frameImg = GD.Load<Texture2D>("res://Assets/UI/Nordic/tutorial-frame.png").GetImage();
            var region = frameImg.GetRegion(frameImg.GetUsedRect());
            // The crop is forced to 450x560 regardless of its proportions.
            region.Resize(450, 560, Image.Interpolation.Lanczos);
            _darkWoodFrame = ImageTexture.CreateFromImage(region);
        }
        return new StyleBoxTexture
        {
            Texture = _darkWoodFrame,
            TextureMarginLeft = 40,
            TextureMarginRight = 40,
            TextureMarginTop = 40,
            TextureMarginBottom = 40,
            ContentMarginLeft = 40,
            ContentMarginRight = 40,
            ContentMarginTop = 36,
            ContentMarginBottom = 36
        };
    }

    public static StyleBoxTexture Button()
    {
        if (_button == null)
        {
            var buttonImg = GD.Load<Texture2D>("res://Assets/UI/Nordic/action-button.png").GetImage()
                .GetRegion(new Rect2I(46, 210, 1892, 344));
            // 1892x344 shrinks to 384x70, roughly a fifth on each axis, so the aspect stays close.
            buttonImg.Resize(384, 70, Image.Interpolation.Lanczos);
            _button = ImageTexture.CreateFromImage(buttonImg);
        }
        return new StyleBoxTexture
        {
            Texture = _button,
            TextureMarginLeft = 20,
            TextureMarginRight = 20,
            TextureMarginTop = 9,
            TextureMarginBottom = 9,
            ContentMarginLeft = 22,
            ContentMarginRight = 22,
            ContentMarginTop = 8,
            ContentMarginBottom = 8
        };
    }

    public static StyleBoxTexture TitleBar(bool crisis = false)
    {
        // These calls only fill _crisis or _canvas, and the returned style is discarded.
        if (crisis) CrisisBanner(); else Panel(true, 12);
        // The same 336x60 region is cut from whichever texture applies, so it must fit both; the
        // crisis texture is 384x97.
        var region = new AtlasTexture { Atlas = crisis ? _crisis : _canvas, Region = new Rect2(24, 19, 336, 60) };
        return new StyleBoxTexture { Texture = region, AxisStretchHorizontal = StyleBoxTexture.AxisStretchMode.Tile, AxisStretchVertical = StyleBoxTexture.AxisStretchMode.Tile };
    }

    public static StyleBoxTexture CrisisBanner()
    {
        if (_crisis == null)
        {
            var crisisImg = GD.Load<Texture2D>("res://Assets/UI/Nordic/crisis-banner.png").GetImage()
                .GetRegion(new Rect2I(14, 86, 2144, 541));
            // Both axes are scaled by the same factor, about 5.6, so the banner keeps its
            // proportions.
            crisisImg.Resize(384, 97, Image.Interpolation.Lanczos);
            _crisis = ImageTexture.CreateFromImage(crisisImg);
        }
        return new StyleBoxTexture
        {
            Texture = _crisis,
            TextureMarginLeft = 12,
            TextureMarginRight = 12,
            TextureMarginTop = 12,
            TextureMarginBottom = 12
        };
    }
}
