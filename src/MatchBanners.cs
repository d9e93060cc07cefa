using System.Collections.Generic;
using Unity.Entities;
using UnityEngine;
using UnityEngine.UIElements;

/// <summary>
/// A tower reaching Tier 2, or a Bit Miner coming online, must land like an event, not a line in
/// a combat log nobody reads. A banner slides in from above the HUD, a sweep crosses it once,
/// a handful of isometric cubes fall out of it, and it goes away.
///
/// Three rules hold it together:
/// <para>It announces for you and your own team only. The other team's upgrades are not news
/// to you, and a banner every time they tap an upgrade is what made this kind of feature feel
/// loud on every other tower defence.</para>
/// <para>State changes, it does not detect anything. It watches PlayerEconomy's upgrade
/// counters tick up. Nothing in the sim knows this exists.</para>
/// <para>Every banner is shown as soon as it is announced.</para>
/// </summary>
public class MatchBanners
{
    enum Kind { Tier, Miner }

    bool seeded;
    World cachedWorld;
    EntityQuery economyQuery;
    EntityQuery raceQuery;
    EntityQuery catalogQuery;
    EntityQuery configQuery;
    EntityQuery waveQuery;

    readonly VisualElement bigHost;
    readonly VisualElement toastHost;
    readonly List<Item> live = new List<Item>();
    readonly Queue<Spec> waiting = new Queue<Spec>();

    /// <summary>
    /// From the miner count. These only go up, and seat by seat, which is what announcing
    /// seat by seat is for.
    /// </summary>
    readonly int[] seenMiners = new int[6];
    readonly int[] seenTier = new int[6];

    /// <summary>
    /// True while a big banner is on screen; the next one waits for it.
    /// </summary>
    bool bigShowing;

    static readonly Color Panel = new Color(0.055f, 0.094f, 0.149f, 0.96f);
    static readonly Color Gold = new Color(1f, 0.83f, 0.38f);
    static readonly Color Dim = new Color(0.73f, 0.79f, 0.86f);
    static readonly Color DefaultRace = new Color32(77, 166, 255, 255);

    public MatchBanners(VisualElement hudRoot)
    {
        // Two hosts. The tier banner has weight; the worker banner is a notice and should read
        // like one. They sit apart so they can never collide while one is on screen.
        bigHost = new VisualElement { pickingMode = PickingMode.Ignore };
        bigHost.style.position = Position.Absolute;
        bigHost.style.top = 112;
        bigHost.style.left = 0;
        bigHost.style.right = 0;
        bigHost.style.alignItems = Align.Center;
        hudRoot.Add(bigHost);

        toastHost = new VisualElement { pickingMode = PickingMode.Ignore };
        toastHost.style.position = Position.Absolute;
        toastHost.style.top = 84;
        toastHost.style.right = 12;
        toastHost.style.width = 290;
        hudRoot.Add(toastHost);
    }

    public void Update(LockstepClient client)
    {
        Watch(client);
        Animate();
    }

    void Watch(LockstepClient client)
    {
        // PlayerId 255 is treated as having no seat. With no seat, and in replays, sandbox or
        // spectating, there is no "you" or "your team" to announce for, so nothing is watched.
        if (client == null || client.PlayerId == 255 || client.IsReplay || client.IsSandbox || client.IsSpectator) return;

        var world = World.DefaultGameObjectInjectionWorld;
        if (world == null || !world.IsCreated) return;

        // A new world means new entities, so the queries are rebuilt against it. Seeding restarts
        // so the new world's first counters are taken as the starting state, not as upgrades.
        if (cachedWorld != world)
        {
            var em = world.EntityManager;
            economyQuery = em.CreateEntityQuery(typeof(PlayerEconomy));
            raceQuery = em.CreateEntityQuery(typeof(MatchPhase), typeof(PlayerRace));
            catalogQuery = em.CreateEntityQuery(typeof(UnitCatalogEntry));
            configQuery = em.CreateEntityQuery(typeof(EconomyConfig));
            waveQuery = em.CreateEntityQuery(typeof(WaveTimer));
            cachedWorld = world;
            seeded = false;
            waiting.Clear();
        }
        if (economyQuery.IsEmptyIgnoreFilter) return;

        var econ = world.EntityManager.GetBuffer<PlayerEconomy>(economyQuery.GetSingletonEntity(), true);
        int me = client.PlayerId;
        bool mineSideA = me < 3;

        // Seat by seat. The first values it sees are the ones the match started with. They
        // only seed the counts, so nothing is announced on the first pass.
        bool announce = seeded && !client.IsCatchingUp;
        for (int i = 0; i < 6 && i < econ.Length; i++)
        {
            int miners = econ[i].IncomeUpgradesPurchased;
            int tier = econ[i].HighestTierUnlocked;
            bool mine = i == me;
            // Seats 0 to 2 are one side and 3 to 5 the other. With me = 4, seats 3 and 5 are
            // teammates; seats 0 to 2 are never announced.
            bool sameSide = !mine && (i < 3) == mineSideA;

            if (announce)
            {
                if (miners > seenMiners[i] && (mine || sameSide)) QueueMiner(world, client, i, miners, mine);
                // Tier 1 is what every seat starts with, so only tier 2 and up is news.
                if (tier > seenTier[i] && tier >= 2 && (mine || sameSide)) QueueTier(world, client, i, tier, mine, foe: false);
            }
            // The seen counts are updated on every pass, announced or not. A jump of several
            // levels therefore gives one banner with the latest level, not one banner per step.
            seenMiners[i] = miners;
            seenTier[i] = tier;
        }
        seeded = true;
    }

    Color RaceColor(World world, int seat, out byte raceIndex)
    {
        raceIndex = 0;
        if (raceQuery.IsEmptyIgnoreFilter) return DefaultRace;
        var races = world.EntityManager.GetBuffer<PlayerRace>(raceQuery.GetSingletonEntity(), true);
        var all = RaceCatalog.All;
        // An unset, unchosen or out-of-range race falls back to the default blue, with race index
        // 0.
        if (seat >= races.Length || !races[seat].Chosen || races[seat].Race >= all.Length) return DefaultRace;
        raceIndex = races[seat].Race;
        return RaceCatalog.ParseColor(all[races[seat].Race].color);
    }

    void QueueTier(World world, LockstepClient client, int seat, int tier, bool mine, bool foe)
    {
        var spec = new Spec
        {
            Kind = Kind.Tier,
            Own = mine,
            Foe = foe,
            Level = tier,
            Who = foe ? (seat < 3 ? "Team A" : "Team B") : client.NameOfPlayer(seat),
        };
        spec.Color = RaceColor(world, seat, out byte ours);
        if (mine)
        {
            // Your own tier 3 banner is gold rather than your race colour.
            if (tier >= 3) spec.Color = Gold;
            // Only this tier's and only this race's. The catalogue still carries the rows the buff
            // converts from, for the left panel, and a banner that names those names a unit the
            // buffer never builds.
            spec.Units = new List<string>();
            if (!catalogQuery.IsEmptyIgnoreFilter)
            {
                var cat = world.EntityManager.GetBuffer<UnitCatalogEntry>(catalogQuery.GetSingletonEntity(), true);
                var row = new List<(int slot, string name)>();
                // A unit is listed only if it is in this tier and the roster allows it for this
                // race.
                for (int i = 0; i < cat.Length; i++) if (cat[i].Tier == tier && RaceRoster.IsUnitAllowed(cat, i, ours)) row.Add((cat[i].SlotInTier, cat[i].DisplayName.ToString()));
                // Listed in slot order, so the chips follow the order of the tier's slots, not the
                // catalogue's row order.
                row.Sort((a, b) => a.slot.CompareTo(b.slot));
                foreach (var r in row) spec.Units.Add(r.name);
            }
        }
        Enqueue(spec);
    }

    void QueueMiner(World world, LockstepClient client, int seat, int level, bool mine)
    {
        var spec = new Spec
        {
            Kind = Kind.Miner,
            Own = mine,
            Level = level,
            Who = client.NameOfPlayer(seat),
            BootSeconds = 15,
        };
        spec.Color = RaceColor(world, seat, out _);
        if (level >= 3) spec.Color = Gold;
        if (mine && !configQuery.IsEmptyIgnoreFilter)
        {
            var cfg = configQuery.GetSingleton<EconomyConfig>();
            // With no wave timer, a 15 s wave is assumed.
            float wave = waveQuery.IsEmptyIgnoreFilter ? 15f : waveQuery.GetSingleton<WaveTimer>().Interval.ToFloat();
            // This is income per wave before and after this level. With a base of 2 per second, a
            // bonus of 0 at level 0, a bonus of 0.5 at level 1 and a 15 s wave, level 1 gives a
            // From of 30 and a To of 37.5, which rounds to 38, so Gain is 8.
            spec.IncomeFrom = Mathf.RoundToInt(((cfg.BaseIncomePerSecond + cfg.IncomeBonus(level - 1)).ToFloat()) * wave);
            spec.IncomeTo = Mathf.RoundToInt(((cfg.BaseIncomePerSecond + cfg.IncomeBonus(level)).ToFloat()) * wave);
            spec.Gain = spec.IncomeTo - spec.IncomeFrom;
        }
        Enqueue(spec);
    }

    void Enqueue(Spec spec)
    {
        // Every banner goes up at once, in the one small host, small when small.
        Build(spec);
    }

    void Build(Spec s)
    {
        bool big = false;
        var item = new Item { Big = big, T0 = Time.unscaledTime, Color = s.Color };
        // A banner's time on screen does not count its appear and leave phases. Animate adds those
        // on either side.
        item.Dur = big ? (s.Kind == Kind.Miner ? 2.3f : 3.2f) : 2.6f;

        var el = new VisualElement { pickingMode = PickingMode.Ignore };
        el.style.width = big ? 480 : 290;
        el.style.minHeight = big ? 76 : 48;
        el.style.backgroundColor = Panel;
        el.style.marginBottom = big ? 0 : 6;
        el.style.paddingLeft = big ? 92 : 56;
        el.style.paddingRight = 18;
        el.style.paddingTop = big ? ((s.Kind == Kind.Tier && s.Level >= 3) ? 16 : 11) : 7;
        el.style.paddingBottom = big ? 15 : 9;
        el.style.overflow = Overflow.Hidden;
        el.Border(1, new Color(s.Color.r, s.Color.g, s.Color.b, 0.75f));
        el.Radius(6);
        el.style.opacity = 0f;

        // Emblem: a filled diamond with a bold number at its centre. The diamond is the
        // brand's shape (the tile icons, the logo), and at this size it is the one thing on
        // the screen that is not a rectangle.
        var gem = new VisualElement { pickingMode = PickingMode.Ignore };
        gem.style.position = Position.Absolute;
        gem.style.left = big ? 16 : 8;
        gem.style.top = new Length(50, LengthUnit.Percent);
        float d = big ? 52f : 34f;
        gem.style.width = d; gem.style.height = d;
        // Top at 50% plus a negative margin of half the height centres the box vertically. With d
        // = 52 that margin is -26.
        gem.style.marginTop = -d / 2f;

        // The diamond is a square turned by 45°, tinted with the banner's colour and outlined
        // in it, and it is the part that drops in and turns when the banner arrives.
        var facet = new VisualElement { pickingMode = PickingMode.Ignore };
        // 0.66 of the box, so the turned square's corners stay inside it.
        float inner = d * 0.66f;
        facet.style.position = Position.Absolute;
        // Centres the turned square inside the box. With d = 52, inner is 34.32 and the offset is
        // 8.84 on each side.
        facet.style.left = (d - inner) / 2f;
        facet.style.top = (d - inner) / 2f;
        facet.style.width = inner;
        facet.style.height = inner;
        facet.style.backgroundColor = new Color(s.Color.r, s.Color.g, s.Color.b, 0.16f);
        facet.Border(2, s.Color);
        facet.style.rotate = new StyleRotate(new Rotate(new Angle(45)));
        gem.Add(facet);

        // One big bold glyph inside the mark, readable from any distance and colour-independent.
        string glyph = (s.Kind == Kind.Tier ? s.Level.ToString() : (s.Own && s.Gain > 0 ? "+" + s.Gain : "+"));
        var num = new Label(glyph) { pickingMode = PickingMode.Ignore };
        num.style.position = Position.Absolute;
        num.style.left = 0; num.style.right = 0; num.style.top = 0; num.style.bottom = 0;
        num.style.unityTextAlign = TextAnchor.MiddleCenter;
        num.style.unityFontStyleAndWeight = FontStyle.Bold;
        // Glyphs longer than two characters, such as "+12", get a smaller size so they stay inside
        // the diamond.
        num.style.fontSize = big ? (glyph.Length > 2 ? 15 : 22) : 13;
        num.style.color = Color.white;
        gem.Add(num);
        el.Add(gem);

        item.Emblem = facet;

        string head, sub;
        if (s.Kind == Kind.Tier)
        {
            head = s.Own ? ("TIER " + s.Level + " UNLOCKED") : (s.Who.ToUpperInvariant() + "  ·  TIER " + s.Level);
            sub = s.Own
                ? (s.Level >= 3 ? "The ultimate units are ready to place."
                    : (s.Units != null && s.Units.Count > 0 ? (s.Units.Count + " new units are ready to place.") : "New units are ready to place."))
                : (s.Foe ? "The enemy team reached Tier " + s.Level + "." : "Your teammate reached Tier " + s.Level + ".");
        }
        else
        {
            head = s.Own ? ("BIT MINER " + s.Level + " BOOTED") : (s.Who.ToUpperInvariant() + "  ·  BIT MINER " + s.Level);
            sub = s.Own ? "" : "Booting. Your teammate's income is going up.";
        }

        var title = new Label(head) { pickingMode = PickingMode.Ignore };
        title.style.fontSize = big ? ((s.Kind == Kind.Tier && s.Level >= 3) ? 25 : (s.Kind == Kind.Tier ? 21 : 19)) : 13;
        title.style.unityFontStyleAndWeight = FontStyle.Bold;
        title.style.letterSpacing = big ? 3 : 1.5f;
        title.style.color = Color.white;
        title.style.whiteSpace = WhiteSpace.NoWrap;
        el.Add(title);

        // The miner banner is the Bit Miner's inspector made announcing: everything it does
        // lives on its face, so the player learns the unit there and never has to go find it.
        if (s.Kind == Kind.Miner && s.Own)
        {
            // Every miner banner announces two things: the boot time, and what the income is now.
            var boot = new Label("Online in " + s.BootSeconds + " s. Income " + s.IncomeFrom + " bits a wave.") { pickingMode = PickingMode.Ignore };
            boot.style.fontSize = 13;
            boot.style.color = Dim;
            boot.style.marginTop = 1;
            el.Add(boot);
            item.Income = boot;   // The line that counts up is this one, the running total.
            item.From = s.IncomeFrom;
            item.To = s.IncomeTo;
            // Three squares: what has been built is solid, the rest are there to be seen
            // unreached, and the newest one pops in.
            var pips = new VisualElement { pickingMode = PickingMode.Ignore };
            pips.style.flexDirection = FlexDirection.Row;
            pips.style.alignItems = Align.Center;
            pips.style.marginTop = 8;
            item.Pips = new VisualElement[3];
            for (int p = 0; p < item.Pips.Length; p++)
            {
                var pip = new VisualElement { pickingMode = PickingMode.Ignore };
                pip.style.width = 11; pip.style.height = 11;
                pip.style.marginRight = 11;
                pip.style.rotate = new StyleRotate(new Rotate(new Angle(45)));
                // A pip is filled when its index is below the level: at level 2, pips 0 and 1 are
                // filled and pip 2 is an outline.
                bool lit = p < s.Level;
                pip.style.backgroundColor = lit ? s.Color : new Color(0, 0, 0, 0);
                pip.Border(1.5f, new Color(s.Color.r, s.Color.g, s.Color.b, lit ? 1f : 0.55f));
                pips.Add(pip);
                item.Pips[p] = pip;
            }
            // The newest pip is the one this banner's level just filled: at level 2 that is index
            // 1.
            item.NewPip = s.Level - 1;
            var of = new Label(s.Level + " of 3") { pickingMode = PickingMode.Ignore };
            of.style.fontSize = 11; of.style.color = Dim;
            of.style.marginLeft = 2;
            pips.Add(of);
            el.Add(pips);
        }
        else
        {
            var body = new Label(sub) { pickingMode = PickingMode.Ignore };
            body.style.fontSize = big ? 13 : 12;
            body.style.color = Dim;
            body.style.marginTop = 1;
            body.style.whiteSpace = WhiteSpace.Normal;
            el.Add(body);
        }

        // The unit names, as chips in the unit's colour. Picking stays off: the banner is a
        // notice, not a menu.
        if (s.Kind == Kind.Tier && s.Own && s.Units != null && s.Units.Count > 0)
        {
            var unitsRow = new VisualElement { pickingMode = PickingMode.Ignore };
            unitsRow.style.flexDirection = FlexDirection.Row;
            unitsRow.style.flexWrap = Wrap.Wrap;
            unitsRow.style.marginTop = 8;
            foreach (var unit in s.Units)
            {
                var chip = new Label(unit) { pickingMode = PickingMode.Ignore };
                chip.style.fontSize = 11;
                chip.style.unityFontStyleAndWeight = FontStyle.Bold;
                chip.style.color = s.Color;
                chip.style.backgroundColor = new Color(s.Color.r, s.Color.g, s.Color.b, 0.10f);
                chip.style.paddingLeft = chip.style.paddingRight = 8;
                chip.style.paddingTop = chip.style.paddingBottom = 2;
                chip.style.marginRight = 5;
                chip.style.marginBottom = 3;
                chip.Border(1, new Color(s.Color.r, s.Color.g, s.Color.b, 0.6f));
                unitsRow.Add(chip);
            }
            el.Add(unitsRow);
        }
        if (big)
        {
            // The travelling highlight: a short bright bar that enters from outside the panel
            // and crosses it once, early in its life.
            item.Sweep = new VisualElement { pickingMode = PickingMode.Ignore };
            item.Sweep.style.position = Position.Absolute;
            item.Sweep.style.top = -20; item.Sweep.style.bottom = -20;
            item.Sweep.style.width = 60;
            item.Sweep.style.backgroundColor = new Color(1, 1, 1, 0.22f);
            item.Sweep.style.rotate = new StyleRotate(new Rotate(new Angle(18)));
            item.Sweep.style.left = -100;
            el.Add(item.Sweep);
        }
        item.Life = new VisualElement { pickingMode = PickingMode.Ignore };
        item.Life.style.position = Position.Absolute;
        item.Life.style.left = 0;
        item.Life.style.bottom = 0;
        item.Life.style.height = 3;
        item.Life.style.backgroundColor = s.Color;
        item.Life.style.width = new Length(100, LengthUnit.Percent);
        el.Add(item.Life);

        if (big && !FlairSettings.ReduceEffects && (s.Kind == Kind.Miner || s.Level >= 3))
        {
            item.CubeLayer = new VisualElement { pickingMode = PickingMode.Ignore };
            item.CubeLayer.style.position = Position.Absolute;
            item.CubeLayer.style.left = 0; item.CubeLayer.style.right = 0;
            item.CubeLayer.style.top = 0; item.CubeLayer.style.bottom = 0;
            el.Add(item.CubeLayer);

            // Many CELLS, not a few big blobs: a burst of tiny own-coloured squares, like voxel rain.
            item.Cubes = new List<Cube>();
            int n = s.Kind == Kind.Miner ? 14 : 40;
            for (int i = 0; i < n; i++)
            {
                // Cubes start near the emblem, with x between 27 and 57 and y at 38. Each gets its
                // own size, angle and spin.
                var c = new Cube { X = 42f + (Random.value - 0.5f) * 30f, Y = 38f, Size = 3f + Random.value * 3.5f, Rot = Random.value * 360f, Spin = (Random.value - 0.5f) * 500f };
                if (s.Kind == Kind.Miner)
                {
                    // Miner: a gentle rise that starts after the panel is in.
                    c.Vx = (Random.value - 0.5f) * 40f;
                    c.Vy = -(50f + Random.value * 100f);
                    c.Delay = 0.30f + Random.value * 0.45f;
                    c.Life = 1.1f + Random.value * 0.5f;
                }
                else
                {
                    // Tier: an EXPLOSION, mostly a lateral horizontal burst rather than up-and-out.
                    // Strong sideways fan, a few cells thrown the other way, weak vertical, so most
                    // cells travel along the card, and because the panel's picking is off they
                    // pass straight over it.
                    c.Vx = (Random.value * 3f + 0.6f) * 70f * (Random.value < 0.12f ? -1f : 1f);
                    c.Vy = (Random.value - 0.5f) * 150f;
                    c.Delay = 0.25f;
                    c.Life = 0.7f + Random.value * 0.6f;
                }
                // Own-race colour with the outline, no glow: a hard outline without a blur keeps
                // the heavier-particle feel.
                c.El = new VisualElement { pickingMode = PickingMode.Ignore };
                c.El.style.position = Position.Absolute;
                c.El.style.width = c.Size; c.El.style.height = c.Size;
                c.El.style.backgroundColor = new Color(0.05f, 0.08f, 0.12f, 1f);
                c.El.Border(1f, s.Color);
                c.El.style.opacity = 0f;
                item.CubeLayer.Add(c.El);
                item.Cubes.Add(c);
            }
        }

        item.El = el;
        (big ? bigHost : toastHost).Add(el);
        live.Add(item);
        if (big) bigShowing = true;
    }

    static float EaseOutBack(float k)
    {
        const float c = 1.70158f;
        float t = k - 1f;
        // Gives 0 at k = 0 and 1 at k = 1. Between them it peaks at about 1.1, and that peak is
        // the overshoot.
        return 1f + (c + 1f) * t * t * t + c * t * t;
    }

    void Animate()
    {
        // Something finished showing, so the next is allowed up.
        if (!bigShowing && waiting.Count > 0) Build(waiting.Dequeue());

        bool reduce = FlairSettings.ReduceEffects;
        float now = Time.unscaledTime;
        // Runs backwards so RemoveAt does not skip the item that follows a removed one.
        for (int i = live.Count - 1; i >= 0; i--)
        {
            var it = live[i];
            float a = now - it.T0;
            float appear = reduce ? 0.2f : 0.55f;
            float away = reduce ? 0.2f : 0.40f;

            float opacity;
            float slide = 0f;
            float nudge = 0f;
            float scale = 1f;
            if (a < appear)
            {
                float k = a / appear;
                // Fully opaque after two thirds of the appear phase; the rest of that phase is
                // motion only.
                opacity = Mathf.Clamp01(k * 1.5f);
                if (!reduce)
                {
                    float e = EaseOutBack(k);
                    if (it.Big) { slide = -40f * (1f - e); scale = 0.94f + 0.06f * e; }
                    else nudge = 40f * (1f - e);
                }
            }
            else if (a < appear + it.Dur)
            {
                opacity = 1f;
            }
            else if (a < appear + it.Dur + away)
            {
                float k = (a - appear - it.Dur) / away;
                opacity = 1f - k;
                if (!reduce)
                {
                    if (it.Big) slide = -30f * k; else nudge = 30f * k;
                }
            }
            else
            {
                it.El.RemoveFromHierarchy();
                live.RemoveAt(i);
                if (it.Big) bigShowing = false;      // The next may come up.
                continue;
            }

            it.El.style.opacity = opacity;
            it.El.style.translate = new StyleTranslate(new Translate(nudge, slide));
            it.El.style.scale = new StyleScale(new Scale(new Vector3(scale, scale, 1f)));

            // The lifetime bar, full to empty over the banner's time on screen.
            float life = Mathf.Clamp01((a - appear) / it.Dur);
            it.Life.style.width = new Length((1f - life) * 100f, LengthUnit.Percent);

            if (!reduce)
            {
                // The mark drops in tilted and turns into place while the panel is still
                // arriving. Cubic ease-out settles it.
                if (it.Emblem != null && a < 0.90f)
                {
                    float k = Mathf.Clamp01(a / 0.90f);
                    float e = 1f - Mathf.Pow(1f - k, 3f);
                    // Turns from -135° to the diamond's resting 45°, while scaling from 0.2 to 1.
                    it.Emblem.style.rotate = new StyleRotate(new Rotate(new Angle(45f + (1f - e) * -180f)));
                    it.Emblem.style.scale = new StyleScale(new Scale(new Vector3(0.2f + 0.8f * e, 0.2f + 0.8f * e, 1f)));
                }

                if (it.Sweep != null)
                {
                    // Once. Off before it starts and off again once it has crossed.
                    float k = Mathf.Clamp01((a - 0.25f) / 1.2f);
                    it.Sweep.style.left = Mathf.Lerp(-100f, 520f, k);
                    it.Sweep.style.display = k >= 1f ? DisplayStyle.None : DisplayStyle.Flex;
                }

                if (it.NewPip >= 0 && it.Pips != null)
                {
                    // The new pip arrives after the panel is in, and overshoots once. This is
                    // the moment the whole banner is about, so it is the one thing allowed to
                    // bounce.
                    float k = Mathf.Clamp01((a - 0.45f) / 0.5f);
                    // At k = 0 the pip is at 2.4 scale and shrinks toward 1. Where EaseOutBack
                    // goes above 1, the pip dips briefly under 1, and it is pinned to exactly 1
                    // once done.
                    float e = k >= 1f ? 1f : (1f + 1.4f * (1f - EaseOutBack(k)));
                    it.Pips[it.NewPip].style.scale = new StyleScale(new Scale(new Vector3(e, e, 1f)));
                    it.Pips[it.NewPip].style.opacity = Mathf.Clamp01(k * 3f);
                }

                if (it.Cubes != null)
                    MoveCubes(it, a);
            }

            if (it.Income != null)
            {
                // The old number, then the new one counting up to it.
                float k = reduce ? 1f : Mathf.Clamp01((a - 0.45f) / 0.5f);
                int v = Mathf.RoundToInt(Mathf.Lerp(it.From, it.To, k));
                it.Income.text = "Online in 15 s. Income " + v + " bits a wave.";
            }
        }
    }

    static void MoveCubes(Item it, float a)
    {
        foreach (var c in it.Cubes)
        {
            float t = a - c.Delay;
            // A cube is invisible before its delay and after its life, so late cubes do not show
            // at their start point.
            if (t < 0f || t > c.Life) { c.El.style.opacity = 0f; continue; }
            float k = t / c.Life;
            float x = c.X + c.Vx * t;
            // Gravity is 80 px/s². Banners with pips use 0.15 of it, 12 px/s², so their rise is
            // barely bent.
            float y = c.Y + c.Vy * t + 80f * t * t * (it.Pips != null ? 0.15f : 1f);
            c.El.style.left = x;
            c.El.style.top = y;
            // Fades slowly at first and fastest near the end: at half its life a cube is still at
            // 0.75 opacity.
            c.El.style.opacity = 1f - k * k;
            c.El.style.rotate = new StyleRotate(new Rotate(new Angle(c.Rot + c.Spin * t)));
        }
    }

    class Cube
    {
        public VisualElement El;
        public float X, Y, Vx, Vy, Rot, Spin, Delay, Life, Size;
    }

    class Item
    {
        public VisualElement El;
        public float T0, Dur;
        public bool Big;
        public Label Income;
        public int From, To;
        public VisualElement Sweep;
        public VisualElement Life;
        public VisualElement Emblem;
        public VisualElement[] Pips;
        public int NewPip = -1;
        public List<Cube> Cubes;
        public VisualElement CubeLayer;
        public Color Color;
    }

    struct Spec
    {
        public Kind Kind;
        public bool Own;
        public bool Foe;
        public int Level;
        public Color Color;
        public string Who;
        public List<string> Units;
        public int IncomeFrom, IncomeTo, Gain;
        public int BootSeconds;
    }
}
