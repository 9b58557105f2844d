/*
 * Shows a non-blocking card in the top-right corner when a newer standalone beta is available,
 * with the installed and available versions, a download button and a link that opens the release
 * notes. BetaUpdateNotification builds its controls hidden in _Ready, then asks
 * BetaUpdateService.Check for a release. It only fills in the versions, shows itself and animates
 * in once that call returns a non-null release. BetaUpdateService returns null straight away for
 * Steam builds, for other channels and for platforms other than Windows and macOS. Otherwise it
 * shares one cached fetch task, so the endpoint is queried at most once per session.
 */
using System;
using System.Threading.Tasks;
using Godot;

namespace LootGodot;

/// <summary>
/// Compact in-game presentation of a qualifying newer standalone beta.
/// The notification remains non-blocking: engines, visuals and all normal input remain active behind it.
/// </summary>
public partial class BetaUpdateNotification : Control
{
    /// <summary>
    /// Stays null until LoadRelease receives a release, so both the download handler and OpenNotes
    /// do nothing before then.
    /// </summary>
    private BetaRelease _release;
    /// <summary>
    /// The notes dialog is built on the first OpenNotes call and reused after that, so its title
    /// keeps the version it was built with.
    /// </summary>
    private AcceptDialog _notes;
    private readonly Color _accent = new("ffd16c");
    // Bundled 700x352.33334px source art is the single canonical background.
    private const string Art = "res://Assets/UI/BetaUpdates/";
    /// <summary>
    /// These two constants must match the artwork's pixel size, because At divides every coordinate
    /// by them to turn pixels into anchor fractions.
    /// </summary>
    private const float ArtworkWidth = 700;
    private const float ArtworkHeight = 352.33334f;
    /// <summary>
    /// The value labels returned by VersionDisplay, kept so LoadRelease can fill them in once a
    /// release arrives.
    /// </summary>
    private Label _installedVersion;
    private Label _availableVersion;

    public override void _Ready()
    {
        Name = "BetaUpdateNotification";
        // The card starts hidden and only LoadRelease shows it, so it never appears when there is
        // no qualifying release.
        Hide();
        ZIndex = 20;
        // Never block nearby gameplay controls outside the actual artwork.
        MouseFilter = MouseFilterEnum.Ignore;
        SetAnchorsAndOffsetsPreset(LayoutPreset.TopRight);
        // This is the natural width/height of the bundled frame asset. Keeping it
        // as an explicit region prevents Godot from adapting the outer width to
        // text or from stretching the transparent frame.
        OffsetLeft = -724;
        // The offsets give a box 700 wide (724 − 24) and 352.33334 tall (384.33334 − 32), which is
        // exactly the artwork size, 24 px from the right edge and 32 px from the top.
        OffsetRight = -24;
        OffsetTop = 32;
        OffsetBottom = 384.33334f;

        // Icon is both the icon's side length and the title font size in Header.
        const float TitleX = 85,
            TitleY = 55,
            TitleWidth = 450,
            Icon = 27;
        Godot.Color accent = _accent;
        const float InstalledX = 85,
            AvailableX = 325,
            PanelY = 102,
            PanelWidth = 200,
            PanelHeight = 60;
        Godot.Color installedAccent = new("c2b399");
        const float ArrowX = 285,
            ArrowY = 113,
            ArrowWidth = 40,
            ArrowHeight = 38;
        String arrowText = "→";
        const int ArrowGlyph = 32;
        const float DownloadX = 192.5f,
            DownloadY = 172;
        const float DownloadWidth = 225;
        const float NotesX = 85,
            NotesY = 246,
            NotesWidth = 440;
        const int NotesFont = 17;

        var art = new TextureRect
        {
            Name = "Artwork",
            Texture = GD.Load<Texture2D>(Art + "loot-news-frame.png"),
            ExpandMode = TextureRect.ExpandModeEnum.IgnoreSize,
            StretchMode = TextureRect.StretchModeEnum.KeepAspectCentered,
            MouseFilter = MouseFilterEnum.Ignore,
        };
        AddChild(art);
        // The artwork fills the whole card; it is added before the other controls so they draw on
        // top of it.
        art.SetAnchorsAndOffsetsPreset(LayoutPreset.FullRect);

        // Every control is positioned from pixel coordinates in the bundled artwork.
        Header(TitleX, TitleY, TitleWidth, (int)Icon, accent);

        // Both panels share PanelY and PanelWidth, so they sit side by side, with the arrow
        // filling the gap between x = 285 and x = 325.
        _installedVersion = VersionDisplay(
            "INSTALLED",
            InstalledX,
            PanelY,
            PanelWidth,
            PanelHeight,
            installedAccent
        );
        _availableVersion = VersionDisplay(
            "AVAILABLE",
            AvailableX,
            PanelY,
            PanelWidth,
            PanelHeight,
            accent
        );
        var arrow = Copy(arrowText, ArrowGlyph, accent);
        arrow.HorizontalAlignment = HorizontalAlignment.Center;
        At(arrow, ArrowX, ArrowY, ArrowWidth, ArrowHeight);

        Download(DownloadX, DownloadY, DownloadWidth);
        ReleaseNotesLink(NotesX, NotesY, NotesWidth, NotesFont);
        // LoadRelease is started without awaiting it, so _Ready returns while the check runs.
        LoadRelease();
    }

    /// <summary>
    /// Places a child by anchors rather than offsets, so it scales with the card. For example, x =
    /// 85 and width = 200 give AnchorLeft 85/700 ≈ 0.121 and AnchorRight 285/700 ≈ 0.407. Offsets
    /// are zeroed so the anchors alone decide the rectangle.
    /// </summary>
    private T At<T>(T control, float x, float y, float width, float height)
        where T : Control
    {
        AddChild(control);
        control.AnchorLeft = x / ArtworkWidth;
        control.AnchorRight = (x + width) / ArtworkWidth;
        control.AnchorTop = y / ArtworkHeight;
        control.AnchorBottom = (y + height) / ArtworkHeight;
        control.OffsetLeft = control.OffsetRight = control.OffsetTop = control.OffsetBottom = 0;
        return control;
    }

    /// <summary>
    /// Builds a label that ignores the mouse, is centred vertically, and uses the semibold font,
    /// the given size and the given colour. Callers may override these properties afterwards.
    /// </summary>
    private Label Copy(string text, int size, Color color)
    {
        var label = new Label
        {
            Text = text,
            MouseFilter = MouseFilterEnum.Ignore,
            VerticalAlignment = VerticalAlignment.Center,
        };
        label.AddThemeFontSizeOverride("font_size", size);
        label.AddThemeColorOverride("font_color", color);
        label.AddThemeFontOverride(
            "font",
            GD.Load<FontFile>("res://Assets/Fonts/OpenSans-Semibold.ttf")
        );
        return label;
    }

    private void Header(
        float x,
        float y,
        float width,
        int size,
        Color color
    )
    {
        var icon = new TextureRect
        {
            Texture = GD.Load<Texture2D>(Art + "warning.svg"),
            Modulate = color,
            ExpandMode = TextureRect.ExpandModeEnum.IgnoreSize,
            StretchMode = TextureRect.StretchModeEnum.KeepAspectCentered,
            MouseFilter = MouseFilterEnum.Ignore,
        };
        // The icon is shifted 3 px down to line up with the text. The title then starts 9 px after
        // it: with x = 85 and size = 27 it begins at 121, is 450 − 36 = 414 wide and 33 tall.
        At(icon, x, y + 3, size, size);
        var title = Copy("NEW BETA AVAILABLE!", size, color);
        // This replaces the semibold font that Copy set, so the title alone uses the serif face.
        title.AddThemeFontOverride(
            "font",
            GD.Load<FontFile>("res://Assets/Fonts/BreeSerif-Regular.ttf")
        );
        At(title, x + size + 9, y, width - size - 9, size + 6);
    }

    /// <summary>
    /// Draws a bordered inset with a small caption above an empty value label, and returns that
    /// value label for LoadRelease to fill.
    /// </summary>
    private Label VersionDisplay(
        string caption,
        float x,
        float y,
        float width,
        float height,
        Color color
    )
    {
        var inset = new PanelContainer
        {
            Name = caption + "Inset",
            MouseFilter = MouseFilterEnum.Ignore,
        };
        At(inset, x, y, width, height);
        var style = new StyleBoxFlat
        {
            BgColor = new Color("19120be0"),
            BorderColor = color.Darkened(0.55f),
            ShadowColor = new Color(0, 0, 0, 0.4f),
            ShadowSize = 2,
        };
        style.SetBorderWidthAll(1);
        style.SetContentMarginAll(4);
        inset.AddThemeStyleboxOverride("panel", style);
        var stack = new VBoxContainer();
        stack.AddThemeConstantOverride("separation", 0);
        inset.AddChild(stack);
        var captionLabel = Copy(caption, 12, color.Darkened(0.12f));
        captionLabel.HorizontalAlignment = HorizontalAlignment.Center;
        stack.AddChild(captionLabel);
        var value = Copy("", 22, color);
        // Arbitrary autowrap lets a long version string break at any character instead of
        // overflowing the 200 px panel.
        value.AutowrapMode = TextServer.AutowrapMode.Arbitrary;
        value.SizeFlagsHorizontal = SizeFlags.ExpandFill;
        value.HorizontalAlignment = HorizontalAlignment.Center;
        stack.AddChild(value);
        return value;
    }

    private void Download(float x, float y, float width)
    {
        var light = GD.Load<Texture2D>(Art + "download-light.png");
        var dark = GD.Load<Texture2D>(Art + "download-dark.png");
        var button = new TextureButton
        {
            Name = "DownloadUpdate",
            TextureNormal = light,
            TextureHover = light,
            TexturePressed = dark,
            TextureDisabled = dark,
            IgnoreTextureSize = true,
            StretchMode = TextureButton.StretchModeEnum.KeepAspectCentered,
            FocusMode = FocusModeEnum.All,
            TooltipText = "Download beta update",
        };
        // The button height follows the light texture's aspect ratio, so the 225 px wide button
        // keeps the proportions of its art.
        At(button, x, y, width, width * light.GetHeight() / light.GetWidth());
        // All four handlers run the same expression, so the button is slightly brightened while it
        // is either hovered or focused, and goes back to white only when neither is true.
        button.MouseEntered += () => button.SelfModulate = button.IsHovered() || button.HasFocus() ? new Color(1.08f, 1.08f, 1.08f) : Colors.White;
        button.MouseExited += () => button.SelfModulate = button.IsHovered() || button.HasFocus() ? new Color(1.08f, 1.08f, 1.08f) : Colors.White;
        button.FocusEntered += () => button.SelfModulate = button.IsHovered() || button.HasFocus() ? new Color(1.08f, 1.08f, 1.08f) : Colors.White;
        button.FocusExited += () => button.SelfModulate = button.IsHovered() || button.HasFocus() ? new Color(1.08f, 1.08f, 1.08f) : Colors.White;
        // The URL is opened only when a release has loaded and BetaReleaseContract.TrustedDownload
        // accepts it; otherwise the press does nothing.
        button.Pressed += () =>
        {
            if (
                _release != null
                && BetaReleaseContract.TrustedDownload(_release.DownloadUrl)
            )
            {
                OS.ShellOpen(_release.DownloadUrl);
            }
        };
    }

    private void ReleaseNotesLink(float x, float y, float width, int size)
    {
        // The card has no room for the notes themselves, so this link opens them in a dialog.
        var link = new LinkButton
        {
            Name = "ReleaseNotes",
            Text = "Read the release notes",
            FocusMode = FocusModeEnum.All,
            TooltipText = "What's new in this beta",
        };
        link.AddThemeFontSizeOverride("font_size", size);
        link.AddThemeColorOverride("font_color", _accent);
        // The link's height is the font size plus 8, which is 25 px for the size 17 passed in from
        // _Ready.
        At(link, x, y, width, size + 8);
        link.Pressed += OpenNotes;
    }

    private static StyleBoxFlat Frame()
    {
        var style = new StyleBoxFlat
        {
            BgColor = new Color("322619"),
            BorderColor = new Color("a88b57"),
            ShadowColor = new Color("9e651f55"),
            ShadowSize = 6,
        };
        style.SetBorderWidthAll(2);
        style.SetContentMarginAll(18);
        return style;
    }

    private async Task LoadRelease()
    {
        var release = await BetaUpdateService.Check();
        // The node may have been freed or taken out of the tree while the fetch was running, so it
        // has to be checked before any of its controls are touched. A null release means there is
        // nothing to offer.
        if (!IsInstanceValid(this) || !IsInsideTree() || release == null)
        {
            return;
        }
        _release = release;
        _installedVersion.Text = ProjectSettings.GetSetting(
            "application/config/version"
        ).AsString();
        _availableVersion.Text = release.Version;
        _installedVersion.TooltipText = _installedVersion.Text;
        _availableVersion.TooltipText = _availableVersion.Text;
        Show();
        // Animated is static, so only the first card shown in a session fades in; later instances
        // simply appear.
        if (BetaUpdateService.Animated)
        {
            return;
        }
        BetaUpdateService.Animated = true;
        // The card starts fully transparent and 12 px to the left of its place. Both tweens run in
        // parallel for 0.4 s, fading it in and easing it back to finalPosition.
        Modulate = new Color(1, 1, 1, 0);
        var finalPosition = Position;
        Position -= new Vector2(12, 0);
        var tween = CreateTween().SetParallel();
        tween.TweenProperty(this, "modulate:a", 1f, 0.4);
        tween.TweenProperty(this, "position", finalPosition, 0.4)
            .SetTrans(Tween.TransitionType.Cubic)
            .SetEase(Tween.EaseType.Out);
    }

    // Notes that outgrow the card's fixed box open in this scrolling dialog.
    // Created lazily and themed by the Nordic skin, so it shares the game's chrome.
    private void OpenNotes()
    {
        if (_release == null)
        {
            return;
        }
        if (_notes == null)
        {
            _notes = new AcceptDialog
            {
                Title = "WHAT'S NEW — BETA " + _release.Version,
                MinSize = new Vector2I(500, 320),
                DialogHideOnOk = true,
                OkButtonText = "CLOSE",
                Exclusive = true,
                Transient = true,
                Borderless = true,
                Transparent = true,
                TransparentBg = true,
            };
            AddChild(_notes);
            var stack = new VBoxContainer();
            stack.AddThemeConstantOverride("separation", 12);
            _notes.AddChild(stack);
            var heading = new Label
            {
                Text = _notes.Title,
                CustomMinimumSize = new Vector2(480, 0),
                AutowrapMode = TextServer.AutowrapMode.WordSmart,
            };
            // The heading takes its font, size and colour from the dialog's Window title theme, so
            // it matches the title of the dialog it sits in.
            heading.AddThemeFontOverride("font", _notes.GetThemeFont("title_font", "Window"));
            heading.AddThemeFontSizeOverride(
                "font_size",
                _notes.GetThemeFontSize("title_font_size", "Window")
            );
            heading.AddThemeColorOverride(
                "font_color",
                _notes.GetThemeColor("title_color", "Window")
            );
            stack.AddChild(heading);
            var body = new ScrollContainer
            {
                CustomMinimumSize = new Vector2(480, 240),
                SizeFlagsVertical = SizeFlags.ExpandFill,
                HorizontalScrollMode = ScrollContainer.ScrollMode.Disabled,
                VerticalScrollMode = ScrollContainer.ScrollMode.Auto,
            };
            stack.AddChild(body);
            // When PublishedAt is null, the conditional access yields null, the pattern fails and
            // no date line is added; otherwise the date and a blank line come before the notes.
            var notes = new Label
            {
                Text =
                    (
                        _release.PublishedAt?.ToString("yyyy-MM-dd") is { Length: > 0 } date
                            ? date + "\n\n"
                            : ""
                    ) + _release.ReleaseNotes,
                AutowrapMode = TextServer.AutowrapMode.WordSmart,
                SizeFlagsHorizontal = SizeFlags.ExpandFill,
            };
            notes.AddThemeFontSizeOverride("font_size", 18);
            notes.AddThemeColorOverride("font_color", _accent);
            body.AddChild(notes);
            _notes.AddThemeStyleboxOverride("panel", NordicSkin.DarkWoodFrame());
        }
        // The popup size is capped at 620×460 and kept 40 px smaller than the viewport. For
        // example, a 1280×720 viewport gives 620×460, while a 500-wide viewport gives a width of
        // 460.
        var viewport = GetViewportRect().Size;
        _notes.PopupCentered(
            new Vector2I(
                (int)Mathf.Min(620, viewport.X - 40),
                (int)Mathf.Min(460, viewport.Y - 40)
            )
        );
    }
}

/// <summary>
/// The beta's own update channel. Queries the update endpoint directly, which
/// returns nothing when the machine is already up to date (HTTP 204).
/// </summary>
public static class BetaUpdateService
{
    /// <summary>
    /// Holds the one fetch task for the session, so every later Check call gets the same result,
    /// including a null from a failed or up-to-date check.
    /// </summary>
    private static Task<BetaRelease> _check;

    /// <summary>Guard: the frame animates in exactly once per game session.</summary>
    public static bool Animated { get; set; }

    public static Task<BetaRelease> Check()
    {
        var channel = ProjectSettings
            .GetSetting("application/distribution/channel", "standalone-beta")
            .AsString();
        var platform = OS.GetName() switch
        {
            "Windows" => "windows",
            "macOS" => "macos",
            _ => "",
        };
        // Steam builds, any channel other than standalone-beta, and platforms other than Windows
        // and macOS all return a completed null task without caching or querying anything.
        if (OS.HasFeature("steam") || channel != "standalone-beta" || platform.Length == 0)
        {
            return Task.FromResult<BetaRelease>(null);
        }
        var installed = ProjectSettings
            .GetSetting("application/config/version")
            .AsString();
        return _check ??= Fetch(platform, installed);
    }

    private static async Task<BetaRelease> Fetch(string platform, string installed)
    {
        try
        {
            // The client gives up after 4 seconds, and the response body that gets buffered is
            // capped at 64 KiB.
            using var http = new System.Net.Http.HttpClient
            {
                Timeout = TimeSpan.FromSeconds(4),
                // The genuine manifest is tiny; bounding the buffer keeps the
                // link-only promise even against a misbehaving endpoint.
                MaxResponseContentBufferSize = 65536,
            };
            using var response = await http.GetAsync(
                $"https://updates.example/api/beta/latest?game=loot-empire&platform={platform}"
            ).ConfigureAwait(false);
            // A 204 counts as a success status, so it has to be checked on its own to mean
            // "already up to date".
            if (!response.IsSuccessStatusCode || response.StatusCode == System.Net.HttpStatusCode.NoContent)
            {
                return null;
            }
            using var document = System.Text.Json.JsonDocument.Parse(
                await response.Content.ReadAsStringAsync().ConfigureAwait(false)
            );
            var release = BetaReleaseContract.Parse(document.RootElement);
            // A release is returned only if it parses, the installed version is valid, and Compare
            // says the offered version is strictly newer. An equal or older version yields null.
            return release != null
                && BetaReleaseContract.ValidVersion(installed)
                && BetaReleaseContract.Compare(release.Version, installed) > 0
                    ? release
                    : null;
        }
        catch (Exception error) when (
            error is System.Net.Http.HttpRequestException
            or TaskCanceledException or System.Text.Json.JsonException
            or InvalidOperationException or ArgumentException
        )
        {
            return null; // network down, DNS, offline — the notification simply never shows.
        }
    }
}
