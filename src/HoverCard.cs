using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UIElements;

/// <summary>
/// The game's unit and upgrade card, drawn from a structured Content (UnitCardBuilder fills it).
/// Element order inside the host: the header (title and cost), the type line with the unit's
/// feature symbols, the role text, the stat sections, the attack section (a column-title row,
/// then per weapon its row, its attack flow, its bonus chips, its ramp note and its hit lines),
/// the Special section, the upgrade lines, the plain sentence and the footer. TutorialDemoCard
/// finds the parts by these classes and this order.
/// </summary>
public static class HoverCard
{
    /// <summary>The card's background, which the drawn icons blend their edges into.</summary>
    public static readonly Color Backdrop = new Color(0.06f, 0.11f, 0.18f, 1f);

    /// <summary>The width every stage chip of a card's attack flow gets, so the rows line up.</summary>
    public const float FlowChipWidth = 56f;

    private const float IconSize = 14f;
    private const float RowIconSize = 16f;
    private static readonly Color MutedColor = new Color(0.56f, 0.62f, 0.7f, 1f);
    private static readonly Color BestDpsColor = new Color(1f, 0.835f, 0.541f, 1f);

    /// <summary>Everything one card shows. Null strings and empty lists are left off the card.</summary>
    public class Content
    {
        public string Title;
        /// <summary>The cost in bits (or a word such as OWNED), shown at the right of the title.</summary>
        public string Cost;
        /// <summary>Race and tier, or what kind of upgrade it is.</summary>
        public string TypeLine;
        /// <summary>The role or description sentence.</summary>
        public string Text;
        public string Footer;
        /// <summary>The whole card in one plain sentence (upgrades).</summary>
        public string Plain;

        // The feature flags the type line's symbols are painted from; an "Available" flag shows
        // the symbol grey (an upgrade can give it).
        public bool Flying;
        public bool IsCloaked;
        public bool IsDetector;
        public bool CloakAvailable;
        public bool DetectorAvailable;
        public bool AirFirst;
        public bool GroundFirst;
        public bool Marks;
        public bool Pops;
        public bool MarkAvailable;
        public bool PopAvailable;

        public readonly List<Section> Sections = new List<Section>();
        public readonly List<AttackLine> Attacks = new List<AttackLine>();
        /// <summary>The unit-level special lines, under the attack table.</summary>
        public readonly List<SpecialLine> Specials = new List<SpecialLine>();
        /// <summary>Terse lines with {token} symbols (an upgrade's changes).</summary>
        public readonly List<string> Lines = new List<string>();
    }

    /// <summary>A block of stat rows.</summary>
    public class Section
    {
        /// <summary>An optional heading over the rows.</summary>
        public string Title;
        public readonly List<Row> Rows = new List<Row>();
    }

    /// <summary>One stat row: up to two symbol-and-value pairs, or a word label and its value. Values may hold {token} markup.</summary>
    public class Row
    {
        public readonly string Label;
        public readonly CardStatusIcon.Kind? Icon;
        public readonly string Value;
        public readonly CardStatusIcon.Kind? Icon2;
        public readonly string Value2;

        public Row(CardStatusIcon.Kind icon, string value)
        {
            Icon = icon;
            Value = value;
        }

        public Row(CardStatusIcon.Kind icon, string value, CardStatusIcon.Kind icon2, string value2)
        {
            Icon = icon;
            Value = value;
            Icon2 = icon2;
            Value2 = value2;
        }

        public Row(string label, string value)
        {
            Label = label;
            Value = value;
        }
    }

    /// <summary>One weapon of the attack table; a line with a Note (such as "cannot attack") shows only the note.</summary>
    public class AttackLine
    {
        /// <summary>"Ground", "Air", "Ground\n+ Air" (drawn as the layer symbols) or another word.</summary>
        public string Target;
        public string Note;
        public string Damage;
        public string Hits;
        public string Speed;
        public string Range;
        /// <summary>"melee" or "ranged": the range cell's hover text.</summary>
        public string RangeNote;
        public string Dps;
        /// <summary>True when the DPS assumes a bonus or a full ramp: it is drawn amber.</summary>
        public bool DpsBest;
        /// <summary>Tag bonuses, "+4 Light, +2 Heavy": one amber chip each under the flow.</summary>
        public string Bonus;
        /// <summary>The ramp's explanation, a line under the weapon.</summary>
        public string RampNote;
        /// <summary>The attack flow's chips (travel, shape, self, ramp).</summary>
        public List<ChipInfo> Chips;
        /// <summary>What its hits apply, shown right under the weapon.</summary>
        public List<SpecialLine> Specials;
    }

    /// <summary>A tagged special line: the tag pill (coloured by kind) and its text with {token} markup.</summary>
    public class SpecialLine
    {
        public readonly string Tag;
        public readonly string Text;
        /// <summary>Colour group of the tag: hit, mark, body, aura, aurafoe, ability.</summary>
        public readonly string Kind;

        public SpecialLine(string tag, string text, string kind)
        {
            Tag = tag;
            Text = text;
            Kind = kind;
        }
    }

    /// <summary>One chip: a symbol with an optional number and second symbol, or just its text. Tip is its hover sentence.</summary>
    public class ChipInfo
    {
        /// <summary>The chip's words: shown when it has no symbol, else its hover text when there is no Tip.</summary>
        public string Text;
        /// <summary>travel, shape, self, ramp or bonus: decides the chip's colour and its place in a flow.</summary>
        public string Kind;
        public string Tip;
        public CardStatusIcon.Kind? Icon;
        public string Number;
        public CardStatusIcon.Kind? Icon2;
    }

    /// <summary>Builds the card for the content into the host, replacing what the host held.</summary>
    public static void BuildInto(VisualElement host, Content c)
    {
        host.Clear();
        host.style.flexDirection = FlexDirection.Column;

        var header = Box("hover-card-header", true);
        header.style.justifyContent = Justify.SpaceBetween;
        var title = AddLabel(header, c.Title ?? "", "hover-card-title");
        title.style.flexGrow = 1f;
        if (!string.IsNullOrEmpty(c.Cost))
        {
            AddLabel(header, c.Cost, "hover-card-cost");
        }
        host.Add(header);

        // Always present, so the type line is the card's second child.
        var typeLine = Box("hover-card-typeline", true);
        var type = AddLabel(typeLine, c.TypeLine ?? "", "hover-card-type");
        type.style.flexGrow = 1f;
        AddFeatureSymbols(typeLine, c);
        host.Add(typeLine);

        if (!string.IsNullOrEmpty(c.Text))
        {
            var text = AddLabel(host, c.Text, "hover-card-text");
            text.style.whiteSpace = WhiteSpace.Normal;
        }

        foreach (Section s in c.Sections)
        {
            host.Add(BuildSection(s));
        }
        if (c.Attacks.Count > 0)
        {
            host.Add(BuildAttacks(c.Attacks));
        }
        if (c.Specials.Count > 0)
        {
            var specials = Box("hover-card-section", false);
            specials.AddToClassList("hover-card-specials");
            AddLabel(specials, "Special", "hover-card-section-title");
            foreach (SpecialLine line in c.Specials)
            {
                specials.Add(BuildSpecial(line, false));
            }
            host.Add(specials);
        }
        if (c.Lines.Count > 0)
        {
            var lines = Box("hover-card-section", false);
            lines.AddToClassList("hover-card-lines");
            foreach (string line in c.Lines)
            {
                var row = CardStatusIcon.Inline(line ?? "", "hover-card-line-text", IconSize, Backdrop, true);
                row.AddToClassList("hover-card-line");
                lines.Add(row);
            }
            host.Add(lines);
        }
        if (!string.IsNullOrEmpty(c.Plain))
        {
            AddLabel(host, c.Plain, "hover-card-plain").style.whiteSpace = WhiteSpace.Normal;
        }
        if (!string.IsNullOrEmpty(c.Footer))
        {
            AddLabel(host, c.Footer, "hover-card-footer");
        }
    }

    /// <summary>One chip: its symbol, number and second symbol (or its text when it has no symbol), coloured by kind.</summary>
    public static VisualElement MakeChip(ChipInfo chip)
    {
        var el = Box("hc-chip", true);
        string kind = string.IsNullOrEmpty(chip.Kind) ? "plain" : chip.Kind;
        el.AddToClassList("hc-chip-" + kind);
        el.style.alignItems = Align.Center;
        el.style.justifyContent = Justify.Center;
        el.style.flexShrink = 0f;
        el.style.paddingLeft = el.style.paddingRight = 4;
        el.style.marginRight = 2;
        el.style.borderTopLeftRadius = el.style.borderTopRightRadius = 3;
        el.style.borderBottomLeftRadius = el.style.borderBottomRightRadius = 3;
        el.style.borderTopWidth = el.style.borderBottomWidth = el.style.borderLeftWidth = el.style.borderRightWidth = 1;
        Color tint = ChipColor(kind);
        el.style.borderTopColor = el.style.borderBottomColor = el.style.borderLeftColor = el.style.borderRightColor = tint;
        el.style.backgroundColor = new Color(tint.r * 0.25f, tint.g * 0.25f, tint.b * 0.25f, 0.9f);
        el.tooltip = !string.IsNullOrEmpty(chip.Tip) ? chip.Tip : chip.Text ?? "";
        if (chip.Icon.HasValue)
        {
            el.Add(new CardStatusIcon(chip.Icon.Value, true, IconSize, Backdrop));
            if (!string.IsNullOrEmpty(chip.Number))
            {
                var number = AddLabel(el, chip.Number, "hc-chip-num");
                number.style.color = tint;
                number.style.marginLeft = 2;
            }
            if (chip.Icon2.HasValue)
            {
                var second = new CardStatusIcon(chip.Icon2.Value, true, IconSize, Backdrop);
                second.style.marginLeft = 2;
                el.Add(second);
            }
        }
        else
        {
            AddLabel(el, chip.Text ?? "", "hc-chip-text").style.color = tint;
        }
        return el;
    }

    /// <summary>
    /// An attack flow, read left to right and joined by arrows: how the shot travels (Instant when
    /// no travel chip is given), what it hits (Single when no shape chip is given), what happens to
    /// the unit after (when any), then any other chips such as the ramp. chipWidth gives every
    /// chip the same width so a card's rows line up; 0 leaves each chip its own width.
    /// </summary>
    public static VisualElement MakeFlowRow(List<ChipInfo> chips, float chipWidth)
    {
        var travel = new List<ChipInfo>();
        var shape = new List<ChipInfo>();
        var after = new List<ChipInfo>();
        var other = new List<ChipInfo>();
        if (chips != null)
        {
            foreach (ChipInfo chip in chips)
            {
                if (chip == null)
                {
                    continue;
                }
                switch (chip.Kind)
                {
                    case "travel": travel.Add(chip); break;
                    case "shape": shape.Add(chip); break;
                    case "self": after.Add(chip); break;
                    default: other.Add(chip); break;
                }
            }
        }
        if (travel.Count == 0)
        {
            travel.Add(new ChipInfo { Text = "Instant", Kind = "travel", Icon = CardStatusIcon.Kind.Instant,
                Tip = "Lands the moment it fires." });
        }
        if (shape.Count == 0)
        {
            shape.Add(new ChipInfo { Text = "Single target", Kind = "shape", Icon = CardStatusIcon.Kind.Single,
                Tip = "Hits the one unit it is aimed at." });
        }

        var row = Box("hc-flow", true);
        row.style.alignItems = Align.Center;
        row.style.flexWrap = Wrap.Wrap;
        AddStage(row, travel, chipWidth, false);
        AddStage(row, shape, chipWidth, true);
        if (after.Count > 0)
        {
            AddStage(row, after, chipWidth, true);
        }
        foreach (ChipInfo chip in other)
        {
            var el = MakeChip(chip);
            el.style.marginLeft = 6;
            if (chipWidth > 0f)
            {
                el.style.width = chipWidth;
            }
            row.Add(el);
        }
        return row;
    }

    /// <summary>Turns an attack-table column title into its stat symbol, with the column's name as hover text.</summary>
    public static void SetHeaderIcon(Label label, CardStatusIcon.Kind kind)
    {
        label.Clear();
        label.text = "";
        label.tooltip = ColumnName(kind);
        var icon = new CardStatusIcon(kind, true, IconSize, Backdrop);
        icon.pickingMode = PickingMode.Ignore;
        label.Add(icon);
    }

    /// <summary>
    /// Fills an attack row's target cell: "Ground" and "Air" (either or both) become the green and
    /// lavender layer symbols; any other target is written as words.
    /// </summary>
    public static void FillTarget(Label label, string target)
    {
        label.Clear();
        label.text = "";
        target = target ?? "";
        bool ground = target.Contains("Ground");
        bool air = target.Contains("Air");
        if (!ground && !air)
        {
            label.text = target;
            label.tooltip = "";
            return;
        }
        label.tooltip = ground && air ? "Hits ground and air units" : ground ? "Hits ground units" : "Hits air units";
        if (ground)
        {
            label.Add(new CardStatusIcon(CardStatusIcon.Kind.GroundTarget, true, RowIconSize, Backdrop));
        }
        if (air)
        {
            var icon = new CardStatusIcon(CardStatusIcon.Kind.AirTarget, true, RowIconSize, Backdrop);
            if (ground)
            {
                icon.style.marginLeft = 2;
            }
            label.Add(icon);
        }
    }

    // ---- parts ----

    /// <summary>The type line's feature symbols: in colour when the unit has the feature, grey when an upgrade can give it.</summary>
    private static void AddFeatureSymbols(VisualElement line, Content c)
    {
        AddSymbol(line, CardStatusIcon.Kind.Cloaked, c.IsCloaked, c.CloakAvailable);
        AddSymbol(line, CardStatusIcon.Kind.Detector, c.IsDetector, c.DetectorAvailable);
        AddSymbol(line, CardStatusIcon.Kind.Mark, c.Marks, c.MarkAvailable);
        AddSymbol(line, CardStatusIcon.Kind.Pop, c.Pops, c.PopAvailable);
        AddSymbol(line, CardStatusIcon.Kind.AirFirst, c.AirFirst, false);
        AddSymbol(line, CardStatusIcon.Kind.GroundFirst, c.GroundFirst, false);
        AddSymbol(line, CardStatusIcon.Kind.Flying, c.Flying, false);
    }

    private static void AddSymbol(VisualElement line, CardStatusIcon.Kind kind, bool has, bool available)
    {
        if (!has && !available)
        {
            return;
        }
        var icon = new CardStatusIcon(kind, has, RowIconSize, Backdrop);
        icon.AddToClassList("hover-card-symbol");
        icon.style.marginLeft = 4;
        icon.tooltip = kind + (has ? "" : " (an upgrade can give it)");
        line.Add(icon);
    }

    /// <summary>
    /// A stat section. A shield row shares the line of the health row before it ("the first line:
    /// the heart is health, the blue shield is shields"); every other row is its own line.
    /// </summary>
    private static VisualElement BuildSection(Section s)
    {
        var section = Box("hover-card-section", false);
        if (!string.IsNullOrEmpty(s.Title))
        {
            AddLabel(section, s.Title, "hover-card-section-title");
        }
        VisualElement line = null;
        Row previous = null;
        foreach (Row r in s.Rows)
        {
            bool joins = line != null && previous != null && previous.Icon == CardStatusIcon.Kind.Health
                && (r.Icon == CardStatusIcon.Kind.Shield || r.Icon == CardStatusIcon.Kind.ShieldEmpty);
            if (!joins)
            {
                line = Box("hover-card-row", true);
                line.style.alignItems = Align.Center;
                section.Add(line);
            }
            AddRowParts(line, r, joins);
            previous = r;
        }
        return section;
    }

    private static void AddRowParts(VisualElement line, Row r, bool spaced)
    {
        if (r.Icon.HasValue)
        {
            AddPair(line, r.Icon.Value, r.Value, spaced);
            if (r.Icon2.HasValue)
            {
                AddPair(line, r.Icon2.Value, r.Value2, true);
            }
            return;
        }
        var label = AddLabel(line, r.Label ?? "", "hover-card-label");
        label.style.marginRight = 6;
        line.Add(Value(r.Value));
    }

    private static void AddPair(VisualElement line, CardStatusIcon.Kind icon, string value, bool spaced)
    {
        var symbol = new CardStatusIcon(icon, true, RowIconSize, Backdrop);
        symbol.style.marginLeft = spaced ? 12 : 0;
        symbol.style.marginRight = 2;
        line.Add(symbol);
        line.Add(Value(value));
    }

    /// <summary>A value cell: plain text as a label, text with {token} markup as an inline run.</summary>
    private static VisualElement Value(string value)
    {
        value = value ?? "";
        if (value.IndexOf('{') < 0)
        {
            var label = new Label(value);
            label.AddToClassList("hover-card-value");
            return label;
        }
        var run = CardStatusIcon.Inline(value, "hover-card-value", IconSize, Backdrop);
        run.AddToClassList("hover-card-value");
        return run;
    }

    /// <summary>The attack table: a column-title row, then each weapon's block.</summary>
    private static VisualElement BuildAttacks(List<AttackLine> attacks)
    {
        var section = Box("hover-card-section", false);
        section.AddToClassList("hover-card-attacks");

        var head = Box("hc-arow", true);
        head.AddToClassList("hc-arow-head");
        AddLabel(head, "", "hc-a-target");
        SetHeaderIcon(AddLabel(head, "", "hc-a-dmg hc-a-head"), CardStatusIcon.Kind.StatDamage);
        SetHeaderIcon(AddLabel(head, "", "hc-a-hits hc-a-head"), CardStatusIcon.Kind.StatHits);
        SetHeaderIcon(AddLabel(head, "", "hc-a-speed hc-a-head"), CardStatusIcon.Kind.Stopwatch);
        SetHeaderIcon(AddLabel(head, "", "hc-a-range hc-a-head"), CardStatusIcon.Kind.StatRange);
        SetHeaderIcon(AddLabel(head, "", "hc-a-dps hc-a-head"), CardStatusIcon.Kind.StatDps);
        section.Add(head);

        foreach (AttackLine a in attacks)
        {
            var row = Box("hc-arow", true);
            row.style.alignItems = Align.Center;
            FillTarget(AddLabel(row, "", "hc-a-target"), a.Target);
            section.Add(row);
            if (!string.IsNullOrEmpty(a.Note))
            {
                var note = AddLabel(row, a.Note, "hc-a-note");
                note.style.color = MutedColor;
                continue;
            }
            AddLabel(row, a.Damage ?? "", "hc-a-dmg");
            AddLabel(row, a.Hits ?? "", "hc-a-hits");
            AddLabel(row, a.Speed ?? "", "hc-a-speed");
            var range = AddLabel(row, a.Range ?? "", "hc-a-range");
            range.tooltip = a.RangeNote ?? "";
            var dps = AddLabel(row, a.Dps ?? "", "hc-a-dps");
            if (a.DpsBest)
            {
                dps.AddToClassList("hc-a-dps-best");
                dps.style.color = BestDpsColor;
                dps.tooltip = "Best case: with the biggest bonus it can get and a full ramp.";
            }

            section.Add(MakeFlowRow(a.Chips, FlowChipWidth));
            if (!string.IsNullOrEmpty(a.Bonus))
            {
                var bonus = Box("hc-chips", true);
                bonus.AddToClassList("hc-bonus");
                foreach (string part in a.Bonus.Split(new[] { ", " }, System.StringSplitOptions.RemoveEmptyEntries))
                {
                    bonus.Add(MakeChip(new ChipInfo { Text = part, Kind = "bonus",
                        Tip = "Extra damage per hit against units with this tag, added before armor." }));
                }
                section.Add(bonus);
            }
            if (!string.IsNullOrEmpty(a.RampNote))
            {
                AddLabel(section, a.RampNote, "hc-a-ramp").style.whiteSpace = WhiteSpace.Normal;
            }
            if (a.Specials != null)
            {
                foreach (SpecialLine line in a.Specials)
                {
                    section.Add(BuildSpecial(line, true));
                }
            }
        }
        return section;
    }

    /// <summary>
    /// A special line: the tag (a symbol pill for CLOAK and DETECT), then its text. under marks a
    /// line that belongs to the weapon above it.
    /// </summary>
    private static VisualElement BuildSpecial(SpecialLine line, bool under)
    {
        var row = Box("hc-special", true);
        if (under)
        {
            row.AddToClassList("hc-special-under");
        }
        row.style.alignItems = Align.Center;
        if (line.Tag == "CLOAK" || line.Tag == "DETECT")
        {
            var pill = Box("hc-tag", true);
            pill.tooltip = line.Tag;
            pill.Add(new CardStatusIcon(line.Tag == "CLOAK" ? CardStatusIcon.Kind.Cloaked : CardStatusIcon.Kind.Detector,
                true, RowIconSize, Backdrop));
            row.Add(pill);
        }
        else
        {
            var tag = AddLabel(row, line.Tag ?? "", "hc-tag");
            if (!string.IsNullOrEmpty(line.Kind))
            {
                tag.AddToClassList("hc-tag-" + line.Kind);
            }
            tag.style.marginRight = 6;
        }
        string text = line.Text ?? "";
        if (text.IndexOf('{') >= 0)
        {
            var rich = CardStatusIcon.Inline(text, "hc-special-text", 13f, Backdrop, true);
            rich.style.flexGrow = 1f;
            rich.style.flexShrink = 1f;
            row.Add(rich);
        }
        else
        {
            AddLabel(row, text, "hc-special-text").style.whiteSpace = WhiteSpace.Normal;
        }
        return row;
    }

    /// <summary>One stage of a flow: an arrow before it (except the first), then its chips.</summary>
    private static void AddStage(VisualElement row, List<ChipInfo> chips, float chipWidth, bool arrow)
    {
        if (arrow)
        {
            var a = new CardStatusIcon(CardStatusIcon.Kind.Arrow, true, 10f, Backdrop);
            a.AddToClassList("hc-flow-arrow");
            a.style.marginLeft = a.style.marginRight = 2;
            row.Add(a);
        }
        foreach (ChipInfo chip in chips)
        {
            var el = MakeChip(chip);
            if (chipWidth > 0f)
            {
                el.style.width = chipWidth;
            }
            row.Add(el);
        }
    }

    private static Color ChipColor(string kind)
    {
        switch (kind)
        {
            case "travel": return CardStatusIcon.TravelTint;
            case "shape": return CardStatusIcon.ShapeTint;
            case "self": return CardStatusIcon.SelfTint;
            case "ramp": return CardStatusIcon.RampTint;
            case "bonus": return CardStatusIcon.FalloffTint;
            default: return MutedColor;
        }
    }

    private static string ColumnName(CardStatusIcon.Kind kind)
    {
        switch (kind)
        {
            case CardStatusIcon.Kind.StatDamage: return "Damage per hit";
            case CardStatusIcon.Kind.StatHits: return "Hits per attack";
            case CardStatusIcon.Kind.Stopwatch: return "Seconds between attacks";
            case CardStatusIcon.Kind.StatRange: return "Range";
            case CardStatusIcon.Kind.StatDps: return "Damage per second, best case";
            default: return kind.ToString();
        }
    }

    private static VisualElement Box(string cls, bool row)
    {
        var el = new VisualElement();
        el.AddToClassList(cls);
        if (row)
        {
            el.style.flexDirection = FlexDirection.Row;
        }
        return el;
    }

    private static Label AddLabel(VisualElement parent, string text, string classes)
    {
        var label = new Label(text);
        foreach (string c in classes.Split(' '))
        {
            label.AddToClassList(c);
        }
        parent.Add(label);
        return label;
    }
}
