/*
 * Shows a full-screen statistics overlay: a dimmed backdrop and a fixed 1640×1000 design panel
 * that is scaled to fit the window, with three tabs (overview, settlement history, building
 * history) and a per-game detail page. Everything that belongs to one page lives under a single
 * content node, and Rebuild clears and refills that node whenever the tab, the open game or the
 * building sort changes. Absolutely placed labels are recorded with their base font size so
 * LayoutPanel can refit them after every resize. _Ready must run before SelectTab or Rebuild,
 * because they rely on the content node and back button it creates.
 */
using Godot;
using loot.Models;
using loot.Rules;

namespace LootGodot;

public partial class StatisticsOverview : Control
{
    /// <summary>
    /// Ink is the default text colour; Green marks headline statistic values.
    /// </summary>
    static readonly Color Ink = new("302418"), Green = new("20392c");
    /// <summary>
    /// The same font is used both to draw labels and to measure text widths in FitLabel, so the
    /// measurements match what is rendered.
    /// </summary>
    readonly Font _serif = GD.Load<FontFile>("res://Assets/Fonts/BreeSerif-Regular.ttf");
    readonly StatisticsOverviewData _data;
    readonly IReadOnlyList<Building> _catalog;
    readonly IReadOnlyDictionary<string, string> _names;
    /// <summary>
    /// Host node for the current page; it stays null until _Ready, and Rebuild frees all of its
    /// children.
    /// </summary>
    Control? _content;
    readonly Dictionary<string, Button> _tabs = [];
    /// <summary>
    /// Tab key compared in Rebuild: "SETTLEMENTS" and "BUILDINGS" choose their pages, and any other
    /// value shows the overview.
    /// </summary>
    string _tab = "OVERVIEW";
    /// <summary>
    /// Game id of the run whose detail page is open; null means the tab page is shown.
    /// </summary>
    string? _detailId;
    /// <summary>
    /// Building sort choice, kept on the instance so the selection survives the Rebuild that
    /// recreates the dropdown.
    /// </summary>
    bool _mostBuilt;
    /// <summary>
    /// Vertical scroll offset of the history list, saved when a run is opened and restored when the
    /// list is rebuilt.
    /// </summary>
    int _historyScroll;
    const string AssetRoot = "res://Assets/UI/Nordic/Statistics/";
    /// <summary>
    /// Static cache shared by all instances, so each texture name is loaded only once per process.
    /// </summary>
    static readonly Dictionary<string, Texture2D> Textures = [];
    /// <summary>
    /// Every label created through Copy, paired with the font size it was requested at; LayoutPanel
    /// refits these, and Rebuild drops entries whose labels were freed.
    /// </summary>
    readonly List<(Label Label, int Size)> _copyLabels = [];

    /// <summary>
    /// Only stores its inputs; no nodes exist until _Ready. A null catalog or name map becomes
    /// empty, so the building page then has no catalog to draw from and names fall back to raw
    /// keys.
    /// </summary>
    public StatisticsOverview(
        StatisticsOverviewData data,
        IReadOnlyList<Building>? catalog = null,
        IReadOnlyDictionary<string, string>? names = null)
    {
        _data = data;
        _catalog = catalog ?? [];
        _names = names ?? new Dictionary<string, string>();
        Name = "StatisticsOverview";
    }

    /// <summary>
    /// Raised when Back or Escape is used with no detail page open; the overlay does not remove or
    /// free itself.
    /// </summary>
    public event Action? Closed;
    public Button BackButton { get; private set; } = null!;
    public Control Panel { get; private set; } = null!;
    public ScrollContainer? ContentScroll { get; private set; }
    /// <summary>
    /// Maps statistic keys such as "win_rate" to the value labels of the current page; cleared on
    /// every Rebuild.
    /// </summary>
    public Dictionary<string, Label> Values { get; } = [];
    public IReadOnlyDictionary<string, Button> TabButtons => _tabs;
    public string ActiveTab => _tab;
    public string? DetailId => _detailId;
    public OptionButton? BuildingSort { get; private set; }
    static Texture2D Texture(string name) => Textures.TryGetValue(name, out var texture)
        ? texture : Textures[name] = GD.Load<Texture2D>(AssetRoot + name + ".png");
    /// <summary>
    /// Coordinates are in the parent's space, which for panel content is the unscaled 1640×1000
    /// design space.
    /// </summary>
    static void Rect(Control node, float x, float y, float width, float height)
    { node.Position = new(x, y); node.Size = new(width, height); }

    /// <summary>
    /// Builds the permanent chrome first, then the first page. Copy and Divider run here before
    /// _content exists, so Body resolves to Panel and the title and dividers stay as Panel children
    /// that Rebuild never clears.
    /// </summary>
    public override void _Ready()
    {
        // Stop makes the overlay absorb mouse input, so the UI underneath cannot be clicked.
        SetAnchorsAndOffsetsPreset(LayoutPreset.FullRect); MouseFilter = MouseFilterEnum.Stop;
        // The dimmer is the first child, so GetChild(0) is it and it draws below everything else.
        AddChild(new ColorRect { Color = new(0, 0, 0, .65f) }); ((Control)GetChild(0)).SetAnchorsAndOffsetsPreset(LayoutPreset.FullRect);
        AddChild(Panel = new Control { Name = "Panel", MouseFilter = MouseFilterEnum.Stop }); Panel.Size = new(1640, 1000);
        var atlas = GD.Load<Texture2D>("res://Assets/UI/Nordic/panel.png");
        // A crop of the shared panel atlas forms the background; it is Panel's first child, so it
        // draws under the frame.
        Panel.AddChild(new TextureRect { Texture = new AtlasTexture { Atlas = atlas, Region = new(105, 139, 1326, 747) }, ExpandMode = TextureRect.ExpandModeEnum.IgnoreSize, StretchMode = TextureRect.StretchModeEnum.Scale, MouseFilter = MouseFilterEnum.Ignore }); Rect((TextureRect)Panel.GetChild(0), 48, 43, 1544, 892);
        // Nine-patch frame with 140px corners; DrawCenter is false, so only the border is drawn
        // over the background.
        Panel.AddChild(new NinePatchRect { Texture = Texture("statistics-outer-frame"), PatchMarginLeft = 140, PatchMarginRight = 140, PatchMarginTop = 140, PatchMarginBottom = 140, DrawCenter = false, MouseFilter = MouseFilterEnum.Ignore }); Rect((NinePatchRect)Panel.GetChild(1), 0, 0, 1640, 1000);
        Copy("Title", "STATISTICS", 290f, 35f, 1060f, 74f, 60);
        Divider(93f, 74f, 155f); Divider(1392f, 74f, 155f);
        Tabs();
        // The content host is added after the tabs and before the back button, so page content
        // draws above the tabs and below Back.
        Panel.AddChild(_content = new Control { Name = "Content", MouseFilter = MouseFilterEnum.Ignore }); _content.Size = Panel.Size;
        BackButton = ActionButton("Back", "BACK", 676f, 928f, 288f, 58f, 32);
        BackButton.Pressed += NavigateBack;
        // Both signals are needed: compact mode depends on the window size, which can change
        // without this control resizing. The window handler is removed in _ExitTree.
        Resized += LayoutPanel;
        GetWindow().SizeChanged += LayoutPanel;
        SelectTab("OVERVIEW");
    }

    /// <summary>
    /// Lays out four KPI cards 375.5px apart (357.5 wide plus an 18px gap), two record cards 751px
    /// apart and three category cards 500.67px apart, all starting at x 78.
    /// </summary>
    void BuildOverview()
    {
        Kpi("games_played", "GAMES PLAYED", StatisticsOverviewData.Number(_data.Summary.Started), 78f,
            "Known games started, including ongoing and abandoned games.\n" +
            StatisticsOverviewData.Exact(_data.Summary.Started));
        Kpi("victories", "VICTORIES", StatisticsOverviewData.Number(_data.Summary.Won), 453.5f,
            "Games ending in victory.\n" + StatisticsOverviewData.Exact(_data.Summary.Won));
        // A null WinRate shows an em dash; otherwise, for example, 0.6 becomes "60%", and the
        // tooltip spells out won / (won + lost) with a two-decimal percentage.
        Kpi("win_rate", "WIN RATE",
            _data.WinRate is { } rate ? (rate * 100).ToString("0", System.Globalization.CultureInfo.InvariantCulture) + "%" : "—", 829f,
            "Victories ÷ (victories + defeats). Ongoing and abandoned games are excluded.\n" +
            (_data.WinRate is { } precise
                ? $"{_data.Summary.Won} / ({_data.Summary.Won} + {_data.Summary.Lost}) = {precise:P2}"
                : "No victories or defeats recorded."));
        Kpi("time_played", "TIME PLAYED", StatisticsOverviewData.Time(_data.Summary.ActiveSeconds), 1204.5f,
            "Recorded active play time, including ongoing and abandoned games.\n" +
            _data.Summary.ActiveSeconds.ToString("N0") + " seconds. Menu, pause and unfocused time are excluded.");
        // The fastest victory card shows the medal art, and the longest run card shows the
        // watchtower card image.
        Record("fastest_victory", "FASTEST VICTORY", _data.Summary.FastestVictoryCompletedRounds, 78f, true);
        Record("longest_run", "LONGEST RUN", _data.LongestRun, 829f, false);

        Category(78f, "SETTLEMENT", "statistics-settlement-vignette",
            [("buildings", "Buildings constructed", _data.Total("buildings.built"), "Completed new construction. Starting buildings and upgrades are counted separately."),
             ("teams_recruited", "Teams recruited", _data.Count("teams.received/production"), "Teams gained from production, after the population cap. Excludes starting Teams.")]);
        Category(578.67f, "RESOURCES", "statistics-resources-vignette",
            [("loot", "Loot received (cards)", _data.Total("loot.received"), "Physical cards received from starting resources, trade and production. Not resource Value; starting cards are already included."),
             ("food", "Food produced", _data.Count("food/produced"), "Food actually produced. Starting Food is recorded separately and excluded here.")]);
        Category(1079.33f, "SURVIVAL", "statistics-survival-vignette",
            [("crises", "Crises averted", _data.Total("crises.averted"), "Attacks fully averted by Defense. Other crises with no losses are a separate category."),
             ("teams_lost", "Teams lost to attacks", _data.Count("teams.lost/attack"), "Actual Team casualties caused by attacks. Hunger causes exhaustion, not Team deaths.")]);
    }

    /// <summary>
    /// Always clears the detail page, so choosing a tab while a run is open goes straight to that
    /// tab's page.
    /// </summary>
    public void SelectTab(string tab)
    { _tab = tab; _detailId = null; Rebuild(); }
    /// <summary>
    /// Back works in two levels: it leaves the detail page first, and only from a tab page does it
    /// raise Closed.
    /// </summary>
    public void NavigateBack()
    {
        if (_detailId is not null) { _detailId = null; Rebuild(); return; }
        Closed?.Invoke();
    }
    void Rebuild()
    {
        // Children are detached before QueueFree so they leave the tree at once. The new page's
        // GetChild(-1) lookups and node names then see only new nodes, not ones waiting to be
        // freed.
        foreach (var child in _content!.GetChildren()) { _content.RemoveChild(child); child.QueueFree(); }
        // Drops labels that are freed or queued for deletion, so LayoutPanel never touches dead
        // nodes; the permanent title survives because it is a Panel child.
        _copyLabels.RemoveAll(p => !GodotObject.IsInstanceValid(p.Label) || p.Label.IsQueuedForDeletion());
        Values.Clear(); ContentScroll = null; BuildingSort = null;
        // Restyles every tab on every rebuild: the selected tab gets the selected texture and Ink
        // text, and the others get the idle texture and light text.
        foreach (var (key, button) in _tabs)
        {
            foreach (var state in new[] { "normal", "hover", "pressed" })
                button.AddThemeStyleboxOverride(state, TabStyle(key == _tab));
            button.AddThemeColorOverride("font_color", key == _tab ? Ink : new Color("e9dbc1"));
        }
        // Single requires that _detailId matches exactly one entry in _data.Runs, and it throws
        // otherwise. The id is set from a history row.
        if (_detailId is not null) BuildDetails(_data.Runs.Single(r => r.GameId == _detailId));
        else if (_tab == "SETTLEMENTS") BuildHistory();
        else if (_tab == "BUILDINGS") BuildBuildings();
        else BuildOverview();
        BackButton.TooltipText = _detailId is null ? "Back to menu (Escape)" : "Back to settlement history (Escape)";
        // Relayout refits the new labels and rebuilds the focus ring for the new buttons; Back
        // then takes focus so keyboard navigation starts there.
        LayoutPanel();
        BackButton.GrabFocus();
    }

    /// <summary>
    /// Resolves to Panel only while _Ready runs, before the content host exists.
    /// </summary>
    Control Body => _content ?? Panel;
    public override void _ExitTree()
    {
        // Only the window signal needs removing; Resized belongs to this node and goes away with
        // it.
        if (GodotObject.IsInstanceValid(GetWindow()))
            GetWindow().SizeChanged -= LayoutPanel;
    }
    /// <summary>
    /// Scales the panel uniformly to fit with 12px of margin on each side, never above 1, and
    /// centres it. For a 1280×720 control, scale = min(1256/1640, 696/1000) = 0.696, so the panel
    /// is about 1141×696 and sits at about (69, 12).
    /// </summary>
    void LayoutPanel()
    {
        // Resized can fire before _Ready has created the panel.
        if (Panel is null) return;
        float scale = Mathf.Min((Size.X - 24) / 1640, (Size.Y - 24) / 1000);
        scale = Mathf.Min(scale, 1f);
        Panel.Scale = Vector2.One * scale;
        Panel.Position = (Size - Panel.Size * scale) / 2;
        TrapFocus();
        // When hosted in a SubViewport, that viewport's size is used instead of the OS window's
        // size.
        var windowSize = GetViewport() is SubViewport viewport ? viewport.Size : GetWindow().Size;
        bool compact = windowSize.X < 1200 || windowSize.Y < 700;
        // In compact mode (window below 1200 wide or 700 tall), labels requested at 27–34 are
        // refit from 34 so they stay legible when scaled down. The base size, not the current
        // size, is passed, so labels grow back when the window enlarges.
        foreach (var (label, size) in _copyLabels) FitLabel(label, compact && size is >= 27 and <= 34 ? 34 : size);
    }
    public override void _Input(InputEvent input)
    {
        // Key repeats are ignored, so holding Escape steps back only once; marking the event
        // handled stops it from reaching other nodes.
        if (input is InputEventKey { Pressed: true, Echo: false, Keycode: Key.Escape })
        {
            GetViewport().SetInputAsHandled(); NavigateBack();
        }
    }
    /// <summary>
    /// Creates a clipped, absolutely placed label in Body, records it for refitting and fits it
    /// once immediately.
    /// </summary>
    Label Copy(string name, string text, float x, float y, float width, float height, int fontSize,
        HorizontalAlignment alignment = HorizontalAlignment.Center, Color? color = null)
    {
        var label = new Label { Name = name, Text = text, HorizontalAlignment = alignment, VerticalAlignment = VerticalAlignment.Center, MouseFilter = MouseFilterEnum.Pass, ClipText = true };
        label.AddThemeFontOverride("font", _serif); label.AddThemeFontSizeOverride("font_size", fontSize);
        label.AddThemeColorOverride("font_color", color ?? Ink);
        Body.AddChild(label); Rect(label, x, y, width, height); _copyLabels.Add((label, fontSize));
        FitLabel(label, fontSize);
        return label;
    }
    /// <summary>
    /// Shrinks the font one point at a time until the text fits the label width, stopping at 22. If
    /// it is still too wide, the text is ellipsised and the full text is put in front of the
    /// tooltip; the Contains check keeps repeated refits from adding it again.
    /// </summary>
    internal void FitLabel(Label label, int fontSize)
    {
        while (fontSize > 22 && _serif.GetStringSize(label.Text, fontSize: fontSize).X > label.Size.X) fontSize--;
        label.AddThemeFontSizeOverride("font_size", fontSize);
        if (_serif.GetStringSize(label.Text, fontSize: fontSize).X > label.Size.X)
        {
            label.TextOverrunBehavior = TextServer.OverrunBehavior.TrimEllipsis;
            if (!label.TooltipText.Contains(label.Text, StringComparison.Ordinal))
                label.TooltipText = label.Text + "\n" + label.TooltipText;
        }
    }
    void Divider(float x, float y, float width)
    {
        // DialogDivider strips are always 12px tall; GetChild(-1) is the divider just added.
        Body.AddChild(new DialogDivider { Ink = new Color("856c48") });
        Rect((Control)Body.GetChild(-1), x, y, width, 12);
    }
    void Field(string name, float x, float y, float width, float height)
    {
        Body.AddChild(new StatisticsField { Name = name }); Rect((Control)Body.GetChild(-1), x, y, width, height);
    }
    /// <summary>
    /// One KPI card: a field box at y 214, the title, a divider and a large Green value; title and
    /// value share the same tooltip.
    /// </summary>
    void Kpi(string key, string title, string value, float x, string tooltip)
    {
        Field(key + "Field", x, 214, 357.5f, 136);
        Copy(key + "Title", title, x + 10, 222, 337.5f, 38, 28).TooltipText = tooltip;
        Divider(x + 40, 261, 277.5f);
        Values[key] = Copy(key, value, x + 14f, 274f, 329.5f, 68f, 55, color: Green);
        Values[key].TooltipText = tooltip;
    }
    /// <summary>
    /// A null rounds value shows the EmptyRecord text at size 31 instead of 53. Otherwise 1 gives
    /// "1 round" and any other count the formatted number plus " rounds".
    /// </summary>
    void Record(string key, string title, int? rounds, float x, bool medal)
    {
        Field(key + "Field", x, 366f, 733f, 156f);
        if (medal) Illustration(Texture("statistics-victory-medal"), x + 12, 371, 177, 145);
        else Illustration(Card.LoadImage("building_watchtower.png"), x + 24, 371, 142, 145);
        Copy(key + "Title", title, x + 180, 378, 530, 40, 30);
        Divider(x + 190, 421, 502);
        string value = rounds is int count ? StatisticsOverviewData.Number(count) + (count == 1 ? " round" : " rounds") : _data.EmptyRecord(medal);
        Values[key] = Copy(key, value, x + 180, 435, 530, 68, rounds is null ? 31 : 53,
            color: Green);
        Values[key].TooltipText = (medal
            ? "Fewest completed rounds in a fully tracked victory. A Crisis victory in round N has N−1 completed rounds."
            : "Most completed rounds in a fully tracked victory or defeat. Ongoing, abandoned and partial games are excluded.") +
            (rounds is null ? "\nRecords require fully collected statistics. Partial, ongoing and abandoned games do not qualify."
             : "\n" + StatisticsOverviewData.Exact(rounds.Value) + " completed rounds.");
    }
    /// <summary>
    /// The field spans y 538 to 884, and rows start at 793 with a 43px step, so two 40px rows (793
    /// and 836) fit inside it.
    /// </summary>
    void Category(float x, string title, string image, (string Key, string Label, long Value, string Description)[] rows)
    {
        Field(title + "Field", x, 538, 482.67f, 346);
        Illustration(Texture(image), x + 15, 548, 452.67f, 181);
        Copy(title + "Title", title, x + 20, 729, 442.67f, 44, 31);
        Divider(x + 28, 777, 426.67f);
        for (int i = 0; i < rows.Length; i++)
        {
            var row = rows[i]; float y = 793 + i * 43;
            Copy(row.Key + "Title", row.Label, x + 25, y, 326, 40, 27, HorizontalAlignment.Left).TooltipText = row.Description;
            Values[row.Key] = Copy(row.Key, StatisticsOverviewData.Number(row.Value), x + 351, y, 104, 40, 32, HorizontalAlignment.Right);
            Values[row.Key].TooltipText = row.Description + "\nExact count: " + StatisticsOverviewData.Exact(row.Value);
        }
    }
    void Illustration(Texture2D texture, float x, float y, float width, float height)
    {
        Body.AddChild(new TextureRect { Texture = texture, ExpandMode = TextureRect.ExpandModeEnum.IgnoreSize, StretchMode = TextureRect.StretchModeEnum.KeepAspectCentered, MouseFilter = MouseFilterEnum.Ignore });
        Rect((Control)Body.GetChild(-1), x, y, width, height);
    }
    /// <summary>
    /// A new style box is returned on each call; the 28px texture margins nine-slice the tab art so
    /// it stretches without distorting corners.
    /// </summary>
    static StyleBoxTexture TabStyle(bool selected) => new()
    { Texture = Texture("statistics-tab-" + (selected ? "selected" : "idle")), TextureMarginLeft = 28, TextureMarginRight = 28, TextureMarginTop = 28, TextureMarginBottom = 28, ContentMarginLeft = 36, ContentMarginRight = 36, ContentMarginTop = 6, ContentMarginBottom = 6 };
    /// <summary>
    /// Three 411px tabs are placed side by side from x 204 to 1437; each button's handler selects
    /// its own tab name.
    /// </summary>
    void Tabs()
    {
        int i = 0;
        foreach (var tab in new[] { "OVERVIEW", "SETTLEMENTS", "BUILDINGS" })
        {
            string selected = tab; var button = new Button { Name = tab + "Tab", Text = tab };
            button.AddThemeFontOverride("font", _serif); button.AddThemeFontSizeOverride("font_size", 30);
            button.AddThemeColorOverride("font_hover_color", new Color("f4e6c6"));
            button.AddThemeStyleboxOverride("focus", StatisticsButtonFocus());
            button.Pressed += () => SelectTab(selected);
            Panel.AddChild(button); Rect(button, 204 + i++ * 411, 130, 411, 66); _tabs[tab] = button;
        }
    }
    /// <summary>
    /// An outline-only copy of the Nordic button skin, tinted and pulled 3px inward, used as the
    /// focus box here and by other classes in the assembly.
    /// </summary>
    internal static StyleBoxTexture StatisticsButtonFocus()
    {
        StyleBoxTexture style = NordicSkin.Button();
        style.DrawCenter = false;
        style.ModulateColor = new Color(0.8f, 0.78f, 0.65f, 0.8f);
        style.ExpandMarginLeft = style.ExpandMarginRight = -3;
        style.ExpandMarginTop = style.ExpandMarginBottom = -3;
        return style;
    }
    /// <summary>
    /// Gathers, depth-first in tree order, every visible, enabled control under Panel whose
    /// FocusMode is All, and links them into a ring so Tab and Shift+Tab stay inside the overlay.
    /// On the overview this gives OVERVIEW → SETTLEMENTS → BUILDINGS → Back → OVERVIEW; a single
    /// control links to itself.
    /// </summary>
    void TrapFocus()
    {
        var buttons = new List<Control>();
        void Visit(Node node)
        {
            foreach (Node child in node.GetChildren())
            {
                if (child is Control control && control.FocusMode == FocusModeEnum.All && control.IsVisibleInTree() &&
                    child is not BaseButton { Disabled: true }) buttons.Add(control);
                Visit(child);
            }
        }
        Visit(Panel);
        for (int i = 0; i < buttons.Count; i++)
        {
            buttons[i].FocusNext = buttons[(i + 1) % buttons.Count].GetPath();
            buttons[i].FocusPrevious = buttons[(i + buttons.Count - 1) % buttons.Count].GetPath();
        }
    }
    /// <summary>
    /// Each state gets its own tinted Nordic skin; disabled shares the default tint with normal.
    /// </summary>
    Button ActionButton(string name, string text, float x, float y, float width, float height, int size)
    {
        var button = new Button { Name = name, Text = text };
        foreach (var state in new[] { "normal", "hover", "pressed", "disabled" })
        {
            var box = NordicSkin.Button();
            box.ModulateColor = state switch { "hover" => new(1.15f, 1.08f, .9f), "pressed" => new(.7f, .65f, .5f), _ => new(.92f, .78f, .62f) };
            button.AddThemeStyleboxOverride(state, box);
        }
        button.AddThemeStyleboxOverride("focus", StatisticsButtonFocus());
        button.AddThemeFontOverride("font", _serif); button.AddThemeFontSizeOverride("font_size", size);
        Panel.AddChild(button); Rect(button, x, y, width, height);
        return button;
    }
    /// <summary>
    /// The scroll area runs from top down to y 884; for example top 302 gives a height of 582.
    /// Horizontal scrolling is off, and ContentScroll is set so callers and BuildHistory can reach
    /// it.
    /// </summary>
    VBoxContainer ScrollBody(float top = 280)
    {
        ContentScroll = new ScrollContainer { Name = "PageScroll", HorizontalScrollMode = ScrollContainer.ScrollMode.Disabled, VerticalScrollMode = ScrollContainer.ScrollMode.Auto, FocusMode = FocusModeEnum.All };
        Body.AddChild(ContentScroll);
        Rect(ContentScroll, 78, top, 1484, 884 - top);
        var rows = new VBoxContainer { Name = "Rows", SizeFlagsHorizontal = SizeFlags.ExpandFill };
        rows.AddThemeConstantOverride("separation", 14);
        ContentScroll.AddChild(rows);
        return rows;
    }
    /// <summary>
    /// For container-managed layouts: these labels are not added to _copyLabels, so LayoutPanel
    /// never refits them. The compact minimum of 32 is applied only at creation time.
    /// </summary>
    Label FlowLabel(string text, int size = 28, bool wrap = false)
    {
        var windowSize = GetViewport() is SubViewport viewport ? viewport.Size : GetWindow().Size;
        // Compact uses the same window thresholds as LayoutPanel.
        if (windowSize.X < 1200 || windowSize.Y < 700) size = Math.Max(size, 32);
        var label = new Label
        {
            Text = text,
            MouseFilter = MouseFilterEnum.Ignore,
            SizeFlagsHorizontal = SizeFlags.ExpandFill,
            VerticalAlignment = VerticalAlignment.Center,
            AutowrapMode = wrap ? TextServer.AutowrapMode.WordSmart : TextServer.AutowrapMode.Off
        };
        label.AddThemeFontOverride("font", _serif);
        label.AddThemeFontSizeOverride("font_size", size);
        label.AddThemeColorOverride("font_color", Ink);
        return label;
    }
    /// <summary>
    /// Translucent cream fill with a 1px brown border, used for history rows, detail sections and
    /// building cards.
    /// </summary>
    static StyleBoxFlat PageFrame() => new()
    {
        BgColor = new(1, .97f, .86f, .16f),
        BorderColor = new("9b8058"),
        BorderWidthLeft = 1, BorderWidthRight = 1, BorderWidthTop = 1, BorderWidthBottom = 1,
        ContentMarginLeft = 20, ContentMarginRight = 20, ContentMarginTop = 16, ContentMarginBottom = 16
    };
    /// <summary>
    /// The column headers are Copy labels at 78 plus each column's x, and the row labels use the
    /// same x inside buttons that start at the scroll area's left edge of 78, so the columns line
    /// up.
    /// </summary>
    void BuildHistory()
    {
        Copy("HistoryTitle", "SETTLEMENT HISTORY", 90, 211, 1456, 43, 34);
        var rows = ScrollBody(302);
        foreach (var (text, x, width) in new[]
        {
            ("Started (local)", 20f, 290f), ("Result", 330f, 220f), ("Rounds¹", 570f, 170f), ("Score", 770f, 170f),
            ("Active time", 970f, 200f)
        })
            Copy("Header" + x, text, 78 + x, 263, width, 36, 26, HorizontalAlignment.Left);
        // With no history, only the two placeholder lines appear; the loop below adds nothing.
        if (_data.History.Count == 0)
        {
            rows.AddChild(FlowLabel("No settlements recorded yet", 36));
            rows.AddChild(FlowLabel("Start a game to begin your settlement history.", 27));
        }
        // run only numbers the button names; the game id is stored separately as metadata.
        int run = 0; foreach (var game in _data.History)
        {
            var button = new Button { Name = "Run" + run++, CustomMinimumSize = new(0, 96), TooltipText = "Open settlement details" };
            foreach (var state in new[] { "normal", "hover", "pressed" })
            {
                var box = PageFrame();
                if (state == "hover") box.BgColor = new(.4f, .35f, .2f, .14f);
                button.AddThemeStyleboxOverride(state, box);
            }
            button.AddThemeStyleboxOverride("focus", StatisticsButtonFocus());
            rows.AddChild(button);
            // Places labels at fixed positions inside the 96px row button. Long values are
            // ellipsised and keep their full text in the tooltip. FlowLabel sets the mouse filter
            // to Ignore, so clicks reach the button.
            void Field(string value, float x, float width, int size = 27)
            {
                var label = FlowLabel(value, size); label.ClipText = true;
                label.TextOverrunBehavior = TextServer.OverrunBehavior.TrimEllipsis;
                button.AddChild(label); Rect(label, x, 16, width, 62); label.TooltipText = value;
            }
            Field(StatisticsOverviewData.Date(game.StartedUtc), 20, 290); Field(StatisticsOverviewData.Outcome(game.Outcome), 330, 220);
            Field(StatisticsOverviewData.RunRounds(game), 570, 170);
            // GameOutcome.None means the game has not ended, so its score is labelled current
            // rather than final.
            Field((game.Outcome == GameOutcome.None ? "Current: " : "Final: ") + StatisticsOverviewData.Number(game.FinalScore), 770, 190, 25);
            // A partial game with no recorded seconds shows a dash instead of a zero duration.
            Field(game.Partial && game.ActiveSeconds == 0 ? "—" : StatisticsOverviewData.Time(game.ActiveSeconds), 970, 200, 25);
            Field(game.Partial ? "Partial statistics" : "", 1190, 235, 24);
            button.SetMeta("game_id", game.GameId);
            // The offset must be read before Rebuild frees this scroll container.
            button.Pressed += () => { _historyScroll = ContentScroll!.ScrollVertical; _detailId = game.GameId; Rebuild(); };
        }
        // Deferred, so the offset is applied after the container has laid out the new rows and
        // knows its scroll range.
        ContentScroll!.SetDeferred("scroll_vertical", _historyScroll);
        Copy("HistoryDefinition", "¹ Completed rounds. Partial games may have unknown totals; their displayed date is the tracking start.", 100, 888, 1440, 32, 22);
    }
    /// <summary>
    /// Builds stacked framed sections inside a scroll area: result and rounds, points, then one
    /// section per counter group, and finally any counters that no group claims.
    /// </summary>
    void BuildDetails(RunStatistics run)
    {
        Copy("DetailTitle", "SETTLEMENT · " + StatisticsOverviewData.Outcome(run.Outcome).ToUpperInvariant(), 90, 211, 1456, 48, 35);
        var list = ScrollBody(278);
        if (run.Partial) list.AddChild(FlowLabel("Partial statistics · only recorded activity is available; missing history is shown as —.", 27, true));
        // Each section has an upper-case title row, then name/value rows; the 830px minimum name
        // width leaves the rest of the row for right-aligned values.
        void Section(string title, IEnumerable<(string label, string value)> values)
        {
            var panel = new PanelContainer();
            panel.AddThemeStyleboxOverride("panel", PageFrame());
            list.AddChild(panel);
            var content = new VBoxContainer();
            content.AddThemeConstantOverride("separation", 12);
            panel.AddChild(content);
            content.AddChild(FlowLabel(title.ToUpperInvariant(), 32));
            foreach (var (label, value) in values)
            {
                var row = new HBoxContainer();
                content.AddChild(row);
                var name = FlowLabel(label, 27, true);
                name.CustomMinimumSize = new(830, 0);
                row.AddChild(name);
                var amount = FlowLabel(value, 27, true);
                amount.HorizontalAlignment = HorizontalAlignment.Right;
                row.AddChild(amount);
            }
        }
        Section("Result & rounds", new[]
        {
            ("Result", StatisticsOverviewData.Outcome(run.Outcome)),
            ("Defeat reason", run.DefeatReason switch { DefeatReason.FinalTeamLost => "Final Team lost", DefeatReason.SuppliesExhausted => "Supplies exhausted", _ => "—" }),
            (run.Partial ? "Tracking started (local)" : "Started (local)", StatisticsOverviewData.Date(run.StartedUtc)),
            ("Ended (local)", StatisticsOverviewData.Date(run.EndedUtc)),
            ("Completed rounds", StatisticsOverviewData.RunRounds(run)),
            (run.Outcome == GameOutcome.None ? "Current round" : "Round at end", run.CurrentRound > 0 ? StatisticsOverviewData.Exact(run.CurrentRound) : "—"),
            ("Active time" + (run.Partial ? " (recorded)" : ""), run.Partial && run.ActiveSeconds == 0 ? "—" : StatisticsOverviewData.Time(run.ActiveSeconds)),
            ("Game version", string.IsNullOrWhiteSpace(run.GameVersion) ? "—" : run.GameVersion),
            ("Rule version", run.BalanceVersion > 0 ? run.BalanceVersion.ToString() : "—")
        });
        Section("Points & population", new[]
        {
            (run.Outcome == GameOutcome.None ? "Current score" : "Final score", StatisticsOverviewData.Exact(run.FinalScore)),
            (run.Partial ? "Highest observed score" : "Highest score", StatisticsOverviewData.Exact(run.HighestScore)),
            (run.Partial ? "Lowest observed score" : "Lowest score", StatisticsOverviewData.Exact(run.LowestScore)),
            ("Peak concurrent Teams" + (run.Partial ? " (observed)" : ""), run.Partial && run.PeakTeams == 0 ? "—" : StatisticsOverviewData.Exact(run.PeakTeams))
        });
        (string title, string[] categories)[] groups =
        [
            ("Buildings", ["buildings.starting", "buildings.built", "buildings.upgraded", "buildings.razed", "buildings.lost"]),
            ("Loot · physical card counts", ["loot.starting", "loot.received", "loot.trade", "loot.upkeep", "loot.crisis"]),
            ("Food", ["food"]),
            ("Teams", ["teams.received", "teams.lost"]),
            ("Crises", ["crises.averted", "crises.loss", "crises.no_loss"])
        ];
        // Display names for each group category. Every non-food category listed in groups needs an
        // entry here, because the indexer below throws on a missing key.
        Dictionary<string, string> labels = new()
        {
            ["buildings.starting"] = "Starting grants", ["buildings.built"] = "New construction",
            ["buildings.upgraded"] = "Upgraded to target type", ["buildings.razed"] = "Razed", ["buildings.lost"] = "Lost to crises",
            ["loot.starting"] = "Starting cards (included in received)", ["loot.received"] = "Cards received (start + trade + production)",
            ["loot.trade"] = "Cards used in trade", ["loot.upkeep"] = "Cards used for upkeep", ["loot.crisis"] = "Cards lost to crises",
            ["food"] = "Food", ["teams.received"] = "Teams received", ["teams.lost"] = "Teams lost",
            ["crises.averted"] = "Fully averted by Defense", ["crises.loss"] = "Caused losses", ["crises.no_loss"] = "No losses (not averted by Defense)"
        };
        // For each category, counters whose key starts with category + "/" are sorted ordinally. A
        // total row comes first, then one indented row per sub-key. For example,
        // "buildings.built/a" = 3 and "buildings.built/b" = 2 give "New construction" 5, then rows
        // of 3 and 2.
        foreach (var (title, categories) in groups)
        {
            var values = new List<(string, string)>();
            foreach (string category in categories)
            {
                var pairs = run.Counters.Where(p => p.Key.StartsWith(category + "/", StringComparison.Ordinal)).OrderBy(p => p.Key, StringComparer.Ordinal).ToArray();
                // Partial runs with no matching counters show a dash instead of 0. Food has no
                // total row; it gets only a placeholder row when it has no flows.
                if (category != "food") values.Add((labels[category] + (run.Partial ? " · recorded" : ""), pairs.Length == 0 && run.Partial ? "—" : StatisticsOverviewData.Exact(pairs.Sum(static c => c.Value))));
                else if (pairs.Length == 0) values.Add(("Recorded Food flows", run.Partial ? "—" : "0"));
                foreach (var pair in pairs)
                {
                    // The sub-key is the text after the category and its slash.
                    string detail = pair.Key[(category.Length + 1)..];
                    // Picks the prefix used to look up names in _names; teams and food use an
                    // empty prefix, so their keys become "/" followed by the sub-key.
                    string nameCategory = category.StartsWith("buildings") ? "building"
                        : category.StartsWith("loot") ? "loot" : category.StartsWith("crises") ? "crisis" : "";
                    // Name order: the food crisis special case, then the supplied name map, then
                    // fixed wordings for common sub-keys, else the raw sub-key.
                    string name = category == "food" && detail == "crisis" ? "Lost to crises" :
                        _names.GetValueOrDefault(nameCategory + "/" + detail) ?? detail switch
                        {
                            "starting" => "Starting resources", "production" or "produced" => "Production", "upkeep" => "Used for upkeep",
                            "attack" => "Attacks", "crisis" => "Other crisis effects", _ => detail
                        };
                    values.Add(("    " + name, StatisticsOverviewData.Exact(pair.Value)));
                }
            }
            Section(title, values);
        }
        string[] known = groups.SelectMany(g => g.categories).ToArray();
        // Any counter that no known category prefix matches is listed with its raw key in a final
        // section, which appears only if there is at least one.
        var other = run.Counters.Where(p => !known.Any(k => p.Key.StartsWith(k + "/", StringComparison.Ordinal))).ToArray();
        if (other.Length > 0) Section("Other recorded counters", other.Select(p => (p.Key, StatisticsOverviewData.Exact(p.Value))));
    }
    /// <summary>
    /// A sort dropdown, a definition line and a two-column grid of building cards, whose rows come
    /// from _data.Buildings with the catalog and the current sort.
    /// </summary>
    void BuildBuildings()
    {
        Copy("BuildingsTitle", "BUILDING HISTORY", 90, 211, 1000, 44, 34, HorizontalAlignment.Left);
        BuildingSort = new OptionButton { Name = "BuildingSort" };
        BuildingSort.AddItem("Name"); BuildingSort.AddItem("Most built");
        BuildingSort.Selected = _mostBuilt ? 1 : 0;
        BuildingSort.AddThemeFontOverride("font", _serif); BuildingSort.AddThemeFontSizeOverride("font_size", 28);
        BuildingSort.AddThemeStyleboxOverride("focus", StatisticsButtonFocus());
        Body.AddChild(BuildingSort); Rect(BuildingSort, 1230, 211, 330, 52);
        // Rebuild frees this dropdown and creates a new one; by the time GrabFocus runs, the
        // BuildingSort property refers to the new dropdown, so focus moves from Back to the
        // rebuilt dropdown.
        BuildingSort.ItemSelected += index => { _mostBuilt = index == 1; Rebuild(); BuildingSort.GrabFocus(); };
        Copy("BuildingsDefinition", "Registered history · starting buildings are separate; upgrades count toward their target type, never as new construction.", 90, 267, 1460, 42, 23, HorizontalAlignment.Left);
        var list = ScrollBody(322);
        var grid = new GridContainer { Name = "BuildingGrid", Columns = 2, SizeFlagsHorizontal = SizeFlags.ExpandFill };
        grid.AddThemeConstantOverride("h_separation", 18); grid.AddThemeConstantOverride("v_separation", 18);
        list.AddChild(grid);
        foreach (var row in _data.Buildings(_catalog, _mostBuilt))
        {
            // Each card stores the building id as metadata and is at least 720×190, so two cards
            // fit side by side in the 1484px scroll area.
            var panel = new PanelContainer { Name = "Building_" + row.Building.Id, CustomMinimumSize = new(720, 190), SizeFlagsHorizontal = SizeFlags.ExpandFill };
            panel.AddThemeStyleboxOverride("panel", PageFrame()); panel.SetMeta("building_id", row.Building.Id);
            grid.AddChild(panel);
            var box = new HBoxContainer(); box.AddThemeConstantOverride("separation", 20); panel.AddChild(box);
            box.AddChild(new TextureRect { Texture = Card.LoadImage(row.Building.ImageFileName), CustomMinimumSize = new(145, 150), ExpandMode = TextureRect.ExpandModeEnum.IgnoreSize, StretchMode = TextureRect.StretchModeEnum.KeepAspectCentered, MouseFilter = MouseFilterEnum.Ignore });
            var text = new VBoxContainer { SizeFlagsHorizontal = SizeFlags.ExpandFill }; text.AddThemeConstantOverride("separation", 8); box.AddChild(text);
            text.AddChild(FlowLabel(row.Building.Name, 30, true));
            foreach (var (label, value) in new[] { ("Built", row.Built), ("Upgraded to this type", row.Upgraded) })
            {
                var line = new HBoxContainer(); text.AddChild(line);
                line.AddChild(FlowLabel(label, 25));
                var amount = FlowLabel(StatisticsOverviewData.Number(value), 29);
                amount.HorizontalAlignment = HorizontalAlignment.Right;
                // FlowLabel ignores the mouse by default; Pass is needed here so the exact-count
                // tooltip can appear.
                amount.TooltipText = "Recorded count: " + StatisticsOverviewData.Exact(value); amount.MouseFilter = MouseFilterEnum.Pass;
                line.AddChild(amount);
            }
        }
        // The footnote appears only when _data reports partial runs.
        if (_data.HasPartialRuns)
            Copy("BuildingsPartial", "Counts cover registered history; older partial games may be incomplete.", 100, 888, 1440, 32, 22);
    }
}
