/*
 * Keeps a pool of ten hidden cards, one per zone index, in a click-through layer on the HUD. Each
 * Update reads the ZoneControl singleton from the default ECS world. It places each card over its
 * zone's pump in panel coordinates and hides cards whose bank floors below 1, whose pump can't be
 * found, or that sit behind the camera. Tint and Print only run when a card's cached owner or
 * value changes. CreateSample reuses the same builders for a standalone preview card.
 * FlairSettings keeps its flag in PlayerPrefs.
 */
using System.Text;

using Unity.Entities;

using UnityEngine;
using UnityEngine.UIElements;

// Floating bank counters above each zone's pump, drawn from the bank the
// shared game simulation maintains (ZoneControl.Bank). The number is printed
// in binary, tinted by the team that owns the zone.
public class ZoneBankLabels
{
    const float CardWidth = 140f;
    const float CardHeight = 88.272385f;
    const float HeightAbovePump = 2.2f;                 // metres
    const float ReferenceDistance = 35f;                // metres
    const float MinScale = 0.65f, MaxScale = 1.15f;
    /// <summary>
    /// Sixteen digits matches the 65535 clamp in Print, so every printed value fits without the
    /// string growing.
    /// </summary>
    const int MaxDigits = 16;

    static readonly Color TeamAColor = new Color(1.00f, 0.40f, 0.35f);
    static readonly Color TeamBColor = new Color(0.40f, 0.72f, 1.00f);
    static readonly Color CardBody = new Color(0.055f, 0.070f, 0.090f, 0.94f);
    static readonly Color Ink = new Color(0.91f, 0.93f, 0.96f);

    class Card
    {
        public VisualElement Root;
        public VisualElement Glow;
        public VisualElement RingLeft;
        public VisualElement Chip;
        public Label Number;
        public Label Name;
        /// <summary>
        /// Both start at -1. A shown value is at least 1 and an owner is 0 or 1, so the first
        /// Update always tints and prints a new card.
        /// </summary>
        public int Value = -1;
        public int Owner = -1;
    }

    readonly VisualElement layer;
    /// <summary>
    /// Card i pairs with Bank[i] and pump i. Update refuses to draw unless Bank holds exactly ten
    /// entries.
    /// </summary>
    readonly Card[] cards = new Card[10];
    /// <summary>
    /// The query is tied to the world it was built in. Update rebuilds it when the default world
    /// changes or has been destroyed.
    /// </summary>
    EntityQuery query;
    World queryWorld;

    public ZoneBankLabels(VisualElement hudRoot)
    {
        // Full-screen absolute layer at child zero that ignores picking, so
        // the labels never eat clicks.
        layer = new VisualElement { pickingMode = PickingMode.Ignore };
        layer.style.position = Position.Absolute;
        layer.style.left = layer.style.top = layer.style.right = layer.style.bottom = 0;
        // Inserting the layer first among hudRoot's children puts it beneath HUD elements that are
        // drawn after it.
        hudRoot.Insert(0, layer);

        for (int i = 0; i < cards.Length; i++)
            cards[i] = BuildCard(layer);
    }

    /// <summary>
    /// Builds a hidden card and appends it to the given parent. The bottom-centre transform origin
    /// makes scale and rotation pivot on the point that Update anchors over the pump.
    /// </summary>
    static Card BuildCard(VisualElement layer)
    {
        var card = new Card();

        card.Root = Plain(CardWidth, CardHeight);
        card.Root.style.display = DisplayStyle.None;
        card.Root.style.transformOrigin = new TransformOrigin(
            Length.Percent(50), Length.Percent(100));
        layer.Add(card.Root);

        // Soft team glow behind the body, tinted in Tint.
        card.Glow = Plain(CardWidth + 10, CardHeight + 10);
        // The glow is 10 larger in each direction and shifted by -5, so it sticks out 5 on every
        // side of the body.
        card.Glow.style.left = card.Glow.style.top = -5;
        card.Glow.style.borderTopLeftRadius = card.Glow.style.borderTopRightRadius =
            card.Glow.style.borderBottomLeftRadius = card.Glow.style.borderBottomRightRadius = 13;
        card.Root.Add(card.Glow);

        // Body. The team color rings it rather than filling the pill.
        var body = Plain(CardWidth, CardHeight);
        body.style.backgroundColor = CardBody;
        body.style.borderTopLeftRadius = body.style.borderTopRightRadius =
            body.style.borderBottomLeftRadius = body.style.borderBottomRightRadius = 8;
        body.style.borderTopWidth = body.style.borderLeftWidth =
            body.style.borderRightWidth = body.style.borderBottomWidth = 1.5f;
        card.Root.Add(body);
        // The body is stashed in userData so Tint can recolour its border without a separate
        // field.
        card.Root.userData = body;

        var mark = Plain(24, 15);
        mark.style.left = 8;
        mark.style.top = 7;
        // Only the first ring is kept for team tinting. The second stays in Ink.
        card.RingLeft = Ring(mark, 0, 11);
        Ring(mark, 8, 11);
        body.Add(mark);
        var dot = Plain(1.6f, 8);
        dot.style.left = 12.7f;
        dot.style.top = 3.5f;
        dot.style.backgroundColor = Ink;
        mark.Add(dot);

        var title = Text("BIT BANK", 9.5f, FontStyle.Bold, 1.6f);
        title.style.left = 36;
        title.style.top = 6;
        title.style.color = Ink;
        body.Add(title);

        var claim = Text("CATCH-UP CREDIT", 5.5f, FontStyle.Normal, 1.2f);
        claim.style.left = 36;
        claim.style.top = 17;
        claim.style.color = new Color(Ink.r, Ink.g, Ink.b, 0.55f);
        body.Add(claim);

        card.Chip = Plain(20, 15);
        card.Chip.style.left = 9;
        card.Chip.style.top = 31;
        card.Chip.style.borderTopLeftRadius = card.Chip.style.borderTopRightRadius =
            card.Chip.style.borderBottomLeftRadius = card.Chip.style.borderBottomRightRadius = 3;
        body.Add(card.Chip);

        card.Number = Text(string.Empty, 9, FontStyle.Bold, 0.8f);
        // Rich text must be enabled here, because Print wraps the leading zeros in colour tags.
        card.Number.enableRichText = true;
        card.Number.style.left = 9;
        card.Number.style.right = 9;
        card.Number.style.top = 49.432537f;
        body.Add(card.Number);

        card.Name = Text(string.Empty, 8, FontStyle.Bold, 1.4f);
        card.Name.enableRichText = true;
        card.Name.style.left = 9;
        card.Name.style.bottom = 6;
        body.Add(card.Name);

        var hint = Text("HOLD TO CLAIM", 5.5f, FontStyle.Normal, 1.2f);
        hint.style.right = 9;
        hint.style.bottom = 7;
        hint.style.color = new Color(Ink.r, Ink.g, Ink.b, 0.5f);
        body.Add(hint);

        return card;
    }

    /// <summary>
    /// Every card part is absolutely positioned and ignores picking, so none of it catches clicks.
    /// </summary>
    static VisualElement Plain(float width, float height)
    {
        return new VisualElement
        {
            pickingMode = PickingMode.Ignore,
            style = { position = Position.Absolute, width = width, height = height }
        };
    }

    /// <summary>
    /// Margins and padding are zeroed so that left, top, right and bottom place the text box
    /// exactly.
    /// </summary>
    static Label Text(string text, float size, FontStyle weight, float spacing)
    {
        var label = new Label(text)
        {
            pickingMode = PickingMode.Ignore,
            style =
            {
                position = Position.Absolute,
            }
        };
        label.style.fontSize = size;
        label.style.unityFontStyleAndWeight = weight;
        label.style.letterSpacing = spacing;
        label.style.marginLeft = label.style.marginRight =
            label.style.marginTop = label.style.marginBottom = 0;
        label.style.paddingLeft = label.style.paddingRight =
            label.style.paddingTop = label.style.paddingBottom = 0;
        return label;
    }

    static VisualElement Ring(VisualElement parent, float left, float diameter)
    {
        var ring = Plain(diameter, diameter);
        ring.style.left = left;
        ring.style.top = 2;
        ring.style.borderTopLeftRadius = ring.style.borderTopRightRadius =
            ring.style.borderBottomLeftRadius = ring.style.borderBottomRightRadius = diameter * 0.5f;
        ring.style.borderTopWidth = ring.style.borderLeftWidth =
            ring.style.borderRightWidth = ring.style.borderBottomWidth = 1.8f;
        ring.style.borderTopColor = ring.style.borderLeftColor =
            ring.style.borderRightColor = ring.style.borderBottomColor = Ink;
        parent.Add(ring);
        return ring;
    }

    // A sample card, styled like the runtime ones, returned inside a wrapper
    // sized like a card.
    public static VisualElement CreateSample(int whole, bool teamA)
    {
        // The wrapper comes back with display None, so the caller must switch it on. Team A is
        // tinted as owner 0 and team B as owner 1.
        var wrapper = new VisualElement { pickingMode = PickingMode.Ignore };
        var card = BuildCard(wrapper);
        Tint(card, teamA ? TeamAColor : TeamBColor, teamA ? 0 : 1);
        Print(card, whole);
        card.Root.style.display = DisplayStyle.Flex;
        card.Root.style.left = 0;
        card.Root.style.top = 0;
        wrapper.style.position = Position.Absolute;
        wrapper.style.width = CardWidth;
        wrapper.style.height = CardHeight;
        wrapper.style.display = DisplayStyle.None;
        return wrapper;
    }

    public static float SampleWidth => CardWidth;
    public static float SampleHeight => CardHeight;

    public void Update(Camera camera, TugOfWarField field)
    {
        World world = World.DefaultGameObjectInjectionWorld;
        // layer.panel is null until the layer is attached to a panel, and ScreenToPanel below
        // needs that panel.
        if (camera == null || field == null || world == null || !world.IsCreated || layer.panel == null)
        {
            HideAll();
            return;
        }

        if (queryWorld != world || !queryWorld.IsCreated)
        {
            query = world.EntityManager.CreateEntityQuery(typeof(ZoneControl));
            queryWorld = world;
        }
        if (query.IsEmptyIgnoreFilter) { HideAll(); return; }

        var control = query.GetSingleton<ZoneControl>();
        if (!control.Initialized || control.Bank.Length != 10) { HideAll(); return; }

        float now = Time.unscaledTime;

        for (int i = 0; i < cards.Length; i++)
        {
            var card = cards[i];
            // The bank is floored, so 3.7 shows as 3 and anything below 1 hides the card.
            int whole = Mathf.FloorToInt(control.Bank[i].ToFloat());
            if (whole < 1 || !field.TryGetPumpPosition(i, out Vector3 pump))
            {
                card.Root.style.display = DisplayStyle.None;
                continue;
            }

            Vector3 anchor = pump + Vector3.up * HeightAbovePump;
            Vector3 screen = camera.WorldToScreenPoint(anchor);
            // A non-positive z means the anchor is behind the camera. Its projected x and y would
            // be meaningless there.
            if (screen.z <= 0f) { card.Root.style.display = DisplayStyle.None; continue; }

            // Indices below ZonesOwnedByA belong to team A. For example, with 4, zones 0 to 3 are
            // owner 0 and zones 4 to 9 are owner 1.
            int owner = i >= control.ZonesOwnedByA ? 1 : 0;
            if (owner != card.Owner)
                Tint(card, owner == 0 ? TeamAColor : TeamBColor, owner);
            if (whole != card.Value)
                Print(card, whole);

            // Screen y counts up from the bottom while panel y counts down from the top, so y is
            // flipped before converting.
            Vector2 panel = RuntimePanelUtils.ScreenToPanel(
                layer.panel, new Vector2(screen.x, Screen.height - screen.y));

            float distance = Vector3.Distance(camera.transform.position, anchor);
            // The scale is 35 divided by the distance, clamped. At 70 m that is 0.5, which rises
            // to 0.65. At 20 m it is 1.75, which drops to 1.15. Max(1) avoids dividing by zero
            // when the camera sits on the anchor.
            float scale = Mathf.Clamp(ReferenceDistance / Mathf.Max(1f, distance), MinScale, MaxScale);
            // Offsetting the phase by 0.9 per index keeps the cards from bobbing in step. Each
            // card bobs 5 up and down and rocks 2 degrees either way.
            float phase = now * 2.4f + i * 0.9f;

            card.Root.style.display = DisplayStyle.Flex;
            // Subtracting half the width and the full height puts the card's bottom-centre, its
            // transform origin, on the projected anchor.
            card.Root.style.left = panel.x - CardWidth * 0.5f;
            card.Root.style.top = panel.y - CardHeight + Mathf.Sin(phase) * 5f;
            card.Root.style.rotate = new Rotate(new Angle(Mathf.Sin(phase * 0.8f) * 2f));
            card.Root.style.scale = new Scale(new Vector3(scale, scale, 1f));
        }
    }

    /// <summary>
    /// Resetting Value to -1 forces the next Print, which rebuilds the name with the new colour
    /// stored below.
    /// </summary>
    static void Tint(Card card, Color team, int owner)
    {
        card.Owner = owner;

        var body = (VisualElement)card.Root.userData;
        body.style.borderTopColor = body.style.borderLeftColor =
            body.style.borderRightColor = body.style.borderBottomColor = team;
        card.Glow.style.backgroundColor = new Color(team.r, team.g, team.b, 0.2f);
        card.RingLeft.style.borderTopColor = card.RingLeft.style.borderLeftColor =
            card.RingLeft.style.borderRightColor = card.RingLeft.style.borderBottomColor = team;

        card.Chip.style.backgroundColor = Color.Lerp(team, Color.white, 0.35f);
        card.Number.style.color = Ink;
        card.Value = -1;

        // Print reads the team color from here for the name's rich text.
        card.Name.userData = ColorUtility.ToHtmlStringRGB(team);
    }

    static void Print(Card card, int whole)
    {
        card.Value = whole;

        // For example, 5 becomes "101", which is padded to thirteen zeros followed by 101, and
        // firstOne is 13.
        string bits = System.Convert.ToString(Mathf.Min(whole, 65535), 2).PadLeft(MaxDigits, '0');
        int firstOne = bits.IndexOf('1');

        // Leading zeros are dimmed; digits are grouped in fours.
        var builder = new StringBuilder();
        bool dimmed = false;
        for (int k = 0; k < MaxDigits; k++)
        {
            if (k > 0 && k % 4 == 0)
                builder.Append(' ');
            // Dimming opens at the first digit only when that digit is a zero, and closes at the
            // first 1. For 5 this gives the dimmed run "0000 0000 0000 0" followed by "101". A
            // value of 0 has no 1, so firstOne is -1 and nothing is dimmed.
            if (k == 0 && firstOne > 0)
            {
                builder.Append("<color=#e8edf544>");
                dimmed = true;
            }
            if (k == firstOne && dimmed)
            {
                builder.Append("</color>");
                dimmed = false;
            }
            builder.Append(bits[k]);
        }
        if (dimmed)
            builder.Append("</color>");

        card.Number.text = builder.ToString();

        // If Tint has never run for this card, the name falls back to white. The decimal shown
        // here is not clamped.
        var mark = card.Name.userData as string ?? "ffffff";
        card.Name.text = string.Format("BITS  <size=12><color=#{0}>{1}</color></size>", mark, whole);
    }

    /// <summary>
    /// Only display is switched off. Cached owner and value stay, so reshown cards skip retinting
    /// when nothing changed.
    /// </summary>
    void HideAll()
    {
        for (int i = 0; i < cards.Length; i++)
            cards[i].Root.style.display = DisplayStyle.None;
    }
}

// Persisted opt-out for the heavier presentation effects.
public static class FlairSettings
{
    /// <summary>
    /// The flag is stored as 0 or 1, defaults to off, and is written to disk immediately on every
    /// set.
    /// </summary>
    const string Key = "cs_reduce_effects";

    public static bool ReduceEffects
    {
        get => PlayerPrefs.GetInt(Key, 0) != 0;
        set { PlayerPrefs.SetInt(Key, value ? 1 : 0); PlayerPrefs.Save(); }
    }
}
