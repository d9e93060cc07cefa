/*
 * Builds a fixed tree of UI Toolkit elements once in the constructor, then on each Update reads
 * the selected entity's ECS components and rewrites text, visibility and style classes in place
 * instead of rebuilding the tree. Update fills the header, the bars and the derived stats itself.
 * It then hands the same entity, catalog and status-effect buffer to UpdateAttacks, UpdateNow and
 * UpdateEffects, in that order. The attack, special, mount and effect rows come from fixed-size
 * pools that are reused and hidden when not needed, so anything past a pool's size is not shown. A
 * few values carry over between updates to skip rebuilding elements: row kinds, inline symbol
 * keys, and the healer query with its World.
 */
using System.Collections.Generic;
using Unity.Collections;
using Unity.Entities;
using UnityEngine;
using UnityEngine.UIElements;

// The info panel for the unit you have selected: its stats, its live state, and every
// status effect on it with how strong it is and how long is left.
//
// Under the card sits the Effects box: one row per status effect with its remaining
// time, re-filled on every update like the bars and numbers above it.
public class SelectedUnitPanel
{
    // Tiny invariant formatter: at most two decimals via the custom format string.
    static string N(float v) => v.ToString("0.##", Inv);
    // Invariant culture so "." decimals show on every player's machine.
    static readonly System.Globalization.CultureInfo Inv =
        System.Globalization.CultureInfo.InvariantCulture;

    /// <summary>
    /// Holds the header, the role line and the three stat columns; the Effects box is a separate
    /// sibling added after it.
    /// </summary>
    readonly VisualElement card;
    readonly VisualElement effectsBox;

    readonly Label nameLabel;
    readonly Label teamBadge;
    readonly Label typeLabel;
    readonly Label roleLabel;
    // One symbol per fact, in card order; each hidden until it applies.
    readonly VisualElement[] topSymbols = new VisualElement[7];
    readonly VisualElement hpFill;
    readonly VisualElement shieldFill;
    readonly Label hpText;
    readonly Label shieldText;
    readonly Label armorValue;
    readonly Label speedValue;
    readonly Label tagsValue;
    readonly VisualElement hpRegenBox;
    readonly VisualElement shieldRegenBox;
    readonly VisualElement attacksColumn;
    readonly VisualElement attackHeading;
    readonly VisualElement attackHead;
    // One per shown attack: a normal unit has at most two (ground, air), but a launcher's
    // mounts are listed once per distinct name.
    readonly AttackRowUI[] attackRows = new AttackRowUI[4];
    readonly Label specialHeading;
    readonly SpecialRowUI[] unitSpecials = new SpecialRowUI[6];

    readonly Label targetValue;
    readonly Label usingValue;
    readonly Label nextShotValue;
    readonly VisualElement usingRow;
    readonly Label[] mountNowLabels = new Label[4];
    readonly Label[] mountNowValues = new Label[4];

    readonly Label noEffectsLabel;

    // Rows: kind text, strength text, remaining seconds. Colours key off the kind class.
    readonly EffectRow[] effectRows = new EffectRow[8];
    /// <summary>
    /// For each shown live effect row, the index of its entry in the status-effect buffer, so rows
    /// still map back to the buffer after recovery markers are skipped.
    /// </summary>
    readonly int[] shownFx = new int[8];
    /// <summary>
    /// Filled by CollectHitLines and read by FillAttack, so it must be collected before any attack
    /// row is filled; each entry becomes one special row under an attack block.
    /// </summary>
    readonly List<(string tag, string text, string kind)> hitLines = new List<(string, string, string)>();
    /// <summary>
    /// Focus time read from the unit's CombatState in UpdateAttacks before FillAttack runs;
    /// FillAttack uses it for the "Ramp now" part of the bonus line.
    /// </summary>
    float liveFocusSeconds;
    EntityQuery healerQuery;     // some healer currently beaming at this unit
    /// <summary>
    /// The World the healer query was created in; UpdateEffects recreates the query when the World
    /// differs or is no longer created.
    /// </summary>
    World healerQueryWorld;

    public SelectedUnitPanel(VisualElement singleUnitView)
    {
        // Clearing first means this panel owns every child of the view; the card and the effects
        // box are the only children afterwards.
        singleUnitView.Clear();

        // ---- Card -------------------------------------------------------
        card = new VisualElement();
        card.AddToClassList("unit-card");
        card.AddToClassList("unit-card-main");

        var header = new VisualElement();
        header.AddToClassList("unit-card-header");
        nameLabel = new Label("");
        nameLabel.AddToClassList("unit-card-name");
        teamBadge = new Label("");
        teamBadge.AddToClassList("unit-card-team");
        typeLabel = new Label("");
        typeLabel.AddToClassList("unit-card-type");
        header.Add(nameLabel);
        // This order must match the order of the shown flags in Update, which toggles topSymbols
        // by index.
        CardStatusIcon.Kind[] topKinds = {
            CardStatusIcon.Kind.Flying, CardStatusIcon.Kind.Cloaked, CardStatusIcon.Kind.Detector,
            CardStatusIcon.Kind.Mark, CardStatusIcon.Kind.Pop,
            CardStatusIcon.Kind.AirFirst, CardStatusIcon.Kind.GroundFirst };
        for (int i = 0; i < topKinds.Length; i++)
        {
            topSymbols[i] = new CardStatusIcon(topKinds[i], true, 18f,
                new Color(0.07f, 0.2f, 0.31f, 1f), null, false);
            // Each symbol starts hidden; Update switches its display on only when the matching
            // flag is true.
            topSymbols[i].style.marginLeft = 6;
            topSymbols[i].style.display = DisplayStyle.None;
            header.Add(topSymbols[i]);
        }
        header.Add(teamBadge);
        header.Add(typeLabel);
        roleLabel = new Label("");
        roleLabel.AddToClassList("unit-card-role");

        var cols = new VisualElement();
        cols.AddToClassList("unit-card-cols");

        // Flex-grow ratios share the width among the columns: the middle attack column gets
        // roughly twice the width of each side column.
        var left = Column(1.05f);
        // BarRow hands back the value label and, through its out parameters, the fill element and
        // the regen box that Update resizes and refills.
        hpText = BarRow(left, "HP", out hpFill, "unit-bar-hp", CardStatusIcon.Kind.Health, out hpRegenBox);
        shieldText = BarRow(left, "Shield", out shieldFill, "unit-bar-shield", CardStatusIcon.Kind.Shield, out shieldRegenBox);
        armorValue = Row(left, "Armor", CardStatusIcon.Kind.Armor);
        speedValue = Row(left, "Speed", CardStatusIcon.Kind.MoveSpeed);
        tagsValue = Row(left, "Tags");

        // Tall middle column: attacks ...
        attacksColumn = Column(2.1f);
        attackHeading = AddLabel(attacksColumn, "Attack", "unit-card-heading");
        attackHeading.style.display = DisplayStyle.None;
        // Column titles above the attack grid.
        attackHead = new VisualElement();
        attackHead.AddToClassList("uc-arow");
        AddLabel(attackHead, "", "uc-a-target");
        // Header cells hold only an icon and no text; their classes line them up with the matching
        // cells in each attack row.
        HoverCard.SetHeaderIcon(AddLabel(attackHead, "", "uc-a-dmg uc-a-head"), CardStatusIcon.Kind.StatDamage);
        HoverCard.SetHeaderIcon(AddLabel(attackHead, "", "uc-a-hits uc-a-head"), CardStatusIcon.Kind.StatHits);
        HoverCard.SetHeaderIcon(AddLabel(attackHead, "", "uc-a-speed uc-a-head"), CardStatusIcon.Kind.Stopwatch);
        HoverCard.SetHeaderIcon(AddLabel(attackHead, "", "uc-a-range uc-a-head"), CardStatusIcon.Kind.StatRange);
        HoverCard.SetHeaderIcon(AddLabel(attackHead, "", "uc-a-dps uc-a-head"), CardStatusIcon.Kind.StatDps);
        attacksColumn.Add(attackHead);
        // Four reusable attack blocks: ground and air use the first two, and a unit with mounts
        // can use all four.
        for (int i = 0; i < attackRows.Length; i++) attackRows[i] = BuildAttackRow(attacksColumn);
        // ... then unit-level abilities, auras and the like.
        specialHeading = AddLabel(attacksColumn, "Special", "unit-card-heading");
        specialHeading.style.marginTop = 4;
        // Six unit-level special rows; UpdateUnitSpecials fills them from the top and hides the
        // rest.
        for (int i = 0; i < unitSpecials.Length; i++) unitSpecials[i] = BuildSpecialRow(attacksColumn, false);

        var right = Column(0.9f);
        right.style.borderRightWidth = 0;
        AddLabel(right, "Right now", "unit-card-heading");
        targetValue = Row(right, "Target");
        // Built by hand rather than through Row, so the whole "Using" row can be hidden when the
        // unit has no target.
        usingRow = RowContainer(right);
        AddLabel(usingRow, "Using", "unit-card-label");
        usingValue = AddLabel(usingRow, "", "unit-card-value");
        nextShotValue = Row(right, "Next shot");
        // One row per mounted weapon, hidden until a unit has mounts.
        for (int i = 0; i < mountNowValues.Length; i++)
        {
            // Row is called with an empty label and no icon, so it adds a plain Label as the first
            // child of the row; that child becomes the per-mount name label.
            mountNowValues[i] = Row(right, "");
            // The cast holds because AddRowLabel with a null icon adds a Label before the value
            // label.
            mountNowLabels[i] = (Label)mountNowValues[i].parent[0];
            // Mount rows start hidden; FillMountsNow shows one per mount, up to four.
            mountNowValues[i].parent.style.display = DisplayStyle.None;
        }

        cols.Add(left);
        cols.Add(attacksColumn);
        cols.Add(right);
        attacksColumn.style.borderRightWidth = 0;
        card.Add(header);
        card.Add(roleLabel);
        card.Add(cols);

        // ---- Effects ----------------------------------------------------
        effectsBox = new VisualElement();
        effectsBox.AddToClassList("unit-card");
        effectsBox.AddToClassList("unit-effects");

        var fxHeader = new VisualElement();
        fxHeader.AddToClassList("unit-card-header");
        AddLabel(fxHeader, "Effects", "unit-card-name");
        effectsBox.Add(fxHeader);

        var fxRows = new VisualElement();
        fxRows.AddToClassList("unit-fx-rows");
        // Shown only when UpdateEffects finds no rows to display.
        noEffectsLabel = AddLabel(fxRows, "No active effects", "unit-fx-empty");

        // Eight pooled effect rows; live effects, healer beams and lifetime together are capped at
        // this count.
        for (int i = 0; i < effectRows.Length; i++)
        {
            var r = new EffectRow();
            r.Root = new VisualElement();
            r.Root.AddToClassList("unit-fx-row");
            // Ignoring the pointer on the icon holder keeps presses from being caught by the icons
            // rebuilt into it later.
            r.IconHolder = new VisualElement { pickingMode = PickingMode.Ignore };
            r.IconHolder.AddToClassList("unit-fx-icon");
            r.Root.Add(r.IconHolder);
            r.Name = AddLabel(r.Root, "", "unit-fx-name");
            r.Strength = AddLabel(r.Root, "", "unit-fx-strength");
            r.Time = AddLabel(r.Root, "", "unit-fx-time");
            r.Root.style.display = DisplayStyle.None;
            fxRows.Add(r.Root);
            effectRows[i] = r;
        }

        effectsBox.Add(fxRows);

        singleUnitView.Add(card);
        singleUnitView.Add(effectsBox);

        // Presses fall through the panel to the world.
        IgnorePointer(singleUnitView);
    }

    // Called on each UI refresh for the current single selection.
    public void Update(EntityManager em, Entity unit,
                       DynamicBuffer<UnitCatalogEntry> catalog, bool haveCatalog)
    {
        // The unit must have UnitHealth; the other components and buffers below are all checked
        // first and fall back to defaults.
        var health = em.GetComponentData<UnitHealth>(unit);
        var defense = em.HasComponent<UnitDefense>(unit) ? em.GetComponentData<UnitDefense>(unit) : new UnitDefense();
        var tags = em.HasComponent<UnitTags>(unit) ? em.GetComponentData<UnitTags>(unit).Value : UnitTag.None;
        // When the buffer is absent this is a default buffer; every later read of effects is
        // guarded by hasEffects.
        var effects = em.HasBuffer<ActiveStatusEffect>(unit) ? em.GetBuffer<ActiveStatusEffect>(unit) : default;
        bool hasEffects = em.HasBuffer<ActiveStatusEffect>(unit);

        // Name, type line and role from the catalog and the unit card library.
        bool isObjective = em.HasComponent<Objective>(unit);
        // Fallback name when the catalog cannot name the unit: objectives by their base kind,
        // everything else "Unit".
        string name = isObjective ? (em.GetComponentData<Objective>(unit).IsMainBase ? "Main base" : "Mini-base") : "Unit";
        string typeLine = "";
        string role = "";
        UnitDefinition def = null;
        if (haveCatalog && em.HasComponent<UnitTypeId>(unit))
        {
            byte type = em.GetComponentData<UnitTypeId>(unit).Value;
            // The type byte indexes the catalog directly, so an out-of-range type keeps the
            // fallback name and an empty type line.
            if (type < catalog.Length)
            {
                var entry = catalog[type];
                name = entry.DisplayName.ToString();
                var races = RaceCatalog.All;
                // An out-of-range race index gives an empty race name, so the line reads "  ·
                // Tier N".
                string race = entry.Race < races.Length ? races[entry.Race].displayName : "";
                typeLine = race + "  ·  Tier " + entry.Tier;
                // The card definition is looked up by display name. When none is found, def stays
                // null and the breakdowns compare each live value with itself.
                def = UnitCardLibrary.Find(name);
                role = def != null && !string.IsNullOrEmpty(def.role) ? def.role : "";
            }
        }

        // An objective's fixed description replaces any role taken from the card library.
        if (isObjective)
            role = em.GetComponentData<Objective>(unit).IsMainBase
                ? "Destroy it to win. Its beams hit harder every second they stay on a target, and its missile launchers burst into blasts that hit ground and air."
                : "It guards the main base: destroy it first. Its beam hits harder the longer it stays on a target. Its shields grow back if it is left alone, but damage to its health is permanent.";

        // A unit with no team component is shown as Team A.
        var team = em.HasComponent<UnitTeam>(unit) ? em.GetComponentData<UnitTeam>(unit).Id : TeamID.A;

        nameLabel.text = name;
        teamBadge.text = "Team " + team;
        // The two team classes are toggled opposite each other, so exactly one colours the badge
        // for TeamID.A or TeamID.B.
        teamBadge.EnableInClassList("unit-card-team-a", team == TeamID.A);
        teamBadge.EnableInClassList("unit-card-team-b", team == TeamID.B);
        typeLabel.text = typeLine;
        roleLabel.text = role;
        // An empty role hides the role line so the header sits right above the columns.
        roleLabel.style.display = role.Length > 0 ? DisplayStyle.Flex : DisplayStyle.None;

        // ---- Bars ---------------------------------------------------------
        // Each bar shows current / max, with the max broken down against the definition's base.
        float hpMax = health.Max.ToFloat();
        // The Raw check avoids dividing by a zero maximum. Example: current 150 and max 200 give
        // 0.75, so the bar fill is 75% wide; overheal above max clamps to 100%.
        float hpFrac = health.Max.Raw > 0 ? Mathf.Clamp01(health.Current.ToFloat() / hpMax) : 0f;
        hpFill.style.width = Length.Percent(hpFrac * 100f);
        hpFill.style.backgroundColor = new Color(0.9f, 0.33f, 0.3f);
        // Without a definition the base is the live max itself, so the brackets read "(+0 + max)".
        hpText.text = $"{health.Current.ToFloat():F0} / {hpMax:F0} {Breakdown(hpMax, def != null ? def.health.max : hpMax)}";
        // HP regen always passes its real rate; SetRegen clears the box when that rate is zero.
        SetRegen(hpRegenBox, health.HealthRegenRate, health.HealthRegenDelay, false);

        bool hasShields = health.ShieldMax.Raw > 0;
        // The whole shield row (bar, value and regen box) is hidden when the unit has no shield
        // max.
        shieldFill.parent.style.display = hasShields ? DisplayStyle.Flex : DisplayStyle.None;
        float shMax = health.ShieldMax.ToFloat();
        shieldText.text = hasShields
            ? $"{health.ShieldCurrent.ToFloat():F0} / {shMax:F0} {Breakdown(shMax, def != null ? def.health.maxShields : shMax)}"
            : "none";
        if (hasShields)
            shieldFill.style.width = Length.Percent(Mathf.Clamp01(health.ShieldCurrent.ToFloat() / shMax) * 100f);
        // Passing a default rate for a unit without shields makes SetRegen produce an empty key
        // and clear the box.
        SetRegen(shieldRegenBox, hasShields ? health.ShieldRegenRate : default, health.ShieldRegenDelay, true);

        // ---- Derived stats, as live total + breakdown --------------------
        // The number shown is the live effective value; brackets show its difference from
        // the definition's base. Armor folds in status effects, speed folds in slows/haste.
        float effArmor = hasEffects
            ? StatusEffects.EffectiveArmor(defense.Armor, effects).ToFloat()
            : defense.Armor.ToFloat();
        // Armor shown is the status-adjusted value; its bracket compares it with the card's
        // authored armor, or with the raw component armor when there is no card.
        float armorLive = effArmor;
        armorValue.text = N(armorLive) + " " + Breakdown(armorLive, def != null ? def.defense.armor : defense.Armor.ToFloat());
        // A unit without MoveSpeed shows 0, and its breakdown is against 0 too unless a card
        // supplies a base speed.
        float baseSpeed = em.HasComponent<MoveSpeed>(unit) ? em.GetComponentData<MoveSpeed>(unit).Value : 0f;
        float speedMul = hasEffects ? StatusEffects.Sum(effects, StatusEffectType.MoveSpeedPct).ToFloat() : 0f;
        // Multiplier floored at 0.4. Example: base 4 with a summed -0.8 slow gives max(0.4, 0.2) =
        // 0.4, so 1.6; with a +0.25 haste it gives 5.
        float speedLive = baseSpeed * Mathf.Max(0.4f, 1f + speedMul);
        speedValue.text = N(speedLive) + " " + Breakdown(speedLive, def != null ? def.movement.speed : baseSpeed);
        // With no tag bits set this shows "None" instead of whatever Describe returns for an empty
        // set.
        tagsValue.text = (ushort)tags == 0 ? "None" : UnitTags.Describe(tags);

        // ---- The symbol row ---------------------------------------------
        bool flying = em.HasComponent<UnitFlight>(unit) && em.GetComponentData<UnitFlight>(unit).IsFlying;
        // Cloak and detect are read from the defense struct, which is all default values when the
        // unit has no UnitDefense.
        bool cloaked = defense.IsCloaked, detects = defense.CanDetect;
        bool marks = em.HasComponent<MarkSource>(unit), pops = em.HasComponent<MarkPopper>(unit);
        bool airFirst = false, groundFirst = false;
        if (em.HasComponent<UnitAttackStats>(unit))
        {
            var atk = em.GetComponentData<UnitAttackStats>(unit);
            airFirst = atk.AirFirstInRange;
            groundFirst = atk.GroundFirstInRange;
        }
        // Same order as topKinds in the constructor: flying, cloaked, detector, mark, pop,
        // air-first, ground-first.
        bool[] shown = { flying, cloaked, detects, marks, pops, airFirst, groundFirst };
        for (int i = 0; i < topSymbols.Length; i++)
            topSymbols[i].style.display = shown[i] ? DisplayStyle.Flex : DisplayStyle.None;

        // ---- Attack, special, right now, effects ------------------------
        UpdateAttacks(em, unit, def, tags, effects, hasEffects, catalog, haveCatalog);
        // UpdateAttacks must run first: it fills hitLines and liveFocusSeconds, and both are read
        // while the attack rows are filled.
        UpdateNow(em, unit, catalog, haveCatalog, effects, hasEffects);
        UpdateEffects(em, unit, effects, hasEffects);
    }

    // ---- Attack ----------------------------------------------------------
    // One block per attack lane (ground, then air, or one block when both are the same
    // weapon): damage per shot, hits, cooldown, range and DPS, with live status effects
    // folded in. A unit with weapon mounts lists its mounts instead.
    void UpdateAttacks(EntityManager em, Entity unit, UnitDefinition def, UnitTag tags,
                       DynamicBuffer<ActiveStatusEffect> fx, bool hasEffects,
                       DynamicBuffer<UnitCatalogEntry> catalog, bool haveCatalog)
    {
        // Rows are reused across selections, so each update hides all of them and undoes the
        // no-wrap a mount row may have left on the damage label.
        foreach (var a in attackRows)
        {
            a.Block.style.display = DisplayStyle.None;
            a.Damage.style.whiteSpace = StyleKeyword.Null;   // clear what a mount row set
        }
        // A launcher's mounts are listed once per name, under the column titles.
        if (em.HasBuffer<WeaponMount>(unit))
        {
            // Mounted units take their own path: rows per mount name, then the unit specials, and
            // the attack-profile logic below is skipped.
            attackHead.style.display = DisplayStyle.Flex;
            FillMounts(em.GetBuffer<WeaponMount>(unit, true));
            UpdateUnitSpecials(em, unit, catalog, haveCatalog);
            return;
        }
        // A unit with neither mounts nor attack stats shows no attack rows and no column titles,
        // only its specials.
        bool hasAttacks = em.HasComponent<UnitAttackStats>(unit);
        attackHead.style.display = DisplayStyle.None;
        if (hasAttacks)
        {
            var atk = em.GetComponentData<UnitAttackStats>(unit);
            // Melee-only and ranged-only are worked out from the tag bits; a unit carrying both
            // tags or neither is neither.
            bool meleeOnly = (tags & UnitTag.Melee) != 0 && (tags & UnitTag.Ranged) == 0;
            bool rangedOnly = (tags & UnitTag.Ranged) != 0 && (tags & UnitTag.Melee) == 0;

            CollectHitLines(em, unit);   // on-hit, mark and detonate lines, coloured per kind
            // Stored in a field so FillAttack can read it without the entity manager; units
            // without CombatState show a ramp of 0.
            liveFocusSeconds = em.HasComponent<CombatState>(unit)
                ? em.GetComponentData<CombatState>(unit).FocusTime.ToFloat() : 0f;
            // A unit that can attack neither lane says so once.
            if (!atk.Ground.CanAttack && !atk.Air.CanAttack)
            {
                SetCannot(attackRows[0], "Attack");
            }
            else
            {
                attackHead.style.display = DisplayStyle.Flex;   // column titles above the rows
                // Both lanes are merged into one row only when both can attack and SameWeapon
                // finds the profiles identical; otherwise each lane gets its own row or a "cannot
                // attack" row.
                if (atk.Ground.CanAttack && atk.Air.CanAttack && SameWeapon(atk.Ground, atk.Air))
                {
                    FillAttack(attackRows[0], "Ground\n+ Air", atk.Ground, def != null ? def.attack.ground : null,
                        meleeOnly, rangedOnly, fx, hasEffects);
                }
                else
                {
                    if (atk.Ground.CanAttack)
                        FillAttack(attackRows[0], "Ground", atk.Ground, def != null ? def.attack.ground : null,
                            meleeOnly, rangedOnly, fx, hasEffects);
                    else SetCannot(attackRows[0], "Ground");
                    if (atk.Air.CanAttack)
                        FillAttack(attackRows[1], "Air", atk.Air, def != null ? def.attack.air : null,
                            meleeOnly, rangedOnly, fx, hasEffects);
                    else SetCannot(attackRows[1], "Air");
                }
            }
        }
        // Runs on the plain-attack path and also when there are no attack stats, so specials still
        // show for units that cannot attack.
        UpdateUnitSpecials(em, unit, catalog, haveCatalog);   // abilities, auras, heals, death spawn
    }

    // One row per distinct mount name, in mount order: its name, damage, cooldown, range
    // and kind. A beam shows damage per second, not per shot.
    void FillMounts(DynamicBuffer<WeaponMount> mounts)
    {
        // used counts filled rows and stops at four; listed walks the mounts. Example: mounts
        // named Missiles, Beam, Missiles give two rows, "Missiles x2" and "Beam".
        int used = 0;
        for (int listed = 0; listed < mounts.Length && used < attackRows.Length; listed++)
        {
            var m = mounts[listed];
            // Repeats of a name are one row, counted: "Missiles x2".
            bool first = true;
            // A name seen at an earlier index was already counted on its first row, so this mount
            // is skipped.
            for (int e = 0; e < listed; e++) if (mounts[e].Name.Equals(m.Name)) { first = false; break; }
            if (!first) continue;
            int count = 0;
            // Counting starts at the first occurrence, so the count covers every mount with this
            // name, including later ones.
            for (int e = listed; e < mounts.Length; e++) if (mounts[e].Name.Equals(m.Name)) count++;

            // The row takes the settings of the first mount with this name; later repeats only add
            // to the count.
            var r = attackRows[used++];
            r.Block.style.display = DisplayStyle.Flex;
            r.Damage.RemoveFromClassList("uc-muted");
            r.Target.Clear();
            r.Target.text = count > 1 ? $"{m.Name} x{count}" : m.Name.ToString();
            // Kept on one line for mount rows; UpdateAttacks resets this before the next fill.
            r.Damage.style.whiteSpace = WhiteSpace.NoWrap;
            // A floor of 0.01 s keeps the per-second figures finite when a cooldown is zero.
            float period = Mathf.Max(0.01f, m.Cooldown.ToFloat());
            if (m.Kind == MountKind.RampBeam)
            {
                // Example: damage 4 every 0.5 s is 8/s; with RampMax 1.5 the ceiling is 8 × 2.5 =
                // 20/s; with RampPerSecond 0.1 the uncapped text adds +0.8 per s.
                float baseDps = m.Damage.ToFloat() / period;
                bool capped = m.RampMax.Raw > 0;
                float full = baseDps * (1f + m.RampMax.ToFloat());
                float per = baseDps * m.RampPerSecond.ToFloat();
                r.Damage.text = capped ? $"{N(baseDps)} to {N(full)} /s" : $"{N(baseDps)} /s  <color=#8fa3b8>+{N(per)} per s</color>";
                r.Speed.text = "steady";
                r.Hits.text = "";          // hits do not apply
                r.Dps.text = "";
                // The coloured suffix names the lanes this beam hits: both, air only, or ground
                // otherwise.
                r.Range.text = $"{N(m.Range.ToFloat())}  <color=#8fa3b8>{(m.HitsAir && m.HitsGround ? "ground + air" : m.HitsAir ? "air" : "ground")}</color>";
                r.Bonus.style.display = DisplayStyle.None;
                // The ramp is a chip; its tip carries the rate, the ceiling and the idle reset.
                float per100 = m.RampPerSecond.ToFloat() * 100f;
                string rampText = capped ? $"Ramp +{N(per100)}%/s to +{N(m.RampMax.ToFloat() * 100f)}%" : $"Ramp +{N(per100)}%/s, no limit";
                string rampTip = capped
                    ? $"Its beam starts at {N(baseDps)} damage a second and climbs {N(per100)}% a second while it stays on a target, up to {N(full)} a second. It keeps its build-up when it switches target and starts over after {N(m.IdleResetSeconds.ToFloat())} s with no target."
                    : $"Its beam starts at {N(baseDps)} damage a second and climbs {N(per100)}% a second while it stays on a target, with no limit. It keeps its build-up when it switches target and starts over after {N(m.IdleResetSeconds.ToFloat())} s with no target.";
                SetChips(r, new List<HoverCard.ChipInfo>
                {
                    new HoverCard.ChipInfo { Text = rampText, Kind = "ramp", Icon = CardStatusIcon.Kind.Ramp, Tip = rampTip },
                });
            }
            else if (m.Kind == MountKind.ClusterMissile)
            {
                // Per blast, with the bomblet count.
                r.Damage.text = $"{N(m.Damage.ToFloat())} x{m.Bomblets}  <color=#8fa3b8>blast r{N(m.Radius.ToFloat())} [F] each</color>";
                r.Speed.text = $"{N(period)}s";
                r.Hits.text = "";
                r.Dps.text = "";
                r.Range.text = $"{N(m.Range.ToFloat())}  <color=#8fa3b8>ground + air</color>";
                r.Bonus.style.display = DisplayStyle.None;
                SetChips(r, new List<HoverCard.ChipInfo>
                {
                    new HoverCard.ChipInfo { Text = $"Splash r{N(m.Radius.ToFloat())} · F", Kind = "shape",
                        Icon = CardStatusIcon.Kind.Splash, Number = N(m.Radius.ToFloat()), Icon2 = CardStatusIcon.Kind.FalloffFull,
                        Tip = $"Each of its {m.Bomblets} blasts hits everything within {N(m.Radius.ToFloat())}, with full damage across it." },
                    new HoverCard.ChipInfo { Text = "Lobbed", Kind = "travel", Icon = CardStatusIcon.Kind.Lobbed,
                        Tip = "It lands after a short flight, so a unit that moves away can dodge it." },
                });
            }
            else
            {
                // Every other mount kind shows as a lobbed splash shell: per-shot damage,
                // cooldown, and a bonus line with the fuse time.
                r.Damage.text = $"{N(m.Damage.ToFloat())}  <color=#8fa3b8>splash r{N(m.Radius.ToFloat())} [F]</color>";
                r.Speed.text = $"{N(period)}s";
                r.Hits.text = "";
                r.Dps.text = "";
                r.Range.text = $"{N(m.Range.ToFloat())}  <color=#8fa3b8>{(m.HitsAir ? "ground + air" : "ground")}</color>";
                // A lobbed shell lands Fuse seconds after firing, so units can move out of the blast.
                r.Bonus.text = $"Lobbed: lands {N(m.Fuse.ToFloat())} s after it fires, so units can step out from under it";
                r.Bonus.style.display = DisplayStyle.Flex;
                // Passing null hides and empties the chip area, so chips left from an earlier fill
                // do not linger.
                SetChips(r, null);
            }
            // Mount rows show no per-attack specials; leftover on-hit rows from a previous
            // selection are hidden.
            foreach (var sp in r.Effects) sp.Hide();
        }
    }

    // The "right now" rows from the mounts' timers: each gun's target and state.
    void FillMountsNow(EntityManager em, DynamicBuffer<WeaponMount> mounts,
                       DynamicBuffer<UnitCatalogEntry> catalog, bool haveCatalog)
    {
        // Beams and the other guns are numbered separately. Example: beam, missiles, cannon gives
        // "Beam 1", "Missiles 1", "Cannon 2", since missiles and cannons share one counter.
        int beams = 0, shots = 0;
        for (int i = 0; i < mountNowValues.Length; i++)
        {
            // Rows beyond the mount count are hidden; mounts past the fourth get no row.
            if (i >= mounts.Length) { mountNowValues[i].parent.style.display = DisplayStyle.None; continue; }
            var m = mounts[i];
            mountNowValues[i].parent.style.display = DisplayStyle.Flex;
            bool beam = m.Kind == MountKind.RampBeam;
            mountNowLabels[i].text = beam ? $"Beam {++beams}" : m.Kind == MountKind.ClusterMissile ? $"Missiles {++shots}" : $"Cannon {++shots}";
            // The target is named only when the mount is locked onto an entity that still exists;
            // otherwise it reads "no target".
            string target = m.Locked && m.Target != Entity.Null && em.Exists(m.Target)
                ? NameOf(em, m.Target, catalog, haveCatalog) : "no target";
            if (beam)
            {
                // Current ramp bonus is focus time times rate, capped when RampMax is set.
                // Example: 5 s at 0.1 gives 0.5, so 8/s base becomes 12/s.
                float full = m.FocusTime.ToFloat() * m.RampPerSecond.ToFloat();
                if (m.RampMax.Raw > 0) full = Mathf.Min(full, m.RampMax.ToFloat());
                float now = m.Damage.ToFloat() / Mathf.Max(0.01f, m.Cooldown.ToFloat()) * (1f + full);
                // An unlocked beam keeps its last rate in brackets while its focus time is above
                // zero, and reads plain "idle" once that has reset.
                mountNowValues[i].text = m.Locked ? $"{target}  {N(now)}/s"
                    : m.FocusTime.Raw > 0 ? $"idle  (was {N(now)}/s)" : "idle";
            }
            else
            {
                // An airborne shell outranks the cooldown: in flight first, then the remaining
                // cooldown to one decimal, then ready.
                mountNowValues[i].text = m.ShellTimeRemaining.Raw > 0 ? $"{target}  (in flight)"
                    : m.CooldownRemaining.Raw > 0 ? $"{target}  ({m.CooldownRemaining.ToFloat():0.0}s)"
                    : $"{target}  (ready)";
            }
        }
    }

    /// <summary>
    /// Shows a lane that cannot attack: the damage cell is muted, the other numbers are blank, and
    /// the bonus, chips and specials are hidden.
    /// </summary>
    static void SetCannot(AttackRowUI r, string target)
    {
        r.Block.style.display = DisplayStyle.Flex;
        HoverCard.FillTarget(r.Target, target);
        r.Damage.text = "cannot attack"; r.Damage.AddToClassList("uc-muted");
        r.Speed.text = "";
        r.Range.text = "";
        r.Hits.text = "";
        r.Dps.text = "";
        r.Bonus.style.display = DisplayStyle.None;
        r.Chips.style.display = DisplayStyle.None;
        foreach (var sp in r.Effects) sp.Hide();
    }

    /// <summary>
    /// The chip area is rebuilt on every call; a null list hides it, any other list becomes one
    /// flow row from HoverCard.
    /// </summary>
    static void SetChips(AttackRowUI r, List<HoverCard.ChipInfo> chips)
    {
        r.Chips.Clear();
        if (chips == null) { r.Chips.style.display = DisplayStyle.None; return; }
        r.Chips.Add(HoverCard.MakeFlowRow(chips, 0f));
        r.Chips.style.display = DisplayStyle.Flex;
    }

    // baseDef is the authored attack for the breakdown brackets.
    void FillAttack(AttackRowUI r, string target, AttackProfile p, AttackProfileDef baseDef,
                    bool melee, bool ranged, DynamicBuffer<ActiveStatusEffect> fx, bool hasEffects)
    {
        // The muted class is removed here because SetCannot may have put it on this reused row.
        r.Block.style.display = DisplayStyle.Flex;
        r.Damage.RemoveFromClassList("uc-muted");
        HoverCard.FillTarget(r.Target, target);
        // Live values: status effects on damage, attack speed and range. DPS shows the best
        // case: a ramping attack at full ramp plus its best bonus.
        float dd = hasEffects ? StatusEffects.Sum(fx, StatusEffectType.DamageDealtPct).ToFloat() : 0f;
        // Each percent sum is a fraction: 0.25 means +25%.
        float sp = hasEffects ? StatusEffects.Sum(fx, StatusEffectType.AttackSpeedPct).ToFloat() : 0f;
        float rg = hasEffects ? StatusEffects.Sum(fx, StatusEffectType.RangePct).ToFloat() : 0f;
        // Damage never goes below zero. Example: 10 damage with a +0.2 bonus is 12, while a -1.5
        // debuff gives max(0, -0.5) = 0.
        float damage = p.Damage.ToFloat() * Mathf.Max(0f, 1f + dd);
        // Attack speed divides the cooldown, and the divisor is floored at 0.1. Example: 2 s with
        // +0.25 gives 1.6 s; with -0.95 the divisor becomes 0.1, so 20 s.
        float cooldown = Mathf.Max(0.01f, p.Cooldown.ToFloat() / Mathf.Max(0.1f, 1f + sp));
        // Range has no clamp, so a -1 range effect shows 0 and a larger one shows a negative
        // range.
        float range = p.Range.ToFloat() * (1f + rg);
        // A hit count of 0 or less is treated as one hit, for both the text and the DPS.
        int hits = Mathf.Max(1, p.HitCount);

        // Breakdown only when the live value differs from the unit card's base.
        string damageText = N(damage);
        // Against the card's base damage; nothing is appended when the live value is within 0.005
        // of it.
        if (baseDef != null) damageText += BreakdownIfChanged(damage, baseDef.damage.amount);
        r.Damage.text = damageText;

        r.Hits.text = hits.ToString();
        float bonus = UnitCardBuilder.BestCaseBonus(p);
        // A ramp counts only when both its rate and its ceiling are positive.
        bool ramps = p.FocusRampPerSecond.Raw > 0 && p.FocusRampMax.Raw > 0;
        float ramp = ramps ? 1f + p.FocusRampMax.ToFloat() : 1f;
        // Best case per second. Example: damage 10, ramp ceiling 0.5, bonus 5, 2 hits, 1.6 s gives
        // (10 × 1.5 + 5) × 2 / 1.6 = 25/s.
        r.Dps.text = N((damage * ramp + bonus) * hits / cooldown) + "/s";
        // DPS is tinted when it includes a bonus or a full ramp; StyleKeyword.Null otherwise
        // clears the tint so the stylesheet colour applies.
        r.Dps.style.color = bonus > 0f || ramps ? new StyleColor(new Color(1f, 0.835f, 0.541f, 1f)) : new StyleColor(StyleKeyword.Null);
        r.Speed.text = N(cooldown) + "s" + (baseDef != null ? BreakdownIfChanged(cooldown, Mathf.Max(0.01f, baseDef.cooldown)) : "");
        SetChips(r, UnitCardBuilder.ChipsOf(p));
        r.Range.text = N(range) + (baseDef != null ? BreakdownIfChanged(range, baseDef.targeting.range) : "");

        // Tag bonuses, the current ramp and a disarm note share the bonus line.
        var b = p.Bonuses; string bl = "";
        // A tag slot with a zero value is empty; the first bonus starts the line and the second is
        // joined with a comma.
        if ((ushort)b.Tag1 != 0) bl += $"+{N(b.Extra1.ToFloat())} {b.Tag1}";
        if ((ushort)b.Tag2 != 0) bl += (bl.Length > 0 ? ", " : "") + $"+{N(b.Extra2.ToFloat())} {b.Tag2}";
        if (ramps)
        {
            // Example: 3 s of focus at 0.1 per s gives 0.3, under a 0.5 ceiling, so "Ramp now +30%
            // of +50%".
            float now = Mathf.Min(liveFocusSeconds * p.FocusRampPerSecond.ToFloat(), p.FocusRampMax.ToFloat());
            bl += (bl.Length > 0 ? "   " : "") + $"Ramp now +{N(now * 100f)}% of +{N(p.FocusRampMax.ToFloat() * 100f)}%";
        }
        // Any positive Disarmed sum adds the note, whatever its size.
        if (hasEffects && StatusEffects.Sum(fx, StatusEffectType.Disarmed).Raw > 0) bl += (bl.Length > 0 ? "   " : "") + "DISARMED";
        r.Bonus.text = bl;
        r.Bonus.style.display = bl.Length > 0 ? DisplayStyle.Flex : DisplayStyle.None;

        // Tagged specials go under the block, with their current strength where they have one.
        for (int i = 0; i < r.Effects.Length; i++)
            if (i < hitLines.Count) r.Effects[i].Set(hitLines[i].tag, hitLines[i].text, hitLines[i].kind);
            else r.Effects[i].Hide();
    }

    // What this unit's attacks do beyond damage: on-hit effects, marks, detonation.
    void CollectHitLines(EntityManager em, Entity unit)
    {
        // Rebuilt on every update, so one that no longer applies drops out; both attack rows of a
        // unit receive the same lines.
        hitLines.Clear();
        if (em.HasComponent<OnHitEffectSource>(unit))
        {
            var o = em.GetComponentData<OnHitEffectSource>(unit).Effect;
            // An effect whose first type is zero counts as no on-hit effect, so no line is added.
            if ((byte)o.Type1 != 0)
                hitLines.Add(("ON HIT", "Target gets: " + UnitCardBuilder.DescribeApplication(o), "hit"));
        }
        if (em.HasComponent<MarkSource>(unit))
        {
            var ms = em.GetComponentData<MarkSource>(unit);
            // A positive cooldown shows the seconds left to one decimal; zero or less shows
            // "ready".
            string next = ms.Cooldown.Raw > 0 ? $"in {ms.Cooldown.ToFloat():0.0}s" : "ready";
            hitLines.Add(("MARK", "Every " + N(ms.Interval.ToFloat()) + " s: +" + N(ms.Damage.ToFloat())
                + " within " + N(ms.Duration.ToFloat()) + " s, else +" + N(ms.ExpireDamage.ToFloat())
                + $"  <color=#8fa3b8>({next})</color>", "mark"));
        }
        // Any MarkPopper component adds this line; it has no numbers.
        if (em.HasComponent<MarkPopper>(unit))
            hitLines.Add(("DETONATE", "Detonates Eldarian marks it hits", "mark"));
    }

    // Independent of the attack profiles: one row per unit-level special.
    void UpdateUnitSpecials(EntityManager em, Entity unit,
                            DynamicBuffer<UnitCatalogEntry> catalog, bool haveCatalog)
    {
        // Specials fill from the top in a fixed order: thorns, aura, ability, heal, on-death. Each
        // later one is checked against the pool size.
        int shown = 0;
        if (em.HasComponent<ThornsSource>(unit))
        {
            var t = em.GetComponentData<ThornsSource>(unit);
            // Thorns damage and a thorns effect can each appear alone, or both joined with ", and
            // "; with neither, no row is used.
            string what = t.Damage.Raw > 0 ? N(t.Damage.ToFloat()) + " damage to melee attackers" : "";
            if ((byte)t.Effect.Type1 != 0)
                what += (what.Length > 0 ? ", and " : "") + "anyone who hits it " + (t.EffectMeleeOnly ? "in melee " : "")
                    + "suffers " + UnitCardBuilder.DescribeApplication(t.Effect);
            if (what.Length > 0) unitSpecials[shown++].Set("THORNS", what, "body");
        }
        if (shown < unitSpecials.Length && em.HasComponent<AuraZone>(unit))
        {
            var a = em.GetComponentData<AuraZone>(unit);
            // An aura needs both a positive radius and a non-zero first effect type to be shown.
            if (a.Radius.Raw > 0 && (byte)a.Effect.Type1 != 0)
                unitSpecials[shown++].Set("AURA", (a.Enemies ? "Enemies" : "Allies") + " within "
                    + N(a.Radius.ToFloat()) + ": " + UnitCardBuilder.DescribeApplication(a.Effect), "aura");
        }
        if (shown < unitSpecials.Length && em.HasComponent<UnitAbility>(unit) && em.HasComponent<AbilityState>(unit))
        {
            var ab = em.GetComponentData<UnitAbility>(unit);
            if ((byte)ab.Type != 0)
            {
                var st = em.GetComponentData<AbilityState>(unit);
                // 255 stands in for "no type" and fails the length check below, so selfRace stays
                // null.
                byte self = haveCatalog && em.HasComponent<UnitTypeId>(unit)
                    ? em.GetComponentData<UnitTypeId>(unit).Value : (byte)255;
                string selfRace = self < catalog.Length ? SubEther.RaceIdOfIndex(catalog[self].Race) : null;
                // Ability summon ids are named from the catalog when in range, otherwise "unit".
                string what = UnitCardBuilder.DescribeAbility(ab, id =>
                    haveCatalog && id < catalog.Length ? catalog[id].DisplayName.ToString() : "unit", selfRace);
                // Drops the 9-character "Ability: " prefix, since the row's ABILITY tag already
                // says it.
                if (what.StartsWith("Ability: ")) what = what.Substring(9);
                // Active time outranks cooldown: ACTIVE, then the cooldown left to one decimal,
                // then ready.
                string state = st.ActiveRemaining.Raw > 0 ? "ACTIVE"
                    : st.CooldownRemaining.Raw > 0 ? $"cooldown {st.CooldownRemaining.ToFloat():0.0}s" : "ready";
                unitSpecials[shown++].Set("ABILITY", UnitCardBuilder.Capitalize(what) + $"  <color=#8fa3b8>({state})</color>", "ability");
            }
        }
        if (shown < unitSpecials.Length && em.HasComponent<HealBeam>(unit))
        {
            var h = em.GetComponentData<HealBeam>(unit);
            // A heal beam with zero targets adds no row; "ally" gets an "s" only for more than one
            // target.
            if (h.Targets > 0)
                unitSpecials[shown++].Set("HEAL", $"Heals {h.Targets} ally{(h.Targets > 1 ? "s" : "")} at {N(h.RatePerSecond.ToFloat())}/s ({HealText.Describe(h)})", "aura");
        }
        if (shown < unitSpecials.Length && em.HasComponent<OnDeathSpawn>(unit))
        {
            var d = em.GetComponentData<OnDeathSpawn>(unit);
            if (d.Count > 0)
            {
                // Up to three spawn groups, each named from the catalog when its type is in range
                // and "unit" otherwise. Example: 2 of one type and 1 of another give "Leaves 2 X,
                // 1 Y behind".
                string list = haveCatalog && d.UnitType < catalog.Length
                    ? $"{d.Count} {catalog[d.UnitType].DisplayName.ToString()}" : $"{d.Count} unit";
                if (d.Count2 > 0) list += haveCatalog && d.UnitType2 < catalog.Length
                    ? $", {d.Count2} {catalog[d.UnitType2].DisplayName.ToString()}" : $", {d.Count2} unit";
                if (d.Count3 > 0) list += haveCatalog && d.UnitType3 < catalog.Length
                    ? $", {d.Count3} {catalog[d.UnitType3].DisplayName.ToString()}" : $", {d.Count3} unit";
                unitSpecials[shown++].Set("ON DEATH", "Leaves " + list + " behind", "body");
            }
        }
        // The "Special" heading shows only when at least one row was filled; the rest of the pool
        // is hidden below.
        specialHeading.style.display = shown > 0 ? DisplayStyle.Flex : DisplayStyle.None;
        for (int i = shown; i < unitSpecials.Length; i++) unitSpecials[i].Hide();
    }

    // One special as a bubble: a tag coloured by kind (or a cloak/detect symbol in place of
    // the CLOAK and DETECT tags), then its text, with inline symbols when it has any.
    class SpecialRowUI
    {
        public VisualElement Root;
        public Label Tag;
        public Label Text;        // plain sentence, when the text has no symbols
        public VisualElement TagCloak, TagDetect;   // one tag pill at a time, swapped by tag
        public VisualElement Rich;    // symbol run, when the text carries {tokens}
        /// <summary>
        /// Kind whose "hc-tag-" class is on the tag right now; null until the first Set.
        /// </summary>
        public string Kind;
        /// <summary>
        /// The symbolized text last built into Rich, so the inline icons are rebuilt only when that
        /// text changes.
        /// </summary>
        public string RichKey;

        public void Set(string tag, string text, string kind)
        {
            Root.style.display = DisplayStyle.Flex;
            Tag.text = tag;
            // CLOAK and DETECT swap the text tag for its symbol version; every other tag shows as
            // text.
            Tag.style.display = (tag == "CLOAK" || tag == "DETECT") ? DisplayStyle.None : DisplayStyle.Flex;
            TagCloak.style.display = tag == "CLOAK" ? DisplayStyle.Flex : DisplayStyle.None;
            TagDetect.style.display = tag == "DETECT" ? DisplayStyle.Flex : DisplayStyle.None;
            string sym = UnitCardBuilder.Symbolize(text);
            // Text that Symbolize turns into something containing a brace goes through the inline
            // symbol run; anything else is shown as a plain label.
            if (sym != null && sym.IndexOf('{') >= 0)
            {
                if (RichKey != sym)
                {
                    RichKey = sym;
                    Rich.Clear();
                    var rich = CardStatusIcon.Inline(sym, "hc-special-text", 13f,
                        new Color(0.06f, 0.11f, 0.18f, 1f), true, null, 0f);
                    rich.style.flexGrow = 1f;
                    rich.style.flexShrink = 1f;
                    Rich.Add(rich);
                }
                Rich.style.display = DisplayStyle.Flex; Text.style.display = DisplayStyle.None;
            }
            else { Rich.style.display = DisplayStyle.None; Text.style.display = DisplayStyle.Flex; Text.text = text; }
            // Only one kind class is on the tag at a time: the old one is removed before the new
            // one is added.
            if (Kind != kind)
            {
                if (Kind != null) Tag.RemoveFromClassList("hc-tag-" + Kind);
                Tag.AddToClassList("hc-tag-" + kind);
                Kind = kind;
            }
        }

        public void Hide() => Root.style.display = DisplayStyle.None;
    }

    class AttackRowUI
    {
        public VisualElement Block;     // headline row + extras
        public VisualElement Row;       // the headline row
        public Label Target, Damage, Hits, Speed, Range, Dps, Bonus;
        public VisualElement Chips;     // status chips as a flow row, same shells as the card
        /// <summary>
        /// Four special rows under each attack block, enough for every line CollectHitLines can
        /// produce.
        /// </summary>
        public readonly SpecialRowUI[] Effects = new SpecialRowUI[4];
    }

    /// <summary>
    /// under marks rows that sit beneath an attack block and adds the matching class; unit-level
    /// specials pass false.
    /// </summary>
    static SpecialRowUI BuildSpecialRow(VisualElement parent, bool under)
    {
        var r = new SpecialRowUI();
        r.Root = new VisualElement();
        r.Root.AddToClassList("hc-special");
        if (under) r.Root.AddToClassList("hc-special-under");
        // Both symbol tags are built visible; Set hides the ones the tag does not call for.
        r.TagCloak = SymbolTag(r.Root, CardStatusIcon.Kind.Cloaked);
        r.TagDetect = SymbolTag(r.Root, CardStatusIcon.Kind.Detector);
        r.Tag = AddLabel(r.Root, "", "hc-tag");
        r.Text = AddLabel(r.Root, "", "hc-special-text");
        r.Rich = new VisualElement { pickingMode = PickingMode.Ignore };
        r.Rich.style.flexGrow = 1f;
        r.Rich.style.flexShrink = 1f;
        r.Rich.style.display = DisplayStyle.None;
        r.Root.Add(r.Rich);
        // Pooled rows start hidden until Set shows them.
        r.Root.style.display = DisplayStyle.None;
        parent.Add(r.Root);
        return r;
    }

    // One attack: its headline (target, then the numbers), a bonus line, chips and specials.
    static AttackRowUI BuildAttackRow(VisualElement parent)
    {
        var r = new AttackRowUI();
        r.Block = new VisualElement();
        r.Row = new VisualElement();
        r.Row.AddToClassList("uc-arow");
        r.Target = AddLabel(r.Row, "", "uc-a-target");
        r.Damage = AddLabel(r.Row, "", "uc-a-dmg");
        r.Hits = AddLabel(r.Row, "", "uc-a-hits");
        r.Speed = AddLabel(r.Row, "", "uc-a-speed");
        r.Range = AddLabel(r.Row, "", "uc-a-range");
        r.Dps = AddLabel(r.Row, "", "uc-a-dps");
        r.Block.Add(r.Row);
        r.Bonus = AddLabel(r.Block, "", "hc-a-bonus uc-a-bonus");
        // Status chips, same shell as the card's: under the headline, above every special row.
        r.Chips = new VisualElement();
        r.Chips.AddToClassList("hc-chips");
        r.Chips.AddToClassList("uc-chips");
        r.Chips.style.display = DisplayStyle.None;
        r.Block.Add(r.Chips);
        // The bonus line, chips and specials sit under the headline row, in that order, inside one
        // block that is hidden or shown as a whole.
        for (int i = 0; i < r.Effects.Length; i++) r.Effects[i] = BuildSpecialRow(r.Block, true);
        r.Block.style.display = DisplayStyle.None;
        parent.Add(r.Block);
        return r;
    }

    /// <summary>
    /// Flex grow sets the column's share of the card width.
    /// </summary>
    static VisualElement Column(float grow)
    {
        var v = new VisualElement();
        v.AddToClassList("unit-card-col");
        v.style.flexGrow = grow;
        return v;
    }

    static VisualElement RowContainer(VisualElement parent)
    {
        var v = new VisualElement();
        v.AddToClassList("unit-card-row");
        parent.Add(v);
        return v;
    }

    /// <summary>
    /// cls may hold several classes separated by spaces; each one is added.
    /// </summary>
    static Label AddLabel(VisualElement parent, string text, string cls)
    {
        var l = new Label(text);
        foreach (var c in cls.Split(' ')) l.AddToClassList(c);
        parent.Add(l);
        return l;
    }

    // A hidden bubble label with the given variant class.
    static Label AddBubble(VisualElement parent, string text, string variantClass)
    {
        var l = new Label(text);
        l.AddToClassList("hover-card-bubble");
        l.AddToClassList(variantClass);
        l.style.display = DisplayStyle.None;
        parent.Add(l);
        return l;
    }

    /// <summary>
    /// Returns the value label; callers reach the whole row through its parent to hide it.
    /// </summary>
    static Label Row(VisualElement parent, string label, CardStatusIcon.Kind? icon = null)
    {
        var row = RowContainer(parent);
        AddRowLabel(row, label, icon);
        return AddLabel(row, "", "unit-card-value");
    }

    // A labelled bar with its value and a regen box that wraps under it.
    static Label BarRow(VisualElement parent, string label, out VisualElement fill, string fillClass,
        CardStatusIcon.Kind? icon, out VisualElement regenBox)
    {
        // The row holds the label or icon, the stretching bar, the fixed-width value, and the
        // regen box at the end.
        var row = RowContainer(parent);
        AddRowLabel(row, label, icon);
        var bar = new VisualElement();
        bar.AddToClassList("unit-bar");
        fill = new VisualElement();
        fill.AddToClassList("unit-bar-fill");
        fill.AddToClassList(fillClass);
        bar.Add(fill);
        row.Add(bar);
        var value = AddLabel(row, "", "unit-card-value");
        value.style.flexShrink = 0;          // the bar stretches, the number stays whole
        value.style.whiteSpace = WhiteSpace.NoWrap;
        row.style.flexWrap = Wrap.Wrap;      // the regen box wraps under it when needed
        regenBox = new VisualElement { pickingMode = PickingMode.Ignore };
        regenBox.style.flexDirection = FlexDirection.Row;
        regenBox.style.marginLeft = 6;
        row.Add(regenBox);
        return value;
    }

    // Rows with an icon label themselves by symbol; the rest keep their words.
    static void AddRowLabel(VisualElement row, string label, CardStatusIcon.Kind? icon)
    {
        if (icon == null)
        {
            // Text labels longer than five characters, such as "Target" or "Next shot", get the
            // wide label class.
            AddLabel(row, label, label.Length > 5 ? "unit-card-label unit-card-label-wide" : "unit-card-label");
            return;
        }
        var box = new VisualElement { pickingMode = PickingMode.Ignore };
        box.AddToClassList("unit-card-label");
        // Icon labels replace the text entirely, so "HP", "Armor" and the like do not show as
        // words.
        box.Add(new CardStatusIcon(icon.Value, true, 14f, new Color(0.06f, 0.11f, 0.18f, 1f)));
        row.Add(box);
    }

    // A symbol in place of a bubble's text tag.
    static VisualElement SymbolTag(VisualElement row, CardStatusIcon.Kind kind)
    {
        // Shares the hc-tag class so it sits in the tag slot, with its background cleared so only
        // the symbol shows.
        var tag = new VisualElement { pickingMode = PickingMode.Ignore };
        tag.AddToClassList("hc-tag");
        tag.style.backgroundColor = Color.clear;   // symbol only
        tag.style.alignItems = Align.Center;
        tag.style.justifyContent = Justify.Center;
        tag.Add(new CardStatusIcon(kind, true, 16f, new Color(0.06f, 0.11f, 0.18f, 1f)));
        tag.style.display = DisplayStyle.Flex;
        row.Add(tag);
        return tag;
    }

    // Any element: presses pass through to whatever is under the panel.
    static void IgnorePointer(VisualElement element)
    {
        // Runs once at build time and only reaches the children present then; elements added later
        // (chips, inline symbols, effect icons) keep their own picking modes.
        element.pickingMode = PickingMode.Ignore;
        foreach (var child in element.Children()) IgnorePointer(child);
    }

    // ---- Effects box -------------------------------------------------------

    class EffectRow
    {
        /// <summary>
        /// Name, strength and time are labels; Root is hidden when the row is past the count in
        /// use.
        /// </summary>
        public VisualElement Root;
        public VisualElement IconHolder;
        public Label Name, Strength, Time;
        /// <summary>
        /// Null at first, so the first update always builds an icon; afterwards the icon is rebuilt
        /// only when the kind changes.
        /// </summary>
        public CardStatusIcon.Kind? IconKind;
    }

    /// <summary>
    /// Fills up to eight rows in three groups: live status effects, then healers beaming at this
    /// unit, then a lifetime row.
    /// </summary>
    void UpdateEffects(EntityManager em, Entity unit,
                       DynamicBuffer<ActiveStatusEffect> fx, bool hasEffects)
    {
        // Live status effects first, skipping recovery markers.
        int n = 0;
        if (hasEffects)
            for (int i = 0; i < fx.Length && n < effectRows.Length; i++)
            {
                // Recovery markers take no row, and shownFx records only the buffer indices that
                // do.
                if (StatusEffects.IsRecoveryMarker(fx[i].Type)) continue;   // no row for these
                shownFx[n++] = i;
            }
        // n stays the live-effect count that splits rows later; rows grows as healer and lifetime
        // rows are added.
        int rows = n;
        // Then one row per healer beaming at this unit, its rate scaled by the unit's
        // healing factor.
        if (healerQueryWorld != em.World || !healerQueryWorld.IsCreated)
        {
            // The query is kept between updates and recreated only for a new or destroyed World.
            healerQuery = em.CreateEntityQuery(ComponentType.ReadOnly<HealBeam>(), ComponentType.ReadOnly<HealBeamTarget>());
            healerQueryWorld = em.World;
        }
        var healLines = new List<(string, string)>();
        // When live effects already fill all eight rows, the healer scan is skipped entirely.
        if (rows < effectRows.Length)
            using (var healers = healerQuery.ToEntityArray(Allocator.Temp))
            {
                // The healer's rate is scaled by this unit's healing factor, and 1 is used when it
                // has no UnitDefense. Example: 10/s at factor 0.5 shows "+5/s".
                float rating = em.HasComponent<UnitDefense>(unit) ? em.GetComponentData<UnitDefense>(unit).HealingFactor.ToFloat() : 1f;
                for (int h = 0; h < healers.Length; h++)
                {
                    var targets = em.GetBuffer<HealBeamTarget>(healers[h], true);
                    bool mine = false;
                    for (int i = 0; i < targets.Length; i++)
                        if (targets[i].Target == unit) { mine = true; break; }
                    if (!mine) continue;
                    var hb = em.GetComponentData<HealBeam>(healers[h]);
                    // Only a beam that heals shields and not health is named "Shield heal"; every
                    // other beam is named "Healing".
                    string rank = hb.HealsShields && !hb.HealsHealth ? "Shield heal" : "Healing";
                    healLines.Add((rank, "+" + N(hb.RatePerSecond.ToFloat() * rating) + "/s"));
                }
            }
        // Example: 5 live effects and 4 healers cap at 8, so heal lines past the third are dropped
        // and no lifetime row fits.
        rows = Mathf.Min(rows + healLines.Count, effectRows.Length);
        // Last, how long a timed unit has left to live.
        bool hasOddment = em.HasComponent<Lifetime>(unit) && rows < effectRows.Length;
        float oddment = hasOddment
            ? Mathf.Max(0f, em.GetComponentData<Lifetime>(unit).Remaining.ToFloat()) : 0f;
        // Example: 5 live effects, 2 healers and a Lifetime give 8 rows: indices 0 to 4 live, 5
        // and 6 heal, 7 lifetime.
        if (hasOddment) rows++;

        effectsBox.style.display = DisplayStyle.Flex;
        // The empty label shows only when no row of any group is in use.
        noEffectsLabel.style.display = rows > 0 ? DisplayStyle.None : DisplayStyle.Flex;

        for (int i = 0; i < effectRows.Length; i++)
        {
            var r = effectRows[i];
            // Rows past the count in use are hidden, not removed, so they can be filled again next
            // update.
            if (i >= rows) { r.Root.style.display = DisplayStyle.None; continue; }

            string nm, str, kind, timeText;
            CardStatusIcon.Kind icon;
            // Indices below n map through shownFx; the last index is the lifetime row when there
            // is one; the rest are heal lines at i - n.
            if (i < n)
            {
                var e = fx[shownFx[i]];
                Describe(e.Type, e.Magnitude.ToFloat(), out nm, out str, out kind, out icon);
                timeText = $"{e.TimeRemaining.ToFloat():0.0}s";
            }
            else if (hasOddment && i == rows - 1)
            {
                nm = "Lifetime"; str = ""; kind = "ctl"; icon = CardStatusIcon.Kind.Stopwatch;
                timeText = $"{oddment:0.0}s";
            }
            else
            {
                // Heal rows have no countdown, so their time reads "live".
                var (hn, hs) = healLines[i - n];
                nm = hn; str = hs;
                icon = hn == "Shield heal" ? CardStatusIcon.Kind.ShieldRegen : CardStatusIcon.Kind.HealthRegen;
                kind = "good"; timeText = "live";
            }

            r.Root.style.display = DisplayStyle.Flex;
            // Rebuild the icon only when the kind changes.
            if (r.IconKind != icon)
            {
                // The icon is drawn with a transparent tint, so the row's kind classes set its
                // look.
                r.IconHolder.Clear();
                r.IconHolder.Add(new CardStatusIcon(icon, true, 16f, new Color(0, 0, 0, 0)));
                r.IconKind = icon;
            }
            r.Name.text = nm;
            r.Strength.text = str;
            r.Time.text = timeText;
            // The three kind classes are toggled together, so exactly one matches each row's kind.
            r.Root.EnableInClassList("unit-fx-bad", kind == "bad");
            r.Root.EnableInClassList("unit-fx-ctl", kind == "ctl");
            r.Root.EnableInClassList("unit-fx-good", kind == "good");
        }
    }

    /// <summary>
    /// Maps an effect type and its magnitude to a row name, strength text, kind class and icon.
    /// Signed types pick their name and kind by sign: for example, MoveSpeedPct -0.3 gives
    /// "Slowed", "-30%", "ctl".
    /// </summary>
    static void Describe(StatusEffectType type, float m, out string name, out string strength, out string kind,
        out CardStatusIcon.Kind icon)
    {
        strength = "";
        switch (type)
        {
            case StatusEffectType.DamageOverTime: name = "Burning"; strength = "-" + N(m) + "/s"; kind = "bad"; icon = CardStatusIcon.Kind.Burn; break;
            case StatusEffectType.Poison: name = "Poison"; strength = "-" + N(m) + "/s"; kind = "bad"; icon = CardStatusIcon.Kind.Poison; break;
            case StatusEffectType.Bleed: name = "Bleeding"; strength = "-" + N(m) + "/s"; kind = "bad"; icon = CardStatusIcon.Kind.Health; break;
            case StatusEffectType.Static: name = "Static"; strength = "-" + N(m) + "/s"; kind = "bad"; icon = CardStatusIcon.Kind.Chain; break;
            case StatusEffectType.Derez: name = "Derez"; strength = "-" + N(m) + "/s"; kind = "bad"; icon = CardStatusIcon.Kind.Derez; break;
            case StatusEffectType.DamageDealtPct:
                name = m < 0 ? "Weakened" : "Empowered"; strength = Pct(m); kind = m < 0 ? "bad" : "good"; icon = CardStatusIcon.Kind.StatDamage; break;
            case StatusEffectType.AttackSpeedPct:
                name = m < 0 ? "Slow attacks" : "Haste"; strength = Pct(m); kind = m < 0 ? "ctl" : "good"; icon = CardStatusIcon.Kind.Stopwatch; break;
            case StatusEffectType.HealthRegenAdd:
                name = "Regenerating"; strength = "+" + N(m) + "/s"; kind = "good"; icon = CardStatusIcon.Kind.HealthRegen; break;
            case StatusEffectType.Mending:
                name = "Mending"; strength = "+" + N(m) + "/s"; kind = "good"; icon = CardStatusIcon.Kind.HealthRegen; break;
            case StatusEffectType.RangePct:
                name = m < 0 ? "Range down" : "Range up"; strength = Pct(m); kind = m < 0 ? "bad" : "good"; icon = CardStatusIcon.Kind.StatRange; break;
            case StatusEffectType.Detection: name = "Detecting"; kind = "good"; icon = CardStatusIcon.Kind.Detector; break;
            case StatusEffectType.ArmorAdd:
                name = m < 0 ? "Armor shred" : "Armored"; strength = (m >= 0 ? "+" : "") + N(m); kind = m < 0 ? "bad" : "good"; icon = CardStatusIcon.Kind.Armor; break;
            case StatusEffectType.Rooted: name = "Rooted"; kind = "ctl"; icon = CardStatusIcon.Kind.Root; break;
            case StatusEffectType.MoveSpeedPct:
                name = m < 0 ? "Slowed" : "Hasted"; strength = Pct(m); kind = m < 0 ? "ctl" : "good"; icon = CardStatusIcon.Kind.MoveSpeed; break;
            case StatusEffectType.Disarmed: name = "Disarmed"; kind = "ctl"; icon = CardStatusIcon.Kind.Disarmed; break;
            case StatusEffectType.Seeded: name = "Seeded"; kind = "bad"; icon = CardStatusIcon.Kind.Seed; break;
            case StatusEffectType.Marked: name = "Marked"; strength = N(m); kind = "bad"; icon = CardStatusIcon.Kind.Mark; break;
            // Types without a case show their enum name, with the ctl kind and an arrow icon.
            default: name = type.ToString(); kind = "ctl"; icon = CardStatusIcon.Kind.Arrow; break;
        }
    }

    // "(difference + base)", the difference coloured green or red.
    static string Breakdown(float live, float baseValue)
    {
        // Differences under 0.005 read "+0". Example: live 12 against base 10 gives "(+2 + 10)",
        // and live 8 gives "(-2 + 10)", with the difference coloured by sign.
        float diff = live - baseValue;
        string part = Mathf.Abs(diff) < 0.005f ? "+0"
            : diff > 0 ? "<color=#7ed957>+" + N(diff) + "</color>"
            : "<color=#ff8a8a>-" + N(-diff) + "</color>";
        return "<color=#8fa3b8>(</color>" + part + "<color=#8fa3b8> + " + N(baseValue) + ")</color>";
    }

    /// <summary>
    /// Returns an empty string when the values agree within 0.005, else the breakdown with a
    /// leading space.
    /// </summary>
    static string BreakdownIfChanged(float live, float baseValue)
        => Mathf.Abs(live - baseValue) < 0.005f ? "" : " " + Breakdown(live, baseValue);

    // Rate plus the delay until it starts, as an inline symbol run; rebuilt only when the
    // text changes.
    static void SetRegen(VisualElement box, fp rate, fp delay, bool shield)
    {
        // A zero or negative rate gives an empty key. Otherwise the key is a symbol token chosen
        // by the shield flag, the rate, and a delay token followed by the delay seconds.
        string key = rate.Raw > 0 ? (shield ? "{sr}" : "{hr}") + N(rate.ToFloat()) + "/s {dl}" + N(delay.ToFloat()) : "";
        // The last key lives in the box's userData, so an unchanged rate and delay skip the
        // rebuild.
        if ((string)box.userData == key) return;
        box.userData = key;
        box.Clear();
        if (key.Length > 0)
            box.Add(CardStatusIcon.Inline(key, "unit-card-value", 14f,
                new Color(0.06f, 0.11f, 0.18f, 1f), false, null, 0f));
    }

    // Same effective weapon twice: every stat and the name match.
    static bool SameWeapon(AttackProfile a, AttackProfile b)
        => a.Damage.Raw == b.Damage.Raw && a.HitCount == b.HitCount && a.Cooldown.Raw == b.Cooldown.Raw
        && a.Range.Raw == b.Range.Raw && a.Shape == b.Shape && a.AoeRadius.Raw == b.AoeRadius.Raw
        && a.BounceCount == b.BounceCount && a.Path == b.Path
        && a.Bonuses.Tag1 == b.Bonuses.Tag1 && a.Bonuses.Tag2 == b.Bonuses.Tag2 && a.Name.Equals(b.Name);

    /// <summary>
    /// Takes a fraction: -0.25 gives "-25%" and 0.1 gives "+10%"; zero shows as "+0%".
    /// </summary>
    static string Pct(float fraction) => (fraction >= 0f ? "+" : "") + N(fraction * 100f) + "%";

    // ---- What is happening right now ---------------------------------------

    void UpdateNow(EntityManager em, Entity unit, DynamicBuffer<UnitCatalogEntry> catalog, bool haveCatalog,
                   DynamicBuffer<ActiveStatusEffect> fx, bool hasEffects)
    {
        // Mounted units hide the single-target, using and next-shot rows and show per-mount rows;
        // other units do the opposite.
        bool mounted = em.HasBuffer<WeaponMount>(unit);
        // "Target" is the unit's single lock; a unit with mounts shows one row per gun instead.
        ((VisualElement)targetValue.parent).style.display = mounted ? DisplayStyle.None : DisplayStyle.Flex;
        if (mounted)
        {
            usingRow.style.display = DisplayStyle.None;
            ((VisualElement)nextShotValue.parent).style.display = DisplayStyle.None;
            FillMountsNow(em, em.GetBuffer<WeaponMount>(unit, true), catalog, haveCatalog);
            return;
        }
        // Mount rows left from a previously selected mounted unit are hidden here.
        for (int i = 0; i < mountNowValues.Length; i++) ((VisualElement)mountNowValues[i].parent).style.display = DisplayStyle.None;
        string target = "none";
        bool locked = false;
        bool targetAir = false;
        float cooldownRemaining = 0f;
        if (em.HasComponent<CombatState>(unit))
        {
            var combat = em.GetComponentData<CombatState>(unit);
            cooldownRemaining = combat.CooldownRemaining.ToFloat();
            // A target that no longer exists counts as no lock, so the row reads "none" and the
            // using row hides.
            if (combat.Target != Entity.Null && em.Exists(combat.Target))
            {
                locked = true;
                // The suffix follows CombatState.InAttackRange: in range, or still closing in.
                target = NameOf(em, combat.Target, catalog, haveCatalog) + (combat.InAttackRange ? " (in range)" : " (closing in)");
                targetAir = em.HasComponent<UnitFlight>(combat.Target) && em.GetComponentData<UnitFlight>(combat.Target).IsFlying;
            }
        }
        targetValue.text = target;
        usingRow.style.display = locked ? DisplayStyle.Flex : DisplayStyle.None;
        // Picks the weapon by whether the target is flying; with no lock the row is hidden, so its
        // text does not matter.
        usingValue.text = targetAir ? "Air weapon" : "Ground weapon";
        ((VisualElement)nextShotValue.parent).style.display = em.HasComponent<UnitAttackStats>(unit) ? DisplayStyle.Flex : DisplayStyle.None;
        // Below 0.05 s left, the shot counts as ready rather than showing "0.0s".
        nextShotValue.text = cooldownRemaining > 0.05f ? $"{cooldownRemaining:0.0}s" : "ready";
    }

    // Objectives are named as bases; other units by their catalog name.
    static string NameOf(EntityManager em, Entity other,
                         DynamicBuffer<UnitCatalogEntry> catalog, bool haveCatalog)
    {
        // Objectives are named by base kind before any catalog lookup; a unit the catalog cannot
        // name falls back to "Unit".
        if (em.HasComponent<Objective>(other))
            return em.GetComponentData<Objective>(other).IsMainBase ? "Main base" : "Mini-base";
        if (haveCatalog && em.HasComponent<UnitTypeId>(other))
        {
            byte type = em.GetComponentData<UnitTypeId>(other).Value;
            if (type < catalog.Length) return catalog[type].DisplayName.ToString();
        }
        return "Unit";
    }
}
