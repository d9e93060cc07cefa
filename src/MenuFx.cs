/*
 * Builds the animated menu dressing and the world tags for the HUD. MenuFx.Attach is the entry
 * point: it binds MenuTheme to the HUD root, then puts a MenuBackdrop under the main menu and race
 * select screens, a DistantBattle behind the main menu and a MenuRail beside the main panel.
 * MenuTheme keeps per-race match counts in PlayerPrefs and toggles theme-* classes on the bound
 * root. MenuBackdrop reads its Accent on every repaint, and MenuRail reads ThemeRaceId for its
 * default text and emblem. MinerLabels stands apart: its Update takes a camera and a
 * ZoneGridRenderer and moves pooled labels over world points.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UIElements;

/// <summary>
/// Dresses the menu screens: the moving grid behind them, the distant battle, and the panel that
/// explains each menu button. Batch mode gets none of it.
/// </summary>
public static class MenuFx
{
    /// <summary>
    /// The backdrops and the rail are each skipped when an element with their name already exists,
    /// and the battle is skipped when MenuBattleImage exists, so a repeat call only rebinds the
    /// theme.
    /// </summary>
    public static void Attach(VisualElement hudRoot)
    {
        // Without a root or in batch mode the theme is not bound either, so MenuTheme.Apply stays
        // a no-op.
        if (hudRoot == null || Application.isBatchMode) { return; }
        // Bind runs first so that ThemeRaceId is settled before the MenuRail constructor builds
        // its default text from it.
        MenuTheme.Bind(hudRoot);

        VisualElement menuRoot = hudRoot.Q<VisualElement>("MainMenuRoot");
        VisualElement raceRoot = hudRoot.Q<VisualElement>("RaceSelectRoot");
        if (menuRoot != null && menuRoot.Q<VisualElement>("MenuBackdrop") == null)
        {
            // Index 0 makes it the first child, so it draws beneath the menu's own content; the
            // race screen's copy uses 0.55 strength and is fainter.
            menuRoot.Insert(0, new MenuBackdrop(1f) { name = "MenuBackdrop" });
        }
        if (raceRoot != null && raceRoot.Q<VisualElement>("MenuBackdrop") == null)
        {
            raceRoot.Insert(0, new MenuBackdrop(0.55f) { name = "MenuBackdrop" });
        }

        if (menuRoot != null && menuRoot.Q<VisualElement>("MenuBattleImage") == null)
        {
            DistantBattle battle = DistantBattle.Create(menuRoot);
            if (battle != null)
            {
                // Both go in at index 0 after the backdrop, which leaves the order Picture,
                // Overlay, backdrop, then the menu content, so the grid draws over the battle.
                menuRoot.Insert(0, battle.Overlay);
                menuRoot.Insert(0, battle.Picture);
            }
        }

        VisualElement mainPanel = hudRoot.Q<VisualElement>("MainMenuPanel");
        if (menuRoot != null && mainPanel != null && menuRoot.Q<VisualElement>("MenuHero") == null)
        {
            // The instance keeps no outside reference; it inserts its own elements and registers
            // its own callbacks.
            new MenuRail(menuRoot, mainPanel);
        }
    }
}

/// <summary>
/// Tints the menus with the accent of the race the player has fielded most, and counts finished
/// matches per race. The tint can be turned off and falls back to the default blue.
/// </summary>
public static class MenuTheme
{
    const string KeyEnabled = "cs_race_theme";
    /// <summary>
    /// Prefix of each race's match counter; the race id is appended to form the key.
    /// </summary>
    const string KeyPlays   = "cs_race_plays_";

    static readonly Color Blue = new Color(0.45f, 0.72f, 1f);

    // Races with their own accent; any other favourite keeps the default blue.
    static readonly Dictionary<string, Color> Accents = new Dictionary<string, Color>
    {
        { "anchor",    new Color(0.30f, 0.82f, 0.68f) },
        { "vanguard",  new Color(0.95f, 0.38f, 0.52f) },
        { "lattice",   new Color(0.55f, 0.62f, 1f) },
        { "seedling",  new Color(0.56f, 0.82f, 0.40f) },
        { "aperture",  new Color(1f, 0.84f, 0.45f) },
        { "grid_head", new Color(1f, 0.45f, 0.34f) },
    };

    /// <summary>
    /// Set by Bind; until then Apply returns at once.
    /// </summary>
    static VisualElement root;

    public static Color Accent { get; private set; } = Blue;
    public static string ThemeRaceId { get; private set; }

    public static bool Enabled
    {
        // Defaults to 1, so the tint is on until the player turns it off; the setter saves and
        // re-applies immediately.
        get => PlayerPrefs.GetInt(KeyEnabled, 1) != 0;
        set { PlayerPrefs.SetInt(KeyEnabled, value ? 1 : 0); PlayerPrefs.Save(); Apply(); }
    }

    /// <summary>The race you have fielded most. Null until you have finished a match.</summary>
    public static string FavouriteRaceId()
    {
        string best = null;
        int most = 0;
        // Only a strictly higher count replaces the current best, so ties go to the race listed
        // earlier: counts 3, 5, 5 pick the second race. With every count at zero the result stays
        // null.
        foreach (RaceDef race in RaceCatalog.All)
        {
            int plays = PlayerPrefs.GetInt(KeyPlays + race.id, 0);
            if (plays > most) { most = plays; best = race.id; }
        }
        return best;
    }

    public static int PlaysOf(string raceId) => PlayerPrefs.GetInt(KeyPlays + raceId, 0);

    /// <summary>Count a finished match against the race you fielded. -1 is a watched one, which is nobody's.</summary>
    public static void RecordRacePlayed(int raceIndex)
    {
        RaceDef[] all = RaceCatalog.All;
        // Out-of-range indices, including -1 for a watched match, record nothing and leave the
        // theme as it is.
        if (raceIndex < 0 || raceIndex >= all.Length) { return; }
        string key = KeyPlays + all[raceIndex].id;
        // Increments the stored count; Apply then lets the tint switch mid-session once another
        // race overtakes the old favourite.
        PlayerPrefs.SetInt(key, PlayerPrefs.GetInt(key, 0) + 1);
        PlayerPrefs.Save();
        Apply();
    }

    public static void Bind(VisualElement hudRoot)
    {
        root = hudRoot;
        ThemeRaceId = null;
        Apply();
    }

    public static void Apply()
    {
        if (root == null) { return; }
        // When the favourite has no entry in Accents it is treated as no favourite, so ThemeRaceId
        // stays null and MenuRail shows its generic text and no emblem.
        string favourite = Enabled ? FavouriteRaceId() : null;
        if (favourite != null && !Accents.ContainsKey(favourite)) { favourite = null; }

        // Every known class is set or cleared, so switching race removes the old class and at most
        // one theme-* class is on at a time.
        foreach (string id in Accents.Keys)
        {
            root.EnableInClassList("theme-" + id, id == favourite);
        }
        ThemeRaceId = favourite;
        Accent = favourite != null ? Accents[favourite] : Blue;
    }
}

/// <summary>
/// A perspective grid in the theme's accent: a floor of lines under a horizon, rungs travelling
/// towards the viewer, and short dashes of data falling above it. It only repaints while shown.
/// </summary>
public class MenuBackdrop : VisualElement
{
    public MenuBackdrop(float strength)
    {
        this.strength = strength;
        AddToClassList("menu-backdrop");
        pickingMode = PickingMode.Ignore;
        generateVisualContent += Draw;
        // The scheduler fires every 33 ms but repaints only while the element is shown; since Draw
        // reads the clock, each repaint advances the animation.
        schedule.Execute(() => { if (IsShown()) { MarkDirtyRepaint(); } }).Every(33);   // ~30fps is enough here
    }

    readonly float strength;

    /// <summary>Where the sky meets the grid, measured down from the top.</summary>
    public const float HorizonFraction = 0.6f;

    bool IsShown()
    {
        // Only this element's and its direct parent's display are checked, not those of further
        // ancestors.
        return panel != null && parent != null && parent.resolvedStyle.display != DisplayStyle.None
               && resolvedStyle.display != DisplayStyle.None;
    }

    static Color Fade(Color c, float alpha) => new Color(c.r, c.g, c.b, Mathf.Clamp01(alpha));

    void Draw(MeshGenerationContext mgc)
    {
        float w = contentRect.width;
        float h = contentRect.height;
        // Skips drawing before layout has given the element a usable size.
        if (w < 2f || h < 2f) { return; }

        Painter2D p = mgc.painter2D;
        Color a = MenuTheme.Accent;
        float t = Time.realtimeSinceStartup;
        float horizon = h * HorizonFraction;
        float floor = h - horizon;

        // Perspective floor: lines that widen towards the viewer.
        p.lineWidth = 1f;
        // Lines start close together at the horizon, 0.04 of spread per step, and fan out to a
        // full spread per step at the bottom. k dims the outer lines: i=0 gives k=1, i=±14 gives
        // about 0.35.
        float spread = w * 0.12f;
        for (int i = -14; i <= 14; i++)
        {
            float k = 1f - Mathf.Abs(i) / 15f * 0.7f;
            p.strokeColor = Fade(a, 0.20f * strength * k);
            p.BeginPath();
            p.MoveTo(new Vector2(w * 0.5f + i * spread * 0.04f, horizon));
            p.LineTo(new Vector2(w * 0.5f + i * spread, h));
            p.Stroke();
        }
        // Rungs travelling towards the viewer, so it reads as flying rather than standing still.
        float travel = (t * 0.22f) % 1f;
        for (int i = 0; i < 12; i++)
        {
            float k = (i + travel) / 12f;
            float y = horizon + floor * k * k;
            p.strokeColor = Fade(a, (0.04f + 0.26f * k) * strength);
            p.BeginPath(); p.MoveTo(new Vector2(0f, y)); p.LineTo(new Vector2(w, y)); p.Stroke();
        }
        // The horizon itself, brightest.
        p.lineWidth = 2f;
        p.strokeColor = Fade(a, 0.55f * strength);
        p.BeginPath(); p.MoveTo(new Vector2(0f, horizon)); p.LineTo(new Vector2(w, horizon)); p.Stroke();

        // Data falling above it.
        p.lineWidth = 2f;
        for (int i = 0; i < 28; i++)
        {
            // x and len depend only on the index, so each dash keeps the same column and phase
            // from frame to frame.
            float x = Frac(Mathf.Sin(i * 12.9898f) * 43758.547f) * w;
            float len = Frac(Mathf.Sin(i * 78.233f) * 12543.1f);
            float speed = 10f + (i % 5) * 5f;
            // As time grows, the modulo grows, so y decreases: each dash moves towards the top and
            // wraps back to the bottom at its own speed of 10 to 30 px per second.
            float y = h - ((t * speed + len * h) % h);
            // Fades dashes within 15% of the height from either edge; with h=600 the band is 90
            // px, so y=45 gives half alpha.
            float a01 = Mathf.Clamp01(Mathf.Min(y, h - y) / (h * 0.15f));
            p.strokeColor = Fade(a, 0.35f * strength * a01);
            p.BeginPath(); p.MoveTo(new Vector2(x, y)); p.LineTo(new Vector2(x + 2f, y)); p.Stroke();
        }
    }

    static float Frac(float v) => v - Mathf.Floor(v);
}

/// <summary>
/// A panel next to the main menu that describes the button under the pointer, plus a glint on every
/// button and a staggered reveal of the main buttons each time the menu opens.
/// </summary>
public class MenuRail
{
    /// <summary>
    /// Chips must be non-null because Show reads its Length; Cards may be null, which hides the
    /// card area.
    /// </summary>
    struct Info
    {
        public string Title;
        public string Text;
        public string[] Chips;
        public string[][] Cards;     // each is { title, detail }
    }

    const string SweepName = "MenuSweep";
    /// <summary>
    /// Delay between successive buttons in the reveal: 0, 55, 110 ms and so on.
    /// </summary>
    const int StaggerMs = 55;

    readonly VisualElement menuRoot;
    readonly VisualElement mainPanel;
    readonly VisualElement hero;
    readonly VisualElement cards;
    readonly VisualElement chips;
    readonly VisualElement emblemBox;
    readonly Label heroTitle;
    readonly Label heroText;
    readonly Image emblem;
    /// <summary>
    /// Cleared whenever the panel is hidden, so the next Tick that finds it shown replays the
    /// reveal and resets the description.
    /// </summary>
    bool wasShown;
    /// <summary>
    /// The button described last, so pointer moves inside that same button do not rebuild the
    /// panel.
    /// </summary>
    Button hovered;

    public MenuRail(VisualElement menuRoot, VisualElement mainPanel)
    {
        this.menuRoot = menuRoot;
        this.mainPanel = mainPanel;

        hero = new VisualElement { name = "MenuHero", pickingMode = PickingMode.Ignore };
        hero.AddToClassList("menu-hero");

        emblemBox = new VisualElement { pickingMode = PickingMode.Ignore };
        emblemBox.AddToClassList("menu-hero-emblem");
        emblem    = new Image { pickingMode = PickingMode.Ignore, scaleMode = ScaleMode.ScaleToFit };
        emblem.AddToClassList("menu-hero-emblem-image");
        emblemBox.Add(emblem);
        hero.Add(emblemBox);

        heroTitle = new Label(); heroTitle.AddToClassList("menu-hero-title");
        heroText  = new Label(); heroText.AddToClassList("menu-hero-text");
        chips     = new VisualElement(); chips.AddToClassList("menu-chips");
        cards     = new VisualElement(); cards.AddToClassList("menu-cards");

        hero.Add(heroTitle);
        hero.Add(heroText);
        hero.Add(chips);
        hero.Add(cards);

        // Places the rail right after the main panel among menuRoot's children; IndexOf gives -1
        // when mainPanel is not a direct child, which puts the rail first.
        menuRoot.Insert(menuRoot.IndexOf(mainPanel) + 1, hero);

        // One hook on the panel instead of one per button.
        mainPanel.RegisterCallback<PointerOverEvent>(OnOver);

        Show(DefaultInfo());

        // The menu is rebuilt or toggled elsewhere, so this polls and dresses whatever is live.
        mainPanel.schedule.Execute(Tick).Every(100);
    }

    bool PanelShown => menuRoot.resolvedStyle.display != DisplayStyle.None
                       && mainPanel.resolvedStyle.display != DisplayStyle.None
                       && !SplashScreen.Active;

    void Tick()
    {
        bool shown = PanelShown;
        // The rail is hidden together with the panel, the menu root, or while the splash screen is
        // active.
        hero.style.display = shown ? DisplayStyle.Flex : DisplayStyle.None;
        if (!shown) { wasShown = false; return; }

        int stagger = 0;
        // ToList takes a snapshot, so adding glints inside the loop does not disturb the query.
        foreach (Button b in mainPanel.Query<Button>().ToList())
        {
            // A glint is added once per button; buttons that are rebuilt elsewhere get one on the
            // next tick.
            if (b.Q<VisualElement>(SweepName) == null)
            {
                VisualElement glint = new VisualElement { name = SweepName, pickingMode = PickingMode.Ignore };
                glint.AddToClassList("menu-sweep");
                b.Add(glint);
            }
            // The reveal runs only on the first shown tick, and only for visible main-menu-button
            // buttons other than JoinButton. Each gets menu-pre, which is removed after its
            // staggered delay.
            if (!wasShown && b.resolvedStyle.display != DisplayStyle.None
                && b.ClassListContains("main-menu-button") && b.name != "JoinButton")
            {
                Button slab = b;
                slab.AddToClassList("menu-pre");
                slab.schedule.Execute(() => slab.RemoveFromClassList("menu-pre")).StartingIn(StaggerMs * stagger);
                stagger++;
            }
        }

        if (!wasShown)
        {
            // Opening the menu should show your own race rather than whatever the mouse
            // happened to be over when the screen was built.
            hovered = null;
            Show(DefaultInfo());
        }
        wasShown = true;
    }

    void OnOver(PointerOverEvent e)
    {
        // The walk stops at mainPanel; when no describable button is found, the panel keeps its
        // previous description.
        for (VisualElement el = e.target as VisualElement; el != null && el != mainPanel; el = el.parent)
        {
            // Walk up from whatever is under the cursor to the nearest button.
            if (el is Button b && b != hovered)
            {
                Info? info = DescribeButton(b);
                // A button with no description returns without updating hovered, so the previous
                // text stays.
                if (info == null) { return; }
                hovered = b;
                Show(info.Value);
                return;
            }
        }
    }

    /// <summary>
    /// The buttons have no common base, so this is how a row decides what it faces.
    /// </summary>
    static Info? DescribeButton(Button b)
    {
        // Buttons are matched by element name first; renaming one in the layout drops its
        // description.
        switch (b.name)
        {
            case "BrowseGamesButton": return new Info
            {
                Title = "Play Online",
                Text  = "Ranked 1v1, 2v2 and 3v3, or jump into an open game and find teammates.",
                Chips = new[] { "Ranked ladder", "Open games", "Friends and parties" },
            };
            case "HostButton":
            {
                // Computed on each new hover; a null summary falls back to the generic sentence.
                string lan = LocalAddresses.Summary(2);
                return new Info
                {
                    Title = "Host",
                    Text  = "Run a game on this computer. " + (lan != null
                                ? "Friends on your network type this into Join: " + lan
                                : "Friends join with your address."),
                    Chips = new[] { "Direct", "Your own rules" },
                };
            }
            case "JoinButton": return new Info
            {
                Title = "Join",
                Text  = "Join a game by its address. Type the host's address in the box first.",
                Chips = new[] { "Direct" },
            };
            case "EncyclopediaButton": return new Info
            {
                Title = "Encyclopedia",
                Text  = "Every unit, upgrade and rule, with the real cards.",
                Chips = new[] { RaceCatalog.All.Length + " races", "Glossary", "Controls" },
            };
            case "SettingsButton": return new Info
            {
                Title = "Settings",
                Text  = "Display, sound, controls, chat filter and the intro.",
                Chips = new string[0],
            };
            case "ReportProblemButton": return new Info
            {
                Title = "Report a problem",
                Text  = "Tell the developers what went wrong, with the details of your last match.",
                Chips = new string[0],
            };
            case "QuitButton": return new Info { Title = "Quit", Text = "Close the game.", Chips = new string[0] };
        }

        // The solo block is three rows that open inside themselves, so it is the one that speaks.
        if (b.text == "Solo Modes")
        {
            return new Info
            {
                Title = "Solo Modes",
                Text  = "Practice without anyone watching.",
                Chips = new string[0],
                Cards = new[]
                {
                    new[] { "Tutorial",          "A guided match" },
                    new[] { "Versus AI",         "1v1 to 3v3 against computers" },
                    new[] { "Sandbox and Replay","A free field, or watch a replay" },
                    new[] { "Spectator",         "Six computers play" },
                },
            };
        }
        // Null tells OnOver to leave the panel untouched.
        return null;
    }

    Info DefaultInfo()
    {
        // Uses ThemeRaceId rather than FavouriteRaceId, so with the tint off, or for a favourite
        // without an accent, the generic text shows.
        string fav = MenuTheme.ThemeRaceId;
        if (fav != null)
        {
            string race = fav;
            // Looks up the display name and falls back to the raw id when no race matches; there
            // is no break, so the last match wins.
            foreach (RaceDef r in RaceCatalog.All) { if (r.id == fav) { race = r.displayName; } }
            int plays = MenuTheme.PlaysOf(fav);
            return new Info
            {
                Title = race,
                Text  = "Your favourite race, so the menus wear its colours. You can turn that off in Settings > Display.",
                Chips = new[] { plays + (plays == 1 ? " match" : " matches") },
            };
        }
        return new Info
        {
            Title = "CyberStrike",
            Text  = "Pick a mode on the left. Point at any button to see what is behind it.",
            Chips = new string[0],
        };
    }

    void Show(Info info)
    {
        heroTitle.text = info.Title;
        heroText.text  = info.Text;

        // Chips and cards are rebuilt from scratch on every Show.
        chips.Clear();
        foreach (string c in info.Chips)
        {
            Label l = new Label(c);
            l.AddToClassList("menu-chip");
            chips.Add(l);
        }
        chips.style.display = info.Chips.Length > 0 ? DisplayStyle.Flex : DisplayStyle.None;

        cards.Clear();
        if (info.Cards != null)
        {
            foreach (string[] pair in info.Cards)
            {
                VisualElement card = new VisualElement();
                card.AddToClassList("menu-card");
                // Each card pair needs at least two entries: title, then detail.
                Label head = new Label(pair[0]); head.AddToClassList("menu-card-title");
                Label sub  = new Label(pair[1]); sub.AddToClassList("menu-card-text");
                card.Add(head);
                card.Add(sub);
                cards.Add(card);
            }
        }
        cards.style.display = info.Cards != null ? DisplayStyle.Flex : DisplayStyle.None;

        // The favourite race's icon, when there is one.
        Texture2D icon = MenuTheme.ThemeRaceId != null ? RaceCatalog.Icon(MenuTheme.ThemeRaceId) : null;
        emblem.image = icon;
        emblemBox.style.display = icon != null ? DisplayStyle.Flex : DisplayStyle.None;
    }
}

/// <summary>
/// Tags over the world: BOOTING over the miner while it boots, and CALIBRATING over every cell it
/// is calibrating, each with a countdown. They are placed through RuntimePanelUtils.ScreenToPanel.
/// </summary>
public class MinerLabels
{
    /// <summary>
    /// Heights are in world units above the point; TagWidth and TagHeightPx are panel pixels, used
    /// to centre each tag.
    /// </summary>
    const float BootTagHeight = 1.7f;
    const float CellTagHeight = 1.7f;
    const float TagWidth      = 100f;
    const float TagHeightPx   = 15f;

    static readonly Color BootColor = new Color(1f, 0.79f, 0.35f);
    static readonly Color CalibrateColor = new Color(0.62f, 0.78f, 0.93f);

    readonly VisualElement layer;
    readonly Label bootTag;
    readonly List<Label> cellTags = new List<Label>();

    public MinerLabels(VisualElement hudRoot)
    {
        // A full-size absolute layer at index 0 sits beneath the other HUD children and ignores
        // the pointer.
        layer = new VisualElement { pickingMode = PickingMode.Ignore };
        layer.style.position = Position.Absolute;
        layer.style.left = layer.style.top = layer.style.right = layer.style.bottom = 0f;
        hudRoot.Insert(0, layer);

        // There is a single boot tag; cell tags are created on demand in Update.
        bootTag = MakeTag(BootColor);
    }

    Label MakeTag(Color color)
    {
        Label l = new Label { pickingMode = PickingMode.Ignore };
        l.style.position = Position.Absolute;
        l.style.width = TagWidth;
        l.style.height = TagHeightPx;
        l.style.unityTextAlign = TextAnchor.MiddleCenter;
        l.style.unityFontStyleAndWeight = FontStyle.Bold;
        l.style.fontSize = 9.5f;
        l.style.letterSpacing = 1.1f;
        l.style.color = color;
        l.style.backgroundColor = new Color(0.04f, 0.07f, 0.11f, 0.82f);
        l.style.borderTopWidth = l.style.borderBottomWidth = l.style.borderLeftWidth = l.style.borderRightWidth = 1f;
        l.style.borderTopColor = l.style.borderBottomColor = l.style.borderLeftColor = l.style.borderRightColor =
            new Color(color.r, color.g, color.b, 0.75f);
        l.style.borderTopLeftRadius = l.style.borderTopRightRadius =
            l.style.borderBottomLeftRadius = l.style.borderBottomRightRadius = 3f;
        l.style.paddingLeft = l.style.paddingRight = l.style.paddingTop = l.style.paddingBottom = 0f;
        l.style.marginLeft = l.style.marginRight = l.style.marginTop = l.style.marginBottom = 0f;
        // Tags start hidden; Place is the only thing that shows them.
        l.style.display = DisplayStyle.None;
        layer.Add(l);
        return l;
    }

    public void Update(Camera camera, ZoneGridRenderer zones)
    {
        // ScreenToPanel needs layer.panel, so an unattached layer hides every tag instead of
        // placing them.
        if (camera == null || zones == null || layer.panel == null)
        {
            HideAll();
            return;
        }

        // The boot tag shows only while ticks remain and a miner position is found.
        if (zones.MinerBootTicks > 0 && zones.TryGetNewestMinerPosition(out Vector3 miner))
        {
            Place(bootTag, camera, miner + Vector3.up * BootTagHeight, "BOOTING " + Clock(zones.MinerBootTicks));
        }
        else
        {
            bootTag.style.display = DisplayStyle.None;
        }

        // Cell tags are used only while calibrating, one per free economy cell.
        List<Vector3> free = zones.MinerCalibrateTicks > 0 ? zones.FreeEconomyCells : null;
        int wanted = free != null ? free.Count : 0;
        // The pool grows as needed and never shrinks; surplus tags are hidden below.
        while (cellTags.Count < wanted) { cellTags.Add(MakeTag(CalibrateColor)); }

        for (int i = 0; i < cellTags.Count; i++)
        {
            if (i < wanted)
            {
                Place(cellTags[i], camera, free[i] + Vector3.up * CellTagHeight,
                    "CALIBRATING " + Clock(zones.MinerCalibrateTicks));
            }
            else
            {
                cellTags[i].style.display = DisplayStyle.None;
            }
        }
    }

    void Place(Label tag, Camera camera, Vector3 world, string text)
    {
        Vector3 screen = camera.WorldToScreenPoint(world);
        // A non-positive z means the point is behind the camera.
        if (screen.z <= 0f)
        {
            tag.style.display = DisplayStyle.None;
            return;
        }

        // Screen y counts up from the bottom, but the panel expects it from the top, so y is
        // flipped before conversion.
        Vector2 panel = RuntimePanelUtils.ScreenToPanel(layer.panel, new Vector2(screen.x, Screen.height - screen.y));
        tag.text = text;
        tag.style.display = DisplayStyle.Flex;
        // Offsets by half the tag size so the tag is centred on the projected point.
        tag.style.left = panel.x - TagWidth * 0.5f;
        tag.style.top = panel.y - TagHeightPx * 0.5f;
    }

    static string Clock(int ticks)
    {
        // Treats 60 ticks as one second and rounds up, so 1 tick shows 0:01 and 3700 ticks give 62
        // s, shown as "1:02".
        int s = Mathf.CeilToInt(ticks / 60f);
        return $"{s / 60}:{s % 60:00}";
    }

    void HideAll()
    {
        bootTag.style.display = DisplayStyle.None;
        for (int i = 0; i < cellTags.Count; i++) { cellTags[i].style.display = DisplayStyle.None; }
    }
}
