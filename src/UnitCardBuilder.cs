/*
 * Builds the text for unit and upgrade hover cards from two sources. One is catalogue definitions,
 * with string types, whole-number percents and floats. The other is baked runtime data, with
 * enums, fractional percents and values read through ToFloat and Raw. ForUnit collects icon flags
 * from StatusOf, stat rows, one or two attack lines from MakeAttack with their chips, the hit
 * specials and the unit specials. ForUpgrade runs BuildUpgrade, which fills an UpgradeText with
 * terse {token} lines and plain phrases joined into one sentence. Each catalogue/baked pair of
 * helpers converts its input into a shared shape (WeaponMods arguments, WeaponFacts, AbilityFacts)
 * so both feed one formatter, and Symbolize separately rewrites plain wording into tokens through
 * an ordered regex table; no mutable state is shared between calls.
 */
using System.Collections.Generic;
using System.Globalization;
using System.Text.RegularExpressions;
using Unity.Mathematics;
using UnityEngine;

// Unit and upgrade descriptions for the game's own hover card. Three renderings of one set of rules:
//   ForUnit / ForUpgrade   the structured HoverCard.Content card
//   Describe... / Plain... plain sentences
//   Short...               terse lines written with {token} symbols
public static class UnitCardBuilder
{
    // Durations at or under this are left out of the terse lines
    private const float RefreshWindow = 0.5f;

    // Colour markers for labels that act on allies or on enemies, and the marker that closes them
    private const string AllyOn = "{#8FD16A}";
    private const string FoeOn = "{#FF8A80}";
    /// <summary>
    /// Pre puts this right after a coloured label's colon, so only the label is coloured and the
    /// value after it is not.
    /// </summary>
    private const string ColorOff = "{/}";

    /// <summary>
    /// The invariant culture keeps "." as the decimal separator whatever the player's locale, which
    /// the [\d.]+ patterns in Symbolize's rules depend on.
    /// </summary>
    private static readonly CultureInfo Inv = CultureInfo.InvariantCulture;

    // A number with at most two decimals, in the invariant culture
    private static string N(float v)
    {
        // Trailing zeros are dropped and at most two decimals kept: 3 prints "3", 0.5 prints
        // "0.5", 1.256 prints "1.26".
        return v.ToString("0.##", Inv);
    }

    // "+" for non-negative, or the "-" the value already carries when it is negative
    private static string Signed(float v)
    {
        // Zero counts as non-negative, so it prints "+0"; 3 prints "+3" and -2.5 prints "-2.5".
        return (v >= 0f ? "+" : "") + N(v);
    }

    // A bonus or penalty as a percentage with its sign: 0.25 reads "+25%" and -0.3 "-30%"
    private static string SignedPct(float fraction)
    {
        return Signed(fraction * 100f) + "%";
    }

    // "; once it lands, its next N attacks deal x K" for an ability that carries an impact bonus, or nothing for one that does not
    private static string ImpactText(UnitAbility a)
    {
        // A count of zero or less yields an empty string, so callers can append the result
        // unconditionally. Example: 3 attacks at 1.5 read "; once it lands, its next 3 attacks
        // deal x1.5 damage", and a count of 1 reads "attack" in the singular.
        if (a.ImpactAttacks <= 0)
        {
            return "";
        }
        return string.Format("; once it lands, its next {0} attack{1} deal x{2} damage",
            a.ImpactAttacks, a.ImpactAttacks == 1 ? "" : "s", N(a.ImpactMult.ToFloat()));
    }

    // The same line, read off an unbaked catalogue ability
    private static string ImpactTextDef(AbilityDef a)
    {
        if (a.impactAttacks <= 0)
        {
            return "";
        }
        return string.Format("; once it lands, its next {0} attack{1} deal x{2} damage",
            a.impactAttacks, a.impactAttacks == 1 ? "" : "s", N(a.impactMult));
    }

    // Whether any upgrade on a unit's own list satisfies the test
    private static bool AnyUpgrade(UnitDefinition def, System.Func<UpgradeDef, bool> test)
    {
        // A unit with no upgrade list has nothing to offer, so every "available" flag stays off.
        if (def.upgrades == null)
        {
            return false;
        }
        // Null entries are skipped, and the scan stops at the first upgrade that passes the test.
        foreach (UpgradeDef u in def.upgrades)
        {
            if (u != null && test(u))
            {
                return true;
            }
        }
        return false;
    }

    // Whether a catalogue status-effect list contains a Detection effect, ignoring case
    private static bool HasDetectionEffect(StatusEffectDef[] effects)
    {
        if (effects == null)
        {
            return false;
        }
        foreach (StatusEffectDef e in effects)
        {
            if (e != null && string.Equals(e.type, "Detection", System.StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }
        }
        return false;
    }

    // Whether the unit reveals cloaked units: the unit's own sense field, or a Detection effect in its aura,
    // taken from the live preview when one is passed and from the catalogue when not.
    private static bool IsDetector(UnitDefinition def, UnitPreview preview)
    {
        // With a preview, the live state alone decides; the catalogue defense and aura are not
        // consulted at all.
        if (preview != null)
        {
            if (preview.Ov.Defense.CanDetect)
            {
                return true;
            }
            // An aura application carries two effect slots, and Detection in either one makes the
            // unit a detector.
            StatusEffectApplication aura = preview.Ov.Aura.Effect;
            return aura.Type1 == StatusEffectType.Detection || aura.Type2 == StatusEffectType.Detection;
        }
        if (def.defense.canDetect)
        {
            return true;
        }
        // Catalogue effect types are strings, matched case-insensitively, as in
        // HasDetectionEffect.
        if (def.aura != null && def.aura.effects != null)
        {
            foreach (StatusEffectDef e in def.aura.effects)
            {
                if (e != null && string.Equals(e.type, "Detection", System.StringComparison.OrdinalIgnoreCase))
                {
                    return true;
                }
            }
        }
        return false;
    }

    // The flags HoverCard paints a unit's status icon set from
    public struct UnitStatus
    {
        public bool Flying;
        public bool Cloaked;
        public bool Detector;
        public bool CloakAvailable;
        public bool DetectorAvailable;
        /// <summary>
        /// StatusOf never sets AirFirst and GroundFirst together.
        /// </summary>
        public bool AirFirst;
        public bool GroundFirst;
        public bool Marks;
        public bool Pops;
        public bool MarkAvailable;
        public bool PopAvailable;
    }

    // Every icon a unit's card can show, derived one way for all of them. With a preview the live flags win,
    // so an upgrade already bought shows where the base unit does not have it (a unit bought with cloak
    // upgraded shows CLOAK, not "CLOAK available").
    public static UnitStatus StatusOf(UnitDefinition def, UnitPreview preview = null)
    {
        // Flight and targeting preference always come from the catalogue; cloak, detection,
        // marking and popping take the live value when a preview is passed.
        UnitStatus s = new UnitStatus();
        s.Flying = def.flight.isFlying;
        s.AirFirst = def.attack != null && def.attack.airFirstInRange;
        // Ground-first is raised only when air-first is off, so an attack block that sets both
        // shows only air-first.
        s.GroundFirst = def.attack != null && !s.AirFirst && def.attack.groundFirstInRange;
        s.Cloaked = preview != null ? preview.Ov.Defense.IsCloaked : def.defense.isCloaked;
        s.Detector = IsDetector(def, preview);
        // An "available" flag is raised only when the unit lacks the trait and at least one of its
        // own upgrades grants it, so a card never shows both the trait and its "available" form.
        s.CloakAvailable = !s.Cloaked && AnyUpgrade(def, u => u.cloaked);
        s.DetectorAvailable = !s.Detector && AnyUpgrade(def, u => u.grantsDetection || HasDetectionEffect(u.auraEffects));
        // The unit marks when its mark damage is positive, read from the live mark on the preview
        // path and from the catalogue otherwise.
        s.Marks = preview != null ? preview.Ov.Mark.Damage.Raw > 0 : def.mark != null && def.mark.damage > 0f;
        s.Pops = preview != null ? preview.Ov.PopsMarks : def.popsMarks;
        s.MarkAvailable = !s.Marks && AnyUpgrade(def, u => u.grantsMark != null && u.grantsMark.damage > 0f);
        s.PopAvailable = !s.Pops && AnyUpgrade(def, u => u.grantsPopping);
        return s;
    }

    // The card as HoverCard renders it: the title with its cost, the type line, a stats section, the attack
    // grid and the special lines.
    public static HoverCard.Content ForUnit(UnitDefinition def, UnitPreview preview = null)
    {
        // A cost of zero or less leaves Cost null so no cost is shown; the type line reads, for
        // example, "Storm Riders  ·  Tier 2", with the race id title-cased by RaceName.
        HoverCard.Content card = new HoverCard.Content
        {
            Title = def.displayName,
            Cost = def.cost > 0f ? N(def.cost) : null,
            TypeLine = string.Format("{0}  ·  Tier {1}", RaceName(def.race), def.tier),
            Text = string.IsNullOrEmpty(def.role) ? null : def.role
        };
        // Every icon flag is taken from one StatusOf result, so the card agrees with any other
        // caller of StatusOf.
        UnitStatus status = StatusOf(def, preview);
        card.Flying = status.Flying;
        card.IsCloaked = status.Cloaked;
        card.IsDetector = status.Detector;
        card.CloakAvailable = status.CloakAvailable;
        card.DetectorAvailable = status.DetectorAvailable;
        card.AirFirst = status.AirFirst;
        card.GroundFirst = status.GroundFirst;
        card.Marks = status.Marks;
        card.Pops = status.Pops;
        card.MarkAvailable = status.MarkAvailable;
        card.PopAvailable = status.PopAvailable;
        HoverCard.Section stats = new HoverCard.Section();
        if (preview != null)
        {
            // the preview's live values: current health and shields, armor and movement with their upgrades applied
            UnitHealth h = preview.Ov.Health;
            stats.Rows.Add(new HoverCard.Row(CardStatusIcon.Kind.Health, WithRegen(h.Max.ToFloat(), h.HealthRegenRate.ToFloat(), h.HealthRegenDelay.ToFloat())));
            // The empty-shield icon marks a unit that starts with no shields but can hold some.
            // The start value is read from the catalogue even on the preview path, while the
            // maximum comes from the live pool.
            stats.Rows.Add(new HoverCard.Row(def.health.startShields == 0f && h.ShieldMax.Raw > 0 ? CardStatusIcon.Kind.ShieldEmpty : CardStatusIcon.Kind.Shield,
                WithRegen(h.ShieldMax.ToFloat(), h.ShieldRegenRate.ToFloat(), h.ShieldRegenDelay.ToFloat(), shield: true)));
            stats.Rows.Add(ArmorAndSpeedRow(preview.Ov.Defense.Armor.ToFloat(), preview.Ov.Movement.Value));
        }
        else
        {
            stats.Rows.Add(new HoverCard.Row(CardStatusIcon.Kind.Health, WithRegen(def.health.max, def.health.healthRegenRate, def.health.healthRegenDelay)));
            stats.Rows.Add(new HoverCard.Row(def.health.startShields == 0f && def.health.maxShields > 0f ? CardStatusIcon.Kind.ShieldEmpty : CardStatusIcon.Kind.Shield,
                WithRegen(def.health.maxShields, def.health.shieldRegenRate, def.health.shieldRegenDelay, shield: true)));
            stats.Rows.Add(ArmorAndSpeedRow(def.defense.armor, def.movement.speed));
        }
        // Tags are joined with ", " in catalogue order; a missing or empty list reads "None".
        stats.Rows.Add(new HoverCard.Row("Tags", def.tags != null && def.tags.Length > 0 ? string.Join(", ", def.tags) : "None"));
        card.Sections.Add(stats);

        // A slot that cannot attack becomes null. def.attack.ground and def.attack.air are read
        // here without null checks, so any definition passed to ForUnit needs both.
        AttackProfileDef ground = def.attack.ground.canAttack ? def.attack.ground : null;
        AttackProfileDef air = def.attack.air.canAttack ? def.attack.air : null;
        bool melee = HasTag(def, "Melee");
        bool ranged = HasTag(def, "Ranged");
        // Built once and handed to every attack line, so the same hit specials appear under Ground
        // and Air alike. The card's own Specials list is filled separately, by AddUnitSpecials.
        List<HoverCard.SpecialLine> specials = HitSpecials(def, preview);

        if (preview != null)
        {
            // On the preview path the live slots decide which attack lines appear; the catalogue
            // shape is still passed alongside each live profile.
            AttackProfile pG = preview.Attack.Ground;
            AttackProfile pA = preview.Attack.Air;
            if (!pG.CanAttack && !pA.CanAttack)
            {
                card.Attacks.Add(new HoverCard.AttackLine { Target = "Attack", Note = "cannot attack" });
            }
            else if (pG.CanAttack && pA.CanAttack && SameProfile(pG, pA))
            {
                // Identical live weapons, as SameProfile judges them, collapse into one line
                // labelled for both; the ground profile's values stand for the pair.
                card.Attacks.Add(MakeAttack("Ground\n+ Air", pG, def.attack.ground.shape, melee, ranged, specials));
            }
            else
            {
                // Otherwise each slot gets its own line, with a "cannot attack" note for whichever
                // slot is off, so the grid always shows a Ground row and an Air row.
                card.Attacks.Add(pG.CanAttack ? MakeAttack("Ground", pG, def.attack.ground.shape, melee, ranged, specials)
                                              : new HoverCard.AttackLine { Target = "Ground", Note = "cannot attack" });
                card.Attacks.Add(pA.CanAttack ? MakeAttack("Air", pA, def.attack.air.shape, melee, ranged, specials)
                                              : new HoverCard.AttackLine { Target = "Air", Note = "cannot attack" });
            }
            // Only the preview path sets this footer, since only there do the figures include
            // owned upgrades.
            card.Footer = "Includes the upgrades you own";
        }
        else if (ground == null && air == null)
        {
            // With neither catalogue weapon able to attack, a single note replaces the whole grid.
            card.Attacks.Add(new HoverCard.AttackLine { Target = "Attack", Note = "cannot attack" });
        }
        else if (ground != null && air != null && SameAttack(ground, air))
        {
            // Catalogue weapons are merged by SameAttack, which compares damage, hits, cooldown,
            // range and shape type.
            card.Attacks.Add(MakeAttack("Ground\n+ Air", ground, melee, ranged, specials));
        }
        else
        {
            card.Attacks.Add(ground != null ? MakeAttack("Ground", ground, melee, ranged, specials)
                                            : new HoverCard.AttackLine { Target = "Ground", Note = "cannot attack" });
            card.Attacks.Add(air != null ? MakeAttack("Air", air, melee, ranged, specials)
                                         : new HoverCard.AttackLine { Target = "Air", Note = "cannot attack" });
        }

        // Unit specials go into the card's Specials list after the attack grid is complete.
        AddUnitSpecials(card, def, preview);
        return card;
    }

    private static HoverCard.AttackLine MakeAttack(string target, AttackProfile a, ShapeDef jsonShape, bool melee, bool ranged, List<HoverCard.SpecialLine> hitEffects)
    {
        // DPS assumes a full damage ramp and the best set of bonus tags the attack can earn at once
        float range = a.Range.ToFloat();
        // Cooldown is floored at 0.01 s so the DPS division can never divide by zero; hits is at
        // least 1 so a zero hit count still counts as one.
        float cd = Mathf.Max(0.01f, a.Cooldown.ToFloat());
        int hits = Mathf.Max(1, a.HitCount);
        float damage = a.Damage.ToFloat();
        // rampedBy is the damage factor at a full focus ramp: a cap of 0.5 gives 1.5. A ramp needs
        // both a positive rate and a positive cap; otherwise the factor stays 1.
        float rampedBy = a.FocusRampPerSecond.Raw > 0 && a.FocusRampMax.Raw > 0 ? 1f + a.FocusRampMax.ToFloat() : 1f;
        // Tags decide the range label when exactly one of Melee and Ranged is present. With both
        // or neither, a range of 2.5 or less reads "melee" and anything longer reads "ranged".
        string kind = (melee && !ranged) ? "melee" : (ranged && !melee) ? "ranged" : (range <= 2.5f ? "melee" : "ranged");
        List<string> bonus = new List<string>();
        // A bonus slot is listed only when it names a tag and its extra is non-zero, for example
        // "+3 Heavy".
        if (a.Bonuses.Tag1 != UnitTag.None && a.Bonuses.Extra1.Raw != 0)
        {
            bonus.Add(string.Format("{0} {1}", Signed(a.Bonuses.Extra1.ToFloat()), a.Bonuses.Tag1));
        }
        if (a.Bonuses.Tag2 != UnitTag.None && a.Bonuses.Extra2.Raw != 0)
        {
            bonus.Add(string.Format("{0} {1}", Signed(a.Bonuses.Extra2.ToFloat()), a.Bonuses.Tag2));
        }
        // DPS = (damage × rampedBy + best-case bonus) × hits ÷ cooldown. With damage 10, a full
        // ramp of 1.5, a best bonus of 3, 2 hits and a cooldown of 1.5, this gives (15 + 3) × 2 ÷
        // 1.5 = 24, shown as "24/s". The bonus is added after the ramp and is not scaled by it.
        // DpsBest marks the figure whenever it assumes a ramp or a bonus.
        return new HoverCard.AttackLine
        {
            Target = target,
            Damage = N(damage),
            Hits = hits.ToString(),
            Dps = N((damage * rampedBy + BestCaseBonus(a)) * hits / cd) + "/s",
            DpsBest = BestCaseBonus(a) > 0f || rampedBy > 1f,
            Speed = N(cd) + "s",
            Range = N(range),
            RangeNote = kind,
            Bonus = bonus.Count > 0 ? string.Join(", ", bonus) : null,
            RampNote = RampNote(a.FocusRampPerSecond.ToFloat(), a.FocusRampMax.ToFloat(), damage, hits, cd),
            Chips = ChipsOf(a),
            Specials = hitEffects != null && hitEffects.Count > 0 ? hitEffects : null
        };
    }

    // Turns a plain description line into its {token} form; lines already written in the token form pass through.
    public static string Symbolize(string line)
    {
        // A null or empty line is returned exactly as given.
        if (string.IsNullOrEmpty(line))
        {
            return line;
        }
        // Lines that start with a label Pre or ShortCompare produces, optionally behind a colour
        // marker, match NewFormatLine and are returned untouched.
        if (NewFormatLine.IsMatch(line))
        {
            return line;
        }
        // The copy rule runs before the table and maps each side on its own: "Air attack becomes a
        // copy of the ground attack" turns into "{ai} becomes a copy of the {gr} attack".
        line = CopyAttackRule.Replace(line, m =>
            "{" + (m.Groups[1].Value == "Ground" ? "gr" : "ai") + "} becomes a copy of the {" + (m.Groups[2].Value == "ground" ? "gr" : "ai") + "} attack");
        // Each rule rewrites the output of the one before, so order matters. Line-start labels
        // come first, then specific phrases such as "more damage per hit" or "% attack range",
        // ahead of the general "damage" and "range" patterns that would otherwise take their
        // numbers.
        foreach ((Regex pattern, string symbol) in SymbolRules)
        {
            // Later rules avoid numbers that are already tokenised. The final "within" rule's
            // lookahead refuses a number followed by a digit, a dot or "{", so "within 12{du}"
            // left by the seconds rule is not matched again as "within 1".
            line = pattern.Replace(line, symbol);
        }
        // Worked trace: "Ground attack: Cannon (12 x2 damage, range 6, every 1.2s)" becomes "{gr}
        // Cannon (12 x2 damage, ..." after the label rule. The damage rule then gives "(12
        // x2{dm}", and the range-and-every rule gives ", 6{rg}, 1.2{sw})", ending as "{gr} Cannon
        // (12 x2{dm}, 6{rg}, 1.2{sw})".
        return line;
    }

    // Plain wording -> {token} symbols, applied in order; the line-start rules come first
    private static readonly (Regex pattern, string symbol)[] SymbolRules =
    {
        (new Regex(@"^Max health "), "{hp} "),
        (new Regex(@"^Max shields "), "{sh} "),
        (new Regex(@"^Armor "), "{ar} "),
        (new Regex(@"^Move speed "), "{mv} "),
        (new Regex(@"^Shield regen "), "{sr} "),
        (new Regex(@"^Health regen "), "{hr} "),
        (new Regex(@"^Shields regenerate"), "{sr} regenerate"),
        (new Regex(@"^Health regenerates"), "{hr} regenerates"),
        (new Regex(@"^Ground attack is replaced by "), "{gr} is replaced by "),
        (new Regex(@"^Air attack is replaced by "), "{ai} is replaced by "),
        (new Regex(@"^Adds a ground attack: "), "{gr} Adds: "),
        (new Regex(@"^Adds an air attack: "), "{ai} Adds: "),
        (new Regex(@"^Ground attack: "), "{gr} "),
        (new Regex(@"^Air attack: "), "{ai} "),
        (new Regex(@"^Attacks: "), "{gr}{ai} "),
        (new Regex(@"^Mark detonation damage "), "{mk}{pp} damage "),
        (new Regex(@"^Its hits mark enemies"), "{mk} Its hits mark enemies"),
        (new Regex(@"^Its hits detonate Eldarian marks"), "{pp} Its hits detonate Eldarian marks"),
        (new Regex(@"^Sets up in "), "{du} Sets up in "),
        (new Regex(@"^Ability cooldown "), "{cd} Ability cooldown "),
        (new Regex(@"^Heals (\d+) (ally|allies) at ([\d.]+)/s"), "Heals $1 $2 at $3{hr}/s"),
        (new Regex(@"^(Allies|Enemies) within ([\d.]+): "), "$1 within $2{rg} get "),
        (new Regex(@"\((\d[\d.]*)( x\d+)? damage"), "($1$2{dm}"),
        (new Regex(@", splash radius ([\d.]+) \[([FDS])\] \([^)]*\)"), ", $1{spl}{f$2}"),
        (new Regex(@", range ([\d.]+), every ([\d.]+)s\)"), ", $1{rg}, $2{sw})"),
        (new Regex(@"([\d.]+) more damage per hit"), "+$1{dm}"),
        (new Regex(@"([\d.]+) less damage per hit"), "-$1{dm}"),
        (new Regex(@"splash radius ([\d.]+) larger"), "+$1{spl}"),
        (new Regex(@"splash radius ([\d.]+) smaller"), "-$1{spl}"),
        (new Regex(@"range ([\d.]+) longer"), "+$1{rg}"),
        (new Regex(@"range ([\d.]+) shorter"), "-$1{rg}"),
        (new Regex(@"(\d+) hit\(s\) per attack instead of (\d+)"), "$1{hi} instead of $2{hi}"),
        (new Regex(@"fires every ([\d.]+)s instead of ([\d.]+)s"), "$1{sw} instead of $2{sw}"),
        (new Regex(@"falloff \[([FDS])\] becomes \[([FDS])\] \([^)]*\)"), "falloff {f$1} becomes {f$2}"),
        (new Regex(@"([+-][\d.]+) damage\b(?! to shields)"), "$1{dm}"),
        (new Regex(@"([+-]\d+) hit\(s\) per attack"), "$1{hi}"),
        (new Regex(@"([+-][\d.]+%) attack range"), "$1{rg}"),
        (new Regex(@"([+-][\d.]+%?) range\b"), "$1{rg}"),
        (new Regex(@"([+-][\d.]+) blast radius"), "$1{spl}"),
        (new Regex(@"([+-][\d.]+) beam width"), "$1{bm}"),
        (new Regex(@"([+-]\d+) bounce\(s\)"), "$1{ch}"),
        (new Regex(@"becomes a blast, radius ([\d.]+) \[F\]"), "becomes a $1{spl}{fF}"),
        (new Regex(@"\bburning ([\d.]+)/s", RegexOptions.IgnoreCase), "$1{bn}/s"),
        (new Regex(@"\bpoison ([\d.]+)/s", RegexOptions.IgnoreCase), "$1{ps}/s"),
        (new Regex(@"\bderez ([\d.]+)/s", RegexOptions.IgnoreCase), "$1{dz}/s"),
        (new Regex(@"([+-][\d.]+%) damage dealt"), "$1{dm}"),
        (new Regex(@"([+-][\d.]+) armor\b"), "$1{ar}"),
        (new Regex(@"([+-][\d.]+%) move speed"), "$1{mv}"),
        (new Regex(@"([+-][\d.]+) health regen/s"), "$1{hr}/s"),
        (new Regex(@"\bfor ([\d.]+) ?s\b"), "for $1{du}"),
        (new Regex(@"\bwithin ([\d.]+) ?s\b"), "within $1{du}"),
        (new Regex(@"\(([\d.]+) ?s\)"), "($1{cd})"),
        (new Regex(@"\b([Ee]very) ([\d.]+) ?s\b"), "$1 $2{cd}"),
        (new Regex(@"\bcooldown ([\d.]+) ?s\b"), "$1{cd}"),
        (new Regex(@"\bwithin ([\d.]+)(?![\d.{])"), "within $1{rg}"),
    };

    /// <summary>
    /// Captures the slot that changes (Ground or Air, capitalised at line start) and the slot it
    /// copies (lower case).
    /// </summary>
    private static readonly Regex CopyAttackRule = new Regex(@"^(Ground|Air) attack becomes a copy of the (ground|air) attack");

    /// <summary>
    /// Matches the prefixes of lines that are already terse: an optional six-hex-digit colour
    /// marker, then a label word used with Pre, or the "vs " of a comparison line. The \b after the
    /// label keeps "Heals 2 allies ..." and "Adds a ground attack: ..." out, so those still reach
    /// their rules.
    /// </summary>
    private static readonly Regex NewFormatLine = new Regex("^(\\{#[0-9A-Fa-f]{6}\\})?((Self|Aura|Target|Attacker|Heal(ed)?|Ability|Death|Add|Alter)\\b|vs )");

    /// <summary>
    /// Baked multipliers are compared with this so that a value of exactly one reads as no change
    /// and prints no line.
    /// </summary>
    private static readonly fp FpOne = fp.FromFloat(1f);

    // Tag pairs no single target can carry at once
    private static bool TagsExclusive(UnitTag a, UnitTag b)
    {
        // Both orders of each pair are listed, so argument order does not matter; any pair not
        // listed, including a tag paired with itself, counts as compatible.
        return (a == UnitTag.Light && b == UnitTag.Heavy) || (a == UnitTag.Heavy && b == UnitTag.Light)
            || (a == UnitTag.Biological && b == UnitTag.Mechanical) || (a == UnitTag.Mechanical && b == UnitTag.Biological)
            || (a == UnitTag.Melee && b == UnitTag.Ranged) || (a == UnitTag.Ranged && b == UnitTag.Melee);
    }

    // The largest sum of positive bonuses one target can trigger together, over every subset of the first
    // eight bonuses that holds no mutually exclusive tags
    public static float BestCaseBonus(List<(UnitTag tag, float extra)> bonuses)
    {
        // Only the first eight bonuses are searched, so at most 255 non-empty subsets are tried.
        // An empty list never enters the loop and returns 0.
        int count = Mathf.Min(bonuses.Count, 8);
        float best = 0f;
        // Each set bit of mask selects one bonus. The empty subset, worth 0, is the starting best.
        for (int mask = 1; mask < 1 << count; mask++)
        {
            float sum = 0f;
            bool valid = true;
            for (int i = 0; i < count && valid; i++)
            {
                if ((mask & 1 << i) == 0)
                {
                    continue;
                }
                // A subset that holds a bonus with no tag or a non-positive extra is discarded
                // whole; the subsets without that bonus are still tried under other masks.
                if (bonuses[i].tag == UnitTag.None || bonuses[i].extra <= 0f)
                {
                    valid = false;
                    break;
                }
                // Worked case: (Light +2), (Heavy +3), (Biological +4). Mask 3 pairs Light with
                // Heavy and is rejected. Mask 5 (Light and Biological) sums 6. Mask 6 (Heavy and
                // Biological) sums 7 and wins.
                for (int j = i + 1; j < count; j++)
                {
                    if ((mask & 1 << j) != 0 && TagsExclusive(bonuses[i].tag, bonuses[j].tag))
                    {
                        valid = false;
                        break;
                    }
                }
                sum += bonuses[i].extra;
            }
            // The comparison is strictly greater, and only the best sum is returned, not the
            // subset that produced it.
            if (valid && sum > best)
            {
                best = sum;
            }
        }
        return best;
    }

    public static float BestCaseBonus(AttackProfile a)
    {
        // A baked profile has two fixed bonus slots; an empty slot, with tag None or extra 0, is
        // excluded by the subset rule.
        var bonuses = new List<(UnitTag tag, float extra)>
        {
            (a.Bonuses.Tag1, a.Bonuses.Extra1.ToFloat()),
            (a.Bonuses.Tag2, a.Bonuses.Extra2.ToFloat())
        };
        return BestCaseBonus(bonuses);
    }

    private static float BestCaseBonus(AttackProfileDef a)
    {
        var bonuses = new List<(UnitTag tag, float extra)>();
        if (a.damage.bonus != null)
        {
            foreach (BonusDef b in a.damage.bonus)
            {
                UnitTag tag;
                // Catalogue tags are strings parsed case-insensitively into UnitTag; an empty or
                // unknown name is skipped and never enters the search.
                if (!string.IsNullOrEmpty(b.tag) && System.Enum.TryParse(b.tag, true, out tag))
                {
                    bonuses.Add((tag, b.extra));
                }
            }
        }
        return BestCaseBonus(bonuses);
    }

    private static HoverCard.ChipInfo Chip(string text, string kind, string tip, CardStatusIcon.Kind? icon = null, string number = null, CardStatusIcon.Kind? icon2 = null)
    {
        // Collects every chip field in one call. Icon, number and second icon are optional and
        // stay null when omitted.
        return new HoverCard.ChipInfo { Text = text, Kind = kind, Tip = tip, Icon = icon, Number = number, Icon2 = icon2 };
    }

    // the chip icon for a falloff
    private static CardStatusIcon.Kind FalloffIcon(DamageFalloff f)
    {
        // Any falloff other than Diminishing or FHQ, None included, gets the full-damage icon,
        // matching FalloffLetter's "F".
        return f == DamageFalloff.Diminishing ? CardStatusIcon.Kind.FalloffDiminishing
            : f == DamageFalloff.FHQ ? CardStatusIcon.Kind.FalloffStep
            : CardStatusIcon.Kind.FalloffFull;
    }

    // What a falloff means for the units inside a splash, for the chip's tooltip
    private static string FalloffSentence(DamageFalloff f)
    {
        return f == DamageFalloff.Diminishing ? "Damage fades smoothly from full at the center to a quarter at the edge."
            : f == DamageFalloff.FHQ ? "Damage steps down: full in the inner third, half in the middle third, a quarter in the outer third."
            : "Every unit inside takes the full hit.";
    }

    // Travel and self chips, appended after a slot's shape chip: how the shot gets there (Lobbed, Unguided,
    // Dropped, or Homing for a moving straight shot) and what it costs the unit (Dies on hit).
    private static List<HoverCard.ChipInfo> TravelAndSelf(string path, bool moving, bool suicide, List<HoverCard.ChipInfo> list)
    {
        // path is the baked path enum's name or the catalogue string, compared case-sensitively. A
        // path with no case here, such as the catalogue default "Instant", adds no travel chip.
        if (path == "Arc")
        {
            list.Add(Chip("Lobbed", "travel", "Aimed at where the target was when it fired and lands later, so a unit that moves away can dodge it.", CardStatusIcon.Kind.Lobbed));
        }
        else if (path == "Unguided")
        {
            list.Add(Chip("Unguided", "travel", "A fast straight shot at a fixed point: no homing, no arc.", CardStatusIcon.Kind.Unguided));
        }
        else if (path == "Drop")
        {
            list.Add(Chip("Dropped", "travel", "Falls straight down onto the target point.", CardStatusIcon.Kind.Dropped));
        }
        else if (path == "Straight" && moving)
        {
            // A straight shot counts as homing only when it travels, meaning its projectile speed
            // is above zero; a straight hit with no speed gets no travel chip.
            list.Add(Chip("Homing", "travel", "A guided shot that follows its target, so moving away does not dodge it.", CardStatusIcon.Kind.Homing));
        }
        // The self chip follows any travel chip, whatever the path.
        if (suicide)
        {
            list.Add(Chip("Dies on hit", "self", "The unit dies when it attacks. Anything it leaves behind on death still appears.", CardStatusIcon.Kind.Skull));
        }
        return list;
    }

    // A baked slot's chips: its hit shape (splash, cone, beam or chain), its travel and self chips, and its
    // damage ramp when it has one.
    public static List<HoverCard.ChipInfo> ChipsOf(AttackProfile a)
    {
        var list = new List<HoverCard.ChipInfo>();
        // LineExtra is reach beyond the weapon's range. When positive, it is appended as " +N" to
        // cone and beam labels and switches their tooltips to the cut-through wording; for
        // example, 2 gives "Cone 60° +2".
        string adds = a.LineExtra.Raw > 0 ? " +" + N(a.LineExtra.ToFloat()) : "";
        switch (a.Shape)
        {
            case HitShape.Circle:
                // A circle with zero radius is a single-target hit and gets no shape chip.
                if (a.AoeRadius.Raw > 0)
                {
                    list.Add(Chip("Splash r" + N(a.AoeRadius.ToFloat()) + " · " + FalloffLetter(a.Falloff), "shape",
                        "Hits everything within " + N(a.AoeRadius.ToFloat()) + " of where it lands. " + FalloffSentence(a.Falloff),
                        CardStatusIcon.Kind.Splash, number: N(a.AoeRadius.ToFloat()), icon2: FalloffIcon(a.Falloff)));
                }
                break;
            case HitShape.Cone:
                list.Add(Chip("Cone " + N(a.ShapeAngle.ToFloat()) + "°" + adds, "shape",
                    adds.Length > 0
                        ? "Hits everything in a wedge in front of the attacker, out to its range and " + N(a.LineExtra.ToFloat()) + " further, so it cuts through the enemies standing behind its target."
                        : "Hits everything in a wedge in front of the attacker, out to its range.",
                    CardStatusIcon.Kind.Cone, number: N(a.ShapeAngle.ToFloat()) + "°" + adds));
                break;
            case HitShape.Line:
                // A positive sweep step count changes both the label and the icon to the sweeping
                // beam.
                list.Add(Chip((a.SweepSteps > 0 ? "Sweeping beam w" + N(a.ShapeWidth.ToFloat()) : "Beam w" + N(a.ShapeWidth.ToFloat())) + adds, "shape",
                    adds.Length > 0
                        ? "Hits everything on a strip of this width from the attacker out to its range and " + N(a.LineExtra.ToFloat()) + " further, so it cuts through the enemies standing behind its target."
                        : "Hits everything on a strip of this width from the attacker out to its range.",
                    a.SweepSteps > 0 ? CardStatusIcon.Kind.Sweep : CardStatusIcon.Kind.Beam,
                    number: N(a.ShapeWidth.ToFloat()) + adds));
                break;
            case HitShape.Bounce:
                // A bounce shape with no bounces gets no chip.
                if (a.BounceCount > 0)
                {
                    list.Add(Chip(string.Format("Chain x{0}", a.BounceCount), "shape",
                        "Hits its target, then chains to nearby enemies, each hop doing less.",
                        CardStatusIcon.Kind.Chain, number: "x" + a.BounceCount));
                }
                break;
        }
        // Travel and self chips always come after the shape chip, and the ramp chip comes last.
        var chips = TravelAndSelf(a.Path.ToString(), a.ProjectileSpeed.Raw > 0, a.SuicideOnAttack, list);
        // The ramp chip needs both a positive rate and a positive cap, the same test used for
        // rampedBy in MakeAttack.
        if (a.FocusRampPerSecond.Raw > 0 && a.FocusRampMax.Raw > 0)
        {
            chips.Add(RampChip(a.FocusRampPerSecond.ToFloat(), a.FocusRampMax.ToFloat()));
        }
        return chips;
    }

    // the damage-ramp chip: its growth rate per second and its cap
    private static HoverCard.ChipInfo RampChip(float perSecond, float max)
    {
        // Takes fractions: 0.1 and 0.5 give "Ramp +10%/s to +50%", with the icon number "+10%/s".
        return Chip("Ramp +" + N(perSecond * 100f) + "%/s to +" + N(max * 100f) + "%", "ramp",
            "Its damage rises " + N(perSecond * 100f) + "% a second while it stays on the same target, up to +" + N(max * 100f) + "%. A new target starts it over.",
            CardStatusIcon.Kind.Ramp, number: "+" + N(perSecond * 100f) + "%/s");
    }

    // the ramp's own line for the build card's DPS column: what the number printed beside it assumes, and
    // the rule that resets it; null when the weapon has none or a degenerate cap of zero or less
    private static string RampNote(float perSecond, float max, float damage, int hits, float cd)
    {
        // The negated test also returns null for a NaN rate or cap, since NaN fails both
        // comparisons.
        if (!(perSecond > 0f && max > 0f))
        {
            return null;
        }
        // The starting figure has no ramp and no bonus: damage 10, 2 hits and a cooldown of 1
        // print "(20/s when it starts)" next to the full-ramp DPS.
        return "Ramp: its damage rises " + N(perSecond * 100f) + "% a second on the same target, up to +" + N(max * 100f) + "%. DPS shows full ramp (" + N(damage * hits / cd) + "/s when it starts). A new target starts it over.";
    }

    // The same chips from the unbaked definition
    public static List<HoverCard.ChipInfo> ChipsOf(AttackProfileDef a)
    {
        var list = new List<HoverCard.ChipInfo>();
        // A missing shape or shape type reads as "single", which matches no case and adds no shape
        // chip. Type names are lowered, so case does not matter.
        string shape = a.shape != null && a.shape.type != null ? a.shape.type.ToLowerInvariant() : "single";
        if (shape == "circle" && a.shape.radius > 0f)
        {
            DamageFalloff fall;
            // A falloff name that cannot be parsed falls back to None, which displays as full
            // damage.
            DamageFalloff f = System.Enum.TryParse(a.shape.falloff, true, out fall) ? fall : DamageFalloff.None;
            list.Add(Chip("Splash r" + N(a.shape.radius) + " · " + FalloffLetter(f), "shape",
                "Hits everything within " + N(a.shape.radius) + " of where it lands. " + FalloffSentence(f),
                CardStatusIcon.Kind.Splash, number: N(a.shape.radius), icon2: FalloffIcon(f)));
        }
        else if (shape == "cone")
        {
            list.Add(Chip("Cone " + N(a.shape.angle) + "°", "shape",
                "Hits everything in a wedge in front of the attacker, out to its range.",
                CardStatusIcon.Kind.Cone, number: N(a.shape.angle) + "°"));
        }
        else if (shape == "line")
        {
            list.Add(Chip((a.shape.sweepShots > 0 ? "Sweeping beam w" + N(a.shape.width) : "Beam w" + N(a.shape.width)), "shape",
                "Hits everything on a strip of this width from the attacker out to its range.",
                a.shape.sweepShots > 0 ? CardStatusIcon.Kind.Sweep : CardStatusIcon.Kind.Beam,
                number: N(a.shape.width)));
        }
        else if (shape == "bounce" && a.shape.bounceCount > 0)
        {
            list.Add(Chip(string.Format("Chain x{0}", a.shape.bounceCount), "shape",
                "Hits its target, then chains to nearby enemies, each hop doing less.",
                CardStatusIcon.Kind.Chain, number: "x" + a.shape.bounceCount));
        }
        // Without a delivery block the path is taken as "Instant", which TravelAndSelf ignores,
        // and the shot counts as not moving.
        var chips = TravelAndSelf(a.delivery != null && a.delivery.path != null ? a.delivery.path : "Instant",
            a.delivery != null && a.delivery.speed > 0f, a.suicideOnAttack, list);
        if (a.focusRampPerSecondPct > 0f && a.focusRampMaxPct > 0f)
        {
            // Catalogue ramps are whole percents; dividing by 100 here hands RampChip the same
            // fractions the baked path uses.
            chips.Add(RampChip(a.focusRampPerSecondPct / 100f, a.focusRampMaxPct / 100f));
        }
        return chips;
    }

    public static string FalloffLetter(DamageFalloff f)
    {
        // The letters match the [FDS] class in Symbolize's rules and the {fF}, {fD} and {fS}
        // tokens; every falloff that is neither Diminishing nor FHQ reads "F".
        return f == DamageFalloff.Diminishing ? "D" : f == DamageFalloff.FHQ ? "S" : "F";
    }

    public static string FalloffLetter(string jsonName)
    {
        // The catalogue name is matched case-insensitively; a null or unknown name reads "F".
        return string.Equals(jsonName, "FHQ", System.StringComparison.OrdinalIgnoreCase) ? "S"
            : string.Equals(jsonName, "Diminishing", System.StringComparison.OrdinalIgnoreCase) ? "D" : "F";
    }

    // A falloff's promise in words, for the paths that print a sentence rather than a highlighted tab.
    private static string FalloffWords(DamageFalloff f)
    {
        return f == DamageFalloff.Diminishing ? "damage fades smoothly toward the edge"
            : f == DamageFalloff.FHQ ? "damage steps down toward the edge"
            : "full damage across it";
    }

    // A baked weapon's area in a few words: splash radius with its falloff, cone angle, sweep or pierce, or
    // bounces. A single target reads as null.
    private static string ProfileShapeText(AttackProfile a, ShapeDef jsonShape)
    {
        // Circle and bounce shapes with no radius or no bounces return null, like a single target.
        switch (a.Shape)
        {
            case HitShape.Circle:
                return a.AoeRadius.Raw > 0 ? "splash r" + N(a.AoeRadius.ToFloat()) + " [" + FalloffLetter(a.Falloff) + "]" : null;
            case HitShape.Cone:
                return "cone " + N(a.ShapeAngle.ToFloat()) + "°";
            case HitShape.Line:
                // The sweep angle exists only in the catalogue shape, so it is shown when
                // jsonShape is passed and its angle is positive; otherwise the text is just
                // "sweeping line".
                return a.SweepSteps > 0
                    ? (jsonShape != null && jsonShape.sweepAngle > 0f ? "sweeping line ±" + N(jsonShape.sweepAngle) + "°" : "sweeping line")
                    : "pierces";
            case HitShape.Bounce:
                return a.BounceCount > 0 ? "bounces" : null;
            default:
                return null;
        }
    }

    // Whether a unit's baked ground and air weapons are the same, so the card can show them as one line
    private static bool SameProfile(AttackProfile a, AttackProfile b)
    {
        // Raw values are compared exactly. Bonuses, path, falloff and effects are not compared, so
        // two weapons that differ only in those share one line.
        return a.Damage.Raw == b.Damage.Raw && a.HitCount == b.HitCount && a.Cooldown.Raw == b.Cooldown.Raw
               && a.Range.Raw == b.Range.Raw && a.Shape == b.Shape && a.AoeRadius.Raw == b.AoeRadius.Raw;
    }

    private static HoverCard.Row ArmorAndSpeedRow(float armor, float speed)
    {
        // no armor when there is none, so the card does not advertise a stat the unit does not have
        return armor == 0f
            ? new HoverCard.Row(CardStatusIcon.Kind.MoveSpeed, N(speed))
            : new HoverCard.Row(CardStatusIcon.Kind.Armor, N(armor), CardStatusIcon.Kind.MoveSpeed, N(speed));
    }

    // A max-pool value with its regeneration rate and delay; a pool that never regenerates reads as just its maximum
    private static string WithRegen(float max, float rate, float delay, bool shield = false)
    {
        // Example: max 100, rate 2 and delay 3 give "100  {hr}2/s {dl}3"; shield pools use {sr} in
        // place of {hr}. A rate of zero or less shows the maximum alone.
        return rate > 0f ? N(max) + "  " + (shield ? "{sr}" : "{hr}") + N(rate) + "/s {dl}" + N(delay) : N(max);
    }

    private static HoverCard.AttackLine MakeAttack(string target, AttackProfileDef a, bool melee, bool ranged, List<HoverCard.SpecialLine> hitEffects)
    {
        // The catalogue counterpart of the baked MakeAttack. It uses the same floors, the same
        // melee/ranged choice and the same DPS formula, but reads the ramp cap as a whole percent,
        // so 50 gives a factor of 1.5.
        float range = a.targeting.range;
        float cd = Mathf.Max(0.01f, a.cooldown);
        int hits = Mathf.Max(1, a.damage.hitCount);
        float rampedBy = a.focusRampPerSecondPct > 0f && a.focusRampMaxPct > 0f ? 1f + a.focusRampMaxPct / 100f : 1f;
        string kind = (melee && !ranged) ? "melee" : (ranged && !melee) ? "ranged" : (range <= 2.5f ? "melee" : "ranged");
        List<string> bonus = new List<string>();
        // Catalogue bonuses keep their written tag spelling and file order, and zero extras are
        // left out. A tag that UnitTag cannot parse still appears here but adds nothing to the DPS
        // bonus.
        if (a.damage.bonus != null)
        {
            foreach (BonusDef b in a.damage.bonus)
            {
                if (!string.IsNullOrEmpty(b.tag) && b.extra != 0f)
                {
                    bonus.Add(Signed(b.extra) + " " + b.tag);
                }
            }
        }
        // The DPS bonus here is searched over every parsed catalogue bonus, up to the first eight,
        // rather than over two fixed slots.
        return new HoverCard.AttackLine
        {
            Target = target,
            Damage = N(a.damage.amount),
            Hits = hits.ToString(),
            Dps = N((a.damage.amount * rampedBy + BestCaseBonus(a)) * hits / cd) + "/s",
            DpsBest = BestCaseBonus(a) > 0f || rampedBy > 1f,
            Speed = N(cd) + "s",
            Range = N(range),
            RangeNote = kind,
            Bonus = bonus.Count > 0 ? string.Join(", ", bonus) : null,
            RampNote = RampNote(a.focusRampPerSecondPct / 100f, a.focusRampMaxPct / 100f, a.damage.amount, hits, cd),
            Chips = ChipsOf(a),
            Specials = hitEffects != null && hitEffects.Count > 0 ? hitEffects : null
        };
    }

    // The lines shown under the attack grid: what its hits apply, the mark it leaves, mark detonation and seeds
    private static List<HoverCard.SpecialLine> HitSpecials(UnitDefinition def, UnitPreview preview = null)
    {
        // Each line is a label, a terse text and a style key. With a preview the live values are
        // read; otherwise the catalogue's are.
        var lines = new List<HoverCard.SpecialLine>();
        string onHit = preview != null
            ? (preview.OnHit.Type1 != StatusEffectType.None ? ShortApplication(preview.OnHit) : null)
            : ShortEffectDefs(def.onHitEffects);
        // When the live on-hit effect applies only to aircraft, the air token is put in front of
        // its text.
        string airOnly = preview != null && preview.Ov.OnHitAirOnly ? "{ai} " : "";
        if (onHit != null)
        {
            lines.Add(new HoverCard.SpecialLine("ON HIT", airOnly + onHit, "hit"));
        }
        // A mark exists only when its detonation damage is positive.
        if (preview != null ? preview.Ov.Mark.Damage.Raw > 0 : def.mark != null && def.mark.damage > 0f)
        {
            MarkSource mark = preview != null ? preview.Ov.Mark : default(MarkSource);
            float damage = preview != null ? mark.Damage.ToFloat() : def.mark.damage;
            float interval = preview != null ? mark.Interval.ToFloat() : def.mark.interval;
            float duration = preview != null ? mark.Duration.ToFloat() : def.mark.duration;
            float expire = preview != null ? mark.ExpireDamage.ToFloat() : def.mark.expireDamage;
            // Example: interval 4, damage 10, duration 3 and expire damage 5 give "4{cd} +10{dm}
            // if popped within 3{du}, else +5{dm}".
            lines.Add(new HoverCard.SpecialLine("MARK", N(interval) + "{cd} +" + N(damage) + "{dm} if popped within " + N(duration) + "{du}, else +" + N(expire) + "{dm}", "mark"));
        }
        // Either source is enough: a catalogue popper shows this line even when a preview is
        // passed.
        if (def.popsMarks || preview != null && preview.Ov.PopsMarks)
        {
            lines.Add(new HoverCard.SpecialLine("DETONATE", "{pp} pops {mk}", "mark"));
        }
        // A live seed takes precedence. The catalogue seed is shown only when there is no preview
        // or the preview has no seed, and the live seed's unit index goes through an id before its
        // name is looked up.
        if (preview != null && preview.Ov.SeedCount > 0)
        {
            lines.Add(new HoverCard.SpecialLine("SEED", string.Format("{{sd}} {0} {1} if it dies within {2}{{du}}",
                preview.Ov.SeedCount, UnitCardLibrary.NameOf(UnitCardLibrary.IdOfIndex(preview.Ov.SeedUnit)), N(preview.Ov.SeedDuration.ToFloat())), "hit"));
        }
        else if (def.seed != null && !string.IsNullOrEmpty(def.seed.unit))
        {
            lines.Add(new HoverCard.SpecialLine("SEED", string.Format("{{sd}} {0} {1} if it dies within {2}{{du}}",
                def.seed.count, UnitCardLibrary.NameOf(def.seed.unit), N(def.seed.duration)), "hit"));
        }
        return lines;
    }

    // The unit's own special lines: cloak, detection, thorns, lifesteal, aura, ability, healing and what it leaves on death
    private static void AddUnitSpecials(HoverCard.Content card, UnitDefinition def, UnitPreview preview = null)
    {
        // A null verb means the race has no cloak or detect wording, and the matching line is then
        // left off the card even for a cloaked or detecting unit.
        string cloakVerb = SubEther.CloakVerb(def.race);
        string detectVerb = SubEther.DetectVerb(def.race);
        if (cloakVerb != null && StatusOf(def, preview).Cloaked)
        {
            card.Specials.Add(new HoverCard.SpecialLine("CLOAK", "Self gains {cl}", "body"));
        }
        // This line follows only the defense flag, not a Detection aura effect, and shows the
        // sight range as the reveal radius.
        if (detectVerb != null && (preview != null ? preview.Ov.Defense.CanDetect : def.defense.canDetect))
        {
            float sight = preview != null ? preview.Ov.Defense.SightRange.ToFloat() : def.defense.sightRange;
            card.Specials.Add(new HoverCard.SpecialLine("DETECT", AllyOn + "Aura" + ColorOff + " " + N(sight) + "{dt} reveals {cl}", "body"));
        }
        // Flat thorns damage and a thorns status can both appear, as two separate THORNS lines;
        // the status line exists only on the preview path.
        float thorns = preview != null ? preview.Ov.ThornsDamage.ToFloat() : def.thornsDamage;
        if (thorns > 0f)
        {
            card.Specials.Add(new HoverCard.SpecialLine("THORNS", N(thorns) + "{dm} to melee", "body"));
        }
        if (preview != null && preview.Ov.Thorns.Type1 != StatusEffectType.None)
        {
            card.Specials.Add(new HoverCard.SpecialLine("THORNS", (preview.Ov.ThornsMelee ? "Melee: " : "Instant hits: ") + ShortApplication(preview.Ov.Thorns), "body"));
        }
        // The larger lifesteal of the two weapons is shown. Live values are fractions and are
        // turned into percents, while the catalogue value is used exactly as stored.
        float lifesteal = preview != null
            ? Mathf.Max(preview.Attack.Ground.CanAttack ? preview.Attack.Ground.LifestealPct.ToFloat() : 0f,
                        preview.Attack.Air.CanAttack ? preview.Attack.Air.LifestealPct.ToFloat() : 0f) * 100f
            : Mathf.Max(def.attack.ground != null ? def.attack.ground.lifestealPct : 0f,
                        def.attack.air != null ? def.attack.air.lifestealPct : 0f);
        if (lifesteal > 0f)
        {
            card.Specials.Add(new HoverCard.SpecialLine("LIFESTEAL", N(lifesteal) + "%{dm} heals {hp}", "body"));
        }
        // An aura needs a positive radius, taken from the live aura or the catalogue one.
        if (preview != null ? preview.Ov.Aura.Radius.Raw > 0 : def.aura != null && def.aura.radius > 0f)
        {
            float radius = preview != null ? preview.Ov.Aura.Radius.ToFloat() : def.aura.radius;
            string effect = preview != null
                ? (preview.Ov.Aura.Effect.Type1 != StatusEffectType.None ? ShortApplication(preview.Ov.Aura.Effect) : null)
                : ShortEffectDefs(def.aura.effects);
            // Whether the aura is hostile comes from the catalogue targeting string even on the
            // preview path; it only chooses the line's style key.
            bool foes = def.aura != null && string.Equals(def.aura.targeting, "Enemies", System.StringComparison.OrdinalIgnoreCase);
            // An aura with a radius but no readable effect adds no line.
            if (effect != null)
            {
                card.Specials.Add(new HoverCard.SpecialLine("AURA", "{rg}" + N(radius) + " " + effect, foes ? "aurafoe" : "aura"));
            }
        }
        if (preview != null)
        {
            if (preview.Ability.Type != AbilityType.None)
            {
                string text = ShortAbility(preview.Ability, UnitCardLibrary.NameOfIndex, def.race);
                // A leading "Ability: " is trimmed so the text does not repeat the ABILITY label;
                // the rest is then capitalised.
                if (text.StartsWith("Ability: ", System.StringComparison.Ordinal))
                {
                    text = text.Substring("Ability: ".Length);
                }
                card.Specials.Add(new HoverCard.SpecialLine("ABILITY", Capitalize(text), "ability"));
            }
        }
        else if (def.ability != null && !string.IsNullOrEmpty(def.ability.type) && !string.Equals(def.ability.type, "None", System.StringComparison.OrdinalIgnoreCase))
        {
            // A catalogue ability is shown only when its type is set and is not "None", compared
            // case-insensitively.
            card.Specials.Add(new HoverCard.SpecialLine("ABILITY", Capitalize(ShortAbilityDef(def.ability, def.race)), "ability"));
        }
        if (preview != null ? preview.Ov.Heal.Targets > 0 : def.heal != null && def.heal.targets > 0)
        {
            // Target count and rate follow the preview when one is passed, and the catalogue heal
            // otherwise.
            int targets = preview != null ? preview.Ov.Heal.Targets : def.heal.targets;
            float rate = preview != null ? preview.Ov.Heal.RatePerSecond.ToFloat() : def.heal.ratePerSecond;
            string pools = preview != null
                ? HealPoolsShort(preview.Ov.Heal.HealsHealth, preview.Ov.Heal.HealsShields, preview.Ov.Heal.PriorityShields, preview.Ov.Heal.HealthMult.ToFloat(), preview.Ov.Heal.ShieldMult.ToFloat())
                : HealPoolsShort(HealText.Resolve(def.heal));
            // Example: rate 5, two targets, healing health before shields, gives "5{hr}/s x2
            // {hp}{sh}"; a single target prints no multiplier.
            string text = N(rate) + "{hr}/s" + (targets > 1 ? string.Format(" x{0}", targets) : "") + " " + pools;
            string extra = preview != null
                ? (preview.Ov.Heal.TargetEffect.Type1 != StatusEffectType.None ? ShortApplication(preview.Ov.Heal.TargetEffect) : null)
                : ShortEffectDefs(def.heal.targetEffects);
            // Any effect the heal also applies is appended after " + ".
            card.Specials.Add(new HoverCard.SpecialLine("HEAL", extra != null ? text + " + " + extra : text, "aura"));
            // This line appears only for heals that pause regeneration while healing.
            if (preview != null ? preview.Ov.Heal.PausesRegen : def.heal.pauseRegenWhileHealing)
            {
                bool fromShields = preview != null ? preview.Ov.Heal.PayFromShields : HealText.Resolve(def.heal).PayFromShields;
                float resume = preview != null ? preview.Ov.Heal.ResumeFraction.ToFloat() : def.heal.resumeFraction;
                // The line names the pool the healing pauses and the share the unit rests until,
                // rounded to a whole percent: 0.4 reads "40% back".
                card.Specials.Add(new HoverCard.SpecialLine("TIRES", "no " + (fromShields ? "{sr}" : "{hr}") + " while healing; empty = rests until " + N(Mathf.Round(resume * 100f)) + "% back", "aura"));
            }
        }
        // With a preview, a positive live count decides; without one, the catalogue needs a named
        // on-death unit.
        if (preview != null ? preview.Ov.OnDeathCount > 0 : def.onDeath != null && !string.IsNullOrEmpty(def.onDeath.unit))
        {
            int count = preview != null ? preview.Ov.OnDeathCount : def.onDeath.count;
            // The name is taken from the catalogue unit when one is set and from the live index
            // otherwise, while the count follows the preview whenever one is passed.
            string name = def.onDeath != null && !string.IsNullOrEmpty(def.onDeath.unit)
                ? UnitCardLibrary.NameOf(def.onDeath.unit)
                : UnitCardLibrary.NameOfIndex(preview.Ov.OnDeathUnit);
            string more = "";
            if (preview != null)
            {
                if (preview.Ov.OnDeathCount2 > 0)
                {
                    more += string.Format(", {0} {1}", preview.Ov.OnDeathCount2, UnitCardLibrary.NameOfIndex(preview.Ov.OnDeathUnit2));
                }
                if (preview.Ov.OnDeathCount3 > 0)
                {
                    more += string.Format(", {0} {1}", preview.Ov.OnDeathCount3, UnitCardLibrary.NameOfIndex(preview.Ov.OnDeathUnit3));
                }
            }
            else if (def.onDeathAlso != null)
            {
                // At most two catalogue extras are listed, matching the second and third live
                // slots.
                for (int i = 0; i < def.onDeathAlso.Length && i < 2; i++)
                {
                    if (def.onDeathAlso[i] != null && !string.IsNullOrEmpty(def.onDeathAlso[i].unit))
                    {
                        more += string.Format(", {0} {1}", def.onDeathAlso[i].count, UnitCardLibrary.NameOf(def.onDeathAlso[i].unit));
                    }
                }
            }
            // Example: 2 of unit A plus 1 of unit B reads "2 A, 1 B".
            card.Specials.Add(new HoverCard.SpecialLine("ON DEATH", string.Format("{0} {1}{2}", count, name, more), "body"));
        }
    }

    public static string Capitalize(string s)
    {
        if (string.IsNullOrEmpty(s))
        {
            return s;
        }
        // Only the first character is upper-cased, using the invariant culture.
        return char.ToUpperInvariant(s[0]) + s.Substring(1);
    }

    // A catalogue ability in a sentence, led by the race's own wording for the moves that have one
    private static string DescribeAbilityDef(AbilityDef a, string raceId = null)
    {
        string core = DescribeAbilityDefCore(a);
        string type = (a.type ?? "").ToLowerInvariant();
        // Only these four movement abilities take the race lead, and the lead can still be null
        // for a race that has none.
        string lead = type == "blinktotarget" || type == "blinkback" || type == "pullfarthest" || type == "pushcone" ? SubEther.Lead(raceId) : null;
        if (lead != null && !string.IsNullOrEmpty(core))
        {
            // The lead is capitalised and the core's first letter lowered, so "Blinks 50% ..."
            // under a lead L reads "L, blinks 50% ...".
            return Capitalize(lead) + ", " + char.ToLowerInvariant(core[0]) + core.Substring(1);
        }
        return core;
    }

    private static string DescribeAbilityDefCore(AbilityDef a)
    {
        // Catalogue sentences write cooldowns with a space before the unit, for example "8 s".
        string cd = N(a.cooldown) + " s";
        string effects = DescribeEffectDefs(a.effects);
        switch ((a.type ?? "").ToLowerInvariant())
        {
            case "engagesprint":
                return "Sprints x" + N(a.magnitude) + " speed for " + N(a.duration) + " s when closing in (" + cd + ")";
            case "aoestatuspulse":
                return "Every " + cd + ", pulses " + N(a.radius) + ": "
                    + (string.Equals(a.targeting, "Allies", System.StringComparison.OrdinalIgnoreCase) ? "allies get"
                        : string.Equals(a.targeting, "Self", System.StringComparison.OrdinalIgnoreCase) ? "it gets" : "enemies get")
                    + " " + effects;
            case "blinktotarget":
                if (a.triggerRange > 0f)
                {
                    return "Once its target is within " + N(a.triggerRange) + ", teleports behind it (" + cd + ")" + ImpactTextDef(a);
                }
                // Without a trigger range, the magnitude is a fraction of the distance: 0.5 prints
                // "50% of the way".
                return "Blinks " + N(a.magnitude * 100f) + "% of the way to its target (" + cd + ")" + ImpactTextDef(a);
            case "targetedstatus":
                return "Afflicts its target within " + N(a.radius) + ": " + effects + " (" + cd + ")";
            case "pullfarthest":
                return "Drags the farthest foe within " + N(a.radius) + " up to " + N(a.magnitude) + " closer" + (effects != null ? ", and that foe gets " + effects : "") + " (" + cd + ")";
            case "pushcone":
                return "Blasts foes within " + N(a.radius) + " back " + N(a.magnitude) + (effects != null ? ", and they get " + effects : "") + " (" + cd + ")";
            case "blinkback":
                return "Steps back after hitting (" + cd + ")";
            case "slowfield":
            {
                StatusEffectDef first = a.effects != null && a.effects.Length != 0 ? a.effects[0] : null;
                StatusEffectType type;
                // Only the first effect is described. A move-speed magnitude is a whole percent in
                // the catalogue and is divided by 100 first, so -30 reads "-30% move speed"; a
                // type that cannot be parsed reads "an effect".
                string slow = first != null && System.Enum.TryParse(first.type, true, out type)
                    ? DescribeEffect(type, type == StatusEffectType.MoveSpeedPct ? first.magnitude / 100f : first.magnitude)
                    : "an effect";
                // The cone is mentioned only for angles strictly between 0 and 360.
                return "Passive: enemy ground units up to " + N(a.radius) + " ahead of it"
                    + (a.coneAngle > 0f && a.coneAngle < 360f ? " (" + N(a.coneAngle) + "° cone)" : "") + " get " + slow;
            }
            case "spawnbehind":
                return "Spawns a " + UnitCardLibrary.NameOf(a.spawnUnit) + " behind it every " + cd;
            case "selfstatus":
                if (a.selfCost > 0f)
                {
                    return "When fighting above " + N(a.selfCostMinHealth) + " health, pays " + N(a.selfCost) + " health to get " + effects + " (" + cd + ")";
                }
                return "When fighting, digs in: it gets " + effects + " (" + cd + ")";
            default:
                // An unknown type prints its raw name with the cooldown.
                return a.type + " (" + cd + ")";
        }
    }

    // A catalogue effect list in words, joined with "and"; null when nothing readable is in it
    private static string DescribeEffectDefs(StatusEffectDef[] defs)
    {
        // Returns null for a null or empty list, and also when no entry has a readable, non-None
        // type.
        if (defs == null || defs.Length == 0)
        {
            return null;
        }
        var parts = new List<string>();
        foreach (StatusEffectDef effect in defs)
        {
            StatusEffectType type;
            if (effect == null || !System.Enum.TryParse(effect.type, true, out type) || type == StatusEffectType.None)
            {
                continue;
            }
            // Percent-type magnitudes are whole percents in the catalogue and are divided by 100
            // to match DescribeEffect's fractions.
            string text = DescribeEffect(type, IsPercentEffect(type) ? effect.magnitude / 100f : effect.magnitude);
            if (effect.duration > 0f)
            {
                text += " for " + N(effect.duration) + " s";
            }
            // Damage-over-time effects always note stacking, with the cap when maxMagnitude is
            // positive; other effects note it only under the "Increase" rule. For example, a
            // damage-over-time effect lasting 3 s with cap 12 ends "... for 3 s (stacks up to
            // 12)".
            bool dot = StatusEffects.IsDamageOverTime(type);
            if (dot && effect.maxMagnitude > 0f)
            {
                text += " (stacks up to " + N(effect.maxMagnitude) + ")";
            }
            else if (dot || string.Equals(effect.magnitudeRule, "Increase", System.StringComparison.OrdinalIgnoreCase))
            {
                text += " (stacks)";
            }
            parts.Add(text);
        }
        // Effects are joined with " and " in list order.
        return parts.Count > 0 ? string.Join(" and ", parts) : null;
    }

    // A catalogue shape in a few words; null for a single target
    private static string ShapeText(ShapeDef shape)
    {
        // Unlike the baked ProfileShapeText, a circle is reported even with radius 0, and a line
        // counts as sweeping only when both its angle and its shot count are positive.
        switch ((shape.type ?? "").ToLowerInvariant())
        {
            case "circle":
                return "splash r" + N(shape.radius) + " [" + FalloffLetter(shape.falloff) + "]";
            case "cone":
                return "cone " + N(shape.angle) + "°";
            case "line":
                return shape.sweepAngle > 0f && shape.sweepShots > 0 ? "sweeping line ±" + N(shape.sweepAngle) + "°" : "pierces";
            case "bounce":
                return shape.bounceCount > 0 ? "bounces" : null;
            default:
                return null;
        }
    }

    // Whether a unit's catalogue ground and air weapons are the same, so the card can show them as one line
    private static bool SameAttack(AttackProfileDef a, AttackProfileDef b)
    {
        // Floats are compared with Mathf.Approximately and the shape type case-insensitively. The
        // damage, targeting and shape blocks are read directly, so both profiles must have them.
        return Mathf.Approximately(a.damage.amount, b.damage.amount) && a.damage.hitCount == b.damage.hitCount
               && Mathf.Approximately(a.cooldown, b.cooldown) && Mathf.Approximately(a.targeting.range, b.targeting.range)
               && string.Equals(a.shape.type, b.shape.type, System.StringComparison.OrdinalIgnoreCase);
    }

    private static string DescribeWeapon(AttackProfile p)
    {
        // Example: "Cannon (12 x2 damage, range 6, every 1.2s)"; a single hit drops " x2". This is
        // the wording that Symbolize's damage and range-and-every rules turn into tokens.
        string hits = p.HitCount > 1 ? " x" + p.HitCount : "";
        return p.Name.ToString() + " (" + N(p.Damage.ToFloat()) + hits + " damage, range " + N(p.Range.ToFloat()) + ", every " + N(p.Cooldown.ToFloat()) + "s)";
    }

    private static bool HasTag(UnitDefinition def, string tag)
    {
        if (def.tags == null)
        {
            return false;
        }
        foreach (string t in def.tags)
        {
            // Tags match case-insensitively, and a null list has no tags.
            if (string.Equals(t, tag, System.StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }
        }
        return false;
    }

    private static string RaceName(string id)
    {
        if (string.IsNullOrEmpty(id))
        {
            return "Unknown";
        }
        // Underscores and hyphens become spaces before title-casing, so "storm_riders" gives
        // "Storm Riders"; a missing race reads "Unknown".
        return Inv.TextInfo.ToTitleCase(id.Replace('_', ' ').Replace('-', ' '));
    }

    private static string LowerFirst(string s)
    {
        if (string.IsNullOrEmpty(s))
        {
            return s;
        }
        return char.ToLowerInvariant(s[0]) + s.Substring(1);
    }

    private static string RaceOfUnitIndex(byte unitIndex)
    {
        // Goes from index to name to definition; the ?. yields null when no definition is found.
        return UnitCardLibrary.Find(UnitCardLibrary.NameOfIndex(unitIndex))?.race;
    }

    private static string CloakGrantText(string raceId)
    {
        // With a race verb, the verb is spliced in after a dash with its first letter lowered;
        // without one, only the generic rule is stated.
        string verb = SubEther.CloakVerb(raceId);
        if (verb != null)
        {
            return "Becomes cloaked — " + LowerFirst(verb) + ": enemies cannot target it unless a detector reveals it";
        }
        return "Becomes cloaked: enemies cannot target it unless a detector reveals it";
    }

    private static string DetectGrantText(string raceId)
    {
        // Same pattern as the cloak text: the race verb is added after a dash when there is one.
        string verb = SubEther.DetectVerb(raceId);
        if (verb != null)
        {
            return "Reveals cloaked enemies in sight range — " + LowerFirst(verb);
        }
        return "Reveals cloaked enemies in sight range";
    }

    // An upgrade's card: its name and cost, what kind of upgrade it is, its terse lines and its plain sentence
    public static HoverCard.Content ForUpgrade(UnitUpgradeDef d, string unitName, string description, bool owned, bool tierLocked, System.Func<byte, string> unitNameOf)
    {
        // Owned upgrades show "OWNED" where the cost would be. The type line names a flavour pick,
        // a levelled stat upgrade (a non-zero TierGroup, for example "Stat upgrade  ·  level 2")
        // or a plain upgrade, followed by the unit name.
        HoverCard.Content card = new HoverCard.Content
        {
            Title = d.Name.ToString(),
            Cost = owned ? "OWNED" : N(d.Cost.ToFloat()),
            TypeLine = (d.IsFlavor ? "Flavor  ·  pick one per marker"
                        : d.TierGroup != 0 ? string.Format("Stat upgrade  ·  level {0}", d.TierLevel) : "Upgrade") + "  ·  " + unitName,
            Text = string.IsNullOrEmpty(description) ? null : description
        };
        // DescribeUpgrade and PlainUpgrade each run BuildUpgrade on their own, so the upgrade is
        // walked twice: once for the lines and once for the sentence.
        card.Lines.AddRange(DescribeUpgrade(d, unitNameOf));
        card.Plain = PlainUpgrade(d, unitNameOf);
        // An upgrade that yields no terse lines still shows one placeholder line.
        if (card.Lines.Count == 0)
        {
            card.Lines.Add("No stat changes listed.");
        }
        // Owned takes precedence over the tier lock, so an owned upgrade never shows the locked
        // footer.
        if (owned)
        {
            card.Footer = d.IsFlavor ? "Owned — toggle it per marker" : "Owned";
        }
        else if (tierLocked)
        {
            card.Footer = "Locked — unlock a higher tier first";
        }
        return card;
    }

    // A terse line's label, coloured when a colour is given
    private static string Pre(string label, string colorOn = null)
    {
        // Examples: Pre("Self") gives "Self: ", and Pre("Target", FoeOn) wraps "Target:" between
        // the foe marker and ColorOff, followed by a space.
        return colorOn != null ? colorOn + label + ":" + ColorOff + " " : label + ": ";
    }

    private static string WeaponSym(bool ground, bool air)
    {
        // Both flags give "{gr}{ai}"; neither gives an empty string.
        return (ground ? "{gr}" : "") + (air ? "{ai}" : "");
    }

    private static string Secs(float seconds)
    {
        // Durations use {du} and cooldowns use {cd}: Secs(3) is "3{du}" and Cd(8) is "8{cd}".
        return N(seconds) + "{du}";
    }

    private static string Cd(float seconds)
    {
        return N(seconds) + "{cd}";
    }

    private static string TokenOfFalloff(DamageFalloff f)
    {
        // The same three cases as FalloffLetter, in token form.
        return f == DamageFalloff.Diminishing ? "{fD}" : f == DamageFalloff.FHQ ? "{fS}" : "{fF}";
    }

    private static string PlusN(int n)
    {
        // Positive counts get a "+", negative ones keep their "-", and zero prints "0".
        return (n > 0 ? "+" : "") + n;
    }

    // Effects whose magnitude is a fraction, printed as a percentage
    private static bool IsPercentEffect(StatusEffectType t)
    {
        // Baked magnitudes for these types are fractions, where 0.2 means 20%. Catalogue
        // magnitudes are whole percents and are divided by 100 before formatting.
        return t == StatusEffectType.DamageDealtPct || t == StatusEffectType.AttackSpeedPct || t == StatusEffectType.RangePct
               || t == StatusEffectType.MoveSpeedPct || t == StatusEffectType.DotResistPct;
    }

    private static string HealPoolsShort(HealText.Pools q)
    {
        return HealPoolsShort(q.Health, q.Shields, q.PriorityShields, q.HealthMult, q.ShieldMult);
    }

    // Which pools a heal restores, in the order it fills them, each with its multiplier when not 100%
    private static string HealPoolsShort(bool health, bool shields, bool priorityShields, float healthMult, float shieldMult)
    {
        // Multipliers are rounded to whole percents, and exactly 100 prints no percentage: health
        // 0.5 and shields 1.0 give "{hp}50%" and "{sh}".
        int healthPct = Mathf.RoundToInt(healthMult * 100f);
        int shieldPct = Mathf.RoundToInt(shieldMult * 100f);
        string hp = "{hp}" + (healthPct == 100 ? "" : healthPct + "%");
        string sh = "{sh}" + (shieldPct == 100 ? "" : shieldPct + "%");
        // With both pools, the order shows which fills first, so priority shields give "{sh}{hp}".
        // With a single pool only that pool shows, and with neither flag set the health token is
        // returned.
        if (health && shields)
        {
            return priorityShields ? sh + hp : hp + sh;
        }
        return shields ? sh : hp;
    }

    private static string ShortEffect(StatusEffectType type, float m)
    {
        // Expects percent-type magnitudes as fractions, so a move-speed slow of -0.2 reads
        // "-20%{mv}".
        switch (type)
        {
            case StatusEffectType.DamageOverTime:
                return N(m) + "{bn}/s";
            case StatusEffectType.Derez:
                return N(m) + "{dz}/s";
            case StatusEffectType.Poison:
                return N(m) + "{ps}/s";
            case StatusEffectType.Bleed:
                return "bleed " + N(m) + "/s";
            case StatusEffectType.Static:
                return "static " + N(m) + "/s";
            case StatusEffectType.DamageDealtPct:
                return SignedPct(m) + "{dm}";
            case StatusEffectType.AttackSpeedPct:
                return SignedPct(m) + "{as}";
            case StatusEffectType.RangePct:
                return SignedPct(m) + "{rg}";
            case StatusEffectType.MoveSpeedPct:
                return SignedPct(m) + "{mv}";
            case StatusEffectType.ArmorAdd:
                return Signed(m) + "{ar}";
            case StatusEffectType.HealthRegenAdd:
                return Signed(m) + "{hr}/s";
            case StatusEffectType.Mending:
                return N(m) + "{hr}/s mending";
            case StatusEffectType.Detection:
                return "{dt} sees cloaked";
            case StatusEffectType.Rooted:
                return "{rt} rooted";
            case StatusEffectType.Disarmed:
                return "{da} disarmed";
            case StatusEffectType.Grounded:
                return "{gd} grounded";
            case StatusEffectType.DotResistPct:
                // 0.25 reads "-25% {bn}{ps}{dz} taken"; one reduction covers all three
                // damage-over-time tokens.
                return "-" + N(m * 100f) + "% {bn}{ps}{dz} taken";
            case StatusEffectType.Seeded:
                return "{sd} seeded x" + N(m);
            default:
                // An unlisted type prints its enum name and magnitude.
                return string.Format("{0} {1}", type, N(m));
        }
    }

    // A baked status application as a terse line
    private static string ShortApplication(StatusEffectApplication e)
    {
        // Builds one terse part per non-empty slot, joins them with spaces, then appends the
        // duration and a single stacking note.
        var parts = new List<string>();
        bool stacks = e.MagnitudeStacking == MagnitudeStackRule.Increase;
        bool uncapped = false;

        // The local function appends to parts and can set uncapped, both captured from this
        // method. Each slot adds its own text, and the uncapped note is emitted only once, after
        // both slots.
        void AddPart(StatusEffectType type, fp magnitude, fp ceiling)
        {
            if (type == StatusEffectType.None)
            {
                return;
            }
            // A capped bleed shows its cap instead of the per-application magnitude.
            if (type == StatusEffectType.Bleed && ceiling.Raw > 0)
            {
                parts.Add(ShortEffect(type, ceiling.ToFloat()));
                return;
            }
            string text = ShortEffect(type, magnitude.ToFloat());
            // Capped stacking shows the cap, as a percent for percent effects: a move-speed slow
            // of -0.2 stacking to 0.6 reads "-20%{mv} (max 60%)". Damage-over-time effects show
            // their cap even without the Increase rule.
            if ((stacks || StatusEffects.IsDamageOverTime(type)) && ceiling.Raw > 0)
            {
                text += IsPercentEffect(type) ? " (max " + N(ceiling.ToFloat() * 100f) + "%)" : " (max " + N(ceiling.ToFloat()) + ")";
            }
            else if (stacks)
            {
                uncapped = true;
            }
            parts.Add(text);
        }

        AddPart(e.Type1, e.Magnitude1, e.MaxMagnitude);
        AddPart(e.Type2, e.Magnitude2, e.MaxMagnitude2);
        string result = string.Join(" ", parts);
        // Durations at or under RefreshWindow are left out; a 3 s duration appends "3{du}".
        if (e.Duration.ToFloat() > RefreshWindow)
        {
            result += " " + Secs(e.Duration.ToFloat());
        }
        // The uncapped note is added once, after the duration, however many slots stack without a
        // cap.
        if (uncapped)
        {
            result += " (stacks)";
        }
        return result;
    }

    // A catalogue effect list as a terse line; a duration shared by every effect is printed once at the end
    private static string ShortEffectDefs(StatusEffectDef[] defs)
    {
        // Like DescribeEffectDefs but in token form; it returns null under the same conditions.
        if (defs == null || defs.Length == 0)
        {
            return null;
        }
        var parts = new List<string>();
        var durations = new List<float>();
        foreach (StatusEffectDef effect in defs)
        {
            StatusEffectType type;
            if (effect == null || !System.Enum.TryParse(effect.type, true, out type) || type == StatusEffectType.None)
            {
                continue;
            }
            string text = ShortEffect(type, IsPercentEffect(type) ? effect.magnitude / 100f : effect.magnitude);
            bool dot = StatusEffects.IsDamageOverTime(type);
            if (dot && effect.maxMagnitude > 0f)
            {
                text += " (max " + N(effect.maxMagnitude) + ")";
            }
            else if (dot || string.Equals(effect.magnitudeRule, "Increase", System.StringComparison.OrdinalIgnoreCase))
            {
                text += " (stacks)";
            }
            parts.Add(text);
            // Durations inside the refresh window are stored as 0, so they never print.
            durations.Add(effect.duration > RefreshWindow ? effect.duration : 0f);
        }
        if (parts.Count == 0)
        {
            return null;
        }
        // A duration is shared only when there are two or more effects and all have the same
        // positive duration; it then prints once at the end, so two 2 s effects read "A B 2{du}".
        // A lone effect is never shared and gets its duration inserted instead.
        bool shared = parts.Count > 1 && durations[0] > 0f && durations.TrueForAll(x => Mathf.Approximately(x, durations[0]));
        for (int i = 0; i < parts.Count; i++)
        {
            // Without a shared duration, each effect with a duration gets its own, placed before
            // any bracketed note.
            if (!shared && durations[i] > 0f)
            {
                parts[i] = InsertDuration(parts[i], durations[i]);
            }
        }
        string joined = string.Join(" ", parts);
        return shared ? joined + " " + Secs(durations[0]) : joined;
    }

    // Puts a duration before any bracketed note at the end of a terse effect
    private static string InsertDuration(string text, float seconds)
    {
        // Example: "4{bn}/s (max 12)" with 3 s becomes "4{bn}/s 3{du} (max 12)"; text with no " ("
        // simply gets the duration appended.
        int bracket = text.IndexOf(" (", System.StringComparison.Ordinal);
        if (bracket >= 0)
        {
            return text.Substring(0, bracket) + " " + Secs(seconds) + text.Substring(bracket);
        }
        return text + " " + Secs(seconds);
    }

    // A weapon modifier set as terse symbol parts and as plain phrases, one pair per non-zero change
    private static (List<string> Symbols, List<string> Words) WeaponMods(float damage, int hits, float speedPct, float rangeAdd, float rangePct, float radius, float width, int bounces, float bounceRange, float lifestealPct, float knockback, float beamWidth, float blastRadius, float skipBlast, float shieldPct, float rampPct, float rampCapPct, List<(string tag, float extra)> bonuses)
    {
        // The symbol list and the word list grow together, so index i in one always matches index
        // i in the other.
        var symbols = new List<string>();
        var words = new List<string>();

        void Add(string symbol, string word)
        {
            symbols.Add(symbol);
            words.Add(word);
        }

        // Each non-zero modifier adds one symbol and one matching phrase, in this fixed order, so
        // callers can join either list and get the same sequence.
        if (damage != 0f)
        {
            Add(Signed(damage) + "{dm}", Signed(damage) + " damage");
        }
        if (hits != 0)
        {
            // Example: +1 hit reads "+1{hi}" and "+1 hit per attack", while -2 reads "-2{hi}" and
            // "-2 hits per attack".
            Add(PlusN(hits) + "{hi}", PlusN(hits) + " hit" + (System.Math.Abs(hits) == 1 ? "" : "s") + " per attack");
        }
        // Percent arguments arrive as whole percents here, so 15 reads "+15%{as}".
        if (speedPct != 0f)
        {
            Add(Signed(speedPct) + "%{as}", Signed(speedPct) + "% attack speed");
        }
        if (rangeAdd != 0f)
        {
            Add(Signed(rangeAdd) + "{rg}", Signed(rangeAdd) + " range");
        }
        if (rangePct != 0f)
        {
            Add(Signed(rangePct) + "%{rg}", Signed(rangePct) + "% range");
        }
        if (radius != 0f)
        {
            Add(Signed(radius) + "{spl}", Signed(radius) + " splash radius");
        }
        if (width != 0f)
        {
            Add(Signed(width) + "{bm}", Signed(width) + " beam width");
        }
        if (bounces != 0)
        {
            Add(PlusN(bounces) + "{ch}", PlusN(bounces) + " chain hop" + (System.Math.Abs(bounces) == 1 ? "" : "s"));
        }
        if (bounceRange != 0f)
        {
            Add(Signed(bounceRange) + "{rg}{ch}", Signed(bounceRange) + " chain reach");
        }
        if (lifestealPct != 0f)
        {
            Add(Signed(lifestealPct) + "% lifesteal", Signed(lifestealPct) + "% lifesteal");
        }
        if (knockback != 0f)
        {
            Add("knockback " + N(knockback), "knockback " + N(knockback));
        }
        // Beam width, blast radius and skip blast describe a new hit shape and are listed only
        // when positive, never as reductions.
        if (beamWidth > 0f)
        {
            Add("becomes a {bm}" + N(beamWidth) + " piercing beam", "a piercing beam " + N(beamWidth) + " wide");
        }
        if (blastRadius > 0f)
        {
            Add("becomes a " + N(blastRadius) + "{spl}{fF} blast", "a blast of radius " + N(blastRadius));
        }
        if (skipBlast > 0f)
        {
            Add("every landing and skip explodes " + N(skipBlast) + "{spl}{fS}", "an explosion of radius " + N(skipBlast) + " at every landing and skip");
        }
        if (shieldPct != 0f)
        {
            Add(Signed(shieldPct) + "%{dm} vs {sh}", Signed(shieldPct) + "% damage to shields");
        }
        if (rampPct != 0f)
        {
            Add("{rp} " + Signed(rampPct) + "%/s", Signed(rampPct) + "% damage ramp speed");
        }
        if (rampCapPct != 0f)
        {
            Add("{rp} cap " + Signed(rampCapPct) + "%", "a damage ramp cap " + Signed(rampCapPct) + "% higher");
        }
        // Tagged bonuses come last, one pair each, for example "+3{dm} vs Heavy".
        if (bonuses != null)
        {
            foreach ((string tag, float extra) in bonuses)
            {
                Add(Signed(extra) + "{dm} vs " + tag, Signed(extra) + " damage to " + tag + " targets");
            }
        }
        return (symbols, words);
    }

    private static (List<string> Symbols, List<string> Words) WeaponMods(WeaponModifiers m)
    {
        var bonuses = new List<(string tag, float extra)>();
        // Every baked bonus slot with a tag is passed on, and fractional baked values are
        // multiplied into whole percents, so both sources reach WeaponMods in the same units.
        if (m.BonusAdd.Tag1 != UnitTag.None)
        {
            bonuses.Add((m.BonusAdd.Tag1.ToString(), m.BonusAdd.Extra1.ToFloat()));
        }
        if (m.BonusAdd.Tag2 != UnitTag.None)
        {
            bonuses.Add((m.BonusAdd.Tag2.ToString(), m.BonusAdd.Extra2.ToFloat()));
        }
        return WeaponMods(m.DamageAdd.ToFloat(), m.HitCountAdd, m.AttackSpeedPct.ToFloat() * 100f, m.RangeAdd.ToFloat(), m.RangePct.ToFloat() * 100f,
            m.RadiusAdd.ToFloat(), m.WidthAdd.ToFloat(), m.BounceCountAdd, m.BounceRangeAdd.ToFloat(), m.LifestealAdd.ToFloat() * 100f,
            m.KnockbackAdd.ToFloat(), m.BeamWidth.ToFloat(), m.BlastRadius.ToFloat(), m.SkipBlastRadius.ToFloat(), m.ShieldDamageAdd.ToFloat() * 100f,
            m.FocusRampAdd.ToFloat() * 100f, m.FocusRampMaxAdd.ToFloat() * 100f, bonuses);
    }

    private static (List<string> Symbols, List<string> Words) WeaponModsDef(WeaponModsDef m)
    {
        // A missing modifier block yields two empty lists, which callers read as "nothing
        // changes".
        if (m == null)
        {
            return (new List<string>(), new List<string>());
        }
        var bonuses = new List<(string tag, float extra)>();
        if (m.bonus != null)
        {
            foreach (BonusDef b in m.bonus)
            {
                // Null entries and untagged bonuses are skipped; tags keep their catalogue
                // spelling.
                if (b != null && !string.IsNullOrEmpty(b.tag))
                {
                    bonuses.Add((b.tag, b.extra));
                }
            }
        }
        // Catalogue percents are already whole numbers, so every field is passed across
        // unconverted.
        return WeaponMods(m.damageAdd, m.hitCountAdd, m.attackSpeedPct, m.rangeAdd, m.rangePct, m.radiusAdd, m.widthAdd, m.bounceCountAdd,
            m.bounceRangeAdd, m.lifestealPctAdd, m.knockbackAdd, m.beamWidth, m.blastRadius, m.skipBlastRadius, m.shieldDamagePct,
            m.focusRampPctAdd, m.focusRampMaxPctAdd, bonuses);
    }

    private static string ShortFacts(WeaponFacts f)
    {
        // Example: Cannon, 12 damage, 2 hits, splash 1.5 with a stepped falloff, range 6, cooldown
        // 1.2 gives "Cannon 12{dm} 2{hi} 1.5{spl}{fS} 6{rg} 1.2{sw}". A single hit, no splash or
        // no left-behind unit drops that part.
        string hits = f.Hits > 1 ? string.Format(" {0}{{hi}}", f.Hits) : "";
        string splash = f.Radius > 0f ? " " + N(f.Radius) + "{spl}" + TokenOfFalloff(f.Fall) : "";
        string leaves = string.IsNullOrEmpty(f.Leaves) ? "" : " leaves " + f.Leaves;
        return f.Name + " " + N(f.Damage) + "{dm}" + hits + splash + " " + N(f.Range) + "{rg} " + N(f.Cooldown) + "{sw}" + leaves;
    }

    // What a replacement weapon changes against the one it replaces; null when nothing differs
    private static string ShortCompare(WeaponFacts now, WeaponFacts before)
    {
        // Only facts that differ are listed: damage and radius as signed differences, hits and
        // cooldown as the new value alongside the old one.
        var parts = new List<string>();
        if (!Mathf.Approximately(now.Damage, before.Damage))
        {
            parts.Add(Signed(now.Damage - before.Damage) + "{dm}");
        }
        if (now.Hits != before.Hits)
        {
            parts.Add(string.Format("{0}{{hi}} (was {1})", now.Hits, before.Hits));
        }
        if (!Mathf.Approximately(now.Radius, before.Radius))
        {
            // Gaining or losing splash reads "adds 1.5{spl}" or "no {spl}" rather than as a
            // difference.
            if (before.Radius <= 0f)
            {
                parts.Add("adds " + N(now.Radius) + "{spl}");
            }
            else if (now.Radius <= 0f)
            {
                parts.Add("no {spl}");
            }
            else
            {
                parts.Add(Signed(now.Radius - before.Radius) + "{spl}");
            }
        }
        // Falloff is compared only when both weapons splash.
        if (now.Radius > 0f && before.Radius > 0f && now.Fall != before.Fall)
        {
            parts.Add(TokenOfFalloff(before.Fall) + " to " + TokenOfFalloff(now.Fall));
        }
        if (!Mathf.Approximately(now.Range, before.Range))
        {
            parts.Add(Signed(now.Range - before.Range) + "{rg}");
        }
        if (!Mathf.Approximately(now.Cooldown, before.Cooldown))
        {
            parts.Add(N(now.Cooldown) + "{sw} (was " + N(before.Cooldown) + ")");
        }
        // A dropped left-behind unit is not reported; only a new or changed one is.
        if (!string.IsNullOrEmpty(now.Leaves) && now.Leaves != before.Leaves)
        {
            parts.Add("leaves " + now.Leaves + (string.IsNullOrEmpty(before.Leaves) ? "" : " (was " + before.Leaves + ")"));
        }
        // Example: damage 15 against 12 and cooldown 1 against 1.2 give "vs Cannon: +3{dm} 1{sw}
        // (was 1.2)", named after the old weapon. The "vs " start matches NewFormatLine, so
        // Symbolize leaves the line as it is.
        return parts.Count != 0 ? "vs " + before.Name + ": " + string.Join(" ", parts) : null;
    }

    // An ability as a terse line, led by the race's own wording for the moves that have one
    private static string ShortAbilityText(AbilityFacts a, string raceId)
    {
        // Switches on the lowered type name, so baked enum names and catalogue strings land on the
        // same cases.
        string cd = "(" + Cd(a.Cooldown) + ")";
        string effect = string.IsNullOrEmpty(a.Effect) ? "" : a.Effect;
        // Only the blink and pounce texts append the impact suffix.
        string impact = a.ImpactAttacks > 0
            ? string.Format(", next {0} attack{1} x{2}{{dm}}", a.ImpactAttacks, a.ImpactAttacks == 1 ? "" : "s", N(a.ImpactMult))
            : "";
        string type = (a.Type ?? "").ToLowerInvariant();
        string text;
        switch (type)
        {
            case "engagesprint":
                text = "sprint x" + N(a.Magnitude) + "{mv} " + Secs(a.Duration) + " on closing in " + cd;
                break;
            case "aoestatuspulse":
            {
                // A self-targeted pulse puts "self " in front of the effect.
                string self = string.Equals(a.Targeting, "Self", System.StringComparison.OrdinalIgnoreCase) ? "self " : "";
                text = "pulse " + N(a.Radius) + "{rg} " + cd + " " + self + effect;
                break;
            }
            case "blinktotarget":
                // With a trigger range the unit teleports behind its target; without one, the
                // magnitude is the fraction of the distance covered.
                text = a.TriggerRange > 0f
                    ? "teleports behind a target (" + N(a.TriggerRange) + "{rg}) " + cd + impact
                    : "teleports " + N(a.Magnitude * 100f) + "% to its target " + cd + impact;
                break;
            case "targetedstatus":
                text = "target " + N(a.Radius) + "{rg}: " + effect + " " + cd;
                break;
            case "pullfarthest":
                text = "pulls the farthest " + N(a.Radius) + "{rg}, " + N(a.Magnitude) + " closer" + (effect.Length > 0 ? ": " + effect : "") + " " + cd;
                break;
            case "pushcone":
                text = "pushes back " + N(a.Magnitude) + " " + N(a.Radius) + "{rg}" + (a.ConeAngle > 0f ? " " + N(a.ConeAngle) + "°" : "")
                    + (effect.Length > 0 ? ": " + effect : "") + " " + cd;
                break;
            case "blinkback":
                text = "steps back " + (a.Magnitude > 0f ? N(a.Magnitude) : "its range") + "{rg} after hits " + cd;
                break;
            case "slowfield":
                text = "passive " + N(a.Radius) + "{rg} ahead" + (a.ConeAngle > 0f && a.ConeAngle < 360f ? " " + N(a.ConeAngle) + "°" : "") + ": " + effect;
                break;
            case "blinkallyback":
                // StopGap holds the shield fraction here, so 0.3 reads "30%{sh} or less".
                text = "ally at " + N(a.StopGap * 100f) + "%{sh} or less (" + N(a.Radius) + "{rg}) blinks back " + N(a.Magnitude) + " " + cd;
                break;
            case "poppulse":
                text = "pops every {mk} " + N(a.Radius) + "{rg} " + cd + (a.Magnitude > 0f ? " +" + N(a.Magnitude) + "{dm}" : "");
                break;
            case "growingfield":
                // Magnitude and StopGap are doubled into widths: 1 and 2.5 read "2-5 wide".
                text = "passive field " + N(a.Radius) + "{rg} ahead, " + N(a.Magnitude * 2f) + "-" + N(a.StopGap * 2f) + " wide: " + effect;
                break;
            case "bombrun":
                // StopGap holds the bomb radius here and Spawn names what the bombs leave; a
                // missing spawn reads "fire".
                text = string.Format("{0} bombs {1}{{dm}} {2}{{spl}} leave {3} {4}",
                    a.Count, N(a.Magnitude), N(a.StopGap), string.IsNullOrEmpty(a.Spawn) ? "fire" : a.Spawn, cd);
                break;
            case "lobspawn":
                // With no radius the spawn is launched from the unit; with a radius it is lobbed
                // at the rearmost foe inside it.
                text = a.Radius <= 0f
                    ? "each attack launches a " + (string.IsNullOrEmpty(a.Spawn) ? "unit" : a.Spawn) + " " + cd
                    : "each attack lobs a " + (string.IsNullOrEmpty(a.Spawn) ? "unit" : a.Spawn) + " at the rearmost (" + N(a.Radius) + "{rg}) " + cd;
                break;
            case "throwspawn":
                text = "tosses " + (string.IsNullOrEmpty(a.Spawn) ? "a unit" : a.Spawn) + (a.Count > 1 ? " x" + a.Count : "") + " " + N(a.Radius)
                    + "{rg} ahead of its patient" + (a.TriggerRange > 0f ? ", else at a foe (" + N(a.TriggerRange) + "{rg})" : "") + " " + cd;
                break;
            case "pounce":
                // When there is no trigger range, the leap distance also serves as the trigger
                // distance.
                text = "leaps onto the rearmost (" + N(a.Magnitude) + "{rg}) once a foe is within " + N(a.TriggerRange > 0f ? a.TriggerRange : a.Magnitude) + "{rg} " + cd + impact;
                break;
            case "grenade":
                text = "grenade x" + N(a.Magnitude) + "{dm} " + N(a.Radius) + "{spl}{fD}" + (effect.Length > 0 ? " " + effect : "") + " " + cd;
                break;
            case "selfstatus":
                text = a.SelfCost > 0f
                    ? "above " + N(a.SelfMinHealth) + "{hp}, pays " + N(a.SelfCost) + "{hp}: " + effect + " " + cd
                    : "digs in: " + effect + " " + cd;
                break;
            case "spawnbehind":
                text = "spawns " + (string.IsNullOrEmpty(a.Spawn) ? "a unit" : a.Spawn) + " behind it " + cd;
                break;
            default:
                // An unknown type prints its raw name with the cooldown.
                text = a.Type + " " + cd;
                break;
        }
        // Five movement types take the race lead, joined with ": " on the terse line; a null lead
        // leaves the text unchanged.
        string lead = type == "blinktotarget" || type == "blinkback" || type == "pullfarthest" || type == "pushcone" || type == "blinkallyback"
            ? SubEther.Lead(raceId) : null;
        return lead != null ? Capitalize(lead) + ": " + text : text;
    }

    private static AbilityFacts FactsOfAbility(UnitAbility a, System.Func<byte, string> unitNameOf)
    {
        // The baked cone is stored as the cosine of its half angle, so the full angle is 2·acos(c)
        // in degrees, with c clamped first so rounding cannot leave acos's domain. c = 0.5 gives
        // 120°, and a raw value of 0 gives 0.
        float cone = a.ConeHalfCos.Raw != 0 ? Mathf.Acos(Mathf.Clamp(a.ConeHalfCos.ToFloat(), -1f, 1f)) * 2f * Mathf.Rad2Deg : 0f;
        // Spawn stays null when the index is 0 or no name lookup is passed. Effect and PlainEffect
        // hold the terse and worded forms, so either formatter can work from the same facts.
        return new AbilityFacts
        {
            Type = a.Type.ToString(),
            Targeting = a.Targeting.ToString(),
            Spawn = a.SpawnUnit != 0 && unitNameOf != null ? unitNameOf(a.SpawnUnit) : null,
            Effect = a.Effect.Type1 != StatusEffectType.None ? ShortApplication(a.Effect) : null,
            PlainEffect = a.Effect.Type1 != StatusEffectType.None ? DescribeApplication(a.Effect) : null,
            Cooldown = a.Cooldown.ToFloat(),
            Radius = a.Radius.ToFloat(),
            Magnitude = a.Magnitude.ToFloat(),
            Duration = a.Duration.ToFloat(),
            TriggerRange = a.TriggerRange.ToFloat(),
            StopGap = a.StopGap.ToFloat(),
            SelfCost = a.SelfCost.ToFloat(),
            SelfMinHealth = a.SelfMinHealth.ToFloat(),
            ConeAngle = cone,
            ImpactMult = a.ImpactMult.ToFloat(),
            Count = a.Count,
            ImpactAttacks = a.ImpactAttacks
        };
    }

    private static AbilityFacts FactsOfAbilityDef(AbilityDef a)
    {
        // Catalogue values are passed as stored: the cone angle is already in degrees, and spawn
        // ids are turned into names by the library lookup.
        return new AbilityFacts
        {
            Type = a.type,
            Targeting = a.targeting,
            Spawn = string.IsNullOrEmpty(a.spawnUnit) ? null : UnitCardLibrary.NameOf(a.spawnUnit),
            Effect = ShortEffectDefs(a.effects),
            PlainEffect = DescribeEffectDefs(a.effects),
            Cooldown = a.cooldown,
            Radius = a.radius,
            Magnitude = a.magnitude,
            Duration = a.duration,
            TriggerRange = a.triggerRange,
            StopGap = a.stopGap,
            SelfCost = a.selfCost,
            SelfMinHealth = a.selfCostMinHealth,
            ConeAngle = a.coneAngle,
            ImpactMult = a.impactMult,
            Count = a.count,
            ImpactAttacks = a.impactAttacks
        };
    }

    private static string ShortAbility(UnitAbility a, System.Func<byte, string> unitNameOf, string raceId)
    {
        return ShortAbilityText(FactsOfAbility(a, unitNameOf), raceId);
    }

    private static string ShortAbilityDef(AbilityDef a, string raceId)
    {
        return ShortAbilityText(FactsOfAbilityDef(a), raceId);
    }

    // An ability as a plain phrase, led by the race's own wording for the moves that have one
    private static string PlainAbilityText(AbilityFacts a, string raceId)
    {
        // Follows ShortAbilityText case for case, in full words: cooldowns read "(8s cooldown)"
        // and a missing spawn reads "unit".
        string cd = "(" + N(a.Cooldown) + "s cooldown)";
        string effect = string.IsNullOrEmpty(a.PlainEffect) ? "" : a.PlainEffect;
        string spawn = string.IsNullOrEmpty(a.Spawn) ? "unit" : a.Spawn;
        string impact = a.ImpactAttacks > 0
            ? string.Format("; once it lands, its next {0} attack{1} deal x{2} damage", a.ImpactAttacks, a.ImpactAttacks == 1 ? "" : "s", N(a.ImpactMult))
            : "";
        string type = (a.Type ?? "").ToLowerInvariant();
        string text;
        switch (type)
        {
            case "engagesprint":
                text = "sprints at x" + N(a.Magnitude) + " speed for " + N(a.Duration) + "s when closing on a target " + cd;
                break;
            case "aoestatuspulse":
            {
                string who = string.Equals(a.Targeting, "Allies", System.StringComparison.OrdinalIgnoreCase) ? "allies get"
                    : string.Equals(a.Targeting, "Self", System.StringComparison.OrdinalIgnoreCase) ? "it gets" : "enemies get";
                text = "every " + N(a.Cooldown) + "s, pulses " + N(a.Radius) + " around itself: " + who + " " + effect;
                break;
            }
            case "blinktotarget":
                text = a.TriggerRange > 0f
                    ? "once its target is within " + N(a.TriggerRange) + ", teleports behind it " + cd + impact
                    : "teleports " + N(a.Magnitude * 100f) + "% of the way to its target " + cd + impact;
                break;
            case "targetedstatus":
                text = "afflicts its target within " + N(a.Radius) + ": " + effect + " " + cd;
                break;
            case "pullfarthest":
                text = "drags the farthest enemy within " + N(a.Radius) + " up to " + N(a.Magnitude) + " closer"
                    + (effect.Length > 0 ? ", and that enemy gets " + effect : "") + " " + cd;
                break;
            case "pushcone":
                text = "blasts enemies within " + N(a.Radius) + " back " + N(a.Magnitude) + (a.ConeAngle > 0f ? " in a " + N(a.ConeAngle) + "° cone" : "")
                    + (effect.Length > 0 ? ", and they get " + effect : "") + " " + cd;
                break;
            case "blinkback":
                // A magnitude of zero or less falls back to stepping back by its attack range.
                text = "after hitting a target, steps back " + (a.Magnitude > 0f ? N(a.Magnitude) : "its attack range") + " away from it " + cd;
                break;
            case "slowfield":
                text = "passive: enemy ground units within " + N(a.Radius) + " ahead of it"
                    + (a.ConeAngle > 0f && a.ConeAngle < 360f ? " (" + N(a.ConeAngle) + "° cone)" : "") + " get " + effect;
                break;
            case "blinkallyback":
                text = "blinks an ally within " + N(a.Radius) + " whose shields are down to " + N(a.StopGap * 100f) + "% or less back " + N(a.Magnitude) + " " + cd;
                break;
            case "poppulse":
                text = "every " + N(a.Cooldown) + "s, sets off every mark within " + N(a.Radius) + " at once"
                    + (a.Magnitude > 0f ? ", +" + N(a.Magnitude) + " damage to every enemy there" : "");
                break;
            case "growingfield":
                // As in the terse form, Magnitude and StopGap are half widths and are doubled
                // here.
                text = "passive: a field " + N(a.Radius) + " ahead of it, " + N(a.Magnitude * 2f) + " wide when it moves and widening to "
                    + N(a.StopGap * 2f) + " over " + N(a.Duration) + "s of holding still: enemy ground units in it get " + effect;
                break;
            case "bombrun":
                text = string.Format("circles the nearest enemy ground unit and flies a bombing run through it, dropping {0} bombs in a line ({1} damage each, radius {2}) that leave {3} burning on the ground {4}",
                    a.Count, N(a.Magnitude), N(a.StopGap), string.IsNullOrEmpty(a.Spawn) ? "fire" : a.Spawn, cd);
                break;
            case "lobspawn":
                text = a.Radius <= 0f
                    ? "on every attack, launches a " + spawn + " from itself " + cd
                    : "on every attack, lobs a " + spawn + " onto the enemy ground unit furthest back within " + N(a.Radius) + " " + cd;
                break;
            case "throwspawn":
                text = "while it heals, tosses a " + spawn + " to land " + N(a.Radius) + " in front of its patient"
                    + (a.TriggerRange > 0f ? "; with nobody to heal, stops and tosses it toward any enemy within " + N(a.TriggerRange) : "") + " " + cd;
                break;
            case "pounce":
                text = "once an enemy is within " + N(a.TriggerRange > 0f ? a.TriggerRange : a.Magnitude) + ", leaps onto the enemy furthest back within "
                    + N(a.Magnitude) + " " + cd + impact;
                break;
            case "grenade":
                text = "lobs a grenade at its target: x" + N(a.Magnitude) + " its damage to everything within " + N(a.Radius) + " of the blast"
                    + (effect.Length > 0 ? ", and " + effect : "") + " " + cd;
                break;
            case "selfstatus":
                text = a.SelfCost > 0f
                    ? "when fighting above " + N(a.SelfMinHealth) + " health, pays " + N(a.SelfCost) + " health to get " + effect + " " + cd
                    : "when fighting, digs in and gets " + effect + " " + cd;
                break;
            case "spawnbehind":
                text = "spawns a " + spawn + " behind itself every " + N(a.Cooldown) + "s";
                break;
            default:
                text = a.Type + " " + cd;
                break;
        }
        string lead = type == "blinktotarget" || type == "blinkback" || type == "pullfarthest" || type == "pushcone" || type == "blinkallyback"
            ? SubEther.Lead(raceId) : null;
        // The plain form joins the lead with ", " and keeps its case; BuildUpgrade places the
        // result after "gets an ability: ".
        return lead != null ? lead + ", " + text : text;
    }

    private static string PlainFacts(WeaponFacts f)
    {
        // Example: "Cannon (12 x2 damage, splash radius 1.5, range 6, every 1.2s)"; a single hit,
        // no splash or no left-behind unit drops that part.
        string hits = f.Hits > 1 ? string.Format(" x{0}", f.Hits) : "";
        string splash = f.Radius > 0f ? ", splash radius " + N(f.Radius) : "";
        string leaves = string.IsNullOrEmpty(f.Leaves) ? "" : ", leaves a " + f.Leaves;
        return f.Name + " (" + N(f.Damage) + hits + " damage" + splash + ", range " + N(f.Range) + ", every " + N(f.Cooldown) + "s" + leaves + ")";
    }

    private static string WeaponWord(bool ground, bool air)
    {
        // Both flags give "attacks"; otherwise the ground flag alone picks "ground attack", and
        // anything else reads "air attack".
        if (ground && air)
        {
            return "attacks";
        }
        return ground ? "ground attack" : "air attack";
    }

    private static string LowerStart(string s)
    {
        if (string.IsNullOrEmpty(s))
        {
            return s;
        }
        return char.ToLowerInvariant(s[0]) + s.Substring(1);
    }

    private static string WithoutAbilityPrefix(string s)
    {
        // A null string, or one without the exact "Ability: " prefix, is returned unchanged.
        if (s == null || !s.StartsWith("Ability: ", System.StringComparison.Ordinal))
        {
            return s;
        }
        return s.Substring("Ability: ".Length);
    }

    // The "Self" lines an upgrade's own stat changes produce
    private static void SelfLines(UpgradeText t, float healthMult, float healthPctAdd, float armorAdd, float shieldMult, float shieldPctAdd, float shieldRegenAdd, float shieldRegenMult, bool shieldRegenAlways, float healthRegenMult, bool healthRegenAlways, float moveSpeedPct, float dotTakenMult, float healingTakenMult)
    {
        // Each stat change adds one "Self" line and its phrase, in a fixed order; the label is
        // never coloured.
        string self = Pre("Self");
        // A multiplier counts as set only when it is positive and not about 1, so 0 (unset) and 1
        // (no change) add no line. healthMult 1.2 gives "Self: +20%{hp}" and "gets +20% max
        // health".
        if (healthMult > 0f && !Mathf.Approximately(healthMult, 1f))
        {
            t.Add(self + SignedPct(healthMult - 1f) + "{hp}", "gets " + SignedPct(healthMult - 1f) + " max health");
        }
        // Percent-of-base adds arrive as whole percents and print as they are.
        if (healthPctAdd != 0f)
        {
            t.Add(self + Signed(healthPctAdd) + "%{hp} of base", "gets " + Signed(healthPctAdd) + "% of its base max health");
        }
        if (armorAdd != 0f)
        {
            t.Add(self + Signed(armorAdd) + "{ar}", "gets " + Signed(armorAdd) + " armor");
        }
        if (shieldMult > 0f && !Mathf.Approximately(shieldMult, 1f))
        {
            t.Add(self + SignedPct(shieldMult - 1f) + "{sh}", "gets " + SignedPct(shieldMult - 1f) + " max shields");
        }
        if (shieldPctAdd != 0f)
        {
            t.Add(self + Signed(shieldPctAdd) + "%{sh} of base", "gets " + Signed(shieldPctAdd) + "% of its base max shields");
        }
        if (shieldRegenAdd != 0f)
        {
            t.Add(self + Signed(shieldRegenAdd) + "{sr}/s", "regenerates " + Signed(shieldRegenAdd) + " shield a second");
        }
        if (shieldRegenMult > 0f && !Mathf.Approximately(shieldRegenMult, 1f))
        {
            t.Add(self + "x" + N(shieldRegenMult) + "{sr}", "regenerates shields x" + N(shieldRegenMult) + " as fast");
        }
        if (shieldRegenAlways)
        {
            t.Add(self + "{sr} keeps regenerating when hit", "keeps regenerating shields even right after being hit");
        }
        if (healthRegenMult > 0f && !Mathf.Approximately(healthRegenMult, 1f))
        {
            t.Add(self + "x" + N(healthRegenMult) + "{hr}", "regenerates health x" + N(healthRegenMult) + " as fast");
        }
        if (healthRegenAlways)
        {
            t.Add(self + "{hr} keeps regenerating when hit", "keeps regenerating health even right after being hit");
        }
        // Move speed arrives as a fraction: 0.15 gives "+15%{mv}" and "moves 15% faster", and -0.1
        // reads "10% slower".
        if (moveSpeedPct != 0f)
        {
            t.Add(self + Signed(moveSpeedPct * 100f) + "%{mv}", "moves " + N(Mathf.Abs(moveSpeedPct) * 100f) + "% " + (moveSpeedPct > 0f ? "faster" : "slower"));
        }
        // 0.75 gives "-25% {bn}{ps}{dz} taken" and "takes 75% of burn, poison and derez damage".
        if (dotTakenMult > 0f && !Mathf.Approximately(dotTakenMult, 1f))
        {
            t.Add(self + SignedPct(dotTakenMult - 1f) + " {bn}{ps}{dz} taken", "takes " + N(dotTakenMult * 100f) + "% of burn, poison and derez damage");
        }
        if (healingTakenMult > 0f && !Mathf.Approximately(healingTakenMult, 1f))
        {
            t.Add(self + "x" + N(healingTakenMult) + "{hp} healing received", "receives x" + N(healingTakenMult) + " healing");
        }
    }

    // Every line a baked upgrade produces, terse and plain
    private static UpgradeText BuildUpgrade(UnitUpgradeDef d, System.Func<byte, string> unitNameOf)
    {
        // Walks the baked upgrade's fields in a fixed order, adding a terse line and usually a
        // plain phrase for each one that changes something.
        UpgradeText t = new UpgradeText();
        // The unit is found by way of its index's name. If the lookup fails, unit and race stay
        // null and the lines fall back to generic wording.
        UnitDefinition unit = UnitCardLibrary.Find(UnitCardLibrary.NameOfIndex(d.UnitType));
        string race = unit != null ? unit.race : null;
        var ground = WeaponMods(d.Ground);
        var air = WeaponMods(d.Air);
        // The ground and air modifier lists are compared as joined strings; when they are
        // identical and non-empty, a single line covers both weapons.
        if (ground.Symbols.Count > 0 && string.Join("|", ground.Symbols) == string.Join("|", air.Symbols))
        {
            t.Add(Pre("Alter " + WeaponSym(true, true)) + string.Join(" ", ground.Symbols), "its attacks get " + string.Join(", ", ground.Words));
        }
        else
        {
            if (ground.Symbols.Count > 0)
            {
                t.Add(Pre("Alter " + WeaponSym(true, false)) + string.Join(" ", ground.Symbols), "its ground attack gets " + string.Join(", ", ground.Words));
            }
            if (air.Symbols.Count > 0)
            {
                t.Add(Pre("Alter " + WeaponSym(false, true)) + string.Join(" ", air.Symbols), "its air attack gets " + string.Join(", ", air.Words));
            }
        }
        // A replacement reads "Alter" when the unit already had that weapon and "Add" when it did
        // not. Only in the first case is a "vs" comparison added, as a terse line with no plain
        // phrase.
        if (d.HasGroundReplace)
        {
            bool had = unit != null && unit.attack != null && unit.attack.ground != null && unit.attack.ground.canAttack;
            WeaponFacts facts = FactsOf(d.GroundReplace);
            t.Add(Pre((had ? "Alter " : "Add ") + WeaponSym(true, false)) + ShortFacts(facts), (had ? "its ground attack becomes " : "gets a new ground attack: ") + PlainFacts(facts));
            string compare = had ? ShortCompare(facts, FactsOf(unit.attack.ground)) : null;
            if (compare != null)
            {
                t.Extra(compare);
            }
        }
        if (d.HasAirReplace)
        {
            bool had = unit != null && unit.attack != null && unit.attack.air != null && unit.attack.air.canAttack;
            WeaponFacts facts = FactsOf(d.AirReplace);
            t.Add(Pre((had ? "Alter " : "Add ") + WeaponSym(false, true)) + ShortFacts(facts), (had ? "its air attack becomes " : "gets a new air attack: ") + PlainFacts(facts));
            string compare = had ? ShortCompare(facts, FactsOf(unit.attack.air)) : null;
            if (compare != null)
            {
                t.Extra(compare);
            }
        }
        // A copy needs two different, non-zero slots. CopyTo 2 is read as the air slot and
        // anything else as ground, so CopyTo 2 gives "Alter {ai}: a copy of the {gr}".
        if (d.CopyFrom != 0 && d.CopyTo != 0 && d.CopyFrom != d.CopyTo)
        {
            bool toAir = d.CopyTo == 2;
            string shortExtra = (d.CopyRange.Raw > 0 ? " " + N(d.CopyRange.ToFloat()) + "{rg}" : "") + (d.CopySpeed.Raw > 0 ? " thrown" : "") + (d.CopySingle ? " one target" : "");
            string plainExtra = (d.CopyRange.Raw > 0 ? ", reaching " + N(d.CopyRange.ToFloat()) : "") + (d.CopySpeed.Raw > 0 ? ", thrown" : "") + (d.CopySingle ? ", hitting only its target" : "");
            t.Add(Pre("Alter " + WeaponSym(!toAir, toAir)) + "a copy of the " + WeaponSym(toAir, !toAir) + shortExtra,
                "its " + WeaponWord(!toAir, toAir) + " becomes a copy of its " + WeaponWord(toAir, !toAir) + plainExtra);
        }
        // On-hit lines take the foe colour. An air-only effect adds the air token to the label,
        // and an effect that replaces the unit's own says so.
        if (d.OnHit.Type1 != StatusEffectType.None)
        {
            t.Add(Pre(d.OnHitAirOnly ? "Target " + WeaponSym(false, true) : "Target", FoeOn) + ShortApplication(d.OnHit) + (d.OnHitReplaces ? " (replaces its own)" : ""),
                (d.OnHitAirOnly ? "its hits against aircraft apply " : "its hits apply ") + DescribeApplication(d.OnHit) + (d.OnHitReplaces ? " instead of its own effect" : ""));
        }
        // A raw value of 0 and a value of exactly one both mean no change.
        if (d.OnHitMagnitudeMult.Raw != 0 && d.OnHitMagnitudeMult != FpOne)
        {
            t.Add(Pre("Target", FoeOn) + "x" + N(d.OnHitMagnitudeMult.ToFloat()) + " effect strength", "its on-hit effect is x" + N(d.OnHitMagnitudeMult.ToFloat()) + " as strong");
        }
        if (d.OnHitDurationAdd.Raw != 0)
        {
            t.Add(Pre("Target", FoeOn) + Signed(d.OnHitDurationAdd.ToFloat()) + "{du} effect",
                "its on-hit effect lasts " + N(Mathf.Abs(d.OnHitDurationAdd.ToFloat())) + "s " + (d.OnHitDurationAdd.ToFloat() > 0f ? "longer" : "shorter"));
        }
        // Seed names come from the unitNameOf passed in, so it must be non-null whenever the
        // upgrade grants a seed.
        if (d.GrantsSeed)
        {
            t.Add(Pre("Target", FoeOn) + string.Format("{{sd}} dies within {0} sprouts {1} {2}", Secs(d.SeedDuration.ToFloat()), d.SeedCount, unitNameOf(d.SeedUnit)),
                string.Format("its hits plant a seed: a target that dies within {0}s sprouts {1} {2} for you", N(d.SeedDuration.ToFloat()), d.SeedCount, unitNameOf(d.SeedUnit)));
        }
        // A mark is granted only when its damage is positive; the line carries interval, damage,
        // window and expiry damage, as in HitSpecials.
        if (d.GrantsMark.Damage.Raw > 0)
        {
            t.Add(Pre("Target", FoeOn) + "{mk} every " + Cd(d.GrantsMark.Interval.ToFloat()) + ", +" + N(d.GrantsMark.Damage.ToFloat()) + "{dm} if {pp} within "
                    + Secs(d.GrantsMark.Duration.ToFloat()) + ", else +" + N(d.GrantsMark.ExpireDamage.ToFloat()) + "{dm}",
                "its hits mark enemies: every " + N(d.GrantsMark.Interval.ToFloat()) + "s, +" + N(d.GrantsMark.Damage.ToFloat()) + " if detonated within "
                    + N(d.GrantsMark.Duration.ToFloat()) + "s, else +" + N(d.GrantsMark.ExpireDamage.ToFloat()));
        }
        if (d.GrantsPopping)
        {
            t.Add(Pre("Self") + "{pp} its hits detonate Eldarian marks", "its hits detonate Eldarian marks");
        }
        if (d.MarkDamageAdd.Raw != 0)
        {
            t.Add(Pre("Self") + Signed(d.MarkDamageAdd.ToFloat()) + "{dm} on {pp}", "its marks do " + Signed(d.MarkDamageAdd.ToFloat()) + " damage when detonated");
        }
        if (d.Thorns.Type1 != StatusEffectType.None)
        {
            t.Add(Pre("Attacker", FoeOn) + ShortApplication(d.Thorns) + (d.ThornsMelee ? " (melee only)" : ""),
                (d.ThornsMelee ? "anyone who hits it in melee suffers " : "anyone who hits it with an instant attack suffers ") + DescribeApplication(d.Thorns));
        }
        if (d.ThornsDamageAdd.Raw != 0)
        {
            t.Add(Pre("Attacker", FoeOn) + Signed(d.ThornsDamageAdd.ToFloat()) + "{dm} (instant attacks)",
                "attackers who hit it with an instant attack take " + Signed(d.ThornsDamageAdd.ToFloat()) + " damage");
        }
        // Baked fractional adds are multiplied into whole percents before SelfLines, while move
        // speed stays a fraction, as SelfLines expects.
        SelfLines(t, d.HealthMult.ToFloat(), d.HealthFractionAdd.ToFloat() * 100f, d.ArmorAdd.ToFloat(), d.ShieldMult.ToFloat(), d.ShieldFractionAdd.ToFloat() * 100f,
            d.ShieldRegenAdd.ToFloat(), d.ShieldRegenMult.ToFloat(), d.ShieldRegenAlways, d.HealthRegenMult.ToFloat(), d.HealthRegenAlways,
            d.MoveSpeedPct.ToFloat(), d.DotTakenMult.ToFloat(), d.HealingTakenMult.ToFloat());
        // The terse line uses the race's cloak verb when there is one; the plain phrase is the
        // same for every race.
        if (d.GrantsCloak)
        {
            t.Add(Pre("Self") + "{cl} " + (SubEther.CloakVerb(race) ?? "Cloaked"), "becomes cloaked: enemies cannot target it unless a detector reveals it");
        }
        if (d.GrantsDetection)
        {
            t.Add(Pre("Self") + "{dt} " + (SubEther.DetectVerb(race) ?? "Reveals cloaked enemies"), "reveals cloaked enemies in sight range");
        }
        // Example: 0.5 reads "sets up x0.5{du}" and "sets up in 50% of the time".
        if (d.SiegeDeployMult.Raw > 0 && d.SiegeDeployMult != FpOne)
        {
            t.Add(Pre("Self") + "sets up x" + N(d.SiegeDeployMult.ToFloat()) + "{du}", "sets up in " + N(d.SiegeDeployMult.ToFloat() * 100f) + "% of the time");
        }
        if (d.GrantsSiege.DeployTime.Raw > 0)
        {
            t.Add(Pre("Self") + "sets up " + Secs(d.GrantsSiege.DeployTime.ToFloat()) + ", packs up " + Secs(d.GrantsSiege.PackTime.ToFloat()) + ", fights from a deployed position",
                "fights from a deployed position (" + N(d.GrantsSiege.DeployTime.ToFloat()) + "s to set up, " + N(d.GrantsSiege.PackTime.ToFloat()) + "s to pack up)");
        }
        if (d.HealExtraTargets > 0)
        {
            t.Add(Pre("Heal") + string.Format("+{0} target", d.HealExtraTargets), string.Format("heals {0} more ally at once", d.HealExtraTargets));
        }
        if (d.HealBounces > 0)
        {
            t.Add(Pre("Heal") + string.Format("+{0}{{ch}} jump", d.HealBounces), string.Format("each heal jumps on to {0} more hurt ally, free", d.HealBounces));
        }
        if (d.HealRateMult.Raw != 0 && d.HealRateMult != FpOne)
        {
            t.Add(Pre("Heal") + "x" + N(d.HealRateMult.ToFloat()) + " rate", "heals x" + N(d.HealRateMult.ToFloat()) + " as fast");
        }
        if (d.HealSelfCostMult.Raw != 0 && d.HealSelfCostMult != FpOne)
        {
            t.Add(Pre("Heal") + "costs the healer x" + N(d.HealSelfCostMult.ToFloat()), "healing costs it x" + N(d.HealSelfCostMult.ToFloat()) + " as much");
        }
        if (d.HealSelfCostReduction.Raw != 0)
        {
            t.Add(Pre("Heal") + "costs the healer -" + N(d.HealSelfCostReduction.ToFloat() * 100f) + "%", "healing costs it " + N(d.HealSelfCostReduction.ToFloat() * 100f) + "% less");
        }
        if (d.HealContinueWhenAttacked)
        {
            t.Add(Pre("Heal") + "keeps healing while hit", "keeps healing while it is being hit");
        }
        if (d.HealFloorFraction.Raw > 0)
        {
            t.Add(Pre("Heal") + "keeps healing down to " + N(d.HealFloorFraction.ToFloat() * 100f) + "%{hp}",
                "keeps healing until it is down to " + N(d.HealFloorFraction.ToFloat() * 100f) + "% health");
        }
        if (d.HealTargetEffect.Type1 != StatusEffectType.None)
        {
            t.Add(Pre("Healed", AllyOn) + ShortApplication(d.HealTargetEffect), "allies it heals also get " + DescribeApplication(d.HealTargetEffect));
        }
        // Extra death units are named after the unit's own catalogue on-death unit, or "unit" when
        // there is none.
        string deathUnit = unit != null && unit.onDeath != null && !string.IsNullOrEmpty(unit.onDeath.unit) ? UnitCardLibrary.NameOf(unit.onDeath.unit) : "unit";
        if (d.OnDeathCountAdd > 0)
        {
            t.Add(Pre("Death") + string.Format("+{0} {1}", d.OnDeathCountAdd, deathUnit), string.Format("leaves {0} more {1} behind when it dies", d.OnDeathCountAdd, deathUnit));
        }
        if (d.OnDeathLaunchRange.Raw > 0)
        {
            t.Add(Pre("Death") + "units are flung up to " + N(d.OnDeathLaunchRange.ToFloat()) + "{rg} toward the enemy",
                "the units it leaves behind are flung up to " + N(d.OnDeathLaunchRange.ToFloat()) + " toward the enemy");
        }
        if (d.OnDeathChildHealthMult.Raw != 0 && d.OnDeathChildHealthMult != FpOne)
        {
            t.Add(Pre("Death") + "units have x" + N(d.OnDeathChildHealthMult.ToFloat()) + "{hp}",
                "the units it leaves behind have x" + N(d.OnDeathChildHealthMult.ToFloat()) + " health");
        }
        if (d.OnDeathChildOnHit.Type1 != StatusEffectType.None)
        {
            t.Add(Pre("Death") + "units' hits apply " + ShortApplication(d.OnDeathChildOnHit),
                "the units it leaves behind apply " + DescribeApplication(d.OnDeathChildOnHit) + " with their hits");
        }
        // The terse form comes from ShortAbility and the plain one from PlainAbilityText, both
        // built from the same facts.
        if (d.Ability.Type != AbilityType.None)
        {
            t.Add(Pre("Ability") + ShortAbility(d.Ability, unitNameOf, race), "gets an ability: " + PlainAbilityText(FactsOfAbility(d.Ability, unitNameOf), race));
        }
        // Example: 0.8 reads "-20%{cd} cooldown" and "recharges 20% faster".
        if (d.AbilityCooldownMult.Raw != 0 && d.AbilityCooldownMult != FpOne)
        {
            t.Add(Pre("Ability") + SignedPct(d.AbilityCooldownMult.ToFloat() - 1f) + "{cd} cooldown",
                "its ability recharges " + N(Mathf.Abs(d.AbilityCooldownMult.ToFloat() - 1f) * 100f) + "% " + (d.AbilityCooldownMult.ToFloat() < 1f ? "faster" : "slower"));
        }
        if (d.AbilityDurationAdd.Raw != 0)
        {
            t.Add(Pre("Ability") + Signed(d.AbilityDurationAdd.ToFloat()) + "{du} effect",
                "its ability effect lasts " + N(Mathf.Abs(d.AbilityDurationAdd.ToFloat())) + "s " + (d.AbilityDurationAdd.ToFloat() > 0f ? "longer" : "shorter"));
        }
        if (d.AbilityRangePct.Raw != 0)
        {
            t.Add(Pre("Ability") + SignedPct(d.AbilityRangePct.ToFloat()) + "{rg}", "its ability reaches " + SignedPct(d.AbilityRangePct.ToFloat()) + " farther");
        }
        if (d.AbilityMagnitudeAdd.Raw != 0)
        {
            t.Add(Pre("Ability") + Signed(d.AbilityMagnitudeAdd.ToFloat()) + "{rg} push, pull or leap", "its push, pull or leap distance is " + Signed(d.AbilityMagnitudeAdd.ToFloat()));
        }
        if (d.LandingDamage.Raw > 0)
        {
            t.Add(Pre("Ability") + "leap lands in a blast " + N(d.LandingDamage.ToFloat()) + "{dm} " + N(d.LandingRadius.ToFloat()) + "{spl}{fF}",
                "its leap ends in a blast: " + N(d.LandingDamage.ToFloat()) + " damage to enemy ground units within " + N(d.LandingRadius.ToFloat()));
        }
        if (d.AbilityEffectPctAdd.Raw != 0)
        {
            t.Add(Pre("Ability") + Signed(d.AbilityEffectPctAdd.ToFloat() * 100f) + " points slow",
                "its slow field slows " + N(d.AbilityEffectPctAdd.ToFloat() * 100f) + " percentage points more");
        }
        // The aura's side, label radius and wording for whom it reaches come from the unit's
        // catalogue aura; without one, the aura is treated as helping allies.
        bool auraFoes = unit != null && unit.aura != null && string.Equals(unit.aura.targeting, "Enemies", System.StringComparison.OrdinalIgnoreCase);
        string auraLabel = unit != null && unit.aura != null && unit.aura.radius > 0f ? "Aura " + N(unit.aura.radius) : "Aura";
        string auraWho = (auraFoes ? "enemies" : "allies") + (unit != null && unit.aura != null && unit.aura.radius > 0f ? " within " + N(unit.aura.radius) : " in its aura");
        if (d.AuraRadiusMult.Raw != 0 && d.AuraRadiusMult != FpOne)
        {
            t.Add(Pre("Aura", auraFoes ? FoeOn : AllyOn) + SignedPct(d.AuraRadiusMult.ToFloat() - 1f) + "{rg} radius",
                "its aura is " + N(Mathf.Abs(d.AuraRadiusMult.ToFloat() - 1f) * 100f) + "% " + (d.AuraRadiusMult.ToFloat() > 1f ? "wider" : "narrower"));
        }
        if (d.AuraDuration.Raw > 0)
        {
            t.Add(Pre("Aura", auraFoes ? FoeOn : AllyOn) + "effects linger " + Secs(d.AuraDuration.ToFloat()), "its aura effects linger " + N(d.AuraDuration.ToFloat()) + "s");
        }
        if (d.AuraAddEffect.Type1 != StatusEffectType.None)
        {
            t.Add(Pre(auraLabel, auraFoes ? FoeOn : AllyOn) + ShortApplication(d.AuraAddEffect), auraWho + " also get " + DescribeApplication(d.AuraAddEffect));
        }
        return t;
    }

    public static List<string> DescribeUpgrade(UnitUpgradeDef d, System.Func<byte, string> unitNameOf)
    {
        // Each call builds a fresh UpgradeText and returns its Lines list.
        return BuildUpgrade(d, unitNameOf).Lines;
    }

    public static string PlainUpgrade(UnitUpgradeDef d, System.Func<byte, string> unitNameOf)
    {
        return BuildUpgrade(d, unitNameOf).Sentence();
    }

    // Every line a catalogue upgrade produces, terse and plain
    private static UpgradeText BuildUpgradeDef(UpgradeDef u, UnitDefinition unit)
    {
        // Mirrors BuildUpgrade over a catalogue upgrade, with the same lines in the same order,
        // but reads whole percents, string types, and multipliers that count as unset when they
        // are not positive.
        UpgradeText t = new UpgradeText();
        string race = unit != null ? unit.race : null;
        var ground = WeaponModsDef(u.ground);
        var air = WeaponModsDef(u.air);
        if (ground.Symbols.Count > 0 && string.Join("|", ground.Symbols) == string.Join("|", air.Symbols))
        {
            t.Add(Pre("Alter " + WeaponSym(true, true)) + string.Join(" ", ground.Symbols), "its attacks get " + string.Join(", ", ground.Words));
        }
        else
        {
            if (ground.Symbols.Count > 0)
            {
                t.Add(Pre("Alter " + WeaponSym(true, false)) + string.Join(" ", ground.Symbols), "its ground attack gets " + string.Join(", ", ground.Words));
            }
            if (air.Symbols.Count > 0)
            {
                t.Add(Pre("Alter " + WeaponSym(false, true)) + string.Join(" ", air.Symbols), "its air attack gets " + string.Join(", ", air.Words));
            }
        }
        // A catalogue replacement weapon counts only when it can attack.
        if (u.groundWeapon != null && u.groundWeapon.canAttack)
        {
            bool had = unit != null && unit.attack != null && unit.attack.ground != null && unit.attack.ground.canAttack;
            WeaponFacts facts = FactsOf(u.groundWeapon);
            t.Add(Pre((had ? "Alter " : "Add ") + WeaponSym(true, false)) + ShortFacts(facts), (had ? "its ground attack becomes " : "gets a new ground attack: ") + PlainFacts(facts));
            string compare = had ? ShortCompare(facts, FactsOf(unit.attack.ground)) : null;
            if (compare != null)
            {
                t.Extra(compare);
            }
        }
        if (u.airWeapon != null && u.airWeapon.canAttack)
        {
            bool had = unit != null && unit.attack != null && unit.attack.air != null && unit.attack.air.canAttack;
            WeaponFacts facts = FactsOf(u.airWeapon);
            t.Add(Pre((had ? "Alter " : "Add ") + WeaponSym(false, true)) + ShortFacts(facts), (had ? "its air attack becomes " : "gets a new air attack: ") + PlainFacts(facts));
            string compare = had ? ShortCompare(facts, FactsOf(unit.attack.air)) : null;
            if (compare != null)
            {
                t.Extra(compare);
            }
        }
        // Slots are named "ground" or "air" and compared case-insensitively; any target other than
        // "air" counts as ground.
        if (u.copyWeapon != null && !string.IsNullOrEmpty(u.copyWeapon.from) && !string.IsNullOrEmpty(u.copyWeapon.to)
            && !string.Equals(u.copyWeapon.from, u.copyWeapon.to, System.StringComparison.OrdinalIgnoreCase))
        {
            bool toAir = string.Equals(u.copyWeapon.to, "air", System.StringComparison.OrdinalIgnoreCase);
            string shortExtra = (u.copyWeapon.range > 0f ? " " + N(u.copyWeapon.range) + "{rg}" : "") + (u.copyWeapon.speed > 0f ? " thrown" : "") + (u.copyWeapon.single ? " one target" : "");
            string plainExtra = (u.copyWeapon.range > 0f ? ", reaching " + N(u.copyWeapon.range) : "") + (u.copyWeapon.speed > 0f ? ", thrown" : "") + (u.copyWeapon.single ? ", hitting only its target" : "");
            t.Add(Pre("Alter " + WeaponSym(!toAir, toAir)) + "a copy of the " + WeaponSym(toAir, !toAir) + shortExtra,
                "its " + WeaponWord(!toAir, toAir) + " becomes a copy of its " + WeaponWord(toAir, !toAir) + plainExtra);
        }
        // A catalogue effect list with nothing readable makes ShortEffectDefs return null, and
        // then no line is added.
        string onHit = ShortEffectDefs(u.onHitEffects);
        if (onHit != null)
        {
            t.Add(Pre(u.onHitAirOnly ? "Target " + WeaponSym(false, true) : "Target", FoeOn) + onHit + (u.onHitReplaces ? " (replaces its own)" : ""),
                (u.onHitAirOnly ? "its hits against aircraft apply " : "its hits apply ") + DescribeEffectDefs(u.onHitEffects) + (u.onHitReplaces ? " instead of its own effect" : ""));
        }
        // Multipliers of zero or less are treated as unset, just like a value of about 1.
        if (u.onHitMagnitudeMult > 0f && !Mathf.Approximately(u.onHitMagnitudeMult, 1f))
        {
            t.Add(Pre("Target", FoeOn) + "x" + N(u.onHitMagnitudeMult) + " effect strength", "its on-hit effect is x" + N(u.onHitMagnitudeMult) + " as strong");
        }
        if (u.onHitDurationAdd != 0f)
        {
            t.Add(Pre("Target", FoeOn) + Signed(u.onHitDurationAdd) + "{du} effect",
                "its on-hit effect lasts " + N(Mathf.Abs(u.onHitDurationAdd)) + "s " + (u.onHitDurationAdd > 0f ? "longer" : "shorter"));
        }
        if (u.seed != null && !string.IsNullOrEmpty(u.seed.unit))
        {
            t.Add(Pre("Target", FoeOn) + string.Format("{{sd}} dies within {0} sprouts {1} {2}", Secs(u.seed.duration), u.seed.count, UnitCardLibrary.NameOf(u.seed.unit)),
                string.Format("its hits plant a seed: a target that dies within {0}s sprouts {1} {2} for you", N(u.seed.duration), u.seed.count, UnitCardLibrary.NameOf(u.seed.unit)));
        }
        if (u.grantsMark != null && u.grantsMark.damage > 0f)
        {
            t.Add(Pre("Target", FoeOn) + "{mk} every " + Cd(u.grantsMark.interval) + ", +" + N(u.grantsMark.damage) + "{dm} if {pp} within "
                    + Secs(u.grantsMark.duration) + ", else +" + N(u.grantsMark.expireDamage) + "{dm}",
                "its hits mark enemies: every " + N(u.grantsMark.interval) + "s, +" + N(u.grantsMark.damage) + " if detonated within "
                    + N(u.grantsMark.duration) + "s, else +" + N(u.grantsMark.expireDamage));
        }
        if (u.grantsPopping)
        {
            t.Add(Pre("Self") + "{pp} its hits detonate Eldarian marks", "its hits detonate Eldarian marks");
        }
        if (u.markDamageAdd != 0f)
        {
            t.Add(Pre("Self") + Signed(u.markDamageAdd) + "{dm} on {pp}", "its marks do " + Signed(u.markDamageAdd) + " damage when detonated");
        }
        string thorns = ShortEffectDefs(u.thornsEffects);
        if (thorns != null)
        {
            t.Add(Pre("Attacker", FoeOn) + thorns + (u.thornsMelee ? " (melee only)" : ""),
                (u.thornsMelee ? "anyone who hits it in melee suffers " : "anyone who hits it with an instant attack suffers ") + DescribeEffectDefs(u.thornsEffects));
        }
        if (u.thornsDamageAdd != 0f)
        {
            t.Add(Pre("Attacker", FoeOn) + Signed(u.thornsDamageAdd) + "{dm} (instant attacks)",
                "attackers who hit it with an instant attack take " + Signed(u.thornsDamageAdd) + " damage");
        }
        // The catalogue moveSpeedPct is a whole percent and is divided by 100 here; the health and
        // shield percent adds pass through as stored.
        SelfLines(t, u.healthMult, u.healthPctAdd, u.armorAdd, u.shieldMult, u.shieldPctAdd, u.shieldRegenAdd, u.shieldRegenMult, u.shieldRegenAlways,
            u.healthRegenMult, u.healthRegenAlways, u.moveSpeedPct / 100f, u.dotTakenMult, u.healingTakenMult);
        if (u.cloaked)
        {
            t.Add(Pre("Self") + "{cl} " + (SubEther.CloakVerb(race) ?? "Cloaked"), "becomes cloaked: enemies cannot target it unless a detector reveals it");
        }
        if (u.grantsDetection)
        {
            t.Add(Pre("Self") + "{dt} " + (SubEther.DetectVerb(race) ?? "Reveals cloaked enemies"), "reveals cloaked enemies in sight range");
        }
        if (u.siegeDeployMult > 0f && !Mathf.Approximately(u.siegeDeployMult, 1f))
        {
            t.Add(Pre("Self") + "sets up x" + N(u.siegeDeployMult) + "{du}", "sets up in " + N(u.siegeDeployMult * 100f) + "% of the time");
        }
        if (u.grantsSiege != null && u.grantsSiege.deploySeconds > 0f)
        {
            t.Add(Pre("Self") + "sets up " + Secs(u.grantsSiege.deploySeconds) + ", packs up " + Secs(u.grantsSiege.packSeconds) + ", fights from a deployed position",
                "fights from a deployed position (" + N(u.grantsSiege.deploySeconds) + "s to set up, " + N(u.grantsSiege.packSeconds) + "s to pack up)");
        }
        if (u.heal != null)
        {
            if (u.heal.extraTargets > 0)
            {
                t.Add(Pre("Heal") + string.Format("+{0} target", u.heal.extraTargets), string.Format("heals {0} more ally at once", u.heal.extraTargets));
            }
            if (u.heal.bounces > 0)
            {
                t.Add(Pre("Heal") + string.Format("+{0}{{ch}} jump", u.heal.bounces), string.Format("each heal jumps on to {0} more hurt ally, free", u.heal.bounces));
            }
            if (u.heal.rateMult > 0f && !Mathf.Approximately(u.heal.rateMult, 1f))
            {
                t.Add(Pre("Heal") + "x" + N(u.heal.rateMult) + " rate", "heals x" + N(u.heal.rateMult) + " as fast");
            }
            if (u.heal.selfCostMult > 0f && !Mathf.Approximately(u.heal.selfCostMult, 1f))
            {
                t.Add(Pre("Heal") + "costs the healer x" + N(u.heal.selfCostMult), "healing costs it x" + N(u.heal.selfCostMult) + " as much");
            }
            // The catalogue reduction is already a percent, whereas the baked path multiplies its
            // fraction by 100.
            if (u.heal.selfCostReductionPct != 0f)
            {
                t.Add(Pre("Heal") + "costs the healer -" + N(u.heal.selfCostReductionPct) + "%", "healing costs it " + N(u.heal.selfCostReductionPct) + "% less");
            }
            if (u.heal.continueWhenAttacked)
            {
                t.Add(Pre("Heal") + "keeps healing while hit", "keeps healing while it is being hit");
            }
            if (u.heal.floorFraction > 0f)
            {
                t.Add(Pre("Heal") + "keeps healing down to " + N(u.heal.floorFraction * 100f) + "%{hp}",
                    "keeps healing until it is down to " + N(u.heal.floorFraction * 100f) + "% health");
            }
            string healed = ShortEffectDefs(u.heal.targetEffects);
            if (healed != null)
            {
                t.Add(Pre("Healed", AllyOn) + healed, "allies it heals also get " + DescribeEffectDefs(u.heal.targetEffects));
            }
        }
        // Death changes are read only when the upgrade has an on-death block, and each one is
        // named after the unit's own on-death unit.
        if (u.onDeath != null)
        {
            string deathUnit = unit != null && unit.onDeath != null && !string.IsNullOrEmpty(unit.onDeath.unit) ? UnitCardLibrary.NameOf(unit.onDeath.unit) : "unit";
            if (u.onDeath.countAdd > 0)
            {
                t.Add(Pre("Death") + string.Format("+{0} {1}", u.onDeath.countAdd, deathUnit), string.Format("leaves {0} more {1} behind when it dies", u.onDeath.countAdd, deathUnit));
            }
            if (u.onDeath.launchRange > 0f)
            {
                t.Add(Pre("Death") + "units are flung up to " + N(u.onDeath.launchRange) + "{rg} toward the enemy",
                    "the units it leaves behind are flung up to " + N(u.onDeath.launchRange) + " toward the enemy");
            }
            if (u.onDeath.childHealthMult > 0f && !Mathf.Approximately(u.onDeath.childHealthMult, 1f))
            {
                t.Add(Pre("Death") + "units have x" + N(u.onDeath.childHealthMult) + "{hp}", "the units it leaves behind have x" + N(u.onDeath.childHealthMult) + " health");
            }
            string childOnHit = ShortEffectDefs(u.onDeath.childOnHitEffects);
            if (childOnHit != null)
            {
                t.Add(Pre("Death") + "units' hits apply " + childOnHit,
                    "the units it leaves behind apply " + DescribeEffectDefs(u.onDeath.childOnHitEffects) + " with their hits");
            }
        }
        // ShortAbilityDef and PlainAbilityText both fall back to the raw type name for kinds they
        // do not know.
        if (u.ability != null && !string.IsNullOrEmpty(u.ability.type))
        {
            t.Add(Pre("Ability") + ShortAbilityDef(u.ability, race), "gets an ability: " + PlainAbilityText(FactsOfAbilityDef(u.ability), race));
        }
        if (u.abilityCooldownMult > 0f && !Mathf.Approximately(u.abilityCooldownMult, 1f))
        {
            t.Add(Pre("Ability") + SignedPct(u.abilityCooldownMult - 1f) + "{cd} cooldown",
                "its ability recharges " + N(Mathf.Abs(u.abilityCooldownMult - 1f) * 100f) + "% " + (u.abilityCooldownMult < 1f ? "faster" : "slower"));
        }
        if (u.abilityDurationAdd != 0f)
        {
            t.Add(Pre("Ability") + Signed(u.abilityDurationAdd) + "{du} effect",
                "its ability effect lasts " + N(Mathf.Abs(u.abilityDurationAdd)) + "s " + (u.abilityDurationAdd > 0f ? "longer" : "shorter"));
        }
        if (u.abilityRangePct != 0f)
        {
            // The catalogue range add is a whole percent printed with "%"; the baked one is a
            // fraction printed through SignedPct.
            t.Add(Pre("Ability") + Signed(u.abilityRangePct) + "%{rg}", "its ability reaches " + Signed(u.abilityRangePct) + "% farther");
        }
        if (u.abilityMagnitudeAdd != 0f)
        {
            t.Add(Pre("Ability") + Signed(u.abilityMagnitudeAdd) + "{rg} push, pull or leap", "its push, pull or leap distance is " + Signed(u.abilityMagnitudeAdd));
        }
        if (u.landingDamage > 0f)
        {
            t.Add(Pre("Ability") + "leap lands in a blast " + N(u.landingDamage) + "{dm} " + N(u.landingRadius) + "{spl}{fF}",
                "its leap ends in a blast: " + N(u.landingDamage) + " damage to enemy ground units within " + N(u.landingRadius));
        }
        if (u.abilityEffectPctAdd != 0f)
        {
            // Catalogue slow points print as stored, whereas the baked path multiplies its
            // fraction by 100.
            t.Add(Pre("Ability") + Signed(u.abilityEffectPctAdd) + " points slow", "its slow field slows " + N(u.abilityEffectPctAdd) + " percentage points more");
        }
        // The aura wording comes from the catalogue unit, exactly as in BuildUpgrade.
        bool auraFoes = unit != null && unit.aura != null && string.Equals(unit.aura.targeting, "Enemies", System.StringComparison.OrdinalIgnoreCase);
        string auraLabel = unit != null && unit.aura != null && unit.aura.radius > 0f ? "Aura " + N(unit.aura.radius) : "Aura";
        string auraWho = (auraFoes ? "enemies" : "allies") + (unit != null && unit.aura != null && unit.aura.radius > 0f ? " within " + N(unit.aura.radius) : " in its aura");
        if (u.auraRadiusMult > 0f && !Mathf.Approximately(u.auraRadiusMult, 1f))
        {
            t.Add(Pre("Aura", auraFoes ? FoeOn : AllyOn) + SignedPct(u.auraRadiusMult - 1f) + "{rg} radius",
                "its aura is " + N(Mathf.Abs(u.auraRadiusMult - 1f) * 100f) + "% " + (u.auraRadiusMult > 1f ? "wider" : "narrower"));
        }
        if (u.auraDuration > 0f)
        {
            t.Add(Pre("Aura", auraFoes ? FoeOn : AllyOn) + "effects linger " + Secs(u.auraDuration), "its aura effects linger " + N(u.auraDuration) + "s");
        }
        string auraEffects = ShortEffectDefs(u.auraEffects);
        if (auraEffects != null)
        {
            t.Add(Pre(auraLabel, auraFoes ? FoeOn : AllyOn) + auraEffects, auraWho + " also get " + DescribeEffectDefs(u.auraEffects));
        }
        return t;
    }

    public static List<string> DescribeUpgradeDef(UpgradeDef u, UnitDefinition unit = null)
    {
        return BuildUpgradeDef(u, unit).Lines;
    }

    public static string PlainUpgradeDef(UpgradeDef u, UnitDefinition unit = null)
    {
        return BuildUpgradeDef(u, unit).Sentence();
    }

    private static WeaponFacts FactsOf(AttackProfileDef p)
    {
        // A missing name, damage block or targeting block gets a default ("a new weapon", 0
        // damage, 1 hit, range 0), and only a circle shape contributes a radius and a falloff.
        bool circle = p.shape != null && string.Equals(p.shape.type, "circle", System.StringComparison.OrdinalIgnoreCase);
        DamageFalloff fall;
        return new WeaponFacts
        {
            Name = string.IsNullOrEmpty(p.name) ? "a new weapon" : p.name,
            Leaves = string.IsNullOrEmpty(p.leavesUnit) ? null : UnitCardLibrary.NameOf(p.leavesUnit),
            Damage = p.damage != null ? p.damage.amount : 0f,
            Hits = p.damage != null ? Mathf.Max(1, p.damage.hitCount) : 1,
            Radius = circle ? p.shape.radius : 0f,
            Fall = circle && p.shape.falloff != null && System.Enum.TryParse(p.shape.falloff, true, out fall) ? fall : DamageFalloff.None,
            Range = p.targeting != null ? p.targeting.range : 0f,
            Cooldown = p.cooldown
        };
    }

    private static WeaponFacts FactsOf(AttackProfile p)
    {
        // LeaveUnitPlusOne stores the unit index plus one, so 0 can mean none: 3 names unit index
        // 2.
        return new WeaponFacts
        {
            Name = p.Name.ToString(),
            Leaves = p.LeaveUnitPlusOne > 0 ? UnitCardLibrary.NameOfIndex((byte)(p.LeaveUnitPlusOne - 1)) : null,
            Damage = p.Damage.ToFloat(),
            Hits = Mathf.Max(1, p.HitCount),
            Radius = p.Shape == HitShape.Circle ? p.AoeRadius.ToFloat() : 0f,
            Fall = p.Shape == HitShape.Circle ? p.Falloff : DamageFalloff.None,
            Range = p.Range.ToFloat(),
            Cooldown = p.Cooldown.ToFloat()
        };
    }

    // A baked ability in a sentence, led by the race's own wording for the moves that have one
    public static string DescribeAbility(UnitAbility a, System.Func<byte, string> unitNameOf, string raceId = null)
    {
        // The lead goes only to the five movement abilities, and only when the core text starts
        // with "Ability: ".
        string core = DescribeAbilityCore(a, unitNameOf);
        string lead = a.Type == AbilityType.BlinkToTarget || a.Type == AbilityType.BlinkBack || a.Type == AbilityType.BlinkAllyBack
                      || a.Type == AbilityType.PullFarthest || a.Type == AbilityType.PushCone
            ? SubEther.Lead(raceId) : null;
        // The lead is spliced in after "Ability: ". Passive texts, which lack that prefix, never
        // take a lead.
        if (lead != null && core.StartsWith("Ability: ", System.StringComparison.Ordinal))
        {
            return "Ability: " + lead + ", " + core.Substring("Ability: ".Length);
        }
        return core;
    }

    private static string DescribeAbilityCore(UnitAbility a, System.Func<byte, string> unitNameOf)
    {
        // Baked sentences write cooldowns as "cooldown 8s".
        string cd = "cooldown " + N(a.Cooldown.ToFloat()) + "s";
        string effect = a.Effect.Type1 != StatusEffectType.None ? DescribeApplication(a.Effect) : null;
        switch (a.Type)
        {
            case AbilityType.EngageSprint:
                return "Ability: sprints at x" + N(a.Magnitude.ToFloat()) + " speed for " + N(a.Duration.ToFloat()) + "s when closing on a target (" + cd + ")";
            case AbilityType.AoeStatusPulse:
                return "Ability: every " + N(a.Cooldown.ToFloat()) + "s, pulses " + N(a.Radius.ToFloat()) + " around itself — "
                    + (a.Targeting == AbilityTargeting.Allies ? "allies get" : a.Targeting == AbilityTargeting.Self ? "it gets" : "enemies get") + " " + effect;
            case AbilityType.BlinkToTarget:
                if (a.TriggerRange.Raw > 0)
                {
                    return "Ability: once its target is within " + N(a.TriggerRange.ToFloat()) + ", teleports behind it (" + cd + ")" + ImpactText(a);
                }
                return "Ability: teleports " + N(a.Magnitude.ToFloat() * 100f) + "% of the way to its target (" + cd + ")" + ImpactText(a);
            case AbilityType.TargetedStatus:
                return "Ability: afflicts its target within " + N(a.Radius.ToFloat()) + " — " + effect + " (" + cd + ")";
            case AbilityType.PullFarthest:
                // More than one target changes the wording to "the N farthest enemies".
                return "Ability: drags the " + (a.Count > 1 ? a.Count + " farthest enemies" : "farthest enemy") + " within " + N(a.Radius.ToFloat())
                    + " up to " + N(a.Magnitude.ToFloat()) + " toward it" + (effect != null ? " — that enemy gets " + effect : "") + " (" + cd + ")";
            case AbilityType.PushCone:
            {
                // Example: a half-angle cosine of 0.5 gives a 120° cone.
                float cone = Mathf.Acos(Mathf.Clamp(a.ConeHalfCos.ToFloat(), -1f, 1f)) * 2f * Mathf.Rad2Deg;
                return "Ability: blasts enemies within " + N(a.Radius.ToFloat()) + " back " + N(a.Magnitude.ToFloat()) + " in a " + N(cone) + "° cone"
                    + (effect != null ? " — they get " + effect : "") + " (" + cd + ")";
            }
            case AbilityType.BlinkBack:
                return "Ability: after hitting a target, steps back " + (a.Magnitude.Raw > 0 ? N(a.Magnitude.ToFloat()) : "its attack range") + " away from it (" + cd + ")";
            case AbilityType.SlowField:
            {
                float cone = Mathf.Acos(Mathf.Clamp(a.ConeHalfCos.ToFloat(), -1f, 1f)) * 2f * Mathf.Rad2Deg;
                // a half-angle cosine of -1 covers the whole circle
                string area = a.ConeHalfCos.Raw <= -65536
                    ? "within " + N(a.Radius.ToFloat())
                    : "up to " + N(a.Radius.ToFloat()) + " ahead of it in a " + N(cone) + "° cone";
                // Only the first effect slot is described.
                string slow = DescribeEffect(a.Effect.Type1, a.Effect.Magnitude1.ToFloat());
                return "Passive: enemy ground units " + area + " get " + slow;
            }
            case AbilityType.BlinkAllyBack:
                return "Ability: blinks an ally within " + N(a.Radius.ToFloat()) + " whose shields are down to " + N(a.StopGap.ToFloat() * 100f) + "% or less back "
                    + N(a.Magnitude.ToFloat()) + " (" + cd + ")";
            case AbilityType.PopPulse:
                return "Ability: every " + N(a.Cooldown.ToFloat()) + "s, sets off every mark within " + N(a.Radius.ToFloat()) + " at once"
                    + (a.Magnitude.Raw > 0 ? ", +" + N(a.Magnitude.ToFloat()) + " damage to every enemy there" : "");
            case AbilityType.GrowingField:
                return "Passive: a field " + N(a.Radius.ToFloat()) + " ahead of it, " + N(a.Magnitude.ToFloat() * 2f) + " wide when it moves and widening to "
                    + N(a.StopGap.ToFloat() * 2f) + " over " + N(a.Duration.ToFloat()) + "s of holding still: enemy ground units in it get " + effect;
            case AbilityType.BombRun:
                return string.Format("Ability: circles the nearest enemy ground unit and flies a bombing run through it, dropping {0} bombs in a line ({1} damage each, radius {2}) that leave {3} burning on the ground ({4})",
                    a.Count, N(a.Magnitude.ToFloat()), N(a.StopGap.ToFloat()), unitNameOf != null ? unitNameOf(a.SpawnUnit) : "fire", cd);
            case AbilityType.LobSpawn:
                if (a.Radius.Raw <= 0)
                {
                    return "Ability: on every attack, launches a " + (unitNameOf != null ? unitNameOf(a.SpawnUnit) : "unit") + " from itself (" + cd + ")";
                }
                return "Ability: on every attack, lobs a " + (unitNameOf != null ? unitNameOf(a.SpawnUnit) : "unit") + " onto the enemy ground unit furthest back within "
                    + N(a.Radius.ToFloat()) + " (" + cd + ")";
            case AbilityType.ThrowSpawn:
                // There are three wordings: several spawns side by side, one spawn with no
                // fallback target, and one spawn that falls back to enemies within the trigger
                // range.
                if (a.Count > 1)
                {
                    return string.Format("Ability: while it heals, lobs {0} {1}s side by side to land {2} in front of its patient; with nobody to heal, stops and lobs them {3} toward any enemy within {4} ({5})",
                        a.Count, unitNameOf != null ? unitNameOf(a.SpawnUnit) : "unit", N(a.Radius.ToFloat()), N(a.Radius.ToFloat()), N(a.TriggerRange.ToFloat()), cd);
                }
                if (a.TriggerRange.Raw <= 0)
                {
                    return "Ability: while it heals, lobs a " + (unitNameOf != null ? unitNameOf(a.SpawnUnit) : "unit") + " to land " + N(a.Radius.ToFloat())
                        + " in front of its patient (" + cd + ")";
                }
                return "Ability: while it heals, lobs a " + (unitNameOf != null ? unitNameOf(a.SpawnUnit) : "unit") + " to land " + N(a.Radius.ToFloat())
                    + " in front of its patient; with nobody to heal, stops and lobs it " + N(a.Radius.ToFloat()) + " toward any enemy within "
                    + N(a.TriggerRange.ToFloat()) + " (" + cd + ")";
            case AbilityType.Pounce:
                // With no trigger range, the leap distance also serves as the trigger distance.
                return "Ability: once an enemy is within " + N(a.TriggerRange.Raw > 0 ? a.TriggerRange.ToFloat() : a.Magnitude.ToFloat())
                    + ", leaps onto the enemy furthest back within " + N(a.Magnitude.ToFloat()) + " (" + cd + ")" + ImpactText(a);
            case AbilityType.Grenade:
                return "Ability: lobs a grenade at its target — " + N(a.Magnitude.ToFloat()) + "x its damage to everything within " + N(a.Radius.ToFloat())
                    + " of the blast [D]" + (effect != null ? ", " + effect : "") + " (" + cd + ")";
            case AbilityType.SelfStatus:
                if (a.SelfCost.Raw > 0)
                {
                    return "Ability: when fighting with more than " + N(a.SelfMinHealth.ToFloat()) + " health, pays " + N(a.SelfCost.ToFloat()) + " health to get "
                        + effect + " (" + cd + "); it can never kill the unit";
                }
                return "Ability: when fighting, digs in — it gets " + effect + " (" + cd + ")";
            case AbilityType.SpawnBehind:
                return "Ability: spawns a " + (unitNameOf != null ? unitNameOf(a.SpawnUnit) : "unit") + " behind itself every " + N(a.Cooldown.ToFloat()) + "s";
            default:
                // An unlisted type prints its enum name with the cooldown.
                return string.Format("Ability: {0} ({1})", a.Type, cd);
        }
    }

    // A baked status application in words, joined with "and"
    public static string DescribeApplication(StatusEffectApplication e)
    {
        // The worded twin of ShortApplication: the slots are joined with " and " and the stacking
        // notes are spelled out.
        var parts = new List<string>();
        bool stacks = e.MagnitudeStacking == MagnitudeStackRule.Increase;
        bool uncappedStack = false;

        void AddPart(StatusEffectType type, fp magnitude, fp ceiling)
        {
            if (type == StatusEffectType.None)
            {
                return;
            }
            // A capped bleed is described by its cap, as in the terse form.
            if (type == StatusEffectType.Bleed && ceiling.Raw > 0)
            {
                parts.Add(DescribeEffect(type, ceiling.ToFloat()));
                return;
            }
            string text = DescribeEffect(type, magnitude.ToFloat());
            if ((stacks || StatusEffects.IsDamageOverTime(type)) && ceiling.Raw > 0)
            {
                text += IsPercentEffect(type) ? " (stacks up to " + N(ceiling.ToFloat() * 100f) + "%)" : " (stacks up to " + N(ceiling.ToFloat()) + ")";
            }
            else if (stacks)
            {
                uncappedStack = true;
            }
            parts.Add(text);
        }

        AddPart(e.Type1, e.Magnitude1, e.MaxMagnitude);
        AddPart(e.Type2, e.Magnitude2, e.MaxMagnitude2);
        string result = string.Join(" and ", parts);
        // Unlike the terse form, any positive duration is printed, for example " for 3s".
        if (e.Duration.Raw > 0)
        {
            result += " for " + N(e.Duration.ToFloat()) + "s";
        }
        if (uncappedStack)
        {
            result += " (stacks)";
        }
        return result;
    }

    private static string DescribeEffect(StatusEffectType type, float m)
    {
        // Percent-type magnitudes are fractions, so a move-speed value of -0.3 reads "-30% move
        // speed"; an unlisted type prints its enum name and magnitude.
        switch (type)
        {
            case StatusEffectType.DamageOverTime:
                return "burning " + N(m) + "/s";
            case StatusEffectType.Derez:
                return "derez " + N(m) + "/s";
            case StatusEffectType.Poison:
                return "poison " + N(m) + "/s";
            case StatusEffectType.Bleed:
                return "bleeding " + N(m) + "/s";
            case StatusEffectType.Static:
                return "static " + N(m) + "/s";
            case StatusEffectType.DamageDealtPct:
                return SignedPct(m) + " damage dealt";
            case StatusEffectType.AttackSpeedPct:
                return SignedPct(m) + " attack speed";
            case StatusEffectType.HealthRegenAdd:
                return Signed(m) + " health regen/s";
            case StatusEffectType.RangePct:
                return SignedPct(m) + " attack range";
            case StatusEffectType.Mending:
                return "heals " + N(m) + "/s, even while taking damage";
            case StatusEffectType.Detection:
                return "sight of cloaked units";
            case StatusEffectType.ArmorAdd:
                return Signed(m) + " armor";
            case StatusEffectType.Rooted:
                return "rooted";
            case StatusEffectType.MoveSpeedPct:
                return SignedPct(m) + " move speed";
            case StatusEffectType.Disarmed:
                return "disarmed";
            case StatusEffectType.Grounded:
                return "grounded (ground weapons can hit it too)";
            case StatusEffectType.DotResistPct:
                // 0.25 reads "25% less burn, poison and derez damage".
                return N(m * 100f) + "% less burn, poison and derez damage";
            case StatusEffectType.Seeded:
                return "seeded (sprouts " + N(m) + " on death)";
            default:
                return string.Format("{0} {1}", type, N(m));
        }
    }

    // An upgrade's terse lines and the plain phrases that make up its sentence
    private sealed class UpgradeText
    {
        /// <summary>
        /// Terse lines in the order they were added, comparison extras included.
        /// </summary>
        public readonly List<string> Lines = new List<string>();
        /// <summary>
        /// Plain phrases, one for each Add call with non-empty text; comparison lines add none.
        /// </summary>
        public readonly List<string> Plain = new List<string>();

        /// <summary>
        /// A null or empty phrase still adds the terse line, so Lines can hold more entries than
        /// Plain.
        /// </summary>
        public void Add(string line, string plain)
        {
            Lines.Add(line);
            if (!string.IsNullOrEmpty(plain))
            {
                Plain.Add(plain);
            }
        }

        // a terse line with no plain counterpart
        public void Extra(string line)
        {
            Lines.Add(line);
        }

        /// <summary>
        /// Joins the phrases with "; ", upper-cases the first character and ends with a period, so
        /// "gets +2 armor" and "moves 10% faster" give "Gets +2 armor; moves 10% faster.". With no
        /// phrases it returns null.
        /// </summary>
        public string Sentence()
        {
            if (Plain.Count == 0)
            {
                return null;
            }
            string joined = string.Join("; ", Plain);
            return char.ToUpperInvariant(joined[0]) + joined.Substring(1) + ".";
        }
    }

    /// <summary>
    /// One shape for baked and catalogue abilities, so ShortAbilityText and PlainAbilityText each
    /// serve both.
    /// </summary>
    private struct AbilityFacts
    {
        public string Type;
        public string Targeting;
        public string Spawn;
        public string Effect;
        public string PlainEffect;
        public float Cooldown;
        public float Radius;
        public float Magnitude;
        public float Duration;
        public float TriggerRange;
        /// <summary>
        /// Used by several kinds: a shield fraction for ally blinks, the bomb radius for bomb runs,
        /// and half the widest width for growing fields.
        /// </summary>
        public float StopGap;
        public float SelfCost;
        public float SelfMinHealth;
        /// <summary>
        /// The full cone in degrees; 0 means no cone angle is printed.
        /// </summary>
        public float ConeAngle;
        public float ImpactMult;
        public int Count;
        public int ImpactAttacks;
    }

    /// <summary>
    /// One shape for baked and catalogue weapons, so ShortFacts, PlainFacts and ShortCompare each
    /// serve both.
    /// </summary>
    private struct WeaponFacts
    {
        public string Name;
        public string Leaves;
        public float Damage;
        /// <summary>
        /// 0 for any shape other than a splash circle.
        /// </summary>
        public float Radius;
        public float Range;
        public float Cooldown;
        /// <summary>
        /// Always at least 1.
        /// </summary>
        public int Hits;
        public DamageFalloff Fall;
    }
}
