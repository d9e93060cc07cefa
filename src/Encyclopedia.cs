/*
 * Builds an in-game help book as a UI Toolkit overlay on a HUD root and switches it between pages:
 * units and races, a glossary, effects, damage, attack types, economy, controls, lore, and search
 * results. The static entry points find the one instance per root again through the overlay's
 * userData, so the element tree is built only once and then shown or hidden. Every page switch
 * clears the content column and rebuilds that page from scratch out of RaceCatalog,
 * UnitCardLibrary, LoreText, KeyBindings and this class's own entry tables. The selected race,
 * unit and lore tab are kept on the instance, so they survive page switches and reopening. The
 * card drawing is left to HoverCard, UnitCardBuilder and CardStatusIcon. Esc closes the book only
 * if a caller runs Tick every frame.
 */
using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.UIElements;

/// <summary>
/// An in-game help book, opened from the main menu.
///
/// Every symbol next to a term is the exact icon the game uses, drawn by the same
/// <see cref="CardStatusIcon"/>. Search reaches everything: units by name, and every entry
/// below by its term and by the words in its description.
///
/// Built once per HUD root and reused on every later open.
/// </summary>
public class Encyclopedia
{
    /// <summary>Whether the overlay is on screen right now.</summary>
    public static bool IsOpen { get; private set; }

    /// <summary>Opened from the title screen. Only then does Esc close the book.</summary>
    private static bool openedFromMenu;

    // ---- lifecycle ---------------------------------------------------------

    private const string OverlayName = "EncyclopediaOverlay";

    /// <summary>
    /// The root of the whole book. Its userData holds this instance, which is how Show,
    /// CloseCurrent and the menu button find the same book again on a later call without a static
    /// reference to it.
    /// </summary>
    private readonly VisualElement overlay;
    /// <summary>
    /// The scroll view that every page and every set of search results is built into. ShowPage and
    /// OnSearchChanged clear it before they add anything, so no page leaves rows behind for the
    /// next one.
    /// </summary>
    private readonly ScrollView content;
    /// <summary>
    /// The right-hand column for the selected unit's card. It is filled only by BuildUnits, and
    /// ShowPage and OnSearchChanged clear or hide it whenever something else is shown.
    /// </summary>
    private readonly ScrollView cardColumn;
    /// <summary>
    /// Every change to its text goes to OnSearchChanged. Code that switches page on its own clears
    /// it with SetValueWithoutNotify, so that the callback does not run and build a second page
    /// just before the wanted one.
    /// </summary>
    private readonly TextField search;
    /// <summary>
    /// One button per Page value below Search. A button's index is also the Page's integer value
    /// and its index into PageNames, so the enum, PageNames and this array must keep the same order
    /// and length.
    /// </summary>
    private readonly Button[] navButtons = new Button[8];
    /// <summary>
    /// This starts as default(Page), which is Units, so the first Open shows the unit picker. Open
    /// shows it again, which brings the reader back to the last page viewed. It holds Search while
    /// search results fill the content column.
    /// </summary>
    private Page page;
    /// <summary>
    /// These are kept across page switches and reopenings. BuildUnits replaces them with the first
    /// race or unit when they no longer match anything in the catalog, so stale ids cannot leave
    /// the unit page empty.
    /// </summary>
    private string selectedRace;
    private string selectedUnitId;

    /// <summary>Show the book on the given HUD root, creating it on first use.</summary>
    public static void Show(VisualElement hudRoot, bool fromMenu)
    {
        // With no root there is nowhere to put the overlay, so no book is created and
        // openedFromMenu keeps its old value.
        if (hudRoot == null) return;

        // Q searches the root's descendants for the overlay by name. If the element is missing, or
        // its userData is not a book, a new book is built and attached to the root, so each root
        // gets one book and keeps it.
        Encyclopedia book = hudRoot.Q<VisualElement>(OverlayName)?.userData as Encyclopedia;
        if (book == null) book = new Encyclopedia(hudRoot);
        // This flag is static and shared by every book. The last Show call decides whether Esc may
        // close, whichever root that call was on.
        openedFromMenu = fromMenu;
        book.Open();
    }

    /// <summary>Close the book if it is open on this HUD root. Callers use it to clear it
    /// before something else takes the screen, such as a replay opening.</summary>
    public static void CloseCurrent(VisualElement hudRoot)
    {
        // The null-conditional chain turns this into a no-op when the root is null or no book was
        // ever built on it. Calling it on a book that is already hidden just hides it again and
        // clears the search text.
        VisualElement overlay = hudRoot?.Q<VisualElement>(OverlayName);
        (overlay?.userData as Encyclopedia)?.Close();
    }

    /// <summary>Esc closes a book that was opened from the menu.</summary>
    public static void Tick(VisualElement hudRoot)
    {
        // Nothing happens unless the book is open and was opened from the menu. Keyboard.current
        // is null when no keyboard is connected, and wasPressedThisFrame is true only on the frame
        // of the press. The caller must therefore run this once per frame, or a press can be
        // missed.
        if (!IsOpen || !openedFromMenu) return;
        if (Keyboard.current == null || !Keyboard.current.escapeKey.wasPressedThisFrame) return;
        CloseCurrent(hudRoot);
    }

    /// <summary>Add the "Encyclopedia" button to the main menu.
    /// Safe to call every time the menu is shown: the panel keeps its children while hidden,
    /// so the button is added exactly once.</summary>
    public static void AddMainMenuButton(VisualElement hudRoot)
    {
        // The named button is looked up inside the menu panel before anything is added. Because of
        // this check, calling the method on every menu show does not stack up copies.
        VisualElement panel = hudRoot.Q<VisualElement>("MainMenuPanel");
        if (panel == null || panel.Q<Button>("EncyclopediaButton") != null) return;

        // The menu button always passes fromMenu true. This is what lets Tick close this copy of
        // the book with Esc.
        Button button = new Button(() => Show(hudRoot, fromMenu: true)) { text = "Encyclopedia" };
        button.name = "EncyclopediaButton";
        button.AddToClassList("main-menu-button");
        button.AddToClassList("menu-stack-button");
        // The button goes into the game column when the HUD has one, and straight into the panel
        // otherwise.
        GameMenu.AddMainMenuButton(hudRoot.Q<VisualElement>("MenuColGame") ?? panel, button);
    }

    private void Open()
    {
        // Showing and rebuilding the current page on every open means the book picks up anything
        // that changed while it was closed, such as key bindings the Controls page reads.
        overlay.style.display = DisplayStyle.Flex;
        overlay.BringToFront();
        IsOpen = true;
        // When Close cleared a search that was showing results, the change callback has already
        // set page back to Units. Reopening then shows the unit picker and not an empty search
        // page.
        ShowPage(page);
    }

    private void Close()
    {
        // This hides the book without destroying it, so the next Show reuses the same elements.
        overlay.style.display = DisplayStyle.None;
        // This assigns value rather than calling SetValueWithoutNotify, so OnSearchChanged runs
        // whenever the text was not already empty. With results on screen, that moves page back to
        // Units before the book is next opened.
        search.value = "";
        IsOpen = false;
    }

    // ---- construction ------------------------------------------------------

    private Encyclopedia(VisualElement hudRoot)
    {
        // The constructor builds the element tree once: the overlay, a window, a header with the
        // title, search field and Close button, and a body with nav, content and card columns. The
        // overlay is appended hidden and does not appear until Open runs.
        IsOpen = false;
        overlay = new VisualElement { name = OverlayName, userData = this };
        overlay.AddToClassList("game-menu-overlay");
        overlay.style.display = DisplayStyle.None;

        VisualElement window = new VisualElement();
        window.AddToClassList("game-menu-panel");
        // The window takes 92% of the width, up to 1180 px, and 90% of the height. Setting
        // minWidth to 0 lets it go narrower than its content on small screens.
        window.style.width = new StyleLength(Length.Percent(92f));
        window.style.maxWidth = 1180f;
        window.style.height = new StyleLength(Length.Percent(90f));
        window.style.minWidth = 0f;
        window.style.flexDirection = FlexDirection.Column;

        // Header: title, search, close.
        VisualElement header = new VisualElement();
        // The header keeps its height (flexShrink 0), so when space runs short the body shrinks
        // and scrolls instead.
        header.style.flexDirection = FlexDirection.Row;
        header.style.alignItems = Align.Center;
        header.style.marginBottom = 8f;
        header.style.flexShrink = 0f;
        Label title = new Label("Encyclopedia");
        title.AddToClassList("game-menu-title");
        title.style.marginBottom = 0f;
        title.style.marginRight = 16f;
        header.Add(title);

        search = new TextField { value = "" };
        search.style.flexGrow = 1f;
        search.tooltip = "Search units, words and effects";
        // Each keystroke arrives here with the whole new text. OnSearchChanged decides whether it
        // is long enough to search.
        search.RegisterValueChangedCallback(e => OnSearchChanged(e.newValue));
        header.Add(search);

        Button close = new Button(Close) { text = "Close" };
        close.AddToClassList("game-menu-item");
        close.style.marginLeft = 10f;
        close.style.marginTop = 0f;
        close.style.marginBottom = 0f;
        close.style.width = 90f;
        header.Add(close);
        window.Add(header);

        // Body: left nav, page content, and a second column for a selected unit's card.
        VisualElement body = new VisualElement();
        // The body fills the height left under the header. With minHeight 0 it can shrink below
        // the height of its content, so the two scroll views scroll rather than stretching the
        // window past the screen.
        body.style.flexDirection = FlexDirection.Row;
        body.style.flexGrow = 1f;
        body.style.flexShrink = 1f;
        body.style.minHeight = 0f;

        VisualElement nav = new VisualElement();
        nav.style.width = 190f;
        nav.style.flexShrink = 0f;
        nav.style.marginRight = 12f;
        // Each button captures its own copy of the page in target. The for variable i is a single
        // variable shared by every pass, so lambdas that captured it would all see 8 once the loop
        // had finished.
        for (int i = 0; i < navButtons.Length; i++)
        {
            Page target = (Page)i;
            // The search text is cleared without a notification before switching. A notified clear
            // would first rebuild the Units page from the search callback, only to throw it away
            // at once.
            Button b = new Button(() => { search.SetValueWithoutNotify(""); ShowPage(target); }) { text = PageNames[i] };
            b.AddToClassList("set-seg");
            b.style.marginBottom = 4f;
            b.style.unityTextAlign = TextAnchor.MiddleLeft;
            navButtons[i] = b;
            nav.Add(b);
        }
        body.Add(nav);

        // The content column grows into whatever width is left between the 190 px nav and the 372
        // px card column, when that column is showing.
        content = new ScrollView(ScrollViewMode.Vertical);
        content.horizontalScrollerVisibility = ScrollerVisibility.Hidden;
        content.style.flexGrow = 1f;
        content.style.flexShrink = 1f;
        content.style.minHeight = 0f;
        content.style.paddingLeft = 6f;
        content.style.paddingRight = 10f;
        body.Add(content);

        // Shows the selected unit's card on the Units page and is hidden on every other page.
        cardColumn = new ScrollView(ScrollViewMode.Vertical);
        cardColumn.horizontalScrollerVisibility = ScrollerVisibility.Hidden;
        cardColumn.style.width = 372f;
        cardColumn.style.flexShrink = 0f;
        cardColumn.style.minHeight = 0f;
        cardColumn.style.marginLeft = 8f;
        cardColumn.style.paddingLeft = 12f;
        cardColumn.style.paddingRight = 6f;
        cardColumn.style.borderLeftWidth = 1f;
        cardColumn.style.borderLeftColor = new Color(0.08f, 0.25f, 0.35f);
        // The card column starts hidden, and ShowPage shows it only for the Units page.
        cardColumn.style.display = DisplayStyle.None;
        body.Add(cardColumn);

        window.Add(body);

        overlay.Add(window);
        // It is appended last, after the HUD's existing children. Open still calls BringToFront,
        // because other elements may be added after this one.
        hudRoot.Add(overlay);
    }

    // ---- pages -------------------------------------------------------------

    private void ShowPage(Page p)
    {
        // ShowPage is the one place where a page is chosen. It records the page, lights that
        // page's nav button, wipes both columns and calls the page's builder. The builders only
        // add to content, so they rely on this clearing first.
        page = p;
        // The page's own nav button is lit; none is while search results are showing.
        for (int i = 0; i < navButtons.Length; i++)
            navButtons[i].EnableInClassList("set-seg-on", p != Page.Search && (int)p == i);

        // Clearing drops the old buttons and their click callbacks along with them. Resetting
        // scrollOffset means a new page always starts at its top rather than at the old page's
        // scroll position.
        content.Clear();
        content.scrollOffset = Vector2.zero;
        cardColumn.Clear();
        cardColumn.scrollOffset = Vector2.zero;
        // The card column is shown only for the Units page. On every other page the content column
        // takes the full width.
        cardColumn.style.display = p == Page.Units ? DisplayStyle.Flex : DisplayStyle.None;

        // Search has no case here. Its content is built only by OnSearchChanged, so
        // ShowPage(Page.Search) would leave the content column empty.
        switch (p)
        {
            case Page.Units: BuildUnits(); break;
            case Page.Glossary: BuildEntries("Glossary", "The words this game uses.", Glossary); break;
            case Page.Effects: BuildEffects(); break;
            case Page.Damage: BuildDamage(); break;
            case Page.AttackTypes: BuildAttackTypes(); break;
            case Page.Economy: BuildEconomy(); break;
            case Page.Controls: BuildControls(); break;
            case Page.Lore: BuildLore(); break;
        }
    }

    /// <summary>
    /// Heading, SubHeading and Para are the three text styles every page uses. Heading and Para
    /// wrap long text (WhiteSpace.Normal); SubHeading does not, so its text must be short.
    /// </summary>
    private static Label Heading(string text)
    {
        Label l = new Label(text);
        l.style.fontSize = 20f;
        l.style.unityFontStyleAndWeight = FontStyle.Bold;
        l.style.color = Accent;
        l.style.marginBottom = 6f;
        l.style.whiteSpace = WhiteSpace.Normal;
        return l;
    }

    private static Label SubHeading(string text)
    {
        Label l = new Label(text);
        l.style.fontSize = 14f;
        l.style.unityFontStyleAndWeight = FontStyle.Bold;
        l.style.color = new Color(0.43f, 0.71f, 0.94f);
        l.style.marginTop = 10f;
        l.style.marginBottom = 4f;
        return l;
    }

    private static Label Para(string text, bool muted = false)
    {
        Label l = new Label(text);
        l.style.fontSize = 14f;
        // A muted Para is used for introductions and "nothing here" notes. The rest of the prose
        // uses TextColor.
        l.style.color = muted ? Muted : TextColor;
        l.style.whiteSpace = WhiteSpace.Normal;
        l.style.marginBottom = 8f;
        return l;
    }

    /// <summary>One glossary-style row: a symbol, the term, and what it means. The symbol is
    /// the game's own icon, drawn on the dark translucent chip the unit cards use so it reads
    /// the same as on the battlefield. <paramref name="icon"/> is null for entries with no
    /// symbol of their own, which get a plain marker.</summary>
    private static VisualElement EntryRow(string term, string text, CardStatusIcon.Kind? icon = null,
        bool active = true, CardStatusIcon.Kind[] more = null)
    {
        // EntryRow lays out a row of three parts: a symbol holder, a term column of fixed width
        // and a description that wraps. Every row in the glossary, effects, damage, attack types,
        // economy and controls pages is built this way, so their terms line up.
        VisualElement row = new VisualElement();
        row.style.flexDirection = FlexDirection.Row;
        row.style.alignItems = Align.FlexStart;
        row.style.marginBottom = 7f;

        VisualElement iconHolder;
        // The row of several icons is used only when icon is set and more has at least one entry.
        // If more is passed without icon, the row falls through to the plain marker.
        if (icon.HasValue && more != null && more.Length > 0)
        {
            // A term that covers several symbols (air and ground targets).
            iconHolder = new VisualElement();
            iconHolder.style.flexDirection = FlexDirection.Row;
            // Every icon here is drawn at 20 px on the shared Backdrop color. The same active flag
            // applies to all of them, which is how the "Grey symbol" entry shows a symbol in its
            // greyed state.
            iconHolder.Add(new CardStatusIcon(icon.Value, active, 20f, Backdrop));
            foreach (CardStatusIcon.Kind k in more)
            {
                CardStatusIcon extra = new CardStatusIcon(k, active, 20f, Backdrop);
                extra.style.marginLeft = 3f;
                iconHolder.Add(extra);
            }
        }
        else if (icon.HasValue)
        {
            iconHolder = new CardStatusIcon(icon.Value, active, 20f, Backdrop);
        }
        else
        {
            // No icon of its own: a plain marker instead.
            iconHolder = new VisualElement();
            // The 8 px square with a 4 px corner radius draws as a circle. Its top margin of 6 px
            // brings it down level with the first line of the 14 px term text.
            iconHolder.style.width = 8f;
            iconHolder.style.height = 8f;
            iconHolder.style.borderTopLeftRadius = iconHolder.style.borderTopRightRadius =
                iconHolder.style.borderBottomLeftRadius = iconHolder.style.borderBottomRightRadius = 4f;
            iconHolder.style.backgroundColor = Muted;
            iconHolder.style.marginTop = 6f;
            iconHolder.style.marginLeft = 6f;
            iconHolder.style.marginRight = 6f;
        }
        // This is set after all three branches so that every holder, icon or marker, ends with the
        // same 10 px gap. For the marker it replaces the 6 px set above.
        iconHolder.style.marginRight = 10f;
        iconHolder.style.flexShrink = 0f;
        row.Add(iconHolder);

        // Fixed-width term column on every row, icon or marker alike.
        Label name = new Label(term);
        // The fixed 150 px term width keeps all descriptions starting in one column. FlowLegend
        // and ChipLegend use a 150 px slot for the same reason.
        name.style.width = 150f;
        name.style.flexShrink = 0f;
        name.style.fontSize = 14f;
        name.style.unityFontStyleAndWeight = FontStyle.Bold;
        name.style.color = new Color(0.75f, 0.92f, 1f);
        name.style.whiteSpace = WhiteSpace.Normal;
        row.Add(name);

        Label desc = new Label(text);
        desc.style.flexGrow = 1f;
        desc.style.flexShrink = 1f;
        desc.style.fontSize = 14f;
        desc.style.color = TextColor;
        desc.style.whiteSpace = WhiteSpace.Normal;
        row.Add(desc);
        return row;
    }

    /// <summary>A row that wraps its chips onto further rows instead of squeezing them.</summary>
    private static VisualElement WrapRow()
    {
        VisualElement row = new VisualElement();
        row.style.flexDirection = FlexDirection.Row;
        // With wrapping on, a long set of race or unit buttons moves onto new lines instead of
        // squeezing each button narrower.
        row.style.flexWrap = Wrap.Wrap;
        return row;
    }

    // ---- unit picker and its cards -----------------------------------------

    private void BuildUnits()
    {
        // BuildUnits draws the race buttons, then the chosen race's units grouped into tiers 1 to
        // 3, and puts the chosen unit's card in the right column. Every button click only changes
        // the selection and calls ShowPage(Page.Units), which rebuilds the whole page.
        content.Add(Heading("Races and units"));
        content.Add(Para("Pick a race, then a unit to see its card. Every race and unit is here, whether or not you have played them.", true));

        RaceDef[] races = RaceCatalog.All;
        // With an empty catalog the page ends after its introduction, and the card column stays
        // empty.
        if (races.Length == 0) return;
        // A missing or unknown race id falls back to the first race in the catalog. This also
        // covers a race id set from search that FindRace cannot match exactly.
        if (string.IsNullOrEmpty(selectedRace) || FindRace(races, selectedRace) == null)
            selectedRace = races[0].id;

        VisualElement raceRow = WrapRow();
        foreach (RaceDef r in races)
        {
            RaceDef captured = r;
            // Picking a race clears the chosen unit. The rebuild then selects that race's first
            // unit rather than keeping a unit from another race.
            Button b = new Button(() => { selectedRace = captured.id; selectedUnitId = null; ShowPage(Page.Units); }) { text = r.displayName };
            b.AddToClassList("set-seg");
            if (r.id == selectedRace) b.AddToClassList("set-seg-on");
            b.style.marginRight = 6f;
            b.style.marginBottom = 6f;
            raceRow.Add(b);
        }
        content.Add(raceRow);

        // The fallback above guarantees that race is found here, so it is never null.
        RaceDef race = FindRace(races, selectedRace);
        if (!string.IsNullOrEmpty(race.description))
            content.Add(Para(race.description, true));

        List<UnitDefinition> units = new List<UnitDefinition>();
        // The race match ignores case. Units marked spawnOnly, and units whose tier is outside 1
        // to 3, never appear on this page, even though search can still list them.
        foreach (UnitDefinition d in UnitCardLibrary.All())
            if (!d.spawnOnly && string.Equals(d.race, race.id, StringComparison.OrdinalIgnoreCase) && d.tier >= 1 && d.tier <= 3)
                units.Add(d);
        // Tier, then the slot order within the tier.
        units.Sort((a, b) => a.tier != b.tier ? a.tier.CompareTo(b.tier) : a.slotInTier.CompareTo(b.slotInTier));

        // After sorting, the fallback is the race's lowest-tier unit with the smallest slotInTier.
        // For example, units at (tier 2, slot 0), (tier 1, slot 2) and (tier 1, slot 1) make (tier
        // 1, slot 1) the default.
        if (selectedUnitId == null || units.Find(u => u.id == selectedUnitId) == null)
            selectedUnitId = units.Count > 0 ? units[0].id : null;

        // All three tier headings are always drawn. A tier with no units gets a muted "No units
        // yet." line in place of its row of buttons.
        for (int t = 1; t <= 3; t++)
        {
            content.Add(SubHeading("Tier " + t));
            VisualElement row = WrapRow();
            bool any = false;
            foreach (UnitDefinition d in units)
            {
                if (d.tier != t) continue;
                any = true;
                UnitDefinition captured = d;
                // Clicking a unit keeps the race and just rebuilds the page with the new unit's
                // card.
                Button b = new Button(() => { selectedUnitId = captured.id; ShowPage(Page.Units); }) { text = d.displayName };
                b.AddToClassList("set-seg");
                if (d.id == selectedUnitId) b.AddToClassList("set-seg-on");
                b.style.marginRight = 6f;
                b.style.marginBottom = 6f;
                row.Add(b);
            }
            content.Add(any ? row : Para("No units yet.", true));
        }

        // picked is null only when the race has no units in tiers 1 to 3. In that case the card
        // column shows a hint in place of a card.
        UnitDefinition picked = units.Find(u => u.id == selectedUnitId);
        if (picked != null)
        {
            FillUnit(cardColumn, picked);
        }
        else
        {
            cardColumn.Add(Para("Click a unit to see its card.", true));
        }
    }

    /// <summary>
    /// This compares ids with ordinal, case-sensitive equality and returns the first match, or null
    /// when no race has that id.
    /// </summary>
    private static RaceDef FindRace(RaceDef[] races, string id)
    {
        foreach (RaceDef r in races)
            if (r.id == id) return r;
        return null;
    }

    /// <summary>The unit's card, drawn by the same HoverCard the match uses, followed by
    /// its upgrades.</summary>
    private static void FillUnit(VisualElement into, UnitDefinition def)
    {
        // FillUnit adds the unit's card and then its upgrades to the given element. The card gets
        // the "hover-card" class and is laid out in the flow (relative, full width), so it can sit
        // in a scrolling column instead of floating.
        VisualElement holder = new VisualElement();
        holder.AddToClassList("hover-card");
        holder.style.position = Position.Relative;
        holder.style.width = new StyleLength(Length.Percent(100f));
        try
        {
            // The definition goes to UnitCardBuilder.ForUnit with null as its second argument, and
            // HoverCard then fills the holder from what that returns.
            HoverCard.BuildInto(holder, UnitCardBuilder.ForUnit(def, null));
        }
        catch (Exception e)
        {
            // Never throw into the HUD build: a unit this card cannot draw still gets its name.
            holder.Add(Para("This unit's card could not be drawn.", true));
            // Any exception while drawing the card is logged with the unit's id, and the book
            // carries on to the upgrade list.
            Debug.LogWarning("[Encyclopedia] card for " + def.id + ": " + e.Message);
        }
        into.Add(holder);

        into.Add(SubHeading("Upgrades"));
        // Flavors (the pick-one pair) get their own gold-headed block underneath.
        List<UpgradeDef> active = new List<UpgradeDef>();
        List<UpgradeDef> flavors = new List<UpgradeDef>();
        // A null upgrades array or null entries are skipped. Each group keeps the order the
        // definition lists them in.
        if (def.upgrades != null)
            foreach (UpgradeDef u in def.upgrades)
            {
                if (u == null) continue;
                (IsFlavor(u) ? flavors : active).Add(u);
            }
        foreach (UpgradeDef u in active) into.Add(UpgradeRow(u, false, def));
        if (flavors.Count > 0)
        {
            into.Add(SubHeading("Flavor (pick one at a time)"));
            foreach (UpgradeDef u in flavors) into.Add(UpgradeRow(u, true, def));
        }
    }

    /// <summary>
    /// The checks run in this order: alwaysOn never counts as a flavor, even with flavor set; then
    /// the flavor flag; then any ability whose type is neither empty nor "None" in any letter case.
    /// For example, type "Leap" makes a flavor, and "none" does not.
    /// </summary>
    private static bool IsFlavor(UpgradeDef u)
    {
        if (u.alwaysOn) return false;
        if (u.flavor) return true;
        return u.ability != null && !string.IsNullOrEmpty(u.ability.type)
            && !string.Equals(u.ability.type, "None", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>One upgrade: its name, its description, one line per effect (the same
    /// sentences the in-match unit card prints, from UnitCardBuilder.DescribeUpgradeDef), and
    /// below them the card's plain wording of the upgrade in italic.</summary>
    private static VisualElement UpgradeRow(UpgradeDef u, bool flavor, UnitDefinition unit)
    {
        // UpgradeRow builds one upgrade as a name, an optional description, rules lines from
        // UnitCardBuilder and an italic plain wording. Failures in either UnitCardBuilder call are
        // logged and leave the row shorter instead of breaking the page.
        VisualElement row = new VisualElement();
        row.style.marginBottom = 6f;

        Label name = new Label(u.name);
        name.style.fontSize = 13f;
        name.style.unityFontStyleAndWeight = FontStyle.Bold;
        // Flavor names are gold so they match the gold "Flavor" block heading. All other upgrade
        // names use the term color of the glossary rows.
        name.style.color = flavor ? Gold : new Color(0.75f, 0.92f, 1f);
        row.Add(name);

        if (!string.IsNullOrEmpty(u.description))
        {
            Label desc = new Label(u.description);
            desc.style.fontSize = 12f;
            desc.style.color = TextColor;
            desc.style.whiteSpace = WhiteSpace.Normal;
            desc.style.marginBottom = 2f;
            row.Add(desc);
        }

        // The card's rules lines first, then the card's plain wording of the same upgrade.
        List<string> lines = null;
        // If this throws, lines stays null. The rules lines, the plain wording and the "No
        // description yet." fallback are all then skipped, and the row keeps only the name and any
        // description.
        try { lines = UnitCardBuilder.DescribeUpgradeDef(u, unit); }
        catch (Exception e) { Debug.LogWarning("[Encyclopedia] upgrade " + u.name + ": " + e.Message); }
        if (lines != null)
        {
            foreach (string line in lines)
            {
                // A line with symbol tokens is drawn with the card's own icons inline.
                string symbolized = UnitCardBuilder.Symbolize(line);
                // Symbolize rewrites the line, and a '{' in its result is taken to mean that
                // symbol tokens are present. Those lines go to CardStatusIcon.Inline with the
                // symbolized text. Every other line is printed from the original, unsymbolized
                // text.
                if (symbolized.IndexOf('{') >= 0)
                {
                    row.Add(CardStatusIcon.Inline("▸ " + symbolized, null, 14f,
                        Backdrop, true, new Color(0.78f, 0.86f, 0.93f),
                        12f));
                }
                else
                {
                    Label line_ = new Label("▸ " + line);
                    line_.style.fontSize = 12f;
                    line_.style.color = new Color(0.78f, 0.86f, 0.93f);
                    line_.style.whiteSpace = WhiteSpace.Normal;
                    row.Add(line_);
                }
            }
            // The plain wording is fetched only when the rules lines were produced. An empty or
            // null result adds nothing.
            string plain = null;
            try { plain = UnitCardBuilder.PlainUpgradeDef(u, unit); }
            catch (Exception e) { Debug.LogWarning("[Encyclopedia] upgrade " + u.name + " (plain): " + e.Message); }
            if (!string.IsNullOrEmpty(plain))
            {
                Label plainLabel = new Label(plain);
                plainLabel.style.fontSize = 12f;
                plainLabel.style.unityFontStyleAndWeight = FontStyle.Italic;
                plainLabel.style.color = TextColor;
                plainLabel.style.whiteSpace = WhiteSpace.Normal;
                plainLabel.style.marginTop = 3f;
                row.Add(plainLabel);
            }
            // With no lines and no description, say so instead of leaving the upgrade bare.
            if (lines.Count == 0 && string.IsNullOrEmpty(u.description))
                row.Add(Para("No description yet.", true));
        }
        return row;
    }

    // ---- prose pages -------------------------------------------------------

    private void BuildEntries(string title, string intro, Entry[] entries)
    {
        // BuildEntries turns a table of Entry values into a page with a heading, a muted
        // introduction and one EntryRow per entry, in table order. The Glossary page is built this
        // way.
        content.Add(Heading(title));
        content.Add(Para(intro, true));
        foreach (Entry e in entries)
            content.Add(EntryRow(e.Term, e.Text, e.Icon, e.IconActive, e.More));
    }

    /// <summary>Which units apply each damage-over-time kind, keyed by the kind's type name.
    /// Built from the catalog once.</summary>
    private static Dictionary<string, List<string>> dotUsers;
    /// <summary>
    /// UsersOf builds a lookup from each damage-over-time type name to the labels of the units that
    /// apply it, and keeps it in a static field. The lookup is built on the first call and shared
    /// by every book afterwards. An unknown type gets a fresh empty list.
    /// </summary>
    private static List<string> UsersOf(string type)
    {
        if (dotUsers == null)
        {
            dotUsers = new Dictionary<string, List<string>>();
            // Every type in DotTypes gets an empty list up front, so the Add calls further down
            // never meet a missing key.
            foreach ((string, string) kind in DotTypes) dotUsers[kind.Item2] = new List<string>();
            foreach (UnitDefinition u in UnitCardLibrary.All())
            {
                // Units marked spawnOnly, and units with no display name, are never listed as
                // users. They can still be found as the left-behind unit of another unit's weapon.
                if (u.spawnOnly || string.IsNullOrEmpty(u.displayName)) continue;
                // One line per unit and kind, naming the upgrades and left-behind units that
                // apply it besides the unit's own attacks.
                Dictionary<string, List<string>> sources = new Dictionary<string, List<string>>();
                // Scan checks one JSON text for each type and records the source label under each
                // type it finds. The source "" stands for the unit's own definition, and any other
                // label names an upgrade or a left-behind unit.
                void Scan(string json, string source)
                {
                    if (string.IsNullOrEmpty(json)) return;
                    foreach ((string, string) dot in DotTypes)
                    {
                        // This is a plain substring test on JsonUtility's compact output, which
                        // has no spaces around the colon. For example, a field "type":"Poison"
                        // anywhere in the text, however deeply nested, counts the unit as a Poison
                        // user.
                        if (!json.Contains("\"type\":\"" + dot.Item2 + "\"")) continue;
                        if (!sources.TryGetValue(dot.Item2, out List<string> names))
                            sources[dot.Item2] = names = new List<string>();
                        // The same source found twice under one type is recorded once.
                        if (!names.Contains(source)) names.Add(source);
                    }
                }
                // ScanPatch looks up the unit a weapon leaves behind and scans that unit's whole
                // definition, including its upgrades, under a label such as "leaves X via Y". It
                // goes only one level down and does not follow the left-behind unit's own weapons.
                void ScanPatch(AttackProfileDef weapon, string via)
                {
                    UnitDefinition leaf = weapon != null ? UnitCardLibrary.FindById(weapon.leavesUnit) : null;
                    if (leaf != null) Scan(JsonUtility.ToJson(leaf), "leaves " + leaf.displayName + (via != null ? " via " + via : ""));
                }
                // The unit itself, minus its upgrades (those are scanned below, under their
                // own name).
                UnitDefinition bare = JsonUtility.FromJson<UnitDefinition>(JsonUtility.ToJson(u));
                // The JSON round trip above produced a separate copy, so emptying its upgrades
                // leaves the catalog's definition untouched. The unit's own attacks are scanned
                // here, and its upgrades are scanned one by one below under their own names.
                bare.upgrades = new UpgradeDef[0];
                // An empty label marks a hit that came from the unit itself.
                Scan(JsonUtility.ToJson(bare), "");
                // Units its own weapons leave behind count as sources too.
                if (u.attack != null) { ScanPatch(u.attack.ground, null); ScanPatch(u.attack.air, null); }
                if (u.upgrades != null)
                foreach (UpgradeDef up in u.upgrades)
                {
                    if (up == null) continue;
                    Scan(JsonUtility.ToJson(up), up.name);
                    ScanPatch(up.groundWeapon, up.name);
                    ScanPatch(up.airWeapon, up.name);
                }
                // One line is written per unit and type. For example, a unit named Pyro whose own
                // attack burns and whose upgrade "X-01 Napalm" burns too becomes "Pyro (and X-01
                // Napalm)". With only the upgrade it becomes "Pyro (X-01 Napalm)", and with only
                // its own attack just "Pyro".
                foreach (KeyValuePair<string, List<string>> kind in sources)
                {
                    List<string> names = new List<string>();
                    foreach (string source in kind.Value) if (source.Length > 0) names.Add(source);
                    // seen is true when the unit's own attacks apply the type, which switches the
                    // wording from " (" to " (and ".
                    bool seen = kind.Value.Contains("");
                    dotUsers[kind.Key].Add(u.displayName + (names.Count > 0
                        ? (seen ? " (and " : " (") + string.Join(", ", names) + ")" : ""));
                }
            }
            // Each list is sorted by name, ignoring case, after every unit has been added.
            foreach (List<string> names in dotUsers.Values) names.Sort(StringComparer.OrdinalIgnoreCase);
        }
        return dotUsers.TryGetValue(type, out List<string> found) ? found : new List<string>();
    }

    /// <summary>
    /// BuildEffects writes the fixed explanation rows in place. The Group helper adds named Effects
    /// entries in the given order, and for Burning, Derez and Poison it adds an "Applied by" line.
    /// A term that Effects does not contain is skipped without an error.
    /// </summary>
    private void BuildEffects()
    {
        void Group(string title, string[] terms, bool applied)
        {
            if (title.Length > 0) content.Add(SubHeading(title));
            foreach (string term in terms)
            {
                // Entries are found by exact term text, so renaming a term in Effects without
                // changing it here drops that row from the page.
                int i = Array.FindIndex(Effects, x => x.Term == term);
                if (i < 0) continue;
                Entry e = Effects[i];
                content.Add(EntryRow(e.Term, e.Text, e.Icon, e.IconActive, e.More));
                if (!applied) continue;
                // The applied kinds each say which units apply them.
                foreach ((string label, string type) in DotTypes)
                {
                    // Only the three terms listed in DotTypes match, so the "Applied by" line
                    // appears only under Burning, Derez and Poison. Group stops at the first
                    // match.
                    if (label != e.Term) continue;
                    List<string> users = UsersOf(type);
                    Label who = new Label("Applied by: " + (users.Count > 0 ? string.Join(", ", users) : "nothing yet") + ".");
                    // The 178 px left margin lines the note up roughly under the description
                    // column, after the 20 px icon, its 10 px gap and the 150 px term column.
                    who.style.marginLeft = 178f;
                    who.style.marginBottom = 8f;
                    who.style.fontSize = 12f;
                    who.style.color = Muted;
                    who.style.whiteSpace = WhiteSpace.Normal;
                    content.Add(who);
                    break;
                }
            }
        }

        content.Add(Heading("Effects"));
        content.Add(Para("What happens to a unit when one of these lands on it. A unit can carry up to eight at a time. Magnitudes are shown on the unit cards.", true));

        content.Add(SubHeading("How a stat is changed"));
        content.Add(Para("Health, armor, damage, speed, range and the like can be altered by a flat amount, by a percentage, or both. The formula is always:", true));
        content.Add(EntryRow("The formula", "(Base ± all flat changes) × the percentage change. Every flat change is added to (or taken from) the base first, and only then is the total multiplied by the percentage."));
        content.Add(EntryRow("Percentages add together", "All the percentages on a stat are summed into one change before it is applied: +20% and −30% make −10%, not a bit of one on top of the other. So two +50% effects make +100% (double), not 2.25 times."));
        content.Add(EntryRow("Example", "A weapon with 10 damage, +2 flat from an upgrade, then +20% and −10% from effects: (10 + 2) × (1 + 0.20 − 0.10) = 13.2."));
        content.Add(EntryRow("Limits", "Armor never drops below 0, move speed never below 40% of normal (so stacked slows stop at 60%), and damage never below 0."));

        content.Add(SubHeading("How effects work"));
        content.Add(Para("Each effect on a unit is one entry with its own timer and strength. The unit card for the weapon or upgrade spells out which rules it uses.", true));
        content.Add(EntryRow("Same source, one entry", "The same effect from the same upgrade or weapon is one entry on a target, however many units apply it. Ten Pyros with X-01 Napalm burn a unit once between them, as one stack, not ten."));
        content.Add(EntryRow("Different sources, separate", "The same kind of effect from two different upgrades or weapons are separate entries. Each ticks on its own timer, so a unit can be poisoned by two things at once and take both."));
        content.Add(EntryRow("Refresh", "Hit again while the effect is still on and its timer goes back to full. Nothing adds time on top of what is left, so a stack never lasts longer than one effect's duration after the last hit."));
        content.Add(EntryRow("Flat effects", "Armor changes and health regeneration are flat amounts: a fixed number of armor points, or health per second. Most keep one strength however many times they land, so a re-hit only renews the timer; the exception is an armor shred that says it stacks (see below)."));
        content.Add(EntryRow("Percentage effects", "Damage dealt, attack speed, move speed, range and damage-over-time resistance are percentages of the unit's normal value. They too keep one strength however many times they land, so a re-hit only renews the timer (an attack slow that says it stacks is the exception, see below). A percentage from an aura adds to the other auras on the unit."));
        content.Add(EntryRow("On/off effects", "Detection, rooted, disarmed and grounded either apply or they do not. A re-hit only renews the timer. Roots and disarms cannot be chained: if one lands within a quarter of a second after the same kind ran out, it lasts only half as long. (Damage over time is the exception to all of these: see below.)"));
        content.Add(EntryRow("Ends", "An effect ends when its timer runs out. A unit that dies loses them all."));
        content.Add(EntryRow("Eight at a time", "A unit can carry at most eight different effects. If it is full, a new kind is dropped; one it already has still stacks or refreshes."));

        content.Add(SubHeading("Damage over time at a glance"));
        content.Add(Para("All of these ignore armor, can stack and have a set duration.", true));
        // The first Group has an empty title, so its rows sit under the "at a glance" heading
        // above it. No Group call names the "Stacking" entry, so that entry shows up only in
        // search results.
        Group("", new[] { "Burning", "Derez", "Poison" }, applied: true);
        content.Add(EntryRow("Damage limit by tier", "However many hits stack, the strength of a damage-over-time effect has a ceiling set by the tier of the attacker: 3 damage per second for tier 1, 5 for tier 2, 8 for tier 3 (the card says \"stacks up to N\"). The chart below has the full table."));
        content.Add(EntryRow("Damage over time stacks: rules for stacks", "Every hit adds its own strength multiplied by how much room is left below the ceiling, so the first hits count in full and each later one counts for less. The strength can climb toward the ceiling but never passes it. Effects that used to be flat now stack too, but only up to twice one hit."));
        content.Add(EntryRow("Worked example", "A tier 2 unit that poisons for 1 per hit builds 1.0, 1.8, 2.4, 3.0, 3.4 and so on, and is near 4.5 after ten hits; the ceiling is 5. Each hit also restarts the timer, so the whole stack runs out at once."));
        content.Add(EntryRow("Damage ticks", "Damage over time lands a little every moment, not in one lump. Damage that lands on shields restarts the shield's regeneration delay, and damage that reaches health restarts the health one."));
        content.Add(EntryRow("Kinds do not mix", "Poison, derez and burning on the same unit each tick separately. Resistance (the Hearth Warden's aura) cuts all of them."));

        content.Add(SubHeading("Tier chart"));
        // The header row is drawn with the same DotRow as the data rows. Only its color, font size
        // and bold first column differ.
        content.Add(DotRow("Attacker's tier", "Damage over time (per second)", "Armor shred / attack slow", header: true));
        content.Add(DotRow("Tier 1", "3", "2 armor / 10%"));
        content.Add(DotRow("Tier 2", "5", "4 armor / 20%"));
        content.Add(DotRow("Tier 3", "8", "6 armor / 30%"));
        content.Add(EntryRow("Shred and slow use the same table", "An armor shred or attack-speed slow that stacks (the Corroder, the Tauenite Securiter, the Puff Ball's cloud, the Leechling) tapers the same way toward the third column; the card says \"stacks up to\"."));

        Group("Flat effects", new[] { "Armor change", "Health regeneration", "Mending" }, applied: false);
        Group("Percentage effects", new[] { "Damage dealt", "Attack speed", "Move speed", "Range", "Burn and poison resistance" }, applied: false);
        Group("On/off effects", new[] { "Detection", "Rooted", "Disarmed", "Grounded" }, applied: false);
        Group("Special effects", new[] { "Seeded", "Marked" }, applied: false);
    }

    /// <summary>One row of the tier chart: tier, damage-over-time ceiling, shred and slow.</summary>
    private static VisualElement DotRow(string effect, string shields, string health, bool header = false)
    {
        // DotRow makes one line of the three-column tier chart with a thin bottom border. The
        // header row is muted, at 12 px, with no bold column. Each data row has its first column
        // bold in the term color, at 14 px.
        VisualElement row = new VisualElement();
        row.style.flexDirection = FlexDirection.Row;
        row.style.paddingTop = row.style.paddingBottom = 3f;
        row.style.borderBottomWidth = 1f;
        row.style.borderBottomColor = new Color(0.08f, 0.2f, 0.3f);
        Color tone = header ? Muted : TextColor;
        // Each tuple is a cell's text, its grow factor and whether it is bold. In a header row the
        // first cell is not bold.
        foreach ((string text, float grow, bool bold) in new[] { (effect, 1f, !header), (shields, 1.4f, false), (health, 1f, false) })
        {
            Label l = new Label(text);
            l.style.flexGrow = grow;
            // With a flex basis of 0, every row splits its width purely by the grow factors, 1 :
            // 1.4 : 1. The columns therefore line up from row to row whatever the text length.
            l.style.flexBasis = 0;
            l.style.fontSize = header ? 12 : 14;
            l.style.color = bold ? new Color(0.75f, 0.92f, 1f) : tone;
            if (bold) l.style.unityFontStyleAndWeight = FontStyle.Bold;
            row.Add(l);
        }
        return row;
    }

    private void BuildDamage()
    {
        // BuildDamage writes the damage rules, then an interactive calculator made of four
        // sliders. The calculator's result label is rewritten on every slider change.
        content.Add(Heading("Damage and armor"));
        content.Add(Para("How much a hit really hurts, in plain words."));

        content.Add(EntryRow("1. Armor comes off", "Every hit takes the target's armor off its damage. A 6-damage hit on a unit with 2 armor does 4."));
        content.Add(EntryRow("2. It can never cancel a hit", "A hit always does at least a quarter of its damage (and never less than 0.25). An 8-damage hit on 7 armor does 2, not 1."));
        content.Add(EntryRow("3. Each hit on its own", "Armor is taken off every hit separately. A weapon that hits several times per attack loses armor on every one of them, which is why fast, weak weapons are poor against armored units."));
        content.Add(EntryRow("4. Shields, then health", "Once armor is taken off, the damage goes into the shields first. Only when they are gone does it reach health."));
        content.Add(EntryRow("5. Bonus damage", "A bonus such as \"+4 Heavy\" is added to the hit before armor comes off."));
        content.Add(EntryRow("6. Effects over time", "Burning, poison and derez ignore armor. Poison bites health at full strength but shields at only 40%. Derez eats shields at full strength but health at only 40%. Burning lands at 65% on both. The Earthlings say Xefon for derez and Noxis for poison. See Effects for how they stack and refresh."));
        content.Add(EntryRow("7. Many targets", "Splash hits everything in its area. A ramping beam does more damage the longer it stays on a target."));
        content.Add(EntryRow("8. Upgrades", "Each Attack level adds +1 damage to every hit, each Armor level adds +1 armor, and each Health level adds 20% health. Against heavy armor, +1 damage on every hit is worth a lot."));

        content.Add(SubHeading("Try it"));
        // The slider ranges are 1 to 30 damage, 0 to 10 armor, 0 to 40 shields and 1 to 10 hits.
        // The defaults 6, 2, 10 and 3 match the worked example in rule 1.
        SliderInt damage = new SliderInt("Damage per hit", 1, 30) { value = 6 };
        SliderInt armor = new SliderInt("Armor", 0, 10) { value = 2 };
        SliderInt shields = new SliderInt("Target shields", 0, 40) { value = 10 };
        SliderInt hits = new SliderInt("Hits", 1, 10) { value = 3 };
        foreach (SliderInt s in new[] { damage, armor, shields, hits })
        {
            s.showInputField = true;
            s.style.marginBottom = 4f;
            content.Add(s);
        }
        Label result = new Label();
        result.style.fontSize = 14f;
        result.style.color = Gold;
        result.style.whiteSpace = WhiteSpace.Normal;
        result.style.marginTop = 6f;
        result.style.marginBottom = 10f;
        content.Add(result);

        // Each hit takes the target's armor off (floored at a quarter of its damage), the total
        // goes into shields first and then health, and "per attack" is the hit count times that.
        Action recalc = () =>
        {
            // With the defaults (6 damage, 2 armor, 10 shields, 3 hits): floor = min(6, max(1.5,
            // 0.25)) = 1.5, per hit = max(6 − 2, 1.5) = 4, so the attack is 12, with 10 into
            // shields and 2 into health.
            float dmg = damage.value, def = armor.value, sh = shields.value;
            int count = hits.value;
            // The floor is a quarter of the damage but never less than 0.25, and never more than
            // the damage itself. With 8 damage on 7 armor, 8 − 7 = 1 falls below the floor of 2,
            // so the hit does 2 and the result notes the floor.
            float floor = Mathf.Min(dmg, Mathf.Max(dmg * 0.25f, 0.25f));
            float perHit = Mathf.Max(dmg - def, floor);
            float attack = perHit * count;
            float intoShields = Mathf.Min(sh, attack);
            result.text = string.Format(
                "Each hit does {0}{1}. {2} hit{3} deal {4}: {5} into shields and {6} into health.",
                Fmt(perHit), dmg - def < floor ? " (the quarter-damage floor applies)" : "",
                count, count == 1 ? "" : "s", Fmt(attack), Fmt(intoShields), Fmt(attack - intoShields));
        };
        // All four sliders share one recalculation, so a change to any of them rewrites the whole
        // result.
        damage.RegisterValueChangedCallback(_ => recalc());
        armor.RegisterValueChangedCallback(_ => recalc());
        shields.RegisterValueChangedCallback(_ => recalc());
        hits.RegisterValueChangedCallback(_ => recalc());
        // This first call fills the label before any slider has moved.
        recalc();
    }

    private static string Fmt(float v)
    {
        // "0.##" keeps at most two decimals and drops trailing zeros, and the invariant culture
        // always uses a dot. For example, 13.2 prints as "13.2", 4 as "4" and 0.25 as "0.25" on
        // every machine.
        return v.ToString("0.##", System.Globalization.CultureInfo.InvariantCulture);
    }

    private void BuildAttackTypes()
    {
        // BuildAttackTypes writes a page of fixed rows with icons, then the attack-flow legend.
        // That legend draws real chips with the same HoverCard.MakeChip the match uses, so each
        // legend chip looks exactly like the one on a card.
        content.Add(Heading("Attack types"));
        content.Add(Para("Every weapon has a hit shape (who it hits), a way of travelling, and a target layer. The attack table on a unit's card shows them next to the range."));

        content.Add(SubHeading("The columns of an attack row"));
        content.Add(EntryRow("Damage", "What one hit does, before bonuses and armor.", CardStatusIcon.Kind.StatDamage));
        content.Add(EntryRow("Hits", "How many hits each attack lands. An attack is one go of the weapon; most land one hit, a double shot or a burst lands more. Every hit does the full damage, and armor is taken off every hit separately.", CardStatusIcon.Kind.StatHits));
        content.Add(EntryRow("Rate of fire", "The stopwatch: the seconds between one attack and the next. Lower is faster.", CardStatusIcon.Kind.Stopwatch));
        content.Add(EntryRow("Range", "How far the weapon reaches. Whether a unit is melee or ranged is on its Tags row.", CardStatusIcon.Kind.StatRange));
        content.Add(EntryRow("DPS", "Damage per second, best case: (damage + the biggest tag bonus it could get) x hits / seconds between attacks, before armor. Two bonuses add up only when one unit can have both tags (Heavy and Mechanical, say), never for opposites like Light and Heavy. Amber means a bonus is in the number.", CardStatusIcon.Kind.StatDps));

        content.Add(SubHeading("Who a hit lands on"));
        content.Add(EntryRow("Single", "One target. A lobbed shot hits the nearest enemy close to where it lands.", CardStatusIcon.Kind.Single));
        content.Add(EntryRow("Splash", "Everything on the enemy team within a radius of where the hit lands, on the same layer as the target: ground splash does not hit flyers. The card shows \"splash r3 [S]\", the radius and a falloff letter.", CardStatusIcon.Kind.Splash));
        content.Add(EntryRow("Cone", "A wedge in front of the attacker out to its range, hitting everything inside it. Flamethrowers work like this.", CardStatusIcon.Kind.Cone));
        content.Add(EntryRow("Line (beam)", "A strip of a set width from the attacker out to its range, hitting everything on it. Some sweep from side to side.", CardStatusIcon.Kind.Beam));
        content.Add(EntryRow("Bounce", "Hits the target, then chains to nearby enemies, each hop doing a set percentage of the last hit, until it runs out of hops or enemies in reach.", CardStatusIcon.Kind.Chain));

        content.Add(SubHeading("Splash falloff: the symbol after the radius"));
        content.Add(Para("Splash damage can change from the middle of the blast to its edge. The little symbol after the radius on a card says how: a full circle is [F], a slope falling to the right is [D], steps heading down and right are [S].", true));
        content.Add(EntryRow("[F]  Full", "Every unit inside the radius takes the whole hit, wherever it stands.", CardStatusIcon.Kind.FalloffFull));
        content.Add(EntryRow("[D]  Diminishing", "A smooth fade. Full damage at the center, falling in a straight line to a quarter of it at the edge.", CardStatusIcon.Kind.FalloffDiminishing));
        content.Add(EntryRow("[S]  Step", "The radius is split into thirds. The inner third takes full damage, the middle third half and the outer third a quarter. (Called FHQ, Full Half Quarter, in the game data.)", CardStatusIcon.Kind.FalloffStep));
        content.Add(Para("A bigger radius is not always better: a wide [F] blast hurts everything it touches equally, while a [S] blast rewards a direct hit. Bonus damage and armor are applied to each unit's share separately.", true));

        content.Add(SubHeading("How a shot travels"));
        content.Add(EntryRow("Instant", "Lands the moment it fires: rifles, flames and beams.", CardStatusIcon.Kind.Instant));
        content.Add(EntryRow("Homing", "A guided shot that follows its target and cannot be dodged by moving.", CardStatusIcon.Kind.Homing));
        content.Add(EntryRow("Lobbed (arc)", "Aimed at where the target was when it fired, and lands later. A unit that moves away can dodge it, so a lob leads a moving target.", CardStatusIcon.Kind.Lobbed));
        content.Add(EntryRow("Unguided", "A fast straight shot at a fixed point with no homing and no arc.", CardStatusIcon.Kind.Unguided));
        content.Add(EntryRow("Dropped", "Appears above the target point and falls straight down.", CardStatusIcon.Kind.Dropped));

        content.Add(SubHeading("Reading an attack, left to right"));
        content.Add(Para("Under each weapon's row on a card is its attack flow, read left to right: HOW the shot travels (green), WHERE it lands (blue), and what happens AFTER (red). The symbol at the start of the weapon's row says which layer it hits: the green reticle for ground, the lavender one for air. Every stage is a chip of the same width, so the rows of a card line up. Hover a chip in the Encyclopedia or the in-match card for a sentence.", true));
        // The chip's hover text is the part of the meaning before the first colon, so "Instant:
        // lands the moment…" gives a chip whose hover text is "Instant".
        content.Add(FlowLegend("travel", CardStatusIcon.Kind.Instant, null, null, "Instant: lands the moment it fires. Rifles, flames and beams."));
        content.Add(FlowLegend("travel", CardStatusIcon.Kind.Lobbed, null, null, "Lobbed: lands after a flight and can be dodged."));
        content.Add(FlowLegend("travel", CardStatusIcon.Kind.Homing, null, null, "Homing: a guided shot that follows its target."));
        content.Add(FlowLegend("travel", CardStatusIcon.Kind.Unguided, null, null, "Unguided: a fast straight shot at a fixed point."));
        content.Add(FlowLegend("travel", CardStatusIcon.Kind.Dropped, null, null, "Dropped: falls straight down onto the point."));
        content.Add(FlowLegend("shape", CardStatusIcon.Kind.Single, null, null, "Single target: the one unit it is aimed at."));
        // The splash legend is the one that passes both a number and a second icon. It shows the
        // radius "3" followed by the step-falloff symbol, as a card does.
        content.Add(FlowLegend("shape", CardStatusIcon.Kind.Splash, "3", CardStatusIcon.Kind.FalloffStep, "Splash of that radius, then the falloff symbol: a full circle (F), a slope (D) or steps (S)."));
        content.Add(FlowLegend("shape", CardStatusIcon.Kind.Cone, "90°", null, "A wedge in front of the attacker, with its angle."));
        content.Add(FlowLegend("shape", CardStatusIcon.Kind.Beam, "1", null, "A piercing strip of that width. A swinging beam has fanned lines."));
        content.Add(FlowLegend("shape", CardStatusIcon.Kind.Sweep, "1.7", null, "A sweeping beam: it swings across, with its width."));
        content.Add(FlowLegend("shape", CardStatusIcon.Kind.Chain, "x3", null, "Chains to that many more enemies after the first."));
        content.Add(FlowLegend("self", CardStatusIcon.Kind.Skull, null, null, "After: the unit dies when it attacks, such as the Pustule's Burst. What it leaves behind on death is listed under Special."));
        content.Add(FlowLegend("ramp", CardStatusIcon.Kind.Ramp, "+20%/s", null, "Ramp: its damage climbs by that much a second while it stays on the same target, up to a cap shown in the chip's hover text. The line under the weapon explains it, and DPS is the full-ramp number."));
        content.Add(ChipLegend("+3 Light", "bonus", "Bonus damage per hit against that tag, in amber under the flow."));

        content.Add(SubHeading("Other things an attack can do"));
        // A null icon gives these rows the plain round marker, not a game symbol.
        content.Add(EntryRow("Ground and air", "A weapon hits ground units, air units or both. A weapon that cannot hit flyers shows no air line on the card.", null));
        content.Add(EntryRow("Bonus damage", "\"+4 Heavy\": extra damage per hit against a tag, added before armor.", null));
        content.Add(EntryRow("Ramping", "A weapon that does more damage the longer it stays on one target, such as a base's beam, the Sky Lancer or the Shield Battery. Shown with the triangle (Ramp) chip.", null));
        content.Add(EntryRow("Multi-hit", "Several hits per attack (\"x3\"). Armor is taken off every hit separately.", null));
    }

    /// <summary>A glossary row for the attack flow: the game's own chip, drawn by the HUD's
    /// chip function, in a fixed-width column, then what it means.</summary>
    private static VisualElement FlowLegend(string kind, CardStatusIcon.Kind icon, string number,
        CardStatusIcon.Kind? icon2, string meaning)
    {
        // FlowLegend builds one legend row: a 150 px slot holding a chip of the given stage kind,
        // followed by the wrapping meaning. The kind strings passed in ("travel", "shape", "self",
        // "ramp") go straight to ChipInfo.Kind.
        VisualElement row = new VisualElement();
        row.style.flexDirection = FlexDirection.Row;
        row.style.alignItems = Align.Center;
        row.style.marginBottom = 5f;
        VisualElement slot = new VisualElement();
        slot.style.width = 150f;
        slot.style.flexShrink = 0f;
        slot.style.flexDirection = FlexDirection.Row;
        // Split(':')[0] returns the whole meaning when it has no colon. In that case the chip's
        // hover text repeats the full sentence.
        VisualElement chip = HoverCard.MakeChip(new HoverCard.ChipInfo { Text = meaning.Split(':')[0], Kind = kind,
            Icon = icon, Number = number, Icon2 = icon2 });
        // Every flow chip is forced to 56 × 21 px, so the legend rows line up the way the rows of
        // a card do.
        chip.style.width = 56f;
        chip.style.height = 21f;
        slot.Add(chip);
        row.Add(slot);
        Label text = new Label(meaning);
        text.style.flexGrow = 1f;
        text.style.flexShrink = 1f;
        text.style.fontSize = 14f;
        text.style.color = TextColor;
        text.style.whiteSpace = WhiteSpace.Normal;
        row.Add(text);
        return row;
    }

    /// <summary>A glossary row for an above-the-line chip, drawn by the same chip function
    /// the match's HUD uses.</summary>
    private static VisualElement ChipLegend(string text, string kind, string meaning)
    {
        // ChipLegend does the same as FlowLegend for a chip that has only text and a kind, with no
        // icon or number. The page's amber bonus-damage chip is drawn this way.
        VisualElement row = new VisualElement();
        row.style.flexDirection = FlexDirection.Row;
        row.style.alignItems = Align.Center;
        row.style.marginBottom = 5f;
        VisualElement slot = new VisualElement();
        slot.style.width = 150f;
        slot.style.flexShrink = 0f;
        slot.style.flexDirection = FlexDirection.Row;
        slot.Add(HoverCard.MakeChip(new HoverCard.ChipInfo { Text = text, Kind = kind }));
        row.Add(slot);
        Label line = new Label(meaning);
        line.style.flexGrow = 1f;
        line.style.flexShrink = 1f;
        line.style.fontSize = 14f;
        line.style.color = TextColor;
        line.style.whiteSpace = WhiteSpace.Normal;
        row.Add(line);
        return row;
    }

    private void BuildEconomy()
    {
        // The economy page is a fixed list of rows. It reads no game data.
        content.Add(Heading("Economy and zones"));
        content.Add(EntryRow("Bits", "You earn bits every wave (every 15 seconds). The panel on the left shows your bits and what the next Bit Generator and tier cost."));
        content.Add(EntryRow("Spending", "Bits pay for units (when you place them), upgrades, Bit Generators and tiers."));
        content.Add(EntryRow("Bit Generators", "Buy one in your Bit Generator zone to earn more every wave. A new one has to start up before it pays, and you cannot buy another straight away, so buy early."));
        content.Add(EntryRow("Tiers", "Click the lit square in your Tier zone to unlock the next tier of units. Higher tiers are stronger and cost more."));
        content.Add(EntryRow("Zones", "The battlefield between the two main bases is split into 10 zones, shown by the lines on the ground. Each team starts out owning its own half. Every zone you own past the halfway point pays you: the one next to the middle two fifths of what a Bit Generator pays, each zone further out a fifth of one."));
        content.Add(EntryRow("Claiming a zone", "Get one of your units into the next zone past your front while none of the enemy's units are in it. It switches to you at once and the bit pump at the top of the zone changes to your color. A standing mini-base holds the zone it stands in until it is destroyed."));
        content.Add(EntryRow("Reclaiming a zone", "Works the same way, and it pays. While the enemy holds a zone that earns for them, a Bit Bank builds up on a card over its pump. When you take the zone back your whole team collects the bank, a catch-up payment for being pushed."));
        content.Add(EntryRow("Mini-base bonus", "Destroying an enemy mini-base gives every member of your team a one-time boost of bits."));
        content.Add(EntryRow("Winning", "Destroy the enemy's mini-base, then their main base. Your units go for the objective when no enemy units are near. A base's shields regenerate if it is left alone for a few seconds, but the health you take from it is permanent."));
    }

    // ---- lore --------------------------------------------------------------

    private string selectedLore = TimelineId;
    /// <summary>
    /// The Lore tab selection starts on this id, so the Lore page opens on the timeline until a
    /// race chip is clicked. The value is also one of the search page words.
    /// </summary>
    private const string TimelineId = "timeline";

    /// <summary>
    /// BuildLore draws the chip row (Timeline plus one chip per race), then the timeline or the
    /// chosen race's header, documents and a link to its units. Each chip only sets selectedLore
    /// and rebuilds the page.
    /// </summary>
    private void BuildLore()
    {
        content.Add(Heading("Lore"));
        content.Add(Para("From the GSG Historical Record, Public Edition. Approved for all ranks and civilian dependents.", true));

        VisualElement row = WrapRow();
        // The Timeline chip passes a null race, so LoreChip draws it without a portrait.
        row.Add(LoreChip(null, "Timeline", selectedLore == TimelineId, () => { selectedLore = TimelineId; ShowPage(Page.Lore); }));
        foreach (RaceDef r in RaceCatalog.All)
        {
            RaceDef captured = r;
            row.Add(LoreChip(r, r.displayName, selectedLore == r.id, () => { selectedLore = captured.id; ShowPage(Page.Lore); }));
        }
        content.Add(row);

        // A selected id that no longer names a race also falls back to the timeline, though the
        // Timeline chip then stays unlit.
        RaceDef race = selectedLore == TimelineId ? null : FindRace(RaceCatalog.All, selectedLore);
        if (race == null) { BuildTimeline(); return; }

        // Icon, name and tagline up top.
        VisualElement head = new VisualElement();
        head.style.flexDirection = FlexDirection.Row;
        head.style.alignItems = Align.Center;
        head.style.marginTop = 6f;
        head.style.marginBottom = 4f;
        // The icon ignores picking so it never takes the pointer from the elements around it. When
        // RaceCatalog.Icon returns null, the box stays empty without a background image.
        VisualElement icon = new VisualElement { pickingMode = PickingMode.Ignore };
        icon.AddToClassList("race-card-icon");
        icon.style.width = icon.style.height = 96f;
        icon.style.flexShrink = 0f;
        icon.style.marginRight = 14f;
        Texture2D iconTex = RaceCatalog.Icon(race.id);
        if (iconTex != null) icon.style.backgroundImage = new StyleBackground(iconTex);
        head.Add(icon);
        VisualElement names = new VisualElement();
        names.style.flexShrink = 1f;
        Label title = new Label(race.displayName);
        title.style.fontSize = 24f;
        title.style.unityFontStyleAndWeight = FontStyle.Bold;
        // The race name is drawn in the race's own color, read from its color string by
        // RaceCatalog.ParseColor.
        title.style.color = RaceCatalog.ParseColor(race.color);
        names.Add(title);
        if (!string.IsNullOrEmpty(race.description))
            names.Add(Para(race.description, true));
        head.Add(names);
        content.Add(head);

        // Each of the race's documents: its title, then its blocks. Kind 0 is drawn bold and
        // muted, kind 2 as an indented gold italic stamp, anything else as plain prose.
        foreach (LoreText.Doc d in LoreText.Docs)
        {
            // Documents are drawn in LoreText.Docs order. Only those whose RaceId exactly matches
            // the chosen race are shown, and a race with none gets just its header and the units
            // button.
            if (d.RaceId != race.id) continue;
            content.Add(SubHeading(d.Title));
            foreach (LoreText.Block block in d.Blocks)
            {
                // Header blocks are muted as well as bold. Note blocks have the muted flag off and
                // are recolored gold below.
                Label l = Para(block.Text, block.Kind == LoreText.Header);
                // Rich text is on, so markup tags inside the lore text are rendered rather than
                // shown. AddLoreMatches strips those same tags before it searches.
                l.enableRichText = true;
                if (block.Kind == LoreText.Header) l.style.unityFontStyleAndWeight = FontStyle.Bold;
                else if (block.Kind == LoreText.Note)
                {
                    l.style.color = Gold;
                    l.style.unityFontStyleAndWeight = FontStyle.Italic;
                    l.style.marginLeft = 14f;
                }
                content.Add(l);
            }
        }

        // The race is copied into its own local so the button's lambda keeps this race. It sends
        // the reader to the Units page with this race chosen, and clears the chosen unit so the
        // race's first unit is shown.
        RaceDef raceForUnits = race;
        Button units = new Button(() => { selectedRace = raceForUnits.id; selectedUnitId = null; ShowPage(Page.Units); }) { text = "See the " + race.displayName + " units" };
        units.AddToClassList("set-seg");
        units.style.marginTop = 10f;
        units.style.alignSelf = Align.FlexStart;
        content.Add(units);
    }

    /// <summary>
    /// LoreChip builds a toggle-style button for the Lore tabs. It has an optional 22 px race
    /// portrait and a label, and is lit with "set-seg-on" when on is true.
    /// </summary>
    private static Button LoreChip(RaceDef race, string label, bool on, Action onClick)
    {
        // The button's own text stays empty. Its content is the child portrait and label, laid out
        // in a row.
        Button b = new Button(onClick) { text = "" }; // the label is a child below
        b.AddToClassList("set-seg");
        if (on) b.AddToClassList("set-seg-on");
        b.style.flexDirection = FlexDirection.Row;
        b.style.alignItems = Align.Center;
        b.style.marginRight = 6f;
        b.style.marginBottom = 6f;
        if (race != null)
        {
            VisualElement portrait = new VisualElement { pickingMode = PickingMode.Ignore };
            portrait.AddToClassList("race-card-icon");
            portrait.style.width = portrait.style.height = 22f;
            portrait.style.marginRight = 6f;
            Texture2D iconTex = RaceCatalog.Icon(race.id);
            if (iconTex != null) portrait.style.backgroundImage = new StyleBackground(iconTex);
            b.Add(portrait);
        }
        // The label ignores picking, so a click on the text reaches the button and fires onClick.
        Label name = new Label(label) { pickingMode = PickingMode.Ignore };
        name.style.color = TextColor;
        b.Add(name);
        return b;
    }

    private void BuildTimeline()
    {
        // The timeline is fixed text made of EntryRow rows with no symbols. It is shown when the
        // Timeline tab is chosen or when no race matches.
        content.Add(SubHeading("The road"));
        content.Add(EntryRow("Year 61", "GSG engineers capture a black hole in a magnetic cradle and fold space-time around it, opening a road into the Sub-Ether. A fleet that would need nine thousand years to cross to the next arm of the galaxy now makes the trip in an afternoon."));
        content.Add(SubHeading("The neighbours"));
        content.Add(EntryRow("Year 66 - Squishies", "Survey Cutter Perdita finds Cradle Station Delta, a drifting biomass colony that sings to the ship for three days. Admiral Okonkwo-Reyes sterilizes it in nine minutes, as a precaution. It had not yet fired on us. The survivors absorb our cleanup crews and learn what Fold ordnance feels like."));
        content.Add(EntryRow("Year 70 - Mechinations", "Frigate Honest Mistake finds Kettle-9, a planet that is one continuous factory. For nine days it makes only pipe, wire and a very large number of chairs. On Day 10 a salvage battalion lands. The Factory answers with one Brute, then four thousand."));
        content.Add(EntryRow("Year 72 - Eldarian Pho", "At Halcyon, the Pho ambassador Seleth-of-the-Quiet-Hours asks us to use the Fold less loudly. We file it as psychological warfare and detain her for eleven days. At the Halcyon Narrows, Admiral Voss fires seventy-two torpedoes at an Aegis Warden blocking a supply corridor with a spear. Nine minutes later our flagship suffers a catastrophic Sub-Ether failure."));
        content.Add(EntryRow("Year 73 - Rocklars", "A survey records the moon Hum-7 as uninhabited and silent, and a drill team lands within a week. After three months of mining, the Rocklars roll slowly over the camp."));
        content.Add(EntryRow("Year 77 - Viridiplantae", "The Energy Directorate launches the Sunlight Initiative: a Dyson Sphere around the star Verdance, whose planet the survey calls lush."));
        content.Add(SubHeading("The long war"));
        content.Add(EntryRow("Year 79", "\"Squishies\" is adopted into regulation wording."));
        content.Add(EntryRow("Year 81", "After four years of work, our xenolinguists decode the Viridiplantae's first message: \"What are you building around our sun?\" They ask three times. The Directorate replies: \"We note your concerns.\""));
        content.Add(EntryRow("Year 84", "After eleven years of study, a junior translator, Marek Lindqvist, suggests that the Rocklars' repeated chord might be a greeting. The suggestion is noted."));
        content.Add(EntryRow("About Year 101", "Forty years after the Fold, we stand ready on five fronts. When the Sphere is finished, the surface of Verdance Prime has eight years of life left: an acceptable adjustment period."));
    }

    private void BuildControls()
    {
        // Each AddKey row reads the current binding at build time. Because ShowPage rebuilds the
        // page, a key changed in Settings shows the next time this page is opened.
        content.Add(Heading("Controls"));
        content.Add(Para("The keys are your own (Settings, Controls). Change them there and this page follows.", true));

        content.Add(SubHeading("Camera"));
        AddKey(GameAction.CameraUp, "Move the camera up");
        AddKey(GameAction.CameraDown, "Move the camera down");
        AddKey(GameAction.CameraLeft, "Move the camera left");
        AddKey(GameAction.CameraRight, "Move the camera right");
        AddKey(GameAction.RotateLeft, "Rotate the camera one way (hold)");
        AddKey(GameAction.RotateRight, "Rotate the camera the other way (hold)");
        AddKey(GameAction.ZoomIn, "Zoom in (the mouse wheel does too)");
        AddKey(GameAction.ZoomOut, "Zoom out");
        AddKey(GameAction.RecenterBase, "Snap the camera back to your build area (watching: to the base, press again for the other team's)");
        AddKey(GameAction.SnapWave, "Snap the camera to where the newest wave just spawned (watching: your team first, press again for the other team's)");
        AddKey(GameAction.SnapAction, "Snap the camera to the fight, wherever the two teams are fighting hardest");
        AddKey(GameAction.FirstPerson, "First person: with a unit selected, see the battle through its eyes (press again, or Esc, to leave; the rotate keys glance left and right)");
        AddKey(GameAction.FirstPersonFree, "First person: switch between auto-aim (the view follows what the unit is fighting) and free cam (only the mouse aims)");
        AddKey(GameAction.FirstPersonHideUi, "First person: hide or show the HUD for a clean picture (hold Ctrl to click the on-screen buttons)");
        content.Add(EntryRow("Minimap click", "Snaps the camera to that spot."));

        content.Add(SubHeading("Sandbox and Replay (Solo Modes)"));
        AddKey(GameAction.SandboxPause, "Pause or resume the battle");
        content.Add(EntryRow("Shift + 1 to 6", "Switch to player A1, A2, A3, B1, B2 or B3 (the slot keys, with Shift held)."));
        content.Add(EntryRow("Delete", "Removes the placement markers you have box-selected on the build zone you are placing for. Their bits come back."));

        content.Add(SubHeading("Command Panel"));
        // This walks every GameAction value from Slot1 to Slot9 in enum order. The button number
        // is the offset from Slot1 plus one, so Slot1 is button 1 and Slot9 is button 9.
        for (GameAction a = GameAction.Slot1; a <= GameAction.Slot9; a++)
            AddKey(a, "Press button " + (a - GameAction.Slot1 + 1) + " of the grid (left to right, top to bottom)");
        content.Add(SubHeading("Team"));
        AddKey(GameAction.Chat, "Open the chat box, type, then press it again to send");
        AddKey(GameAction.ShowPlayers, "Show the player list (hold)");
        content.Add(EntryRow("Ping", "Right-click and hold and a dartboard of two rings opens. Move onto a symbol, then release. The INNER ring (blue) is for talking to your teammates: eight pings, the same eight goals as below. The OUTER ring (amber) is for ordering computer teammates, with the same pictures in the same places. The middle cancels."));

        content.Add(SubHeading("Ordering a computer teammate"));
        content.Add(EntryRow("How it works", "An order is a pick from the OUTER ring of the ping wheel (a plain inner-ring ping never changes what a computer does). Sent over a computer teammate's build squares it is an order for that computer. It takes it as a very strong suggestion, changes what it buys, and answers in team chat. If it cannot do it (its mini-base is in danger, it already has all its bit miners) it says no and why. An order sent anywhere else on the map reaches every computer on your team at half strength and half the time, and one of them answers. A ping over a human teammate's squares is for them alone."));
        content.Add(EntryRow("Attack", "The computer pushes: damage units first, no reserve, no saving for a tier. About a minute. Refused if its mini-base is in danger."));
        content.Add(EntryRow("Defend", "The computer holds the line: sturdy units first, no new bit miners, no saving for a tier. About a minute."));
        content.Add(EntryRow("Flying", "The computer's next three buys are flying units. Refused if it has no flying unit it can buy yet."));
        content.Add(EntryRow("Bits", "The computer buys its next bit miner as soon as it can, then goes back to normal. Refused if it already has all its miners or its mini-base is in danger."));
        content.Add(EntryRow("Tier up", "The computer starts saving for its next tier now and spends nothing else until it is paid. Over its own squares it also skips waiting for a teammate's turn. Refused if it is at its top tier or its mini-base is in danger."));
        content.Add(EntryRow("Cloaked", "The computer buys its detector unit and the detection upgrade now. Refused if it has no detector or already has detection."));
        content.Add(EntryRow("Wipe", "The computer holds back its own Digital Wipe for 30 seconds and pushes once yours has gone off."));
        content.Add(EntryRow("Danger", "The computer spends its whole bank on sturdy units, with no reserve. About 45 seconds."));

        content.Add(SubHeading("Mouse"));
        content.Add(EntryRow("Click", "Select a unit, or place the chosen unit on your build grid."));
        content.Add(EntryRow("Shift + click", "Place a unit and keep it selected for the next click. On the battlefield it selects every unit of that type on screen."));
        content.Add(EntryRow("Box", "Press on empty ground and drag to select everything inside the box."));
        content.Add(EntryRow("Double-click", "On your build grid, selects every unit of that type."));
        content.Add(EntryRow("Ctrl + click", "Adds a unit to the selection, or removes it."));
        content.Add(EntryRow("Drag a unit", "On your build grid, press on a selected unit and drag it to another square to move it. A selected group moves together."));
        content.Add(EntryRow("Esc", "Cancels what you are doing: the unit in your hand, a selection, a menu. With nothing to cancel it opens the menu."));
    }

    /// <summary>
    /// The term column shows the bound key's label in square brackets, for example "[W]", next to
    /// what the action does.
    /// </summary>
    private void AddKey(GameAction action, string what)
    {
        content.Add(EntryRow("[" + KeyBindings.Label(KeyBindings.Get(action)) + "]", what));
    }

    // ---- search ------------------------------------------------------------

    private void OnSearchChanged(string value)
    {
        // Anything shorter than two characters after trimming is not searched. In that case the
        // book only leaves search mode, if it was in it, and goes back to the Units page rather
        // than the page that was open before.
        string q = (value ?? "").Trim();
        if (q.Length < 2)
        {
            if (page == Page.Search) ShowPage(Page.Units);
            return;
        }

        // From here on the page is Search. No nav button is lit and the card column is hidden, so
        // results take the full width.
        page = Page.Search;
        for (int i = 0; i < navButtons.Length; i++) navButtons[i].RemoveFromClassList("set-seg-on");
        cardColumn.style.display = DisplayStyle.None;
        content.Clear();
        content.scrollOffset = Vector2.zero;

        // The results keep a fixed order: units by name, then Glossary and Effects entries, then
        // lore, then at most one page link. hits counts every button or row added, so a search
        // that finds nothing can say so.
        content.Add(Heading("Search: " + q));

        // Units by name first.
        int hits = 0;
        // A unit matches when its display name contains the query anywhere, in any letter case.
        // Unlike the Units page, this list includes every tier.
        List<UnitDefinition> units = new List<UnitDefinition>();
        foreach (UnitDefinition d in UnitCardLibrary.All())
            if (!d.spawnOnly && d.displayName != null && d.displayName.IndexOf(q, StringComparison.OrdinalIgnoreCase) >= 0) units.Add(d);
        // Units are listed alphabetically by display name, ignoring case.
        units.Sort((a, b) => string.Compare(a.displayName, b.displayName, StringComparison.OrdinalIgnoreCase));
        if (units.Count > 0)
        {
            content.Add(SubHeading("Units"));
            VisualElement units_row = WrapRow();
            foreach (UnitDefinition d in units)
            {
                UnitDefinition captured = d;
                // A result sets both the race and the unit, clears the search text without
                // triggering its callback, and opens the Units page. If the unit is not in that
                // race's tier 1 to 3 list, BuildUnits falls back to the race's first unit.
                Button b = new Button(() => { selectedRace = captured.race; selectedUnitId = captured.id; search.SetValueWithoutNotify(""); ShowPage(Page.Units); });
                // The race id is turned into its display name by RaceName. The tier is printed as
                // the raw number.
                b.text = d.displayName + "  (" + RaceName(d.race) + ", tier " + d.tier + ")";
                b.AddToClassList("set-seg");
                b.style.marginRight = 6f;
                b.style.marginBottom = 6f;
                units_row.Add(b);
                hits++;
            }
            content.Add(units_row);
        }

        // Then every entry, by its term and by the words in its text.
        hits += AddMatches("Glossary", Glossary, q);
        // Entry tables are searched in this order. Each one gets its heading only if it has at
        // least one match.
        hits += AddMatches("Effects", Effects, q);
        hits += AddLoreMatches(q);
        // Then a link to the first page a search word names.
        string[] pageWords = { "damage", "armor", "splash", "falloff", "attack", "cone", "beam", "economy", "zone", "control", "key", "lore", "history", "timeline" };
        // Only the first word in this list that matches adds a page link. For example, "arm" is
        // contained in "armor" and leads to Damage and armor, and "zones" contains "zone" and
        // leads to Economy and zones.
        foreach (string w in pageWords)
        {
            // A word matches in either direction: the query may be part of the word, or the word
            // may be part of the query. So "at" picks "attack" and links to Attack types, since no
            // earlier word contains it.
            if (w.IndexOf(q, StringComparison.OrdinalIgnoreCase) < 0 && q.IndexOf(w, StringComparison.OrdinalIgnoreCase) < 0) continue;
            // Any matched word not named in these tests, here "control" and "key", leads to the
            // Controls page.
            Page target = w == "damage" || w == "armor" ? Page.Damage
                : w == "splash" || w == "falloff" || w == "attack" || w == "cone" || w == "beam" ? Page.AttackTypes
                : (w == "economy" || w == "zone") ? Page.Economy
                : (w == "lore" || w == "history" || w == TimelineId) ? Page.Lore : Page.Controls;
            content.Add(SubHeading("Pages"));
            Button b = new Button(() => { search.SetValueWithoutNotify(""); ShowPage(target); }) { text = PageNames[(int)target] };
            b.AddToClassList("set-seg");
            content.Add(b);
            hits++;
            // The loop stops after the first match, so a query that names several pages still gets
            // one "Pages" heading and one link.
            break;
        }

        // The hint is added only when the units, entries, lore and page words all found nothing.
        if (hits == 0) content.Add(Para("Nothing matches. Try a unit name, or a word like cloak, shield or zone.", true));
    }

    /// <summary>
    /// AddMatches adds every entry whose term or text contains the query, in any letter case, in
    /// table order. It writes the section heading once, before the first match, and returns the
    /// number of matches so the caller can add it to its total.
    /// </summary>
    private int AddMatches(string title, Entry[] entries, string q)
    {
        int found = 0;
        foreach (Entry e in entries)
        {
            // Searching the text as well as the term means a word used only inside a description
            // still finds the entry.
            if (e.Term.IndexOf(q, StringComparison.OrdinalIgnoreCase) < 0 && e.Text.IndexOf(q, StringComparison.OrdinalIgnoreCase) < 0) continue;
            if (found == 0) content.Add(SubHeading(title));
            content.Add(EntryRow(e.Term, e.Text, e.Icon, e.IconActive, e.More));
            found++;
        }
        return found;
    }

    /// <summary>
    /// AddLoreMatches adds one button per race whose lore matches, even when several of that race's
    /// documents contain the query. The button opens that race on the Lore page.
    /// </summary>
    private int AddLoreMatches(string q)
    {
        int found = 0;
        HashSet<string> seen = new HashSet<string>();
        foreach (LoreText.Doc d in LoreText.Docs)
        {
            // A race already listed is skipped. A race whose earlier documents did not match is
            // not added to seen, so a later document of the same race can still list it.
            if (seen.Contains(d.RaceId)) continue;
            // A match in the title is enough. Otherwise the blocks are checked with their markup
            // tags stripped, so for example "<b>Fold</b>" is searched as "Fold" and a query can
            // never match a tag name.
            bool hit = d.Title.IndexOf(q, StringComparison.OrdinalIgnoreCase) >= 0;
            foreach (LoreText.Block block in d.Blocks)
                if (!hit && System.Text.RegularExpressions.Regex.Replace(block.Text, "<[^>]+>", "").IndexOf(q, StringComparison.OrdinalIgnoreCase) >= 0) hit = true;
            if (!hit) continue;
            seen.Add(d.RaceId);
            if (found == 0) content.Add(SubHeading("Lore"));
            string raceId = d.RaceId;
            // The id is copied to a local so each button opens its own race. Clearing the search
            // without its callback keeps the search from moving the book to the Units page first.
            Button b = new Button(() => { selectedLore = raceId; search.SetValueWithoutNotify(""); ShowPage(Page.Lore); }) { text = "Lore: " + RaceName(raceId) };
            b.AddToClassList("set-seg");
            b.style.marginRight = 6f;
            b.style.marginBottom = 6f;
            content.Add(b);
            found++;
        }
        return found;
    }

    /// <summary>
    /// RaceName returns the catalog's display name for an exact id match, or the id itself when no
    /// race has it.
    /// </summary>
    private static string RaceName(string id)
    {
        foreach (RaceDef r in RaceCatalog.All) if (r.id == id) return r.displayName;
        return id;
    }

    // ---- names -------------------------------------------------------------

    private enum Page { Units, Glossary, Effects, Damage, AttackTypes, Economy, Controls, Lore, Search }

    /// <summary>
    /// These colors are shared by every page. Muted is for notes and introductions, Accent for page
    /// headings, Gold for flavor and lore notes, and Backdrop for the chip behind every icon
    /// EntryRow draws.
    /// </summary>
    private static readonly Color TextColor = new Color(0.86f, 0.92f, 0.98f);
    private static readonly Color Muted = new Color(0.56f, 0.64f, 0.72f);
    private static readonly Color Accent = new Color(0.30f, 0.80f, 1.00f);
    private static readonly Color Gold = new Color(1f, 0.85f, 0.45f);
    private static readonly Color Backdrop = new Color(0.04f, 0.08f, 0.13f, 1f);

    /// <summary>
    /// These are indexed by a Page's integer value, both for the nav buttons and for the search
    /// page links, so they must keep the enum's order. Search, the last value, has no name here.
    /// </summary>
    private static readonly string[] PageNames = {
        "Races and units", "Glossary", "Effects", "Damage and armor", "Attack types",
        "Economy and zones", "Controls", "Lore"
    };

    /// <summary>
    /// Entry is one row of the Glossary or Effects table. More lists extra icons drawn after Icon;
    /// the constructor leaves it null, and entries that need it set it in an object initializer.
    /// </summary>
    private struct Entry
    {
        public string Term;
        public string Text;
        public CardStatusIcon.Kind? Icon;
        public bool IconActive;
        public CardStatusIcon.Kind[] More;
        /// <summary>
        /// Icon defaults to null, which makes EntryRow draw the plain marker, and active defaults
        /// to true, which draws the icon in color.
        /// </summary>
        public Entry(string term, string text, CardStatusIcon.Kind? icon = null, bool active = true)
        { Term = term; Text = text; Icon = icon; IconActive = active; More = null; }
    }

    // ---- the entries (every icon is the game's own: the same CardStatusIcon the unit cards
    // draw, so the symbol on a button and the symbol in the book are one) -------------------

    private static readonly Entry[] Glossary =
    {
        new Entry("Flying", "A unit that flies over the ground. Only units with an anti-air attack can hit it.",
            CardStatusIcon.Kind.Flying),
        new Entry("Cloaked", "Enemies cannot see or target this unit unless a detector reveals it. It is drawn as a pale ghost with a cloak symbol over it.",
            CardStatusIcon.Kind.Cloaked),
        new Entry("Reveal (detector)", "A unit that can see cloaked enemies near it. One detector reveals a cloaked unit to its whole team, so everyone can shoot it. Every main base is a detector.",
            CardStatusIcon.Kind.Detector),
        new Entry("Mark", "Eldarian units with this place a mark on the enemy they hit. A marked enemy takes bonus damage when something detonates it, or a smaller amount when the mark runs out. Shown in the top-left corner of the unit's button.",
            CardStatusIcon.Kind.Mark),
        new Entry("Detonate", "A unit that detonates marks: its hits set off any Eldarian mark on the enemy they hit, for the mark's bonus damage, which bypasses armor. Shown in the top-left corner of the unit's button.",
            CardStatusIcon.Kind.Pop),
        new Entry("Air first", "In the bottom-left corner of the unit's button. The unit shoots any enemy flier inside its weapon range before anything else, even if it was shooting a ground unit. With no flier in range it picks targets as normal.",
            CardStatusIcon.Kind.AirFirst),
        new Entry("Ground first", "In the bottom-left corner of the unit's button. The unit shoots any enemy ground unit inside its weapon range before anything else, even if it was shooting a flier. With none in range it picks targets as normal.",
            CardStatusIcon.Kind.GroundFirst),
        new Entry("Grey symbol", "On a unit's button: an upgrade can give the unit this ability, but you have not bought it yet. A symbol in color means the unit has it now.",
            CardStatusIcon.Kind.Cloaked, active: false),
        new Entry("Health", "How much damage a unit can take before it dies. Health that is taken away mostly stays gone: some units regenerate slowly and healers restore it.",
            CardStatusIcon.Kind.Health),
        new Entry("Shields", "A second layer that takes damage before health. Shields grow back by themselves when a unit has not been hit for a few seconds.",
            CardStatusIcon.Kind.Shield),
        new Entry("Armor", "Takes a fixed amount off every hit. See Damage and armor.",
            CardStatusIcon.Kind.Armor),
        new Entry("Move speed", "How fast the unit walks. The boot on a card shows it. Slows and speed-ups change it by a percentage (see Effects).",
            CardStatusIcon.Kind.MoveSpeed),
        new Entry("Health regen", "How fast health comes back, per second (the number after the symbol), and how many seconds after the last hit it starts (the number after the pause clock).",
            CardStatusIcon.Kind.HealthRegen),
        new Entry("Shield regen", "The same for shields: per second, and the pause-clock number is the seconds after the last hit before they start growing back.",
            CardStatusIcon.Kind.ShieldRegen),
        new Entry("Delay", "The clock with pause bars: how many seconds after the last hit a pool waits before it starts to regenerate.",
            CardStatusIcon.Kind.Delay),
        new Entry("Lasts", "The hourglass: how many seconds an effect runs for.",
            CardStatusIcon.Kind.Lasts),
        new Entry("Cooldown", "The clock with a return arrow: how many seconds until an ability can be used again.",
            CardStatusIcon.Kind.Cooldown),
        new Entry("Hollow shield", "On a card: the unit starts with its shields empty. A support unit's shield effects fill them, and they regenerate as the number says.",
            CardStatusIcon.Kind.ShieldEmpty),
        new Entry("Damage", "What one hit does, before bonuses and armor.",
            CardStatusIcon.Kind.StatDamage),
        new Entry("Hits", "How many hits each attack lands. An attack is one go of the weapon; most land one hit, a double shot or a burst lands more. Every hit does the full damage, and armor is taken off every hit separately.",
            CardStatusIcon.Kind.StatHits),
        new Entry("Rate of fire", "The stopwatch: the seconds between one attack and the next. Lower is faster.",
            CardStatusIcon.Kind.Stopwatch),
        new Entry("Attack speed", "How fast a weapon fires, the gold fast-forward symbol. +50% means attacks come half as far apart. The stopwatch is the time itself (the seconds between shots), so a faster weapon has a smaller stopwatch number.",
            CardStatusIcon.Kind.AttackSpeed),
        new Entry("Range", "How far away a weapon can hit. A melee unit has to be right next to its target.",
            CardStatusIcon.Kind.StatRange),
        new Entry("DPS", "Damage per second, best case: (damage + the biggest tag bonus it could get) x hits / seconds between attacks, before armor. The number to compare weapons on. It turns amber when a bonus is in it. On the selected-unit card it follows live effects and upgrades.",
            CardStatusIcon.Kind.StatDps),
        new Entry("Ground and air weapons", "A unit can carry one weapon for ground targets (the green reticle) and another for flying targets (the lavender one). With only a ground weapon it cannot shoot flyers.",
            CardStatusIcon.Kind.GroundTarget) { More = new[] { CardStatusIcon.Kind.AirTarget } },
        new Entry("Ramp", "The triangle: a weapon whose damage rises the longer it stays on one target (the Shield Battery, the Sky Lancer, a base's beam). The chip shows how fast it climbs and where it stops, and DPS on the card is the full-ramp number. A new target starts it over.",
            CardStatusIcon.Kind.Ramp),
        new Entry("Splash", "A hit that damages everything near where it lands, not just one unit. Cards show it as the splash symbol with its radius, then a falloff symbol for how the damage changes across it. See Attack types.",
            CardStatusIcon.Kind.Splash),
        new Entry("Splash falloff", "A full circle = Full (F): everything inside takes the whole hit. A slope falling to the right = Diminishing (D): damage fades smoothly from full at the center to a quarter at the edge. Steps heading down and right = Step (S): full in the inner third, half in the middle third, a quarter in the outer third.",
            CardStatusIcon.Kind.FalloffFull) { More = new[] { CardStatusIcon.Kind.FalloffDiminishing, CardStatusIcon.Kind.FalloffStep } },
        new Entry("Tags", "Light or Heavy, Biological or Mechanical, Swarm or Elite, Ranged or Melee, Nimble or Lumbering. A unit carries at most one of each pair. Some weapons deal bonus damage to a tag, shown as \"+4 Heavy\"."),
        new Entry("Ability", "A special action a unit can do, such as a leap, a grenade or digging in. Some units have one from the start and some get it from an upgrade."),
        new Entry("Sub-Ether", "The layer beneath the universe, where distance does not matter. Teleporting, pulling, pushing, cloaking and seeing cloaked units all work through it, and every race has its own word for it: the Earthlings say the Sub-Ether, the Squishies the Dark, the Mechinations the Quant, the Eldarian Pho the Rift, the Rocklars the Humm and the Viridiplantae Umbra. A unit's card uses its own race's word."),
        new Entry("Aura", "An area around a unit that gives its effects to every friendly unit inside it."),
        new Entry("Healer", "A unit that heals nearby allies: their health, their shields or both."),
        new Entry("Siege unit", "A unit that must set up before it fires and pack up before it moves, such as the Mortar Team."),
        new Entry("Bits", "The currency. You earn bits every wave and spend them on units, upgrades, Bit Generators and tiers."),
        new Entry("Wave", "Every 15 seconds the units you have placed spawn at the front and march out. In 2v2 and 3v3 the players on a team take turns."),
        new Entry("Build grid", "Your build area. A unit you place on it is spawned every wave, in the same formation you built."),
        new Entry("Tier", "Units come in three tiers. Higher tiers are stronger. Unlock the next tier in your Tier zone."),
        new Entry("Bit Generator", "An upgrade you buy in your Bit Generator zone that raises the bits you earn each wave. A new one takes a short time to start up before it pays."),
        new Entry("Zone", "The battlefield is split into 10 zones. The first zone past halfway pays you two fifths of what a Bit Generator does, every further zone a fifth of one, every second, to everyone on your team. Holding more zones is worth less each."),
        new Entry("Bit Bank", "A catch-up fund that builds on a zone the enemy holds. Whoever takes the zone back collects the bank."),
        new Entry("Mini-base and main base", "The enemy's objectives. Destroy the mini-base first, then the main base. Destroying a mini-base gives every member of your team a one-time boost of bits. Bases have shields that regenerate and health that never comes back."),
        new Entry("Reading an upgrade", "Every upgrade line reads Prefix: effect, number first and symbol after. Self = the unit itself. Aura 3 = allies (green) or enemies (red) within 3. Target = the enemy its hits land on. Attacker = whoever hits it. Heal and Healed = the healing it does and the allies it heals. Ability = its special action. Death = the units it leaves behind. Add = a new attack (ground or air reticle, then its damage, range and seconds between shots). Alter = a change to an attack it already has, or the new attack that replaces it, followed by a line comparing it with the old one. Example: Self: +20% boot = 20% faster walking. Aura 3: +5% fast-forward = allies within 3 attack 5% faster.",
            CardStatusIcon.Kind.AttackSpeed) { More = new[] { CardStatusIcon.Kind.StatDamage, CardStatusIcon.Kind.StatRange, CardStatusIcon.Kind.Stopwatch, CardStatusIcon.Kind.Splash, CardStatusIcon.Kind.Chain, CardStatusIcon.Kind.Beam } },
        new Entry("Upgrade", "Bought once, for one kind of unit. Every unit of that kind you spawn from then on has it. Armor, Attack and Health come in three levels."),
        new Entry("Flavor", "The last two upgrades of a unit are a pick-one pair. You can buy both, but each unit uses one at a time (shown by a pip over its head) and you can flip between them freely, on a per unit level. New units automatically use the last flavor you purchased for that kind of unit, and a unit stays on that automatic choice (following any newer flavor you buy) until you pick a flavor for it yourself. Flavor buttons are color coded."),
        new Entry("Hold Formation", "A toggle: when on, each wave's units march at the pace of the slowest one, so the army arrives together. It applies from your next spawn."),
        new Entry("Digital Wipe", "Once per match, destroys every enemy unit on the battlefield. It asks you to click twice."),
    };

    /// <summary>
    /// These are used by the Effects page, which finds them by term through Group, and by search.
    /// An entry no Group call names, such as "Stacking", appears only in search results.
    /// </summary>
    private static readonly Entry[] Effects =
    {
        new Entry("Burning", "Damage every second for a few seconds. Armor does not reduce it. It lands at 65% of its strength on both shields and health. A burning unit gives off orange embers that sway as they rise.",
            CardStatusIcon.Kind.Burn),
        new Entry("Derez", "Damage every second for a few seconds, the shield-eater. Armor does not reduce it. Full strength against shields, but only 40% against health once the shields are gone. A unit under Derez sheds violet and white cubes that drift upward.",
            CardStatusIcon.Kind.Derez),
        new Entry("Poison", "Damage every second, the health-eater. Armor does not reduce it. Full strength against health, but only 40% of it against shields.",
            CardStatusIcon.Kind.Poison),
        new Entry("Armor change", "Adds or takes away armor. Armor taken away is called shredding. A unit's armor never drops below 0.",
            CardStatusIcon.Kind.Armor),
        new Entry("Damage dealt", "Raises or lowers the damage this unit's attacks do, by a percentage.",
            CardStatusIcon.Kind.StatDamage),
        new Entry("Attack speed", "Makes the unit attack faster or slower, by a percentage.",
            CardStatusIcon.Kind.AttackSpeed),
        new Entry("Move speed", "Makes the unit walk faster or slower, by a percentage. Slows from different sources add up, but a unit never walks slower than 40% of normal.",
            CardStatusIcon.Kind.MoveSpeed),
        new Entry("Range", "Lengthens or shortens how far the unit's weapon reaches, by a percentage.",
            CardStatusIcon.Kind.StatRange),
        new Entry("Health regeneration", "Extra health recovered every second, on top of any the unit already has. It does not work right after the unit takes damage.",
            CardStatusIcon.Kind.HealthRegen),
        new Entry("Mending", "Health recovered every second, even while the unit it is on is taking damage. Unlike health regeneration, it does not wait for a quiet moment. It does not matter whether the unit that gave it (the Hearth Warden, say) is being hit or not: it keeps healing for as long as the effect lasts."),
        new Entry("Detection", "While it lasts, the unit can see cloaked enemies near it, as if it were a detector.",
            CardStatusIcon.Kind.Detector),
        new Entry("Rooted", "The unit cannot walk. It can still attack anything in reach and use its abilities.",
            CardStatusIcon.Kind.Root),
        new Entry("Disarmed", "The unit cannot attack or use abilities. It can still walk.",
            CardStatusIcon.Kind.Disarmed),
        new Entry("Grounded", "Air units can be hit as if they were ground units while the effect lasts. A flyer pulled down to earth is grounded.",
            CardStatusIcon.Kind.Grounded),
        new Entry("Burn and poison resistance", "The unit takes less damage from burning, poison and derez: 50% less means half. Resistance from several sources adds up in full to 50%; above that each extra point is worth less than the last, so the total creeps toward a limit of 80% and never reaches it. No unit is ever immune."),
        new Entry("Seeded", "A seed has been planted on this unit. If it dies while the seed is still there, Seedlings sprout for the seeder's team. A Seedling's own burst plants a seed too, and a seed is never made weaker by being planted again.",
            CardStatusIcon.Kind.Seed),
        new Entry("Marked", "An Eldarian Pho ability, shown as the pink diamond floating over the unit. A marked unit that is then hit by a unit with the Detonate ability takes instant damage that bypasses armor, and detonating removes the mark. If nobody detonates it, it runs out and deals a smaller amount.",
            CardStatusIcon.Kind.Mark),
        new Entry("Stacking", "When an effect is applied again, some effects add up and some only restart their timer at the same strength. Damage over time always stacks, with diminishing returns toward a ceiling set by the attacker's tier (3, 5 or 8 damage per second); armor shred and attack slows that stack work the same way. The card shows \"stacks up to\" where there is a limit."),
    };

    /// <summary>
    /// In each pair, the first value is the Effects term the "Applied by" line goes under. The
    /// second is the "type" value UsersOf looks for in the unit JSON. For example, Burning is found
    /// under the type name "DamageOverTime".
    /// </summary>
    private static readonly (string, string)[] DotTypes =
    {
        ("Burning", "DamageOverTime"), ("Derez", "Derez"), ("Poison", "Poison")
    };
}
