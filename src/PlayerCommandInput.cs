/*
 * Turns clicks on the nine-button Command Panel, mouse presses on the board and bound keys into
 * order requests on the lockstep client, and builds and ticks the in-match HUD widgets. Each
 * Update first copies the catalog, the seat's economy, race, zones and markers into fields
 * (ReadSimulation). FillSlots then decides what each button means from the menu state and
 * ApplySlots pushes that onto the UI, before pointer and keys are handled. The slot array, marker
 * dictionary and selection are shared by these stages, so slot contents are only current after
 * FillSlots in the same frame. The HUD tree arrives through the PanelRenderer reload callback,
 * which rebuilds the card and has the widgets made again.
 */
using System.Collections.Generic;
using Unity.Collections;
using Unity.Entities;
using Unity.Mathematics;
using Unity.Transforms;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.UIElements;

/// <summary>
/// The player's hands in a match: the Command Panel (CommandCard / CardGrid / BackButton in
/// Hud.uxml) with the tier, miner, tier-unlock, formation and wipe buttons, the unit lists and a
/// selected unit's upgrades; placing the unit in hand on the build grid under the mouse (with a
/// PlacementGhost), selecting, moving and re-flavouring markers, buying miners and tiers by
/// clicking their squares, selecting battlefield units, pings, first person and the slot keys.
/// Every order goes out through the matching <c>LockstepClient.Request*</c>; the simulation still
/// validates each one.
///
/// It also owns the in-match HUD: once a match runs on the loaded HUD it makes every widget
/// (status, labels, badges, FX, chat, pings, menu, bars) and ticks them each frame.
///
/// Honours <see cref="TutorialGate"/>'s limits and writes back the UI state the tutorial reads.
/// </summary>
public class PlayerCommandInput : MonoBehaviour
{
    /// <summary>The one in the scene, or null.</summary>
    public static PlayerCommandInput Instance { get; private set; }

    /// <summary>The last order this input refused, and why (empty when none yet).</summary>
    public string LastRefusal { get; private set; } = "";

    /// <summary>
    /// The card is a 3x3 grid, so every per-button array is sized by this. Unit lists longer than
    /// nine are cut off, and upgrades whose CardSlot is 9 or more get no button.
    /// </summary>
    const int SlotCount = 9;
    /// <summary>
    /// With the 4 px gap a row is 52 px tall, so the card is 3 * 52 + 12 = 168 px wide and 3 * 52 +
    /// 76 = 232 px tall (see BuildCard).
    /// </summary>
    const float ButtonSize = 48f;
    const float ButtonGap = 4f;
    /// <summary>
    /// A left press whose pointer moves more than this many screen pixels becomes a drag (marker
    /// move or box select) instead of a click, and stays one until release.
    /// </summary>
    const float DragPixels = 8f;
    /// <summary>
    /// A second click on the same marker cell within this window selects every marker of that unit
    /// type.
    /// </summary>
    const float DoubleClickSeconds = 0.35f;
    /// <summary>
    /// Digital Wipe is armed by one press and fires only if pressed again before this many unscaled
    /// seconds pass.
    /// </summary>
    const float WipeConfirmSeconds = 3f;
    /// <summary>
    /// After a group move, the selection holds the target cells before the simulation's markers get
    /// there; pruning of empty selected cells waits this long so the selection survives the trip.
    /// </summary>
    const float MoveGraceSeconds = 1.5f;

    /// <summary>What the Command Panel shows; the number is TutorialGate.MenuState.</summary>
    enum Menu { Root = 0, Units = 1, Upgrades = 2 }

    /// <summary>
    /// None hides and disables the button; every other kind routes its press through PressSlot.
    /// </summary>
    enum SlotKind { None, Tier, Miner, TierUp, Formation, Wipe, Unit, Upgrade }

    /// <summary>One grid button's meaning for this frame.</summary>
    sealed class Slot
    {
        /// <summary>
        /// Set by each Fill* method; used as both the tier to open and the unit type sent with
        /// orders.
        /// </summary>
        public SlotKind Kind;
        public int Value;          // tier number, or unit type
        public int Index;          // upgrade index
        public string Name = "";   // unit or upgrade name
        public string Text = "";
        /// <summary>
        /// Also drives opacity: disabled buttons are drawn at 0.45.
        /// </summary>
        public bool Enabled;
        /// <summary>
        /// A flavour upgrade that is owned stays clickable and switches the selected markers'
        /// ability instead of buying again.
        /// </summary>
        public bool Flavor;
        public bool Owned;
        /// <summary>
        /// Highlights the button: the unit in hand, Hold Formation on, or the flavour the first
        /// selected marker uses.
        /// </summary>
        public bool Active;
        /// <summary>
        /// Shown rounded on the button; for upgrades it is turned back into fixed point before the
        /// currency check.
        /// </summary>
        public float Cost;
    }

    /// <summary>A placed marker of this seat.</summary>
    struct MarkerInfo
    {
        public int UnitType;
        /// <summary>
        /// Compared with upgrade indices to show which flavour is in use.
        /// </summary>
        public int AbilityChoice;
        /// <summary>
        /// World position; projected to screen for box selection and handed to the tutorial.
        /// </summary>
        public Vector3 Position;
    }

    /// <summary>A seat's grid zone (placement, tier or economy): where it lies and its cells.</summary>
    struct ZoneRef
    {
        /// <summary>
        /// False in a default ZoneRef, which is what a seat without that zone gets each frame.
        /// </summary>
        public bool Valid;
        public Entity Entity;
        /// <summary>
        /// Corner of the zone on the ground plane, as x and z; cells grow from here towards +x and
        /// +z.
        /// </summary>
        public float2 Origin;
        /// <summary>
        /// World extent of the zone; divided by Grid to get a cell's size.
        /// </summary>
        public float2 Size;
        /// <summary>
        /// Cell counts across and along; also the row width of the zone's OccupiedCell buffer.
        /// </summary>
        public int2 Grid;
    }

    // ---- scene ----
    LockstepClient client;
    RtsCameraController rig;
    MinimapController minimap;
    ZoneGridRenderer zones;
    PanelRenderer hudPanelRenderer;
    /// <summary>
    /// Starts at -1 so the first reload callback's version always differs and gets handled.
    /// </summary>
    int hudPanelVersion = -1;
    VisualElement hudRoot;

    // ---- Command Panel ----
    VisualElement commandCard;
    VisualElement cardGrid;
    VisualElement selectionPanel;
    VisualElement minimapPanel;
    Button backButton;
    Label cardTitle;
    Label cardHint;
    VisualElement hoverHost;
    /// <summary>
    /// The unit name whose card is in hoverHost, so the card is rebuilt only when the hovered unit
    /// changes.
    /// </summary>
    string hoverShown = "";
    readonly Button[] buttons = new Button[SlotCount];
    /// <summary>
    /// The last Kind:Value:Index each button was drawn for; corner icons are rebuilt only when this
    /// changes. Null forces a rebuild.
    /// </summary>
    readonly string[] buttonKeys = new string[SlotCount];
    readonly Slot[] slots = new Slot[SlotCount];
    /// <summary>
    /// The button copies handed to the tutorial, so TutorialReleaseIcons can detach them all.
    /// </summary>
    readonly List<VisualElement> borrowedCopies = new List<VisualElement>();
    Menu menu;
    /// <summary>
    /// The tier whose units the Units menu lists; set by pressing a Tier button.
    /// </summary>
    int openTier = 1;
    /// <summary>
    /// Until this unscaled time the hint line keeps a refusal reason instead of the unit in hand.
    /// </summary>
    float hintUntil;
    /// <summary>
    /// The end of the wipe confirm window; -1 means not armed.
    /// </summary>
    float wipeArmedUntil = -1f;

    // ---- simulation view, read once a frame ----
    World queryWorld;
    EntityQuery catalogQuery, economyQuery, raceQuery, configQuery, stateQuery, upgradeDefQuery, ownedQuery;
    EntityQuery placeZoneQuery, tierZoneQuery, econZoneQuery, markerQuery, unitQuery;
    /// <summary>
    /// Copied from the catalog singleton buffer every frame; a unit type is an index into it.
    /// </summary>
    readonly List<UnitCatalogEntry> catalog = new List<UnitCatalogEntry>();
    bool haveEconomy;
    PlayerEconomy economy;
    EconomyConfig config;
    bool haveConfig;
    /// <summary>
    /// The seat's chosen race, 0 when none is read; Allowed uses it to pick the roster.
    /// </summary>
    byte race;
    /// <summary>
    /// Highest tier among the units the seat may field, recomputed each frame; caps the tier
    /// buttons and tier buying.
    /// </summary>
    int maxTier = 3;
    ZoneRef placeZone, tierZone, econZone;
    /// <summary>
    /// This seat's placed markers keyed by build-grid cell, rebuilt each frame from the simulation.
    /// </summary>
    readonly Dictionary<int2, MarkerInfo> markers = new Dictionary<int2, MarkerInfo>();

    // ---- hand, selection, drag ----
    int handType = -1;
    /// <summary>
    /// Build-grid cells of the selected markers; the first one decides which unit's upgrades are
    /// listed.
    /// </summary>
    readonly List<int2> selectedMarkers = new List<int2>();
    /// <summary>
    /// One battlefield unit or base; shown in the selection panel and entered by the first-person
    /// key.
    /// </summary>
    Entity selectedUnit = Entity.Null;
    float lastMoveTime = -10f;
    bool pressActive;
    Vector2 pressScreen;
    /// <summary>
    /// Whether the left press began over the build zone and on which cell, so a drag can tell if it
    /// started on a marker.
    /// </summary>
    bool pressInZone;
    int2 pressCell;
    bool dragging;
    /// <summary>
    /// Time and cell of the last marker click, for double-click detection.
    /// </summary>
    float lastMarkerClickTime = -10f;
    int2 lastMarkerClickCell;
    PlacementGhost ghost;

    // ---- ping ----
    bool rightPressActive;
    Vector2 rightPressScreen;
    /// <summary>
    /// When the right press started; holding past PingWheel.HoldSeconds opens the wheel.
    /// </summary>
    float rightPressTime;
    /// <summary>
    /// The ground point under the right press; the ping goes there, not to where the button is
    /// released.
    /// </summary>
    Vector3 pingGround;
    bool pingGroundValid;
    /// <summary>
    /// The wheel entry under the pointer: the kind is this value mod 8, and values of 8 and up mark
    /// an order.
    /// </summary>
    int pingSelection = PingWheel.NoSelection;

    // ---- the match HUD widgets ----
    bool widgetsMade;
    StatusHud statusHud;
    SpawnLabels spawnLabels;
    SpecialBadges specialBadges;
    TabOverlay tabOverlay;
    MarkIcons markIcons;
    MatchBanners banners;
    MinerLabels minerLabels;
    SiegeBars siegeBars;
    CoinNameTags coinTags;
    BaseCoins baseCoins;
    DerezFx derezFx;
    BurnFx burnFx;
    BaseDamageFx baseDamageFx;
    BaseShieldFx baseShieldFx;
    TugOfWarField tugField;
    ZoneBankLabels bankLabels;
    CreepVisual creep;
    GrowingFieldVisual growingField;
    RaceShotFx raceShots;
    ConnectionLostScreen connectionLost;
    DesyncBanner desyncBanner;
    FirstPersonBanner fpBanner;
    /// <summary>
    /// Whether the first-person banner was last shown, so it gets one more call to hide after
    /// leaving first person.
    /// </summary>
    bool fpShown;
    ChatBox chat;
    PingWheel pingWheel;
    PingMarkers pingMarkers;
    SelectedUnitPanel unitPanel;
    GameMenu gameMenu;
    SpectatorBar spectatorBar;
    SandboxController sandbox;
    BroadcastOverlay broadcast;
    TutorialController tutorial;

    // ====================================================== life cycle

    private void Awake()
    {
        // Set before Start so other components can reach this instance from their own Start.
        Instance = this;
        // The slots live for the component's life; FillSlots only resets their fields.
        for (int i = 0; i < SlotCount; i++) slots[i] = new Slot();
    }

    private void OnDestroy()
    {
        // Cleared only if it still points here, so a newer instance is not wiped.
        if (Instance == this) Instance = null;
        ghost?.Hide();
    }

    private void Start()
    {
        // These lookups may find nothing yet; Update retries each one that is still null.
        client = FindAnyObjectByType<LockstepClient>();
        rig = FindAnyObjectByType<RtsCameraController>();
        minimap = FindAnyObjectByType<MinimapController>();
        zones = FindAnyObjectByType<ZoneGridRenderer>();
    }

    private void OnEnable()
    {
        // Looked up on each enable, since the reload callback is the only way the HUD tree reaches
        // this component.
        hudPanelRenderer = FindAnyObjectByType<PanelRenderer>();
        if (hudPanelRenderer == null)
        {
            Debug.LogError("[PlayerCommandInput] No PanelRenderer found in the scene -- see Assets/UI/Hud.uxml. The Command Panel and the match HUD will not show.");
            return;
        }
        // Paired with the unregister in OnDisable, so a disabled component gets no tree.
        hudPanelRenderer.RegisterUIReloadCallback(OnHudReload);
    }

    private void OnDisable()
    {
        if (hudPanelRenderer != null) hudPanelRenderer.UnregisterUIReloadCallback(OnHudReload);
    }

    /// <summary>A new HUD tree: bind the Command Panel; the widgets are made again on it once a match runs.</summary>
    private void OnHudReload(PanelRenderer renderer, VisualElement root, int version)
    {
        // The same tree version can be reported more than once; only a new version rebinds.
        if (version == hudPanelVersion) return;
        hudPanelVersion = version;
        hudRoot = root;
        // The widgets hold elements of the old tree, so they are made again on this one by the
        // next running Update.
        widgetsMade = false;
        // The old chat box lets go of the client before a new one is bound in MakeWidgets.
        chat?.Unbind();
        commandCard = root.Q<VisualElement>("CommandCard");
        cardGrid = root.Q<VisualElement>("CardGrid");
        selectionPanel = root.Q<VisualElement>("SelectionPanel");
        minimapPanel = root.Q<VisualElement>("MinimapPanel");
        backButton = root.Q<Button>("BackButton");
        // Builds the grid buttons into the new tree's CardGrid and resets the menu to Root.
        BuildCard();
    }

    // ====================================================== the Command Panel

    /// <summary>Lays out the card: a title, three rows of three buttons, the hint line and Back.</summary>
    private void BuildCard()
    {
        // Without both elements there is nothing to lay out; ApplySlots then also does nothing
        // because buttons[0] stays null.
        if (commandCard == null || cardGrid == null) return;
        commandCard.style.position = Position.Absolute;
        commandCard.style.right = 10f;
        commandCard.style.bottom = 10f;
        // 3 * (48 + 4) + 12 = 168 px, the three buttons with gaps plus side padding.
        commandCard.style.width = 3 * (ButtonSize + ButtonGap) + 12f;
        // 3 * 52 + 76 = 232 px, leaving room under the grid for the title, hint and Back rows.
        commandCard.style.height = 3 * (ButtonSize + ButtonGap) + 76f;
        commandCard.style.paddingLeft = commandCard.style.paddingRight = 6f;
        commandCard.style.paddingTop = commandCard.style.paddingBottom = 4f;
        commandCard.style.backgroundColor = new Color(0.04f, 0.08f, 0.13f, 0.9f);
        // Hidden until Update finds a running match with a seat that may give orders.
        commandCard.style.display = DisplayStyle.None;

        // A title already in the markup is reused; otherwise one is made and put first.
        cardTitle = commandCard.Q<Label>("CardTitle");
        if (cardTitle == null)
        {
            cardTitle = new Label("") { name = "CardTitle", pickingMode = PickingMode.Ignore };
            cardTitle.style.height = 16f;
            cardTitle.style.fontSize = 12f;
            commandCard.Insert(0, cardTitle);
        }
        // Old buttons are dropped; the buttons array is filled again below, so stale references do
        // not survive a reload.
        cardGrid.Clear();
        cardGrid.style.height = 3 * (ButtonSize + ButtonGap);
        for (int row = 0; row < 3; row++)
        {
            var line = new VisualElement { pickingMode = PickingMode.Ignore };
            line.style.flexDirection = FlexDirection.Row;
            line.style.height = ButtonSize + ButtonGap;
            for (int col = 0; col < 3; col++)
            {
                // Row-major numbering: the top row is slots 0-2, so slot 3 (Bit Miner) starts the
                // middle row and slot 6 (Formation) the bottom one.
                int index = row * 3 + col;
                // index is declared inside the loop, so each click callback keeps its own button
                // number.
                var button = new Button(() => OnSlotClicked(index)) { name = "CardSlot" + (index + 1) };
                button.AddToClassList("card-slot");
                button.style.width = ButtonSize;
                button.style.height = ButtonSize;
                button.style.marginRight = ButtonGap;
                button.style.fontSize = 9f;
                button.style.whiteSpace = WhiteSpace.Normal;
                buttons[index] = button;
                // Forces ApplySlots to rebuild the corner icons on these fresh buttons.
                buttonKeys[index] = null;
                line.Add(button);
            }
            cardGrid.Add(line);
        }
        cardHint = commandCard.Q<Label>("CardHint");
        if (cardHint == null)
        {
            cardHint = new Label("") { name = "CardHint", pickingMode = PickingMode.Ignore };
            cardHint.style.height = 16f;
            cardHint.style.fontSize = 10f;
            cardHint.style.color = new Color(1f, 0.6f, 0.5f);
            commandCard.Add(cardHint);
        }
        if (backButton != null)
        {
            // Removing before adding keeps exactly one handler when the same Back button is bound
            // again on a reload.
            backButton.clicked -= OnBackClicked;
            backButton.clicked += OnBackClicked;
            backButton.style.height = 22f;
            backButton.BringToFront();
        }

        if (selectionPanel != null)
        {
            selectionPanel.style.position = Position.Absolute;
            // 3 * 52 + 30 = 186 px from the right edge, placing the unit panel to the left of the
            // 168 px card with a gap.
            selectionPanel.style.right = 3 * (ButtonSize + ButtonGap) + 30f;
            selectionPanel.style.bottom = 10f;
            selectionPanel.style.width = 320f;
            selectionPanel.style.display = DisplayStyle.None;
        }

        hoverHost = new VisualElement { name = "CommandHoverCard", pickingMode = PickingMode.Ignore };
        hoverHost.style.position = Position.Absolute;
        hoverHost.style.right = 10f;
        // 3 * 52 + 96 = 252 px from the bottom, above the card's top edge at 10 + 232 = 242 px.
        hoverHost.style.bottom = 3 * (ButtonSize + ButtonGap) + 96f;
        hoverHost.style.width = 320f;
        hoverHost.style.display = DisplayStyle.None;
        hudRoot.Add(hoverHost);
        hoverShown = "";
        // A new tree starts at the Root menu regardless of what was open before.
        menu = Menu.Root;
    }

    /// <summary>Works out what each grid button means this frame.</summary>
    private void FillSlots()
    {
        // Every slot is blanked first, so any slot a Fill method does not set ends up hidden.
        foreach (Slot s in slots) { s.Kind = SlotKind.None; s.Name = ""; s.Text = ""; s.Enabled = false; s.Flavor = s.Owned = s.Active = false; s.Cost = 0f; }
        // The upgrade menu needs a selected marker whose unit type is in the catalog; without one
        // it falls back to Root for this frame.
        if (menu == Menu.Upgrades && UpgradeUnitType() < 0) menu = Menu.Root;
        switch (menu)
        {
            case Menu.Root: FillRoot(); break;
            case Menu.Units: FillUnits(); break;
            case Menu.Upgrades: FillUpgrades(); break;
        }
    }

    private void FillRoot()
    {
        // Without an economy the seat is treated as having tier 1 only.
        int unlocked = haveEconomy ? economy.HighestTierUnlocked : 1;
        // Slots 0-2 hold the tier buttons; with maxTier 2 only two appear and slot 2 stays hidden.
        for (int t = 1; t <= Mathf.Min(maxTier, 3); t++)
        {
            Slot s = slots[t - 1];
            s.Kind = SlotKind.Tier;
            s.Value = t;
            // Locked tiers stay pressable so their units can be seen; FillUnits disables those
            // units instead.
            s.Text = "Tier\u00A0" + t + (t > unlocked ? "\n(locked)" : "");
            // TutorialGate.OnlyTier 0 means no tier limit.
            s.Enabled = TutorialGate.OnlyTier == 0 || TutorialGate.OnlyTier == t;
        }
        Slot miner = slots[3];
        miner.Kind = SlotKind.Miner;
        int owned = haveEconomy ? economy.IncomeUpgradesPurchased : 0;
        // The price is looked up only while a miner can still be bought; at the limit the cost
        // stays 0.
        miner.Cost = haveConfig && owned < EconomyConfig.MaxIncomeUpgrades ? config.CostOfNextIncomeUpgrade(owned).ToFloat() : 0f;
        miner.Text = owned >= EconomyConfig.MaxIncomeUpgrades ? "Bit Miner\n(all)" : "Bit Miner\n" + Mathf.RoundToInt(miner.Cost);
        miner.Enabled = owned < EconomyConfig.MaxIncomeUpgrades && TutorialGate.AllowEconomy && !TutorialGate.BlockEconomy;

        // Slot 4 buys the next tier. Its price index is unlocked - 1, so with tier 1 unlocked
        // index 0 is asked, the price of reaching tier 2.
        Slot tier = slots[4];
        tier.Kind = SlotKind.TierUp;
        tier.Cost = haveConfig ? config.CostOfNextTierUpgrade(unlocked - 1).ToFloat() : 0f;
        // The text shows the tier it would unlock, e.g. "Tier 2" and its price when tier 1 is
        // unlocked.
        tier.Text = unlocked >= maxTier ? "Top tier" : "Tier\u00A0" + (unlocked + 1) + "\n" + Mathf.RoundToInt(tier.Cost);
        tier.Enabled = unlocked < maxTier && TutorialGate.AllowTier && !TutorialGate.BlockTier;

        // Slots 5 and 8 get no kind here and so stay hidden.
        Slot formation = slots[6];
        formation.Kind = SlotKind.Formation;
        formation.Active = haveEconomy && economy.HoldFormation;
        formation.Text = "Formation\n" + (formation.Active ? "ON" : "OFF");
        formation.Enabled = true;

        Slot wipe = slots[7];
        wipe.Kind = SlotKind.Wipe;
        bool used = haveEconomy && economy.DigitalWipeUsed;
        // Three states in order: already used, armed and waiting for the confirming press, or
        // ready.
        wipe.Text = used ? "Wipe\n(used)" : Time.unscaledTime < wipeArmedUntil ? "Confirm\nWipe" : "Digital\nWipe";
        wipe.Enabled = !used && TutorialGate.AllowWipe;
    }

    private void FillUnits()
    {
        int unlocked = haveEconomy ? economy.HighestTierUnlocked : 1;
        // Units fill slots from 0 in card order, not at fixed positions.
        int next = 0;
        foreach (int type in UnitsOfTier(openTier))
        {
            // More than nine units in a tier leaves the rest without buttons.
            if (next >= SlotCount) break;
            UnitCatalogEntry e = catalog[type];
            Slot s = slots[next++];
            s.Kind = SlotKind.Unit;
            s.Value = type;
            s.Name = e.DisplayName.ToString();
            s.Cost = e.Cost.ToFloat();
            s.Text = s.Name + "\n" + Mathf.RoundToInt(s.Cost);
            // The unit in hand is highlighted; pressing it again empties the hand (see PressSlot).
            s.Active = handType == type;
            // A unit is pickable only when its tier is unlocked and it passes the tutorial's unit
            // and tier limits (null and 0 mean no limit).
            s.Enabled = e.Tier <= unlocked
                && (TutorialGate.OnlyUnit == null || TutorialGate.OnlyUnit == s.Name)
                && (TutorialGate.OnlyTier == 0 || TutorialGate.OnlyTier == e.Tier);
        }
    }

    private void FillUpgrades()
    {
        int type = UpgradeUnitType();
        World world = World.DefaultGameObjectInjectionWorld;
        // No buttons are filled when the unit type, the world or the upgrade definitions are
        // missing, leaving the grid blank.
        if (type < 0 || world == null || upgradeDefQuery.IsEmptyIgnoreFilter) return;
        DynamicBuffer<UnitUpgradeDef> defs = upgradeDefQuery.GetSingletonBuffer<UnitUpgradeDef>(true);
        // Bit n set means the seat owns upgrade index n for this unit type.
        uint ownedMask = OwnedMask(type);
        // One button per card slot: the lowest level of that slot not owned yet (or the top one).
        var bySlot = new SortedDictionary<int, UnitUpgradeDef>();
        for (int i = 0; i < defs.Length; i++)
        {
            UnitUpgradeDef d = defs[i];
            if (d.UnitType != type) continue;
            bool owned = (ownedMask & (1u << d.Index)) != 0;
            if (!bySlot.TryGetValue(d.CardSlot, out UnitUpgradeDef shown))
            {
                bySlot[d.CardSlot] = d;
                continue;
            }
            bool shownOwned = (ownedMask & (1u << shown.Index)) != 0;
            // Not-owned beats owned; among not-owned the lowest TierLevel wins, among owned the
            // highest. With levels 1 owned, 2 and 3 not, level 2 shows; with all three owned,
            // level 3 shows as owned.
            if ((shownOwned && !owned) || (shownOwned == owned && (owned ? d.TierLevel > shown.TierLevel : d.TierLevel < shown.TierLevel)))
                bySlot[d.CardSlot] = d;
        }
        int unlocked = haveEconomy ? economy.HighestTierUnlocked : 1;
        // Upgrades can be bought only once the unit's own tier is unlocked.
        bool tierOpen = type < catalog.Count && catalog[type].Tier <= unlocked;
        // UpgradeUnitType found a selected marker, so index 0 exists; -2 matches no upgrade index,
        // so no flavour shows as active.
        int active = markers.TryGetValue(selectedMarkers[0], out MarkerInfo first) ? first.AbilityChoice : -2;
        // Each upgrade sits on its own card slot: the unique ones first, the stat tiers, the flavours last.
        foreach (UnitUpgradeDef d in bySlot.Values)
        {
            // Upgrades placed past the ninth slot get no button.
            if (d.CardSlot >= SlotCount) continue;
            Slot s = slots[d.CardSlot];
            s.Kind = SlotKind.Upgrade;
            s.Value = type;
            s.Index = d.Index;
            s.Name = d.Name.ToString();
            s.Flavor = d.IsFlavor;
            s.Owned = (ownedMask & (1u << d.Index)) != 0;
            s.Cost = d.Cost.ToFloat();
            s.Active = d.IsFlavor && active == d.Index;
            // Owned flavours read "active" or "use", other owned upgrades "owned", and the rest
            // show their rounded cost.
            s.Text = s.Name + "\n" + (s.Owned ? (s.Flavor ? (s.Active ? "active" : "use") : "owned") : Mathf.RoundToInt(s.Cost).ToString());
            // An owned non-flavour upgrade is disabled; an owned flavour stays enabled so it can
            // be switched on.
            s.Enabled = tierOpen && TutorialGate.AllowUpgrade && !(s.Flavor && TutorialGate.BlockFlavors) && !(s.Owned && !s.Flavor);
        }
    }

    /// <summary>The unit types of a tier that the seat's race may field, in card order.</summary>
    private List<int> UnitsOfTier(int tier)
    {
        var list = new List<int>();
        for (int i = 0; i < catalog.Count; i++)
            if (catalog[i].Tier == tier && Allowed(i)) list.Add(i);
        // SlotInTier decides the order, and equal SlotInTier values fall back to unit type number
        // so the order is stable.
        list.Sort((a, b) => catalog[a].SlotInTier != catalog[b].SlotInTier ? catalog[a].SlotInTier.CompareTo(catalog[b].SlotInTier) : a.CompareTo(b));
        return list;
    }

    /// <summary>The roster rule of RaceRoster, over the copied catalog.</summary>
    private bool Allowed(int type)
    {
        UnitCatalogEntry e = catalog[type];
        // Spawn-only units never appear on the card.
        if (e.SpawnOnly) return false;
        if (e.Race == race) return true;
        // A unit of another race is excluded.
        if (e.Race != 0) return false;
        // Race 0 units are open to a seat with race 0.
        if (race == 0) return true;
        // For a chosen race, race 0 units serve only when that race has no placeable units of its
        // own in the catalog.
        foreach (UnitCatalogEntry other in catalog) if (other.Race == race && !other.SpawnOnly) return false;
        return true;
    }

    /// <summary>Puts this frame's slots onto the buttons; the corner symbols are rebuilt only when a button's unit changes.</summary>
    private void ApplySlots()
    {
        // Nothing to draw before BuildCard has made the buttons.
        if (commandCard == null || buttons[0] == null) return;
        // Upgrade titles add the marker count when more than one is selected, e.g. "Upgrades: X
        // (3)".
        cardTitle.text = menu == Menu.Root ? "Command Panel"
            : menu == Menu.Units ? "Tier " + openTier + " units"
            : UpgradeUnitType() >= 0 ? "Upgrades: " + catalog[UpgradeUnitType()].DisplayName + (selectedMarkers.Count > 1 ? " (" + selectedMarkers.Count + ")" : "") : "";
        for (int i = 0; i < SlotCount; i++)
        {
            Slot s = slots[i];
            Button b = buttons[i];
            // Identifies what the button is for; text and cost changes alone do not rebuild the
            // corner icons.
            string key = s.Kind + ":" + s.Value + ":" + s.Index;
            if (key != buttonKeys[i])
            {
                buttonKeys[i] = key;
                // Clear removes the old corner icons added as children; the button text is set
                // separately below.
                b.Clear();
                if (s.Kind == SlotKind.Unit) AddCorners(b, s.Name);
            }
            b.text = s.Text;
            b.tooltip = s.Name;
            // Hidden rather than removed, so the other buttons keep their grid positions.
            b.style.visibility = s.Kind == SlotKind.None ? Visibility.Hidden : Visibility.Visible;
            b.SetEnabled(s.Kind != SlotKind.None && s.Enabled);
            b.EnableInClassList("card-slot-active", s.Active);
            b.EnableInClassList("card-slot-flavor", s.Flavor);
            // Also dims buttons that are shown but not pressable.
            b.style.opacity = s.Enabled ? 1f : 0.45f;
        }
        if (backButton != null) backButton.style.display = menu == Menu.Root ? DisplayStyle.None : DisplayStyle.Flex;
        // Once a refusal's 3 seconds are over, the hint shows the unit in hand or goes blank.
        if (Time.unscaledTime > hintUntil) cardHint.text = handType >= 0 && handType < catalog.Count ? catalog[handType].DisplayName + " in hand" : "";
    }

    /// <summary>The corner symbols a unit button carries (flying, cloak, reveal; mark; air or ground first).</summary>
    private static void AddCorners(VisualElement button, string unitName)
    {
        // Units without a card definition get no icons.
        UnitDefinition def = UnitCardLibrary.Find(unitName);
        if (def == null) return;
        UnitCardBuilder.UnitStatus st = UnitCardBuilder.StatusOf(def);
        var back = new Color(0.04f, 0.08f, 0.13f, 0.96f);
        // Places a 12 px icon in one corner, right or left, bottom or top, with the card's dark
        // colour behind it.
        void Corner(CardStatusIcon.Kind kind, bool active, bool right, bool bottom)
        {
            var icon = new CardStatusIcon(kind, active, 12f, back) { pickingMode = PickingMode.Ignore };
            icon.style.position = Position.Absolute;
            if (right) icon.style.right = 1f; else icon.style.left = 1f;
            if (bottom) icon.style.bottom = 1f; else icon.style.top = 1f;
            button.Add(icon);
        }
        // Top right shows one of flying, cloak or detector, in that order of preference; the cloak
        // and detector icons are drawn inactive when the ability is only available.
        if (st.Flying) Corner(CardStatusIcon.Kind.Flying, true, true, false);
        else if (st.Cloaked || st.CloakAvailable) Corner(CardStatusIcon.Kind.Cloaked, st.Cloaked, true, false);
        else if (st.Detector || st.DetectorAvailable) Corner(CardStatusIcon.Kind.Detector, st.Detector, true, false);
        // Top left shows the mark icon, drawn inactive when marking is only available.
        if (st.Marks || st.MarkAvailable) Corner(CardStatusIcon.Kind.Mark, st.Marks, false, false);
        // Bottom left shows the targeting preference, air first before ground first.
        if (st.AirFirst) Corner(CardStatusIcon.Kind.AirFirst, true, false, true);
        else if (st.GroundFirst) Corner(CardStatusIcon.Kind.GroundFirst, true, false, true);
    }

    /// <summary>The pointer entered (or left, -1) a grid button: the unit card shows beside the panel.</summary>
    private void HoverSlot(int index)
    {
        // Only unit buttons produce a name; hovering any other button or none gives "".
        string name = index >= 0 && slots[index].Kind == SlotKind.Unit ? slots[index].Name : "";
        // The tutorial gets the hovered unit every frame, even when the card itself does not
        // change.
        TutorialGate.HoveredUnit = name;
        if (hoverHost == null || name == hoverShown) return;
        hoverShown = name;
        // An empty name skips the lookup and hides the card.
        UnitDefinition def = name.Length > 0 ? UnitCardLibrary.Find(name) : null;
        if (def == null)
        {
            hoverHost.style.display = DisplayStyle.None;
            return;
        }
        HoverCard.BuildInto(hoverHost, UnitCardBuilder.ForUnit(def));
        hoverHost.style.display = DisplayStyle.Flex;
    }

    private void OnBackClicked()
    {
        // Under the tutorial's click lock, a press outside the lit rects is ignored.
        if (!ClickAllowedAtPointer()) return;
        // Leaving the upgrade list drops the marker selection, since FillSlots would otherwise
        // reopen Upgrades for the selected type.
        if (menu == Menu.Upgrades) selectedMarkers.Clear();
        menu = Menu.Root;
    }

    private void OnSlotClicked(int index)
    {
        // Clicks go through the same lit-rect check as board clicks; slot keys use KeyAllowed
        // instead.
        if (!ClickAllowedAtPointer()) return;
        PressSlot(index);
    }

    /// <summary>A grid button pressed, by click or by its slot key.</summary>
    private void PressSlot(int index)
    {
        Slot s = slots[index];
        // Hidden buttons and seats that may not order do nothing, also when reached by a slot key.
        if (s.Kind == SlotKind.None || !CanOrder()) return;
        switch (s.Kind)
        {
            case SlotKind.Tier:
                if (!s.Enabled) { Refuse("tier " + s.Value + " is not open in this lesson"); return; }
                openTier = s.Value;
                menu = Menu.Units;
                break;
            case SlotKind.Unit:
                if (!s.Enabled) { Refuse(s.Name + " cannot be picked now"); return; }
                // Pressing the unit already in hand empties the hand.
                handType = handType == s.Value ? -1 : s.Value;
                break;
            case SlotKind.Miner:
                // Buttons buy on the first free square of the zone; clicking a square on the board
                // buys on that square instead.
                BuyMiner(FirstFreeCell(econZone));
                break;
            case SlotKind.TierUp:
                BuyTier(FirstFreeCell(tierZone));
                break;
            case SlotKind.Formation:
                // Asks for the opposite of what the simulation reports now; the button updates
                // when the new state is read back.
                client.RequestSetHoldFormation(!s.Active);
                Debug.Log($"[PlayerCommandInput] hold formation {(s.Active ? "off" : "on")}");
                break;
            case SlotKind.Wipe:
                FireWipe();
                break;
            case SlotKind.Upgrade:
                BuyUpgrade(s);
                break;
        }
    }

    // ====================================================== orders

    /// <summary>True while this machine has a seat that may give orders.</summary>
    private bool CanOrder()
    {
        // Replays, spectators and online watchers have no orders even when they hold a seat
        // number.
        return client != null && Seat >= 0 && !client.IsReplay && !client.IsSpectator && !client.IsWatchingOnline;
    }

    /// <summary>
    /// PlayerId values of 6 and up give -1, meaning no seat.
    /// </summary>
    private int Seat => client != null && client.PlayerId < 6 ? client.PlayerId : -1;

    /// <summary>
    /// Seats 0-2 are team A and 3-5 team B; no seat falls to A.
    /// </summary>
    private TeamID SeatTeam => Seat >= 3 ? TeamID.B : TeamID.A;

    /// <summary>
    /// The seat's position within its team, e.g. seat 4 is slot 1; no seat gives slot 0.
    /// </summary>
    private int SeatSlot => Seat < 0 ? 0 : Seat % 3;

    private void Refuse(string why)
    {
        // Kept for readers of LastRefusal even when there is no hint label.
        LastRefusal = why;
        Debug.Log("[PlayerCommandInput] refused: " + why);
        if (cardHint != null)
        {
            cardHint.text = why;
            // Holds the reason in the hint line for 3 seconds before ApplySlots may overwrite it.
            hintUntil = Time.unscaledTime + 3f;
        }
    }

    /// <summary>Whether the unit in hand may go on this cell now (the simulation checks again).</summary>
    private bool CanPlace(int2 cell, out string why)
    {
        // The checks run in order and the first failing one gives the reason, so the hint names
        // the earliest problem.
        why = null;
        if (handType < 0 || handType >= catalog.Count) why = "no unit in hand";
        else if (!placeZone.Valid) why = "no build zone for this seat";
        else if (!InGrid(placeZone, cell)) why = "outside the build zone";
        else if (Occupied(placeZone, cell) || markers.ContainsKey(cell)) why = "that square is taken";
        else if (!TutorialGate.AllowPlace || TutorialGate.PlaceBudget == 0) why = "placing is not allowed now";
        else if (TutorialGate.PlaceBottomThird && cell.y >= Mathf.Max(1, (placeZone.Grid.y + 2) / 3)) why = "place in the lit-up bottom third";
        else if (TutorialGate.OnlyUnit != null && TutorialGate.OnlyUnit != catalog[handType].DisplayName.ToString()) why = "only the " + TutorialGate.OnlyUnit + " may be placed";
        else if (TutorialGate.OnlyTier != 0 && TutorialGate.OnlyTier != catalog[handType].Tier) why = "only tier " + TutorialGate.OnlyTier + " units now";
        else if (!haveEconomy) why = "no economy for this seat";
        else if (catalog[handType].Tier > economy.HighestTierUnlocked) why = "tier " + catalog[handType].Tier + " is locked";
        else if (economy.Currency < catalog[handType].Cost) why = "not enough bits for the " + catalog[handType].DisplayName;
        return why == null;
    }

    private void TryPlace(int2 cell, bool keepInHand)
    {
        if (!CanPlace(cell, out string why)) { Refuse(why); return; }
        // The hand's unit type goes out as a byte.
        client.RequestPlacement(cell, (byte)handType);
        // Only a positive budget counts down; 0 blocks placing in CanPlace and a negative budget
        // is left as it is.
        if (TutorialGate.PlaceBudget > 0) TutorialGate.PlaceBudget--;
        Debug.Log($"[PlayerCommandInput] place {catalog[handType].DisplayName} at ({cell.x},{cell.y})");
        // Shift keeps the unit in hand for placing several in a row.
        if (!keepInHand) handType = -1;
    }

    private void BuyMiner(int2? cell)
    {
        if (!TutorialGate.AllowEconomy || TutorialGate.BlockEconomy) { Refuse("bit miners are not allowed now"); return; }
        // A null cell means the button found no free square.
        if (!econZone.Valid || cell == null) { Refuse("no free Bit Miner square"); return; }
        if (Occupied(econZone, cell.Value)) { Refuse("that Bit Miner square is built"); return; }
        if (haveEconomy && economy.IncomeUpgradesPurchased >= EconomyConfig.MaxIncomeUpgrades) { Refuse("every Bit Miner is built"); return; }
        // No miner while IncomeCalibrateTicks is above 0.
        if (haveEconomy && economy.IncomeCalibrateTicks > 0) { Refuse("the Bit Miners are still calibrating"); return; }
        // Currency is compared with the fixed-point price directly; without a config the price
        // check is skipped.
        if (haveEconomy && haveConfig && economy.Currency < config.CostOfNextIncomeUpgrade(economy.IncomeUpgradesPurchased)) { Refuse("not enough bits for a Bit Miner"); return; }
        client.RequestEconomyUpgrade(cell.Value);
        Debug.Log($"[PlayerCommandInput] buy Bit Miner at ({cell.Value.x},{cell.Value.y})");
    }

    private void BuyTier(int2? cell)
    {
        if (!TutorialGate.AllowTier || TutorialGate.BlockTier) { Refuse("tiers are not allowed now"); return; }
        if (!tierZone.Valid || cell == null) { Refuse("no free tier square"); return; }
        if (Occupied(tierZone, cell.Value)) { Refuse("that tier square is built"); return; }
        if (haveEconomy && economy.HighestTierUnlocked >= maxTier) { Refuse("already at the top tier"); return; }
        // The price index is the current highest tier - 1, matching the price FillRoot shows.
        if (haveEconomy && haveConfig && economy.Currency < config.CostOfNextTierUpgrade(economy.HighestTierUnlocked - 1)) { Refuse("not enough bits for the next tier"); return; }
        client.RequestTierUpgrade(cell.Value);
        Debug.Log($"[PlayerCommandInput] unlock tier at ({cell.Value.x},{cell.Value.y})");
    }

    private void FireWipe()
    {
        if (!TutorialGate.AllowWipe) { Refuse("the Digital Wipe is not allowed now"); return; }
        if (haveEconomy && economy.DigitalWipeUsed) { Refuse("the Digital Wipe is used"); return; }
        // The first press arms it; a second press within a few seconds fires it.
        if (Time.unscaledTime >= wipeArmedUntil)
        {
            wipeArmedUntil = Time.unscaledTime + WipeConfirmSeconds;
            return;
        }
        // Disarmed before sending, so a third press starts a new confirmation.
        wipeArmedUntil = -1f;
        client.RequestDigitalWipe();
        Debug.Log("[PlayerCommandInput] Digital Wipe");
    }

    private void BuyUpgrade(Slot s)
    {
        // An owned flavour is neither bought nor gated by Enabled; it is applied to the selected
        // markers of this unit type.
        if (s.Owned && s.Flavor)
        {
            // An owned flavour is switched on for every selected marker of that unit.
            foreach (int2 cell in selectedMarkers)
                if (markers.TryGetValue(cell, out MarkerInfo m) && m.UnitType == s.Value)
                    client.RequestSetMarkerAbility(cell, s.Index);
            Debug.Log($"[PlayerCommandInput] flavor {s.Name} on {selectedMarkers.Count} marker(s)");
            return;
        }
        if (!s.Enabled) { Refuse(s.Name + " cannot be bought now"); return; }
        // The displayed float cost is turned back into fixed point to compare with Currency.
        if (haveEconomy && economy.Currency < fp.FromFloat(s.Cost)) { Refuse("not enough bits for " + s.Name); return; }
        client.RequestUnitUpgrade((byte)s.Value, s.Index);
        Debug.Log($"[PlayerCommandInput] buy upgrade {s.Name} for unit type {s.Value}");
    }

    /// <summary>Moves the selected markers by the drag's offset, keeping their shape.</summary>
    private void MoveSelection(int2 from, int2 to)
    {
        int2 delta = to - from;
        // A drop on the starting cell sends nothing and keeps the selection.
        if (delta.Equals(int2.zero)) return;
        var moving = new List<int2>(selectedMarkers);
        // One marker landing outside the grid cancels the whole move, so the group's shape is
        // kept.
        foreach (int2 c in moving)
            if (!InGrid(placeZone, c + delta)) { Refuse("the group does not fit there"); return; }
        // The ones furthest along the move go first, so no member swaps with another member.
        moving.Sort((a, b) => math.dot(b, delta).CompareTo(math.dot(a, delta)));
        // The selection is rewritten to the target cells before the simulation moves the markers.
        selectedMarkers.Clear();
        foreach (int2 c in moving)
        {
            client.RequestMoveMarker(c, c + delta);
            selectedMarkers.Add(c + delta);
        }
        // Starts the grace period during which ReadSimulation does not prune these targets.
        lastMoveTime = Time.unscaledTime;
        Debug.Log($"[PlayerCommandInput] move {moving.Count} marker(s) by ({delta.x},{delta.y})");
    }

    // ====================================================== frame

    private void Update()
    {
        // Scene objects found late are picked up here, since Start may run before they exist.
        if (client == null) client = FindAnyObjectByType<LockstepClient>();
        if (rig == null) rig = FindAnyObjectByType<RtsCameraController>();
        if (zones == null) zones = FindAnyObjectByType<ZoneGridRenderer>();
        if (minimap == null) minimap = FindAnyObjectByType<MinimapController>();
        World world = World.DefaultGameObjectInjectionWorld;
        // A match counts as running only with a client and HUD tree, and once races are chosen
        // unless it is sandbox or tutorial.
        bool running = client != null && hudRoot != null && world != null && world.IsCreated
            && (client.IsSandbox || client.IsTutorial || SandboxSeats.RacesChosen());
        if (!running)
        {
            if (commandCard != null) commandCard.style.display = DisplayStyle.None;
            ghost?.Hide();
            return;
        }

        // Must come before FillSlots and HandleInput, which read the catalog, economy, zones and
        // markers it fills.
        ReadSimulation(world);
        // Made here instead of in OnHudReload so the client and match mode are known when the
        // widgets are built.
        if (!widgetsMade) MakeWidgets();

        // The card shows and input is read only while this seat may order and the match is not
        // over; the widgets still tick.
        bool playing = CanOrder() && !MatchOver();
        if (commandCard != null) commandCard.style.display = playing ? DisplayStyle.Flex : DisplayStyle.None;
        FillSlots();
        ApplySlots();
        if (playing) HandleInput(world); else ghost?.Hide();
        UpdateSelectedUnit(world);
        WriteTutorialState();
        TickWidgets(world);
    }

    /// <summary>
    /// False while no MatchState singleton exists.
    /// </summary>
    private bool MatchOver() => !stateQuery.IsEmptyIgnoreFilter && stateQuery.GetSingleton<MatchState>().MatchOver;

    /// <summary>Reads the catalog, the seat's economy, race, zones and markers for this frame.</summary>
    private void ReadSimulation(World world)
    {
        EntityManager em = world.EntityManager;
        // Queries belong to one world; a new world gets new queries and the hand and selections
        // are dropped because they refer to the old one.
        if (queryWorld != world)
        {
            queryWorld = world;
            catalogQuery = em.CreateEntityQuery(typeof(UnitCatalogEntry));
            economyQuery = em.CreateEntityQuery(typeof(PlayerEconomy));
            raceQuery = em.CreateEntityQuery(typeof(MatchPhase), typeof(PlayerRace));
            configQuery = em.CreateEntityQuery(typeof(EconomyConfig));
            stateQuery = em.CreateEntityQuery(typeof(MatchState));
            upgradeDefQuery = em.CreateEntityQuery(typeof(UnitUpgradeDef));
            ownedQuery = em.CreateEntityQuery(typeof(PlayerUnitUpgrades));
            placeZoneQuery = em.CreateEntityQuery(typeof(PlacementZone));
            tierZoneQuery = em.CreateEntityQuery(typeof(TierZone));
            econZoneQuery = em.CreateEntityQuery(typeof(EconomyZone));
            markerQuery = em.CreateEntityQuery(typeof(SpawnerData), typeof(LocalTransform));
            unitQuery = em.CreateEntityQuery(typeof(UnitHealth), typeof(LocalTransform));
            ResetHands();
        }

        // Cleared and copied again each frame, so the catalog follows the simulation and an empty
        // query leaves it empty.
        catalog.Clear();
        if (!catalogQuery.IsEmptyIgnoreFilter)
            foreach (UnitCatalogEntry e in catalogQuery.GetSingletonBuffer<UnitCatalogEntry>(true)) catalog.Add(e);
        int seat = Seat;
        haveEconomy = false;
        if (seat >= 0 && !economyQuery.IsEmptyIgnoreFilter)
        {
            DynamicBuffer<PlayerEconomy> all = economyQuery.GetSingletonBuffer<PlayerEconomy>(true);
            // The economy buffer is indexed by seat; a seat past its end gets no economy this
            // frame.
            if (seat < all.Length) { economy = all[seat]; haveEconomy = true; }
        }
        haveConfig = !configQuery.IsEmptyIgnoreFilter;
        if (haveConfig) config = configQuery.GetSingleton<EconomyConfig>();
        race = 0;
        if (seat >= 0 && !raceQuery.IsEmptyIgnoreFilter)
        {
            DynamicBuffer<PlayerRace> races = raceQuery.GetSingletonBuffer<PlayerRace>(true);
            // A race counts only once it is chosen; before that the seat keeps race 0.
            if (seat < races.Length && races[seat].Chosen) race = races[seat].Race;
        }
        // Starts at 1 and rises to the highest tier of any unit this seat may field.
        maxTier = 1;
        for (int i = 0; i < catalog.Count; i++) if (Allowed(i)) maxTier = Mathf.Max(maxTier, catalog[i].Tier);

        TeamID team = SeatTeam;
        int slot = SeatSlot;
        // Each zone starts invalid and takes the entity matching the seat's team and slot; if
        // several match, the last one read wins.
        placeZone = default;
        using (var list = placeZoneQuery.ToComponentDataArray<PlacementZone>(Allocator.Temp))
        using (var ents = placeZoneQuery.ToEntityArray(Allocator.Temp))
            for (int i = 0; i < list.Length; i++)
                if (list[i].Team == team && list[i].PlayerSlot == slot)
                    placeZone = new ZoneRef { Valid = true, Entity = ents[i], Origin = list[i].Origin, Size = list[i].Size, Grid = list[i].GridSize };
        tierZone = default;
        using (var list = tierZoneQuery.ToComponentDataArray<TierZone>(Allocator.Temp))
        using (var ents = tierZoneQuery.ToEntityArray(Allocator.Temp))
            for (int i = 0; i < list.Length; i++)
                if (list[i].Team == team && list[i].PlayerSlot == slot)
                    tierZone = new ZoneRef { Valid = true, Entity = ents[i], Origin = list[i].Origin, Size = list[i].Size, Grid = list[i].GridSize };
        econZone = default;
        using (var list = econZoneQuery.ToComponentDataArray<EconomyZone>(Allocator.Temp))
        using (var ents = econZoneQuery.ToEntityArray(Allocator.Temp))
            for (int i = 0; i < list.Length; i++)
                if (list[i].Team == team && list[i].PlayerSlot == slot)
                    econZone = new ZoneRef { Valid = true, Entity = ents[i], Origin = list[i].Origin, Size = list[i].Size, Grid = list[i].GridSize };

        // Only this seat's markers are kept; each one's cell is its key.
        markers.Clear();
        using (var data = markerQuery.ToComponentDataArray<SpawnerData>(Allocator.Temp))
        using (var places = markerQuery.ToComponentDataArray<LocalTransform>(Allocator.Temp))
            for (int i = 0; i < data.Length; i++)
                if (data[i].TeamId == team && data[i].PlayerSlot == slot)
                    markers[data[i].Cell] = new MarkerInfo { UnitType = data[i].UnitType, AbilityChoice = data[i].AbilityChoice, Position = (Vector3)places[i].Position };
        // A selection follows its markers; cells left empty drop out once recent moves have landed.
        if (Time.unscaledTime - lastMoveTime > MoveGraceSeconds) selectedMarkers.RemoveAll(c => !markers.ContainsKey(c));
        // A shrunken catalog empties a hand whose type no longer exists.
        if (handType >= catalog.Count) handType = -1;
    }

    /// <summary>Drops the hand, the selections and the open menu (a new world, or another seat).</summary>
    private void ResetHands()
    {
        // Also ends a press in progress so its release does not act on the new state.
        handType = -1;
        selectedMarkers.Clear();
        selectedUnit = Entity.Null;
        menu = Menu.Root;
        pressActive = false;
        dragging = false;
    }

    // ====================================================== mouse and keys

    private void HandleInput(World world)
    {
        Mouse mouse = Mouse.current;
        Keyboard keys = Keyboard.current;
        // While chat, the game menu or the encyclopedia takes input, keys and new left presses are
        // ignored.
        bool typing = ChatBox.IsTyping || GameMenu.IsOpen || Encyclopedia.IsOpen;
        Camera cam = Camera.main;
        Vector2 pos = mouse != null ? mouse.position.ReadValue() : Vector2.zero;
        // Pointer over the HUD neither moves the ghost nor starts board clicks.
        bool overHud = PointerOverHud(pos);
        bool haveGround = GroundUnder(cam, pos, out Vector3 ground);
        int2 cell = default;
        // cell is valid only when inZone is true.
        bool inZone = haveGround && CellOf(placeZone, ground, out cell);

        // The unit in hand follows the mouse, snapped to the build grid and red where it cannot go.
        if (handType >= 0 && haveGround && !overHud)
        {
            if (ghost == null) ghost = new PlacementGhost();
            // Cell size comes from the zone's x extent; the ghost is drawn at 90% of it. Without a
            // zone it uses 1.
            float cellSize = placeZone.Valid ? placeZone.Size.x / Mathf.Max(1, placeZone.Grid.x) : 1f;
            Vector3 at = inZone ? CellCentre(placeZone, cell) : ground;
            // Off the zone the ghost follows the raw ground point and is drawn as not placeable.
            ghost.Show(handType, catalog[handType].IconKey.ToString(), SeatTeam, at, cellSize * 0.9f, !inZone || !CanPlace(cell, out _), inZone);
        }
        else ghost?.Hide();

        // Esc closes the in-match menu (its own sub-screens handle their Esc themselves).
        if (keys != null && keys.escapeKey.wasPressedThisFrame && GameMenu.IsOpen && !ReportForm.IsOpen && !SettingsPanel.IsOpen) gameMenu?.Close();
        // Slot keys, first person and Esc are read only while nothing is being typed.
        if (keys != null && !typing) HandleKeys(keys);
        if (mouse == null) return;

        bool ctrl = keys != null && (keys.leftCtrlKey.isPressed || keys.rightCtrlKey.isPressed);
        bool shift = keys != null && (keys.leftShiftKey.isPressed || keys.rightShiftKey.isPressed);

        // Left button: press starts a click, a drag of markers or a selection box.
        if (mouse.leftButton.wasPressedThisFrame && !overHud && !typing && ClickAllowedAt(pos))
        {
            pressActive = true;
            pressScreen = pos;
            pressInZone = inZone;
            pressCell = cell;
            dragging = false;
        }
        // Once beyond 8 px the press stays a drag even if the pointer comes back.
        if (pressActive && (pos - pressScreen).magnitude > DragPixels) dragging = true;
        // Ends on the release frame, and also when the button is found up without a release seen.
        if (pressActive && (mouse.leftButton.wasReleasedThisFrame || !mouse.leftButton.isPressed))
        {
            pressActive = false;
            // With a unit in hand a drag does nothing; only a click places.
            if (handType >= 0)
            {
                if (!dragging)
                {
                    // Shift on release keeps the unit in hand.
                    if (inZone) TryPlace(cell, shift);
                    else if (haveGround) Refuse("outside the build zone");
                }
            }
            else if (dragging && pressInZone && markers.ContainsKey(pressCell) && inZone)
            {
                // Dragging an unselected marker moves just that one.
                if (!selectedMarkers.Contains(pressCell)) ClickWorld(world, ground, true, pressCell, false);
                // The whole selection moves by the offset between the pressed cell and the release
                // cell.
                if (selectedMarkers.Contains(pressCell)) MoveSelection(pressCell, cell);
            }
            else if (dragging)
                BoxSelect(cam, pressScreen, pos, ctrl || shift);
            else if (haveGround)
                ClickWorld(world, ground, inZone, cell, ctrl);
        }

        // The right button is handled on every input frame, whatever the left button did.
        HandlePing(mouse, pos, overHud, haveGround, ground);
    }

    /// <summary>A plain click on the board: a marker, a tier or miner square, a battlefield unit, or nothing.</summary>
    private void ClickWorld(World world, Vector3 ground, bool inZone, int2 cell, bool toggle)
    {
        // Marker clicks come first, before tier and miner squares and battlefield units.
        if (inZone && markers.TryGetValue(cell, out MarkerInfo marker))
        {
            if (TutorialGate.NoMarkerSelect) { Refuse("units on the grid cannot be selected now"); return; }
            selectedUnit = Entity.Null;
            // Counts as a double click only on the same cell within DoubleClickSeconds.
            bool doubleClick = Time.unscaledTime - lastMarkerClickTime < DoubleClickSeconds && lastMarkerClickCell.Equals(cell);
            lastMarkerClickTime = Time.unscaledTime;
            lastMarkerClickCell = cell;
            if (doubleClick)
            {
                // Every marker of that unit on this grid.
                selectedMarkers.Clear();
                // Selects every marker of this seat on the grid with the clicked marker's unit
                // type.
                foreach (var pair in markers) if (pair.Value.UnitType == marker.UnitType) selectedMarkers.Add(pair.Key);
            }
            else if (toggle)
            {
                // Toggle mode removes a selected cell or adds an unselected one.
                if (!selectedMarkers.Remove(cell)) selectedMarkers.Add(cell);
            }
            else
            {
                selectedMarkers.Clear();
                selectedMarkers.Add(cell);
            }
            // Any marker selection opens its upgrade list; an emptied one returns to Root.
            menu = selectedMarkers.Count > 0 ? Menu.Upgrades : Menu.Root;
            return;
        }
        // A click on a tier or miner square buys on that exact square.
        if (CellOf(tierZone, ground, out int2 tierCell)) { BuyTier(tierCell); return; }
        if (CellOf(econZone, ground, out int2 econCell)) { BuyMiner(econCell); return; }
        // A click on an empty build cell only clears the marker selection; it does not pick a
        // unit.
        if (inZone)
        {
            ClearMarkerSelection();
            return;
        }
        selectedUnit = PickUnit(world, ground);
        // The marker selection is cleared only when a unit was picked; a miss leaves markers
        // selected and the unit selection empty.
        if (selectedUnit != Entity.Null) ClearMarkerSelection();
    }

    private void ClearMarkerSelection()
    {
        selectedMarkers.Clear();
        if (menu == Menu.Upgrades) menu = Menu.Root;
    }

    /// <summary>Selects the seat's markers whose screen position falls in the dragged box.</summary>
    private void BoxSelect(Camera cam, Vector2 a, Vector2 b, bool add)
    {
        if (cam == null) return;
        if (TutorialGate.NoMarkerSelect) { Refuse("units on the grid cannot be selected now"); return; }
        // Built from min and max corners, so it works whichever way the box was dragged.
        Rect box = Rect.MinMaxRect(Mathf.Min(a.x, b.x), Mathf.Min(a.y, b.y), Mathf.Max(a.x, b.x), Mathf.Max(a.y, b.y));
        // Without add the box replaces the selection, even when it catches nothing.
        if (!add) selectedMarkers.Clear();
        foreach (var pair in markers)
        {
            Vector3 screen = cam.WorldToScreenPoint(pair.Value.Position);
            // z above 0 keeps only points in front of the camera; duplicates are skipped.
            if (screen.z > 0f && box.Contains(new Vector2(screen.x, screen.y)) && !selectedMarkers.Contains(pair.Key))
                selectedMarkers.Add(pair.Key);
        }
        // A non-empty selection drops the battlefield unit and opens the upgrade list.
        if (selectedMarkers.Count > 0) { selectedUnit = Entity.Null; menu = Menu.Upgrades; }
        else if (menu == Menu.Upgrades) menu = Menu.Root;
    }

    /// <summary>The living unit or base nearest the ground point, within its reach.</summary>
    private Entity PickUnit(World world, Vector3 ground)
    {
        EntityManager em = world.EntityManager;
        Entity best = Entity.Null;
        float bestDistance = float.MaxValue;
        using (var ents = unitQuery.ToEntityArray(Allocator.Temp))
        using (var places = unitQuery.ToComponentDataArray<LocalTransform>(Allocator.Temp))
        using (var healths = unitQuery.ToComponentDataArray<UnitHealth>(Allocator.Temp))
            for (int i = 0; i < ents.Length; i++)
            {
                // Dead units cannot be picked.
                if (healths[i].IsDead) continue;
                // Objectives have a fixed reach of 3; other units use collider radius + 0.8, or
                // 0.5 + 0.8 = 1.3 without a collider.
                float reach = em.HasComponent<Objective>(ents[i]) ? 3f
                    : (em.HasComponent<UnitCollider>(ents[i]) ? em.GetComponentData<UnitCollider>(ents[i]).Radius : 0.5f) + 0.8f;
                // Distance on the ground plane only, ignoring height.
                float d = math.distance(new float2(places[i].Position.x, places[i].Position.z), new float2(ground.x, ground.z));
                // The nearest unit within its own reach wins, so a big unit further away can win
                // over a small one the point misses.
                if (d <= reach && d < bestDistance) { best = ents[i]; bestDistance = d; }
            }
        return best;
    }

    private void HandleKeys(Keyboard keys)
    {
        // Slot keys press the matching buttons, subject to the tutorial lock on that button's
        // rect.
        for (GameAction a = GameAction.Slot1; a <= GameAction.Slot9; a++)
            if (KeyBindings.WasPressedThisFrame(a) && buttons[0] != null && KeyAllowed(a - GameAction.Slot1))
                PressSlot(a - GameAction.Slot1);

        if (rig != null)
        {
            // The key leaves first person, or enters it on the selected battlefield unit.
            if (KeyBindings.WasPressedThisFrame(GameAction.FirstPerson))
            {
                if (rig.FirstPerson) rig.ExitFirstPerson(true);
                else if (selectedUnit != Entity.Null) rig.EnterFirstPerson(selectedUnit);
            }
            if (rig.FirstPerson && KeyBindings.WasPressedThisFrame(GameAction.FirstPersonFree)) rig.SetFirstPersonFree(!rig.FirstPersonFree);
            if (rig.FirstPerson && KeyBindings.WasPressedThisFrame(GameAction.FirstPersonHideUi)) fpBanner?.ToggleUi();
        }

        // An Esc that just closed the chat does not also back out here.
        if (!keys.escapeKey.wasPressedThisFrame || (chat != null && chat.JustClosed)) return;
        // Esc backs out one thing at a time: first person, the hand, a selection, a sub-menu, then the menu.
        if (rig != null && rig.FirstPerson) rig.ExitFirstPerson(true);
        else if (handType >= 0) handType = -1;
        else if (selectedMarkers.Count > 0 || selectedUnit != Entity.Null) { ClearMarkerSelection(); selectedUnit = Entity.Null; }
        else if (menu != Menu.Root) menu = Menu.Root;
        else gameMenu?.Open();
    }

    /// <summary>Right button: a quick click drops the hand; held, it opens the ping wheel and its release sends.</summary>
    private void HandlePing(Mouse mouse, Vector2 pos, bool overHud, bool haveGround, Vector3 ground)
    {
        float now = Time.unscaledTime;
        // A right press over the HUD does not start a ping or drop the hand.
        if (mouse.rightButton.wasPressedThisFrame && !overHud)
        {
            rightPressActive = true;
            rightPressScreen = pos;
            rightPressTime = now;
            pingGround = ground;
            pingGroundValid = haveGround;
        }
        // Without a ping wheel the right button does nothing here, not even drop the hand.
        if (!rightPressActive || pingWheel == null) return;
        // The wheel opens at the press point after the button has been held for
        // PingWheel.HoldSeconds.
        if (mouse.rightButton.isPressed && !pingWheel.IsShown && now - rightPressTime >= PingWheel.HoldSeconds)
        {
            pingWheel.Show(rightPressScreen, now);
            pingSelection = PingWheel.NoSelection;
        }
        if (pingWheel.IsShown) pingSelection = pingWheel.UpdatePointer(pos, now);
        // Nothing is sent while the button is still held.
        if (mouse.rightButton.isPressed && !mouse.rightButton.wasReleasedThisFrame) return;

        rightPressActive = false;
        // A release before the wheel opened counts as a quick click and empties the hand.
        if (!pingWheel.IsShown)
        {
            if (handType >= 0) handType = -1;
            return;
        }
        // The ping needs ground under the original press and PingWheel.CanSendSelection to agree.
        if (pingGroundValid && pingWheel.CanSendSelection(now))
        {
            // E.g. selection 10 sends kind 10 % 8 = 2 with the order flag set.
            client.SendPing((PingKind)(pingSelection % 8), pingGround.x, pingGround.z, pingSelection >= 8);
            pingWheel.RecordSent(now);
            Debug.Log($"[PlayerCommandInput] ping {(PingKind)(pingSelection % 8)}{(pingSelection >= 8 ? " (order)" : "")} at ({pingGround.x:0.#},{pingGround.z:0.#})");
        }
        // The wheel closes after every held release, sent or not.
        pingWheel.Hide();
    }

    /// <summary>True when the screen point is over the Command Panel, the unit card, the minimap or any button.</summary>
    private bool PointerOverHud(Vector2 screen)
    {
        IPanel panel = hudRoot?.panel;
        if (panel == null) return false;
        // Panel coordinates run top-down, screen coordinates bottom-up: on a 1080 px screen,
        // screen y 100 becomes panel y 980.
        VisualElement hit = panel.Pick(new Vector2(screen.x, Screen.height - screen.y));
        for (VisualElement e = hit; e != null; e = e.parent)
            if (e == commandCard || e == selectionPanel || e == minimapPanel || e == hoverHost || e is Button || e is TextField) return true;
        return false;
    }

    /// <summary>Under the tutorial's click lock, clicks land only inside its lit rects.</summary>
    private bool ClickAllowedAt(Vector2 screen)
    {
        // Without the tutorial lock every point is allowed.
        if (!TutorialGate.ClickLock) return true;
        // Locked with no rects means nothing is allowed.
        if (TutorialGate.LitRects == null) return false;
        // Flipped to top-down coordinates to match the lit rects.
        var point = new Vector2(screen.x, Screen.height - screen.y);
        foreach (Rect r in TutorialGate.LitRects) if (r.Contains(point)) return true;
        return false;
    }

    /// <summary>
    /// Without a mouse the check is skipped.
    /// </summary>
    private bool ClickAllowedAtPointer() => Mouse.current == null || ClickAllowedAt(Mouse.current.position.ReadValue());

    private bool KeyAllowed(int slot)
    {
        if (!TutorialGate.ClickLock) return true;
        if (TutorialGate.LitRects == null) return false;
        // A slot key is allowed when its button's on-screen rect overlaps a lit rect.
        Rect r = buttons[slot].worldBound;
        foreach (Rect lit in TutorialGate.LitRects) if (lit.Overlaps(r)) return true;
        return false;
    }

    // ====================================================== board geometry

    /// <summary>Where the ray through the screen point meets the ground (y = 0).</summary>
    private static bool GroundUnder(Camera cam, Vector2 screen, out Vector3 ground)
    {
        ground = default;
        if (cam == null) return false;
        Ray ray = cam.ScreenPointToRay(new Vector3(screen.x, screen.y, 0f));
        // A ray almost parallel to the ground never meets it.
        if (Mathf.Abs(ray.direction.y) < 1e-5f) return false;
        // Solves origin.y + t * direction.y = 0 for the ground plane.
        float t = -ray.origin.y / ray.direction.y;
        // Negative t means the plane is behind the camera.
        if (t < 0f) return false;
        ground = ray.GetPoint(t);
        return true;
    }

    private static bool CellOf(ZoneRef zone, Vector3 world, out int2 cell)
    {
        cell = default;
        // A zero extent would divide by zero below, so the zone counts as missing.
        if (!zone.Valid || zone.Size.x == 0f || zone.Size.y == 0f) return false;
        // Position inside the zone as a fraction of its size, each axis from 0 up to 1.
        float2 f = (new float2(world.x, world.z) - zone.Origin) / zone.Size;
        if (f.x < 0f || f.y < 0f || f.x >= 1f || f.y >= 1f) return false;
        // With Origin (10,20), Size (8,8) and Grid (4,4), point (15,21) gives fractions
        // (0.625,0.125) and cell (2,0).
        cell = new int2((int)math.floor(f.x * zone.Grid.x), (int)math.floor(f.y * zone.Grid.y));
        return InGrid(zone, cell);
    }

    private static bool InGrid(ZoneRef zone, int2 cell) =>
        zone.Valid && cell.x >= 0 && cell.y >= 0 && cell.x < zone.Grid.x && cell.y < zone.Grid.y;

    private static Vector3 CellCentre(ZoneRef zone, int2 cell)
    {
        // With Origin (10,20), Size (8,8) and Grid (4,4), cell (2,0) gives (10 + 2.5 / 4 * 8, 20 +
        // 0.5 / 4 * 8) = (15,21).
        float2 p = zone.Origin + (new float2(cell.x, cell.y) + 0.5f) / (float2)zone.Grid * zone.Size;
        return new Vector3(p.x, 0f, p.y);
    }

    private bool Occupied(ZoneRef zone, int2 cell)
    {
        World world = World.DefaultGameObjectInjectionWorld;
        // No buffer on the zone entity counts as free.
        if (world == null || !zone.Valid || !world.EntityManager.HasBuffer<OccupiedCell>(zone.Entity)) return false;
        DynamicBuffer<OccupiedCell> cells = world.EntityManager.GetBuffer<OccupiedCell>(zone.Entity, true);
        // Row-major: in a 4-wide grid, cell (2,1) is entry 6.
        int i = cell.x + cell.y * zone.Grid.x;
        // Indices past the buffer's end count as free.
        return i >= 0 && i < cells.Length && cells[i].Value;
    }

    private int2? FirstFreeCell(ZoneRef zone)
    {
        if (!zone.Valid) return null;
        // Scans row 0 first, left to right, so the lowest row fills first.
        for (int y = 0; y < zone.Grid.y; y++)
            for (int x = 0; x < zone.Grid.x; x++)
                if (!Occupied(zone, new int2(x, y))) return new int2(x, y);
        return null;
    }

    /// <summary>The unit type the upgrade menu is for: the first selected marker's, or -1.</summary>
    private int UpgradeUnitType()
    {
        if (selectedMarkers.Count == 0) return -1;
        // The first selected cell decides; a type outside the catalog counts as none.
        if (markers.TryGetValue(selectedMarkers[0], out MarkerInfo m)) return m.UnitType < catalog.Count ? m.UnitType : -1;
        return -1;
    }

    private uint OwnedMask(int type)
    {
        // No seat or no upgrade buffer means nothing is owned.
        if (Seat < 0 || ownedQuery.IsEmptyIgnoreFilter) return 0;
        DynamicBuffer<PlayerUnitUpgrades> owned = ownedQuery.GetSingletonBuffer<PlayerUnitUpgrades>(true);
        // One entry per seat and unit type, seat-major: seat 1 with 20 catalog types and type 5
        // reads entry 25.
        int i = Seat * catalog.Count + type;
        return i >= 0 && i < owned.Length ? owned[i].OwnedMask : 0u;
    }

    // ====================================================== selected unit

    private void UpdateSelectedUnit(World world)
    {
        EntityManager em = world.EntityManager;
        // A unit that is gone, has no health or is dead is dropped from the selection.
        if (selectedUnit != Entity.Null && (!em.Exists(selectedUnit) || !em.HasComponent<UnitHealth>(selectedUnit) || em.GetComponentData<UnitHealth>(selectedUnit).IsDead))
            selectedUnit = Entity.Null;
        // Without the panel or its widget, the selection is kept but not shown.
        if (selectionPanel == null || unitPanel == null) return;
        selectionPanel.style.display = selectedUnit != Entity.Null ? DisplayStyle.Flex : DisplayStyle.None;
        if (selectedUnit == Entity.Null) return;
        bool haveCatalog = !catalogQuery.IsEmptyIgnoreFilter;
        // Without a catalog an empty default buffer is passed, with the flag saying so.
        unitPanel.Update(em, selectedUnit, haveCatalog ? catalogQuery.GetSingletonBuffer<UnitCatalogEntry>(true) : default, haveCatalog);
    }

    // ====================================================== the match HUD

    /// <summary>Makes every in-match widget on the loaded HUD, once per HUD tree and match.</summary>
    private void MakeWidgets()
    {
        // Set first, so these widgets are made once per HUD tree even while more frames run.
        widgetsMade = true;
        VisualElement root = hudRoot;
        statusHud = new StatusHud(root);
        spawnLabels = new SpawnLabels(root);
        specialBadges = new SpecialBadges(root);
        tabOverlay = new TabOverlay(root);
        markIcons = new MarkIcons(root);
        banners = new MatchBanners(root);
        minerLabels = new MinerLabels(root);
        siegeBars = new SiegeBars(root);
        coinTags = new CoinNameTags(root);
        baseCoins = new BaseCoins();
        derezFx = new DerezFx(root);
        burnFx = new BurnFx(root);
        baseDamageFx = new BaseDamageFx();
        baseShieldFx = new BaseShieldFx();
        tugField = new TugOfWarField();
        bankLabels = new ZoneBankLabels(root);
        creep = new CreepVisual();
        growingField = new GrowingFieldVisual();
        raceShots = new RaceShotFx();
        connectionLost = new ConnectionLostScreen(root);
        desyncBanner = new DesyncBanner(root);
        // The first-person banner needs the camera rig; without one it is not made.
        fpBanner = rig != null ? new FirstPersonBanner(root, rig) : null;
        fpShown = false;
        chat = new ChatBox(root);
        // Chat and ping markers are bound to the client when made; OnHudReload unbinds the chat
        // before the next build.
        chat.Bind(client);
        pingWheel = new PingWheel(root);
        pingMarkers = new PingMarkers(root);
        pingMarkers.Bind(client);
        unitPanel = selectionPanel != null ? new SelectedUnitPanel(selectionPanel) : null;
        gameMenu = new GameMenu(root)
        {
            OnSettings = () => SettingsPanel.Show(root),
            OnEncyclopedia = () => Encyclopedia.Show(root, false),
            OnReport = () => ReportForm.Show(root, ReportForm.Capture(client, "in match")),
        };
        gameMenu.SetClient(client);
        gameMenu.SetGameId(client.GameId);
        gameMenu.SetReplay(client.IsReplay);
        bool watching = client.IsSpectator || client.IsWatchingOnline;
        // Spectators and online watchers get the bar, but not during a replay.
        spectatorBar = watching && !client.IsReplay ? new SpectatorBar(root, client) : null;
        sandbox = client.IsSandbox ? new SandboxController(root, client) : null;
        tutorial = client.IsTutorial ? new TutorialController(root, client) : null;
        // A lesson left unfinished keeps its limits until a match without the tutorial lifts them.
        if (tutorial == null) TutorialGate.ClearLimits();
        broadcast = BroadcastMode.Active && watching ? new BroadcastOverlay(root, client) : null;
        // Widgets added after BuildCard would otherwise sit above the card.
        commandCard?.BringToFront();
        Debug.Log($"[PlayerCommandInput] match HUD made (seat {Seat}{(client.IsReplay ? ", replay" : "")}{(watching ? ", watching" : "")}{(client.IsSandbox ? ", sandbox" : "")})");
    }

    /// <summary>Ticks every widget with what its signature asks.</summary>
    private void TickWidgets(World world)
    {
        Camera cam = Camera.main;
        bool focused = Application.isFocused;
        // The status line gets the seat's economy only when one was read this frame.
        statusHud.Tick(haveEconomy, economy, SeatTeam, client);
        spawnLabels.Update(cam, client, focused);
        specialBadges.Update(cam);
        tabOverlay.Update(client, focused && !ChatBox.IsTyping);
        markIcons.Update(cam);
        banners.Update(client);
        minerLabels.Update(cam, zones);
        siegeBars.Update(cam);
        // Ticked before the coin tags, which read from it.
        baseCoins.Tick(client, true);
        coinTags.Update(cam, baseCoins, client);
        derezFx.Update(cam);
        burnFx.Update(cam);
        baseDamageFx.Tick();
        baseShieldFx.Tick();
        tugField.Tick();
        // Reads the tug-of-war field ticked just above.
        bankLabels.Update(cam, tugField);
        creep.Tick();
        growingField.Tick();
        raceShots.Tick();
        connectionLost.Update(client);
        desyncBanner.Update(client);
        // Chat is hidden behind the game menu and encyclopedia and for PlayerId 255.
        chat.Update(!GameMenu.IsOpen && !Encyclopedia.IsOpen && client.PlayerId != 255, minimapPanel);
        pingMarkers.Update(cam, minimap);
        spectatorBar?.Tick();
        // Replay takeover: the sandbox controller is made when the client turns sandbox mid-match.
        if (sandbox == null && client.IsSandbox) sandbox = new SandboxController(hudRoot, client);   // a replay taken over
        sandbox?.Tick();
        tutorial?.Tick();
        // The results screen needs the HUD.
        broadcast?.Tick(!BroadcastMode.ShowingResults);
        Encyclopedia.Tick(hudRoot);
        bool fp = rig != null && rig.FirstPerson;
        // Updated while in first person and once more after leaving it, so the banner gets hidden.
        if (fpBanner != null && (fp || fpShown))
        {
            // The notice text shows only until the rig's notice time passes.
            fpBanner.Show(fp, fp && Time.time < rig.FirstPersonNoticeUntil ? rig.FirstPersonNotice : "");
            fpShown = fp;
        }
    }

    // ====================================================== the tutorial's view

    /// <summary>Writes the UI state the tutorial reads.</summary>
    private void WriteTutorialState()
    {
        // The tutorial reads the menu as a number: 0 Root, 1 Units, 2 Upgrades.
        TutorialGate.MenuState = (int)menu;
        TutorialGate.SelectedMarkers = selectedMarkers.Count;
        TutorialGate.SelectedBattleUnits = selectedUnit != Entity.Null ? 1 : 0;
        TutorialGate.UnitInHand = handType >= 0 && handType < catalog.Count ? catalog[handType].DisplayName.ToString() : "";
        Vector2 pos = Mouse.current != null ? Mouse.current.position.ReadValue() : Vector2.zero;
        IPanel panel = hudRoot?.panel;
        VisualElement hit = panel?.Pick(new Vector2(pos.x, Screen.height - pos.y));
        bool overCard = false;
        int hovered = -1;
        // Walks up from the element under the pointer; the first grid button met counts as
        // hovered.
        for (VisualElement e = hit; e != null; e = e.parent)
        {
            int index = e is Button b ? System.Array.IndexOf(buttons, b) : -1;
            if (index >= 0 && hovered < 0) hovered = index;
            // Reaching the card, unit panel or hover card ends the walk and marks the pointer as
            // over the card.
            if (e == commandCard || e == selectionPanel || e == hoverHost) { overCard = true; break; }
        }
        TutorialGate.PointerOverCard = overCard;
        // The hover card is refreshed from here each frame, after the slots are filled.
        HoverSlot(hovered);
    }

    /// <summary>The grid slot (0-8) holding the named unit in the shown list, or -1.</summary>
    public int TutorialUnitSlot(string unitName)
    {
        for (int i = 0; i < SlotCount; i++)
            if (slots[i].Kind == SlotKind.Unit && slots[i].Name == unitName) return i;
        return -1;
    }

    /// <summary>The screen rect of a grid slot's button, or null while it is hidden or not laid out.</summary>
    public Rect? TutorialGridSlotRect(int slot)
    {
        if (slot < 0 || slot >= SlotCount || buttons[slot] == null || commandCard == null) return null;
        // No rect while the card is hidden or the slot is empty.
        if (commandCard.resolvedStyle.display == DisplayStyle.None || slots[slot].Kind == SlotKind.None) return null;
        Rect r = buttons[slot].worldBound;
        // A button narrower than 2 px is taken as not laid out yet.
        return r.width < 2f ? (Rect?)null : r;
    }

    /// <summary>The rects of the upgrade buttons shown: the flavours, or the plain ones.</summary>
    public List<Rect> TutorialUpgradeRects(bool flavors)
    {
        var list = new List<Rect>();
        // Only the upgrade menu has upgrade buttons.
        if (menu != Menu.Upgrades) return list;
        for (int i = 0; i < SlotCount; i++)
            if (slots[i].Kind == SlotKind.Upgrade && slots[i].Flavor == flavors && TutorialGridSlotRect(i) is Rect r) list.Add(r);
        return list;
    }

    /// <summary>The Hold Formation and Digital Wipe buttons' rects; empty while a sub-menu hides them.</summary>
    public List<Rect> TutorialFormationRects()
    {
        var list = new List<Rect>();
        for (int i = 0; i < SlotCount; i++)
            if ((slots[i].Kind == SlotKind.Formation || slots[i].Kind == SlotKind.Wipe) && TutorialGridSlotRect(i) is Rect r) list.Add(r);
        return list;
    }

    /// <summary>Where this seat's markers stand on the board.</summary>
    public List<Vector3> TutorialMarkerPositions()
    {
        var list = new List<Vector3>();
        foreach (MarkerInfo m in markers.Values) list.Add(m.Position);
        return list;
    }

    /// <summary>A stand-alone copy of the named unit's button (48 px, with its corner symbols), or null when the race has no such unit.</summary>
    public VisualElement TutorialUnitButtonCopy(string unitName, int iconSlot)
    {
        int type = -1;
        // The first allowed unit type with that display name is used.
        for (int i = 0; i < catalog.Count; i++)
            if (Allowed(i) && catalog[i].DisplayName.ToString() == unitName) { type = i; break; }
        if (type < 0) return null;
        var copy = new VisualElement { name = "UnitButtonCopy" + iconSlot, pickingMode = PickingMode.Ignore };
        copy.AddToClassList("card-slot");
        copy.style.width = ButtonSize;
        copy.style.height = ButtonSize;
        copy.style.backgroundColor = new Color(0.10f, 0.16f, 0.24f, 1f);
        // The label shows the name and the rounded cost, like the real button.
        var label = new Label(unitName + "\n" + Mathf.RoundToInt(catalog[type].Cost.ToFloat())) { pickingMode = PickingMode.Ignore };
        label.style.fontSize = 9f;
        label.style.whiteSpace = WhiteSpace.Normal;
        copy.Add(label);
        AddCorners(copy, unitName);
        // Kept so TutorialReleaseIcons can detach it later.
        borrowedCopies.Add(copy);
        return copy;
    }

    /// <summary>Forgets the copies handed out for the zoom step.</summary>
    public void TutorialReleaseIcons()
    {
        // Each copy is detached from wherever the tutorial put it.
        foreach (VisualElement copy in borrowedCopies) copy.RemoveFromHierarchy();
        borrowedCopies.Clear();
    }

    /// <summary>The sandbox switched the seat (or its race or bits): drop what belonged to the old seat.</summary>
    public void SandboxSeatChanged()
    {
        // The hand, selections and menu belonged to the old seat and are dropped.
        ResetHands();
        ghost?.Hide();
        if (cardHint != null) cardHint.text = "";
    }
}
