/*
 * Draws race-specific shot effects as pooled sprite quads that either face the camera or lie flat
 * on the ground. Weapon code pushes events through the static Queue methods into capped static
 * lists. Those methods do nothing until Tick has found its overlay renderer and set Active. Each
 * Tick resets the emit budget, drains charges, areas and instant shots, follows in-flight
 * projectile entities through an entity query, and advances instant flights and queued bodies;
 * then every Layer ages its particles and rewrites its mesh. Spawning goes through L, which finds
 * or builds one Layer per tint and blend combination, and P, which may add a team-colored copy
 * before Emit spends budget; Mixed and DrainCharges set curTeamA, which P reads, so they must run
 * before the P call they color.
 */
using System.Collections.Generic;
using Unity.Collections;
using Unity.Entities;
using Unity.Mathematics;
using Unity.Transforms;
using UnityEngine;
using Random = UnityEngine.Random;

/// <summary>
/// Race-themed shot effects: a fixed, shape-binned pool of unlit sprite particles for
/// muzzle flashes, trails, flying bodies, impacts, charges and area effects, kept inside
/// a per-frame budget. The weapon systems queue one-shot FX; Tick drains the queues and
/// tracks flying rounds itself, so the hot path allocates nothing.
/// </summary>
public class RaceShotFx
{
    // Render layer for every FX mesh; the minimap camera excludes it.
    private const int FxLayer = 12;
    /// <summary>
    /// Particle slots per layer; each layer's mesh holds four vertices and six indices per slot,
    /// and a particle added to a full layer is dropped.
    /// </summary>
    private const int LayerCapacity = 140;
    /// <summary>
    /// Most Emit calls per Tick across all layers; budget is reset to this at the start of every
    /// Tick, and each emitted particle, team copies included, spends one.
    /// </summary>
    private const int FrameBudget = 260;
    /// <summary>
    /// Distance travelled between trail samples in Advance; the same value is also used as a
    /// lifetime, a height and a size in several effect tables.
    /// </summary>
    private const float TrailStep = 0.3f;
    /// <summary>
    /// Uniform scale applied by Emit to all four extents, so a width of 0.2 becomes a 0.25
    /// half-extent.
    /// </summary>
    private const float Size = 1.25f;
    /// <summary>
    /// Height of the ground plane: bouncing particles are held at or above it and flat floor
    /// effects sit on it; QueueBody also uses it as the minimum body duration in seconds.
    /// </summary>
    private const float GroundY = 0.04f;

    // Caps for lingering sprouts and puddles.
    private const int SaplingCap = 10;
    /// <summary>Small persistent footprints Squishies leave behind.</summary>
    private const int PuddleCap = 28;

    // Atlas layout: one row per shape, one column per fade stage.
    private const int ShapeCount = 12;
    /// <summary>
    /// Fade stages per shape row; stage k carries k/7 of the shape's coverage as alpha.
    /// </summary>
    private const int Tiles = 8;
    /// <summary>
    /// Pixel size of one square atlas tile, giving a 256 by 384 texture for 8 stages and 12 shapes.
    /// </summary>
    private const int TileSize = 32;

    // Particle flags.
    private const byte Flat = 1;
    /// <summary>
    /// These bit values match the literals tested in Layer.Update: 1 lays the quad flat, 2 turns it
    /// along its screen velocity, 4 lifts it so its base sits at Pos, and 8 bounces it on GroundY.
    /// </summary>
    private const byte Stretch = 2;
    private const byte BaseAnchor = 4;
    private const byte Bounce = 8;

    /// <summary>
    /// Fraction by which a race color is pulled toward the shooter's team color when blended, as in
    /// Color.Lerp(race, team, 0.4).
    /// </summary>
    private const float TeamTint = 0.4f;

    /// <summary>
    /// Set by Tick once the overlay renderer is found; every Queue method returns early while it is
    /// false, so events raised before then are dropped.
    /// </summary>
    public static bool Active;

    /// <summary>
    /// World the query was created in; a different default world triggers DisposeAll and a fresh
    /// query.
    /// </summary>
    private World cachedWorld;
    private EntityQuery query;
    /// <summary>
    /// Supplies the base material for each Layer; Tick returns early until one is found.
    /// </summary>
    private ZoneGridRenderer overlays;
    private Camera cam;
    /// <summary>
    /// Emits left this frame; P and Emit stop spawning at zero.
    /// </summary>
    private int budget;
    /// <summary>
    /// Built lazily by the first L call that creates a layer, shared by every layer's material, and
    /// destroyed in DisposeAll.
    /// </summary>
    private Texture2D atlas;
    /// <summary>
    /// Team used for the next team-colored copy in P, written by Mixed and DrainCharges.
    /// </summary>
    private bool curTeamA;

    /// <summary>
    /// Bodies being flown; Body is a struct, so AdvanceBodies has to write each updated copy back
    /// into the list.
    /// </summary>
    private readonly List<Body> bodies = new List<Body>();
    /// <summary>
    /// Expiry times of live sapling and puddle slots; Prune drops the passed ones and Slot refuses
    /// new ones at the cap.
    /// </summary>
    private readonly List<float> saplingUntil = new List<float>();
    private readonly List<float> puddleUntil = new List<float>();

    /// <summary>
    /// Static queues let weapon code enqueue without a reference to this component; each Queue
    /// method has its own length cap and Tick empties them.
    /// </summary>
    private static readonly List<Instant> pending = new List<Instant>(64);
    private static readonly List<Body> bodyQueue = new List<Body>(16);
    private static readonly List<Area> areas = new List<Area>(16);
    private static readonly List<Charge> charges = new List<Charge>(16);

    /// <summary>
    /// Channels above 1 read as extra brightness on additive layers; Crisp rescales a color to a
    /// maximum of 1 when only the hue is wanted.
    /// </summary>
    private static readonly Color White = new Color(1.6f, 1.6f, 1.6f);
    private static readonly Color TeamARgb = new Color(1.6f, 0.4f, 0.32f);
    private static readonly Color TeamBRgb = new Color(0.32f, 1f, 1.6f);
    private static readonly Color Smoke = new Color(0.62f, 0.64f, 0.68f);
    private static readonly Color Brass = new Color(0.85f, 0.64f, 0.25f);
    private static readonly Color Lime = new Color(1.1f, 1.7f, 0.4f);
    private static readonly Color LimeFlat = new Color(0.5f, 0.82f, 0.22f);
    private static readonly Color Violet = new Color(1.25f, 0.85f, 1.8f);
    private static readonly Color PaleViolet = new Color(1.6f, 1.45f, 1.9f);
    private static readonly Color Magenta = new Color(1.8f, 0.5f, 1.45f);
    private static readonly Color Dust = new Color(0.62f, 0.55f, 0.42f);
    private static readonly Color Grit = new Color(0.46f, 0.43f, 0.38f);
    private static readonly Color Pebble = new Color(0.5f, 0.46f, 0.4f);
    private static readonly Color Pollen = new Color(1.4f, 1.7f, 0.85f);
    private static readonly Color LeafGreen = new Color(0.55f, 1.5f, 0.75f);

    // Race per packed projectile color, built once on first use.
    private static Dictionary<uint, Race> raceByColor;

    // One layer per tint, blend and overlay combination.
    private readonly Dictionary<long, Layer> layers = new Dictionary<long, Layer>();
    /// <summary>
    /// Flight per projectile entity, or null for entities already found not to be race shots, so
    /// they are not examined again each frame.
    /// </summary>
    private readonly Dictionary<Entity, Flight> tracked = new Dictionary<Entity, Flight>();
    /// <summary>
    /// Entities returned by the query this frame; tracked keys missing from it have left flight.
    /// </summary>
    private readonly HashSet<Entity> seen = new HashSet<Entity>();
    /// <summary>
    /// Scratch list for removals, because tracked cannot be changed while it is being enumerated.
    /// </summary>
    private readonly List<Entity> gone = new List<Entity>();
    /// <summary>
    /// Flights from queued instant shots, moved by AdvanceInstants rather than read from entities.
    /// </summary>
    private readonly List<Flight> instants = new List<Flight>();

    /// <summary>
    /// Instant shots queued by the weapon system. Uncolored or unstyled shots are the
    /// default tracer and ignore the call outright.
    /// </summary>
    public static void QueueInstant(in LaserTracerEvent e)
    {
        // Caps the queue at 256; a colored shot whose color names no race is still queued and is
        // then skipped by DrainInstants.
        if (!Active || pending.Count >= 256 || e.Color == 0u || e.Style == 0) return;
        pending.Add(new Instant
        {
            From = new Vector3(e.From.x, e.From.y, e.From.z),
            To = new Vector3(e.To.x, e.To.y, e.To.z),
            TeamA = e.Team == TeamID.A, Style = e.Style, Color = e.Color,
            ShotPath = e.ShotPath,
        });
    }

    /// <summary>
    /// A flying body for a race-colored shot: it starts after the delay and travels from
    /// one end to the other over the duration, optionally along a shot path.
    /// </summary>
    public static void QueueBody(in LaserTracerEvent e, Vector3 from, Vector3 to, float side,
        float delay, float duration)
    {
        // Only race colors are accepted and at most 128 bodies wait, so the RaceOf call below
        // always succeeds.
        if (!Active || bodyQueue.Count >= 128 || e.Color == 0u || !IsRaceColor(e.Color)) return;
        RaceOf(e.Color, out var race);
        var d = to - from;
        var total = d.magnitude;
        // Near-zero lengths are skipped so the division into Dir never runs with a tiny divisor.
        if (total < 0.05f) return;
        // Elapsed starts at minus the delay, so AdvanceBodies keeps the body hidden until it
        // passes zero; Duration is floored at 0.04 seconds.
        bodyQueue.Add(new Body
        {
            Race = race, From = from, Dir = d / total, Total = total, Elapsed = -delay,
            Duration = Mathf.Max(GroundY, duration), Side = side, Path = e.ShotPath,
            // The path's width and cycle ride the same stamp; 0 reads as default.
            Width = e.PathWidth, Cycle = e.PathCycle,
            TeamA = e.Team == TeamID.A, Color = e.Color,
        });
    }

    /// <summary>Area effects (line-shaped, non-cone ground effects).</summary>
    public static void QueueArea(in ConeLineEffectEvent e)
    {
        // Only style 3 line effects are taken; cones, uncolored effects and anything past 48
        // queued are dropped.
        if (!Active || areas.Count >= 48 || e.Color == 0u || e.Style != 3 || e.IsCone) return;
        areas.Add(new Area
        {
            Origin = new Vector3(e.Origin.x, e.Origin.y, e.Origin.z),
            Dir = new Vector3(e.Direction.x, 0f, e.Direction.z).normalized,
            Range = e.Range, Width = e.AngleOrWidth, Interval = e.Interval,
            Color = e.Color, TeamA = e.Team == TeamID.A,
        });
    }

    /// <summary>A brief charge flash at the shot's origin.</summary>
    public static void QueueCharge(in LaserTracerEvent e)
    {
        // Charges accept any color, including zero, which DrainCharges draws as a plain team bead.
        if (!Active || charges.Count >= 64) return;
        charges.Add(new Charge
        {
            At = new Vector3(e.From.x, e.From.y, e.From.z), Color = e.Color,
            TeamA = e.Team == TeamID.A,
        });
    }

    /// <summary>
    /// Per-frame update: drains the queues, tracks flying rounds and rebuilds every
    /// layer's mesh.
    /// </summary>
    public void Tick()
    {
        // Tick runs past this point only when a default world exists and, below, a
        // ZoneGridRenderer is found.
        var world = World.DefaultGameObjectInjectionWorld;
        if (world == null) return;
        // A new world invalidates the query and every entity key, so all state, layers and the
        // atlas are thrown away before the query is rebuilt.
        if (world != cachedWorld)
        {
            DisposeAll();
            cachedWorld = world;
            query = world.EntityManager.CreateEntityQuery(
                ComponentType.ReadOnly<InFlightProjectile>(),
                ComponentType.ReadOnly<LocalTransform>());
        }

        if (overlays == null)
            overlays = Object.FindAnyObjectByType<ZoneGridRenderer>();
        if (overlays == null) return;
        // From here on the Queue methods accept events.
        Active = true;
        if (!minimapMasked) MaskFromMinimap();

        // The step is capped at 0.05 seconds so a stall does not throw particles or flights far in
        // one frame; unscaled time keeps effects moving regardless of the time scale.
        var dt = Mathf.Min(0.05f, Time.unscaledDeltaTime);
        cam = Camera.main;
        budget = FrameBudget;
        // Expired slots are released before any impact this frame asks for a new one.
        Prune(saplingUntil);
        Prune(puddleUntil);
        // With effects reduced or no main camera, all queued and in-flight work is dropped, but
        // the layers still update below so live particles finish their lives.
        if (FlairSettings.ReduceEffects || cam == null)
        {
            pending.Clear();
            instants.Clear();
            tracked.Clear();
            charges.Clear();
            areas.Clear();
            bodyQueue.Clear();
            bodies.Clear();
        }
        else
        {
            // The order decides who gets the budget first: each step draws from the same 260
            // emits, so bodies, drawn last, are the first to lose sprites on a busy frame.
            DrainCharges();
            DrainAreas();
            TrackProjectiles(world.EntityManager);
            DrainInstants();
            AdvanceInstants(dt);
            AdvanceBodies(dt);
        }
        // Layers age and rebuild even when nothing new spawned; they stay untouched until the
        // atlas exists.
        foreach (var layer in layers.Values)
            layer.Update(dt, cam, atlas != null);
    }

    /// <summary>
    /// Drops pool slots whose particle ran out, so the caps count what is still on
    /// screen rather than everything ever spawned.
    /// </summary>
    private static void Prune(List<float> until)
    {
        // Walks backwards so RemoveAt does not skip the element after a removed one.
        var now = Time.unscaledTime;
        for (var i = until.Count - 1; i >= 0; i--)
            if (until[i] <= now) until.RemoveAt(i);
    }

    /// <summary>
    /// Claims a slot that expires after life seconds, or returns false at the cap so the caller
    /// skips the effect; with SaplingCap 10, an eleventh sprout is refused until one of the ten
    /// expires.
    /// </summary>
    private static bool Slot(List<float> until, int cap, float life)
    {
        if (until.Count >= cap) return false;
        until.Add(Time.unscaledTime + life);
        return true;
    }

    /// <summary>
    /// Scatters seven sprites per visible area along its axis in the race's style, then empties the
    /// queue; areas whose color names no race are dropped.
    /// </summary>
    private void DrainAreas()
    {
        for (var i = 0; i < areas.Count; i++)
        {
            var ar = areas[i];
            if (!RaceOf(ar.Color, out var race) || !Visible(ar.Origin)) continue;
            var pseudo = new Flight { Race = race, TeamA = ar.TeamA };
            // Horizontal perpendicular to the axis, used to spread sprites across the width.
            var across = Vector3.Cross(Vector3.up, ar.Dir);
            for (var k = 0; k < 7; k++)
            {
                var rr = Random.value * ar.Range;
                // Sample point at a random distance along the axis and a random sideways offset
                // within half the width either way.
                var at = ar.Origin + ar.Dir * rr + across * ((Random.value - 0.5f) * ar.Width);
                // Height moves from the origin's height toward 0.3 as the distance grows; halfway
                // along Range it is midway between the two.
                at.y = Mathf.Lerp(ar.Origin.y, TrailStep,
                    Mathf.Clamp01(rr / Mathf.Max(ar.Range, 0.1f)));
                // Random start delay within the shorter of the area's interval and 0.3 seconds, so
                // the seven sprites do not all appear at once.
                var phase = Random.value * Mathf.Min(ar.Interval, TrailStep);
                var drift = ar.Dir * Random.Range(0.8f, 2f);
                switch (race)
                {
                    case Race.Earthlings:
                        P(L(Mixed(new Color(1.7f, 1.05f, 0.4f), pseudo), true, true), Shape.Dot, at,
                            drift + Vector3.up * 0.6f, 0.5f, 0.06f, 0.02f, 0.06f, 0.02f, 0.9f, 0f, 0f, delay: phase);
                        break;
                    case Race.Squishies:
                        P(L(Mixed(Lime, pseudo), true, true), Shape.Dot, at, drift * 0.5f, 0.6f,
                            0.07f, 0.03f, 0.08f, 0.03f, 0.9f, 0f, -9f, delay: phase);
                        break;
                    case Race.Eldarian:
                        P(L(Mixed(PaleViolet, pseudo), true, true), Shape.Star, at,
                            drift * 0.4f, 0.4f, 0.13f, 0.02f, 0.13f, 0.02f, 1f, Random.value * 6f,
                            delay: phase);
                        break;
                    case Race.Mechinations:
                        // Positions snap to a 0.25 grid on x and z; for example, 1.13 becomes
                        // 1.25.
                        P(L(Mixed(Magenta, pseudo), true, true), Shape.Square,
                            new Vector3(Mathf.Round(at.x * 4f) / 4f, at.y, Mathf.Round(at.z * 4f) / 4f),
                            drift * TrailStep, 0.4f, 0.07f, 0.02f, 0.07f, 0.02f, 1f, 0f,
                            fade: 1.3f, sizeExp: 1f, delay: phase);
                        break;
                    case Race.Rocklars:
                        // Bounce flag 8 with gravity -8 makes the grit drop and settle on GroundY.
                        P(L(Grit), Shape.Square, at, drift * 0.4f, 0.55f,
                            0.055f, 0.03f, 0.055f, 0.03f, 0.9f, Random.Range(-8f, 8f), -8f, flags: 8,
                            fade: 2.5f, sizeExp: 1f, delay: phase);
                        break;
                    default:
                        P(L(Mixed(LeafGreen, pseudo), true, true), Shape.Leaf, at, drift * 0.4f, 0.65f,
                            0.13f, 0.06f, 0.06f, 0.03f, 0.85f, Random.Range(-6f, 6f), 0f, fade: 1.4f,
                            sizeExp: 1f, rot: Random.value * 6f, lift: 0.5f, delay: phase);
                        break;
                }
            }
        }
        // Cleared every Tick, so an area must be queued again to keep drawing.
        areas.Clear();
    }

    /// <summary>
    /// Draws a ring and a bead at each visible charge point, then empties the queue.
    /// </summary>
    private void DrainCharges()
    {
        for (var i = 0; i < charges.Count; i++)
        {
            var c = charges[i];
            if (!Visible(c.At)) continue;
            // Colored charges glow in their own color pulled toward the team; uncolored
            // ones are a plain team-light bead.
            var tint = c.Color != 0u
                ? new Color((c.Color >> 16 & 0xFF) / 255f * 1.6f, (c.Color >> 8 & 0xFF) / 255f * 1.6f,
                    (c.Color & 0xFF) / 255f * 1.6f)
                : (c.TeamA ? TeamARgb : TeamBRgb);
            // The packed channels were scaled by 1.6 above. A colored tint is then pulled 40%
            // toward the team color, brought to a maximum channel of 1 and given alpha 0.99, which
            // makes its layer translucent so P adds a team copy.
            if (c.Color != 0u)
            {
                // Set before P so the team copy matches this charge's side.
                curTeamA = c.TeamA;
                tint = Crisp(Color.Lerp(tint, c.TeamA ? TeamARgb : TeamBRgb, TeamTint));
                tint.a = 0.99f;
            }
            var layer = L(tint, true, true);
            // Both sprites share one layer, so a colored charge gives each its own team copy and
            // spends four budget in all.
            P(layer, Shape.Ring, c.At, Vector3.zero, 0.13f, 0.75f, 0.1f, 0.75f, 0.1f, 0.9f,
                fade: 0.8f, sizeExp: 1f);
            P(layer, Shape.Dot, c.At, Vector3.zero, 0.14f, 0.1f, 0.5f, 0.1f, 0.5f, 0.8f,
                fade: 1f, sizeExp: 1f);
        }
        charges.Clear();
    }

    // Remove FX from the minimap camera once per played scene.
    private bool minimapMasked;

    private void MaskFromMinimap()
    {
        // Clears the FX layer bit from every camera whose name contains minimap in any letter
        // case.
        foreach (var camera in Object.FindObjectsByType<Camera>())
            if (camera.name.ToLowerInvariant().Contains("minimap"))
                camera.cullingMask &= ~(1 << FxLayer);
        minimapMasked = true;
    }

    /// <summary>
    /// Empties every queue, the flight tables and the slot lists, and destroys each layer's
    /// GameObject, mesh and material along with the atlas.
    /// </summary>
    private void DisposeAll()
    {
        tracked.Clear();
        instants.Clear();
        pending.Clear();
        charges.Clear();
        areas.Clear();

        bodyQueue.Clear();
        bodies.Clear();
        foreach (var layer in layers.Values) layer.Dispose();
        layers.Clear();
        if (atlas != null) Object.Destroy(atlas);
        atlas = null;
        saplingUntil.Clear();
        puddleUntil.Clear();
    }

    /// <summary>
    /// A color counts as a race color when its low 24 bits match a catalog race's projectile color.
    /// </summary>
    public static bool IsRaceColor(uint color) => RaceOf(color, out _);

    /// <summary>True when a race shot's flying body is drawn by this component.</summary>
    public static bool BodyLeads(uint color)
        => Active && !FlairSettings.ReduceEffects && IsRaceColor(color);

    /// <summary>
    /// Builds the color table on the first call from RaceCatalog, mapping six known ids. Unknown
    /// ids and colors that parse to zero are skipped, and a later entry with the same color
    /// replaces an earlier one.
    /// </summary>
    private static bool RaceOf(uint color, out Race race)
    {
        if (raceByColor == null)
        {
            raceByColor = new Dictionary<uint, Race>();
            foreach (var def in RaceCatalog.All)
            {
                var r = def.id switch
                {
                    "earthlings" => (Race?)Race.Earthlings,
                    "squishies" => Race.Squishies,
                    "eldarian_pho" => Race.Eldarian,
                    "mechinations" => Race.Mechinations,
                    "rocklars" => Race.Rocklars,
                    "viridiplantae" => Race.Viridiplantae,
                    _ => (Race?)null,
                };
                var packed = TracerPalette.Parse(def.projectileColor);
                if (r != null && packed != 0) raceByColor[packed & 0xFFFFFFu] = r.Value;
            }
        }
        // The table is built once, so catalog changes made after the first call are not seen.
        return raceByColor.TryGetValue(color & 0xFFFFFFu, out race);
    }

    /// <summary>Gameplay magnitude so bigger hits look bigger.</summary>
    private static float Strength(byte style) => style switch
    {
        5 or 7 or 11 => 1.4f,
        6 or 10 or 12 => 1.1f,
        9 => 0.7f,
        _ => 0.9f,
    };

    // ------------------------------------------------------------------
    // Flight tracking: read the sim's round entities, attach pooled effects.
    // ------------------------------------------------------------------

    /// <summary>
    /// The sim round carries its position, target, team and visual, so the FX derives
    /// the race from color and needs no new sim state. A round that vanishes gets its
    /// impact at the last seen position.
    /// </summary>
    private void TrackProjectiles(EntityManager em)
    {
        // Rebuilt on every call; anything in tracked but absent from it is treated as finished.
        seen.Clear();
        // An empty query still falls through to the removal pass, where every tracked round then
        // gets its impact.
        if (!query.IsEmptyIgnoreFilter)
        {
            // The three temp arrays are disposed when the block ends; all come from one query, so
            // index i refers to the same entity in each.
            using var entities = query.ToEntityArray(Allocator.Temp);
            using var projectiles = query.ToComponentDataArray<InFlightProjectile>(Allocator.Temp);
            using var transforms = query.ToComponentDataArray<LocalTransform>(Allocator.Temp);
            for (var i = 0; i < entities.Length; i++)
            {
                var entity = entities[i];
                seen.Add(entity);
                var at = new Vector3(transforms[i].Position.x, transforms[i].Position.y, transforms[i].Position.z);
                // A new entity is examined once: it either becomes a Flight with a muzzle flash or
                // is stored as null.
                if (!tracked.TryGetValue(entity, out var f))
                {
                    var proj = projectiles[i];
                    var visual = proj.Visual;
                    // Visuals 0, 2 and 3 and colors outside the race table are marked null and
                    // never drawn here.
                    if (visual == 0 || visual == 2 || visual == 3 || !RaceOf(proj.Color, out var race))
                    {
                        tracked[entity] = null; // uncolored tracer: not ours
                        continue;
                    }
                    // Point the head at the homing target until the round has moved.
                    var dir = Vector3.right;
                    // The target may be gone or lack a transform; the heading then stays
                    // Vector3.right until the round moves.
                    if (em.Exists(proj.Target) && em.HasComponent<LocalTransform>(proj.Target))
                    {
                        var t = em.GetComponentData<LocalTransform>(proj.Target).Position;
                        var flat = new Vector3(t.x - at.x, 0f, t.z - at.z);
                        // Targets almost straight above or below are ignored, since their flat
                        // direction has no usable length.
                        if (flat.sqrMagnitude > 1e-4f) dir = flat.normalized;
                    }
                    f = new Flight
                    {
                        Race = race,
                        Style = visual, TeamA = proj.AttackerTeam == TeamID.A,
                        Strength = Strength(visual),
                        Last = at, End = at, Dir = dir, From = at,
                    };
                    tracked[entity] = f;
                    Muzzle(f, at);
                }
                else if (f != null)
                {
                    // Null entries never reach this branch. The heading follows any move longer
                    // than 0.001 units, the length that gives a squared magnitude of 1e-6.
                    var move = at - f.Last;
                    if (move.sqrMagnitude > 1e-6f) f.Dir = move.normalized;
                    // Read the motion off the transform, so the trail ends exactly where
                    // the round does.
                    Advance(f, at);
                    // End keeps the last seen position, which becomes the impact point when the
                    // entity disappears.
                    f.End = at;
                }
            }
        }
        // Keys are collected first and removed afterwards, because tracked is being enumerated.
        gone.Clear();
        foreach (var kv in tracked)
        {
            if (seen.Contains(kv.Key)) continue;
            gone.Add(kv.Key);
        }
        foreach (var entity in gone)
        {
            var f = tracked[entity];
            tracked.Remove(entity);
            // Only real flights get an impact; null entries are simply forgotten.
            if (f != null) Impact(f, f.End);
        }
    }

    /// <summary>
    /// Turns queued instant shots into flights that travel from muzzle to target at a
    /// style-dependent speed.
    /// </summary>
    private void DrainInstants()
    {
        // Each queued shot becomes a flight with a muzzle flash; shots whose color names no race,
        // or shorter than 0.05 units, are skipped.
        for (var i = 0; i < pending.Count; i++)
        {
            var p = pending[i];
            if (!RaceOf(p.Color, out var race)) continue;
            var d = p.To - p.From;
            var total = d.magnitude;
            if (total < 0.05f) continue;
            // Styles 1, 8, 9 and 7 travel at fixed speeds in units per second. Other styles cover
            // any length in 0.09 seconds. For example, 7 units at style 1 take 0.1 seconds, while
            // a default shot lands in two capped 0.05-second ticks.
            var speed = p.Style == 1 ? 70f
                : p.Style == 8 ? 48f
                : p.Style == 9 ? 130f
                : p.Style == 7 ? 16f
                : total / 0.09f;
            // Shots on a path: cap their effective speed so the path plays out instead
            // of snapping in one tick.
            if (p.ShotPath != 0) speed = Mathf.Min(speed, total / ShotPaths.MinDrawnFlightSeconds);
            // Last starts at the muzzle so the first Advance measures distance from there.
            var flight = new Flight
            {
                Race = race, Style = p.Style, TeamA = p.TeamA,
                Strength = Strength(p.Style),
                Last = p.From, End = p.To, From = p.From, Dir = d / total,
                Instant = true, Total = total, Speed = speed,
            };
            instants.Add(flight);
            Muzzle(flight, p.From);
        }
        pending.Clear();
    }

    /// <summary>Packed 0xRRGGBB to a color.</summary>
    private static Color PackedColor(uint packed)
        => new Color((packed >> 16 & 0xFFu) / 255f, (packed >> 8 & 0xFFu) / 255f,
            (packed & 0xFFu) / 255f);

    /// <summary>
    /// Moves the queued flying bodies along their line (and path, when stamped) and
    /// draws each one in its race's marker.
    /// </summary>
    private void AdvanceBodies(float dt)
    {
        // Queued bodies join the live list before advancing, so a body with no delay moves on its
        // first Tick.
        if (bodyQueue.Count > 0)
        {
            bodies.AddRange(bodyQueue);
            bodyQueue.Clear();
        }
        // Iterates backwards so removals do not disturb the indices still to visit.
        for (var i = bodies.Count - 1; i >= 0; i--)
        {
            var flight = bodies[i];
            flight.Elapsed += dt;
            // A body is removed once Elapsed reaches Duration, so it is never drawn at the very
            // end of its line.
            if (flight.Elapsed >= flight.Duration)
            {
                bodies.RemoveAt(i);
                continue;
            }
            // Writes the advanced struct back; without this, Elapsed would never accumulate.
            bodies[i] = flight;
            if (flight.Elapsed <= 0f) continue; // delay phase: not released yet

            // Fraction of the trip. Mechinations snap it to twelfths: 0.55 becomes floor(6.6)/12,
            // which is 0.5.
            var f = Mathf.Clamp01(flight.Elapsed / flight.Duration);
            if (flight.Race == Race.Mechinations) f = Mathf.Floor(f * 12f) / 12f; // 12 crisp steps
            var across = Vector3.Cross(Vector3.up, flight.Dir);
            // Fallback for a vertical direction, where the cross product with up vanishes.
            if (across.sqrMagnitude < 1e-3f) across = Vector3.right;
            var pos = flight.From + flight.Dir * (f * flight.Total);
            // Shot path: the shared closed-form offset, with the body's own side.
            if (flight.Path != 0)
            {
                // Offset from the straight line at fraction f, built from path style, side, width
                // and cycle, then added to the position.
                var off = ShotPaths.Offset(flight.Path, f, flight.Total, across.normalized,
                    Vector3.up, flight.Side, flight.Width, flight.Cycle);
                pos += new Vector3(off.x, off.y, off.z);
            }
            if (Visible(pos)) EmitBody(flight, pos);
        }
    }

    /// <summary>
    /// Re-emits the body every frame as 0.05-second sprites, so it reads as one moving object
    /// without any per-body state in the layers.
    /// </summary>
    private void EmitBody(Body flight, Vector3 pos)
    {
        const float motif = 0.05f;
        // A tiny velocity gives stretched sprites a heading to align with, while leaving them
        // effectively still.
        var ahead = flight.Dir * 0.001f;
        // Team glow under the body.
        var team = flight.TeamA ? TeamARgb : TeamBRgb;
        P(L(team, true, true), Shape.Dot, pos, Vector3.zero, motif, 0.3f, 0.3f, 0.3f, 0.3f, 0.5f,
            fade: 0.3f, sizeExp: 1f);

        // Full alpha keeps this layer out of the translucent test, so no team copy is made; the
        // glow above supplies the team color.
        var tint = Crisp(PackedColor(flight.Color));
        tint.a = 1f;
        var color = L(tint, true, true);
        // Oscillates at 38 radians per second of unscaled time; the Squishies body uses it to
        // trade width against height.
        var tw = Mathf.Sin(Time.unscaledTime * 38f);
        switch (flight.Race)
        {
            case Race.Earthlings:
                P(color, Shape.Capsule, pos, ahead, motif, 0.20f, 0.20f, 0.075f, 0.075f, 1f, 0f, 0f, flags: 2,
                    fade: 0.3f, sizeExp: 1f);
                break;
            case Race.Squishies:
                P(color, Shape.Dot, pos, ahead, motif, 0.20f * (1f + 0.2f * tw),
                    0.20f, 0.09f * (1f - 0.2f * tw), 0.09f, 1f, 0f, 0f, flags: 2, fade: 0.3f, sizeExp: 1f);
                break;
            case Race.Eldarian:
                P(color, Shape.Diamond, pos, ahead, motif, 0.20f, 0.20f, 0.10f, 0.10f,
                    1f, 0f, 0f, flags: 2, fade: 0.3f, sizeExp: 1f);
                break;
            case Race.Mechinations:
                P(color, Shape.Square, pos, Vector3.zero, motif, 0.12f, 0.12f, 0.12f, 0.12f, 1f,
                    fade: 0.3f, sizeExp: 1f);
                break;
            case Race.Rocklars:
                P(color, Shape.Rock, pos, Vector3.zero, motif, 0.15f, 0.15f, 0.15f, 0.15f, 1f,
                    fade: 0.3f, sizeExp: 1f, rot: Time.unscaledTime * 10f);
                break;
            default:
                P(color, Shape.Seed, pos, ahead, motif, 0.20f,
                    0.20f, 0.09f, 0.09f, 1f, 0f, 0f, flags: 2, fade: 0.3f, sizeExp: 1f);
                break;
        }
    }

    /// <summary>
    /// Instant flights advance toward their destination at their speed, leaving a
    /// trail, and land with an impact.
    /// </summary>
    private void AdvanceInstants(float dt)
    {
        // Backwards loop, because a landed flight is removed in place.
        for (var i = instants.Count - 1; i >= 0; i--)
        {
            var f = instants[i];
            // Distance clamps at Total so the final step lands exactly on the end point.
            f.Dist = Mathf.Min(f.Total, f.Dist + f.Speed * dt);
            Advance(f, f.From + f.Dir * f.Dist);
            // The impact fires on the same frame the flight reaches its full length.
            if (f.Dist >= f.Total) { Impact(f, f.End); instants.RemoveAt(i); }
        }
    }

    /// <summary>
    /// Moves Last to cur and, for each 0.3 units covered, emits one trail sample at the exact point
    /// where the step was crossed.
    /// </summary>
    private void Advance(Flight f, Vector3 cur)
    {
        var prev = f.Last;
        var moved = Vector3.Distance(prev, cur);
        f.Last = cur;
        // Near-zero moves still update Last but add no distance.
        if (moved < 1e-4f) return;
        f.Acc += moved;
        // Bounded: one long hop can cross many steps at once.
        var guard = 0;
        // Example with TrailStep 0.3: an Acc of 0.2 plus a move of 0.5 gives 0.7. The loop places
        // samples 0.1 and 0.4 along the move and carries 0.1 over. At most 40 samples are placed
        // per call.
        while (f.Acc >= TrailStep && guard++ < 40)
        {
            f.Acc -= TrailStep;
            // 1 - Acc/moved is the fraction of this move at which the accumulated distance reached
            // a multiple of the step.
            var at = Vector3.Lerp(prev, cur, 1f - Mathf.Clamp01(f.Acc / moved));
            // Step counts samples per flight; Trail uses it to thin sprites to every second or
            // third sample.
            Trail(f, at, f.Step++);
        }
    }

    // ------------------------------------------------------------------
    // Effect tables: size/speed/lifetime choose the impression, not the count.
    // ------------------------------------------------------------------

    private bool Visible(Vector3 p)
    {
        // Passes points in front of the camera and within a 12% margin around the viewport, so
        // effects just off screen still spawn.
        var v = cam.WorldToViewportPoint(p);
        return v.z > 0f && v.x > -0.12f && v.x < 1.12f && v.y > -0.12f && v.y < 1.12f;
    }

    /// <summary>
    /// Race color for the shooter's team. Crisp colors keep their hue and are marked
    /// translucent, so P adds a team-colored copy; non-crisp ones blend toward the team
    /// color instead.
    /// </summary>
    private Color Mixed(Color race, Flight f, bool crisp = true)
    {
        // Side effect: sets the team P uses for the copy, so this must be evaluated before the P
        // call it feeds.
        curTeamA = f.TeamA;
        // Non-crisp colors keep alpha 1 and so never get a team copy.
        if (!crisp) return Color.Lerp(race, f.TeamA ? TeamARgb : TeamBRgb, TeamTint);
        var c = Crisp(race);
        // Alpha 0.99 is below L's 0.995 threshold, which marks an additive layer translucent.
        c.a = 0.99f;
        return c;
    }

    /// <summary>
    /// Scales the color so its brightest channel is 1, keeping the hue.
    /// </summary>
    private static Color Crisp(Color c)
    {
        // Example: (1.6, 0.4, 0.32) has a maximum of 1.6 and becomes (1, 0.25, 0.2); near-black is
        // returned unchanged to avoid dividing by almost zero.
        var m = Mathf.Max(c.r, Mathf.Max(c.g, c.b));
        return m > 1e-3f ? c * (1f / m) : c;
    }

    /// <summary>A small additive dot in the shooter's team color.</summary>
    private void TeamPing(Flight f, Vector3 at)
    {
        // Team colors have alpha 1, so this dot gets no copy in P.
        P(L(f.TeamA ? TeamARgb : TeamBRgb, true, true), Shape.Dot, at, Vector3.zero,
            0.16f, 0.22f, 0.06f, 0.22f, 0.06f, 0.9f);
    }

    /// <summary>White kick popping at the shot's muzzle when it opens, plus a touch of
    /// the shooter's team so long fights read which side is firing.</summary>
    private void Muzzle(Flight f, Vector3 at)
    {
        // Nothing is spawned off screen; strength s scales the main flash sizes.
        if (!Visible(at)) return;
        var s = f.Strength;
        switch (f.Race)
        {
            case Race.Earthlings:
            {
                var heat = L(Mixed(new Color(1.7f, 1.05f, 0.4f), f), true, true);
                // A white core first, then a warmer heat star behind it and a drifting smoke puff.
                P(L(White, true, true), Shape.Star, at, Vector3.zero, 0.09f, 0.34f * s, 0.10f, 0.34f * s, 0.10f, 1f, Random.value * 6f);
                P(heat, Shape.Star, at, Vector3.zero, 0.13f, 0.5f * s, 0.12f, 0.5f * s, 0.12f, 0.75f, Random.value * 6f);
                P(L(Smoke), Shape.Dot, at, new Vector3(0f, 0.3f, 0f) + f.Dir * 0.4f, 0.5f, 0.08f, 0.24f, 0.08f, 0.24f, 0.5f);
                // Brass casing thrown sideways and up, bouncing on the ground.
                var throwDir = Vector3.Cross(Vector3.up, f.Dir).normalized;
                // Guards against a vertical Dir, whose cross product with up is zero.
                if (throwDir.sqrMagnitude < 0.01f) throwDir = Vector3.forward;
                // Gravity -14 and bounce flag 8 make the casing arc and skip along GroundY.
                P(L(Brass), Shape.Square, at, throwDir * Random.Range(1.2f, 2.2f)
                    + Vector3.up * Random.Range(2.2f, 3.2f) - f.Dir * 0.4f,
                    1.3f, 0.09f, 0.09f, GroundY, GroundY, 1f, Random.Range(8f, 16f), -14f, 8,
                    fade: 4f, sizeExp: 1f);
                break;
            }
            case Race.Squishies:
                P(L(Mixed(Lime, f), true, true), Shape.Dot, at, Vector3.zero, 0.18f, 0.12f, 0.46f * s, 0.12f, 0.40f * s, 0.9f,
                    sizeExp: 0.7f);
                // Two droplets fall under gravity -9 from random outward velocities.
                for (var k = 0; k < 2; k++)
                    P(L(Mixed(Lime, f), true, true), Shape.Dot, at, Random.insideUnitSphere * 0.8f + Vector3.up * 0.4f,
                        0.40f, 0.07f, 0.03f, 0.07f, 0.03f, 0.9f, 0f, -9f);
                break;
            case Race.Eldarian:
                P(L(Mixed(Violet, f), true, true), Shape.Dot, at, Vector3.zero, 0.16f, 0.5f * s, 0.14f, 0.5f * s, 0.14f, 0.8f);
                for (var k = 0; k < 4; k++)
                {
                    // Four stars a quarter turn apart, starting 0.8 radians round, fanned slightly
                    // upward.
                    var a = k * 1.5708f + 0.8f;
                    var dir = new Vector3(Mathf.Cos(a), 0.4f, Mathf.Sin(a));
                    P(L(Mixed(PaleViolet, f), true, true), Shape.Star, at, dir * 1.4f,
                        0.26f, 0.15f, 0.03f, 0.15f, 0.03f, 1f, Random.value * 6f);
                }
                break;
            case Race.Mechinations:
            {
                var glow = L(Mixed(Magenta, f), true, true);
                // Streaks stacked along the camera's up axis, 0.11 apart and centered on the
                // muzzle.
                var side = cam.transform.up;
                for (var k = 0; k < 4; k++)
                    P(glow, Shape.Streak, at + side * (k - 1.5f) * 0.11f, Vector3.zero,
                        0.10f, Random.Range(0.25f, 0.55f) * s, 0.10f, 0.03f, 0.03f, 1f);
                P(L(White, true, true), Shape.Square, at, Vector3.zero, 0.07f, 0.2f, 0.05f, 0.2f, 0.05f, 1f);
                break;
            }
            case Race.Rocklars:
            {
                // Dust rises from just above the floor under the muzzle, not from the muzzle's own
                // height.
                var floor = new Vector3(at.x, 0.14f, at.z);
                var grit = L(Dust);
                for (var k = 0; k < 4; k++)
                {
                    var v = new Vector3(Random.Range(-1f, 1f), 0.5f, Random.Range(-1f, 1f)) * 0.7f;
                    P(grit, Shape.Dot, floor + v * 0.2f, v, 0.7f, 0.15f, 0.5f * s, 0.15f, 0.42f * s, 0.55f);
                }
                break;
            }
            default:
            {
                // Six pollen dots drift up and outward with no gravity.
                for (var k = 0; k < 6; k++)
                    P(L(Mixed(Pollen, f), true, true), Shape.Dot, at,
                        new Vector3(Random.Range(-0.6f, 0.6f), Random.Range(0.4f, 1f), Random.Range(-0.6f, 0.6f)),
                        0.6f, 0.05f, 0.12f, 0.05f, 0.12f, 0.8f);
                break;
            }
        }
    }

    /// <summary>The flight's own short streak: race signature, thinned by step.</summary>
    private void Trail(Flight f, Vector3 at, int n)
    {
        // Each race emits only on some steps, using n modulo 2 or 3, so dense sampling stays light
        // on the budget.
        if (!Visible(at)) return;
        switch (f.Race)
        {
            case Race.Earthlings:
                if (n % 3 == 0)
                    P(L(Smoke), Shape.Dot, at, new Vector3(Random.Range(-0.1f, 0.1f), 0.3f, Random.Range(-0.1f, 0.1f)), 0.55f, 0.07f, 0.2f, 0.07f, 0.2f, 0.55f);
                return;
            case Race.Squishies:
                if (n % 3 == 0)
                    P(L(Mixed(Lime, f), true, true), Shape.Dot, at, new Vector3(Random.Range(-0.2f, 0.2f), -0.3f, Random.Range(-0.2f, 0.2f)),
                        0.6f, 0.07f, 0.03f, 0.08f, 0.03f, 0.9f, 0f, -9f);
                return;
            case Race.Eldarian:
            {
                // Diamonds are rotated to match the flight's on-screen heading.
                var pitch = ScreenAngle(f.Dir);
                if (n % 2 == 0)
                    P(L(Mixed(Violet, f), true, true), Shape.Diamond, at + Random.insideUnitSphere * 0.05f,
                        Vector3.zero, TrailStep, 0.19f, 0.05f, 0.12f, 0.03f, 0.65f, sizeExp: 1f, rot: pitch);
                if (n % 3 == 0)
                    P(L(Mixed(PaleViolet, f), true, true), Shape.Star, at + Random.insideUnitSphere * 0.28f,
                        Vector3.zero, 0.45f, 0.13f, 0.02f, 0.13f, 0.02f, 0.9f, Random.value * 6f);
                return;
            }
            case Race.Mechinations:
                if (n % 3 == 0)
                    P(L(Mixed(Magenta, f), true, true), Shape.SquareHollow, at, Vector3.zero, TrailStep,
                        0.15f, 0.15f, 0.15f, 0.15f, 0.75f, fade: 1.4f, sizeExp: 1f);
                // Falling squares under gravity -6 on even steps, in addition to the hollow
                // squares on every third step.
                if (n % 2 == 0)
                    P(L(Mixed(Magenta, f), true, true), Shape.Square, at + Random.insideUnitSphere * 0.08f,
                        new Vector3(0f, -0.7f, 0f), 0.45f, 0.045f, 0.03f, 0.045f, 0.03f, 0.9f, 0f, -6f);
                return;
            case Race.Rocklars:
                if (n % 2 == 0)
                    P(L(Grit), Shape.Square, at + Random.insideUnitSphere * 0.08f,
                        new Vector3(Random.Range(-0.5f, 0.5f), -0.2f, Random.Range(-0.5f, 0.5f)),
                        0.55f, 0.055f, 0.03f, 0.055f, 0.03f, 0.9f, Random.Range(-8f, 8f), -8f, flags: 8, fade: 2.5f, sizeExp: 1f);
                return;
            default:
                // Leaves on every third step and pollen specks on every second; both fire on steps
                // divisible by six.
                if (n % 3 == 0)
                    P(L(Mixed(LeafGreen, f), true, true), Shape.Leaf, at + Random.insideUnitSphere * 0.1f,
                        new Vector3(Random.Range(-0.3f, 0.3f), -0.5f, Random.Range(-0.3f, 0.3f)),
                        0.65f, 0.13f, 0.06f, 0.06f, 0.03f, 0.85f, Random.Range(-6f, 6f), fade: 1.4f, sizeExp: 1f,
                        rot: Random.value * 6f, lift: 0.5f);
                if (n % 2 == 0)
                    P(L(Mixed(Pollen, f), true, true), Shape.Dot, at + Random.insideUnitSphere * 0.14f,
                        Random.insideUnitSphere * 0.3f, 0.5f, GroundY, 0.015f, GroundY, 0.015f, 0.8f);
                return;
        }
    }

    /// <summary>
    /// The race's own impact at the round's end point; every race but Earthlings adds a
    /// team ping.
    /// </summary>
    private void Impact(Flight f, Vector3 at)
    {
        // Rounds that vanish off screen get no impact; floor is the ground point below the hit,
        // used for flat effects.
        if (!Visible(at)) return;
        var s = f.Strength;
        var floor = new Vector3(at.x, GroundY, at.z);
        switch (f.Race)
        {
            case Race.Earthlings:
            {
                // Flash size scales with Strength: style 5 gives 0.5 × 1.4 = 0.7, against 0.45 for
                // the default 0.9.
                P(L(White, true, true), Shape.Dot, at, Vector3.zero, 0.12f, 0.5f * s, 0.2f * s, 0.5f * s, 0.2f * s, 0.9f);
                var trail = L(Mixed(new Color(1.7f, 1.05f, 0.4f), f), true, true);
                for (var k = 0; k < 6; k++)
                {
                    var dir = new Vector3(Random.Range(-1f, 1f), Random.Range(0.4f, 1.1f), Random.Range(-1f, 1f));
                    var vel = dir.normalized * Random.Range(3f, 6f);
                    // Stretch flag 2 aligns each spark with its screen velocity while gravity -10
                    // arcs it down.
                    P(trail, Shape.Streak, at, vel, 0.35f, 0.17f, 0.12f, 0.03f, 0.02f, 1f, 0f, -10f, flags: 2);
                }
                P(L(Smoke), Shape.Dot, at, new Vector3(0f, 0.4f, 0f), 0.7f, 0.1f, 0.34f, 0.1f, 0.34f, 0.45f);
                break;
            }
            case Race.Squishies:
            {
                var burst = L(Mixed(Lime, f), true, true);
                // Swells from 0.2 to 0.65 times s in width and fades with exponent 1.5.
                P(burst, Shape.Dot, at, Vector3.zero, 0.55f, 0.20f, 0.65f * s, 0.3f, 0.42f * s, 0.85f, fade: 1.5f);
                for (var k = 0; k < 7; k++)
                {
                    var v = new Vector3(Random.Range(-1f, 1f), 0f, Random.Range(-1f, 1f));
                    var vel = v.normalized * Random.Range(1.2f, 3f) + Vector3.up * Random.Range(1.5f, 3.2f);
                    P(burst, Shape.Dot, at, vel, 0.55f, 0.07f, 0.03f, 0.07f, 0.03f, 0.9f, 0f, -12f);
                }
                // A capped, short-lived flat puddle on the floor.
                if (Random.value < 0.6f && Slot(puddleUntil, PuddleCap, 1.6f))
                    P(L(Mixed(LimeFlat, f, crisp: false)),
                        Shape.Dot, floor, Vector3.zero, 1.6f,
                        TrailStep, 0.9f * s, TrailStep, 0.9f * s, 0.5f, flags: 1, sizeExp: 0.4f);
                TeamPing(f, at);
                break;
            }
            case Race.Eldarian:
            {
                var pulse = L(Mixed(Violet, f), true, true);
                // Two rings, the second larger, dimmer and 0.09 seconds late, read as a double
                // pulse.
                P(pulse, Shape.Ring, at, Vector3.zero, 0.45f, 0.15f, 1.1f * s, 0.15f, 1.1f * s, 0.9f,
                    fade: 1.3f, sizeExp: 0.7f);
                P(pulse, Shape.Ring, at, Vector3.zero, 0.5f, 0.12f, 1.55f * s, 0.12f, 1.55f * s, 0.7f,
                    fade: 1.3f, sizeExp: 0.7f, delay: 0.09f);
                for (var k = 0; k < 6; k++)
                {
                    // Six stars evenly spaced around the circle, 60 degrees apart.
                    var a = k / 6f * 6.2832f;
                    P(L(Mixed(PaleViolet, f), true, true), Shape.Star, at, new Vector3(Mathf.Cos(a), 0.3f, Mathf.Sin(a)) * 2f,
                        0.4f, 0.14f, 0.02f, 0.14f, 0.02f, 1f, Random.value * 6f);
                }
                TeamPing(f, at);
                break;
            }
            case Race.Mechinations:
            {
                var glow = L(Mixed(Magenta, f), true, true);
                P(L(White, true, true), Shape.Square, at, Vector3.zero, 0.10f, 0.4f * s, 0.10f, 0.4f * s, 0.10f, 1f);
                // Three hollow squares of 0.5, 0.68 and 0.86 times s, started 0.05 seconds apart.
                for (var k = 0; k < 3; k++)
                    P(glow, Shape.SquareHollow, at, Vector3.zero, TrailStep,
                        0.10f, (0.5f + k * 0.18f) * s, 0.10f, (0.5f + k * 0.18f) * s, 0.85f, 0f, 0f,
                        fade: 1.3f, sizeExp: 1f, delay: k * 0.05f);
                // Square fragments thrown out along eight snapped directions.
                for (var k = 0; k < 10; k++)
                {
                    // Rounding to eighths gives nine values, but 0 and a full turn coincide, so
                    // there are eight directions; the speed multiplier rounds to 2, 3 or 4.
                    var a = Mathf.Round(Random.value * 8f) / 8f * 6.2832f;
                    var edge = new Vector3(Mathf.Cos(a), 0.2f, Mathf.Sin(a)) * Mathf.Round(Random.Range(1.5f, 4f));
                    // Every third fragment, four of the ten, uses the white layer.
                    P(k % 3 == 0 ? L(White, true, true) : glow, Shape.Square,
                        at, edge, 0.4f, 0.075f, 0.01f, 0.075f, 0.01f, 1f, 0f, -3f, fade: 1.3f, sizeExp: 1f);
                }
                TeamPing(f, at);
                break;
            }
            case Race.Rocklars:
            {
                // A pale flash in the blended team color, followed by bouncing pebbles, a flat
                // dust ring and rising dust.
                P(L(Mixed(new Color(1.4f, 1.3f, 1.1f), f), true, true), Shape.Dot, at, Vector3.zero, 0.10f, 0.45f * s, 0.15f, 0.45f * s, 0.15f, 0.7f);
                var pebble = L(Pebble);
                for (var k = 0; k < 7; k++)
                {
                    var v = new Vector3(Random.Range(-1f, 1f), 0f, Random.Range(-1f, 1f));
                    var vel = v.normalized * Random.Range(1.5f, 3.5f) + Vector3.up * Random.Range(3f, 5f);
                    var pw = Random.Range(0.06f, 0.11f);
                    // Pebble height is 0.8 of its width, so each one is slightly flattened.
                    P(pebble, Shape.Square, at, vel, 1.1f, pw, pw * 0.8f, pw, pw * 0.8f, 1f,
                        Random.Range(-12f, 12f), -16f, flags: 8, fade: 3f, sizeExp: 1f);
                }
                // Flat dust ring lying on the ground, widening to 1.7 times s.
                P(L(Dust), Shape.Ring, floor + Vector3.up * GroundY, Vector3.zero, 0.55f, 0.25f, 1.7f * s, 0.25f, 1.7f * s, 0.6f,
                    flags: 1, fade: 1.4f, sizeExp: 0.6f);
                for (var k = 0; k < 3; k++)
                    P(L(Dust), Shape.Dot, at, new Vector3(Random.Range(-0.5f, 0.5f), 0.5f, Random.Range(-0.5f, 0.5f)),
                        0.8f, 0.2f, 0.62f, 0.2f, 0.50f, 0.45f, sizeExp: 0.5f);
                TeamPing(f, at);
                break;
            }
            default:
            {
                var pollen = L(Mixed(Pollen, f), true, true);
                for (var k = 0; k < 9; k++)
                {
                    var v = new Vector3(Random.Range(-1f, 1f), 0f, Random.Range(-1f, 1f));
                    var vel = v.normalized * Random.Range(0.5f, 1.8f) + Vector3.up * Random.Range(0.4f, 1.6f);
                    // Gravity 1.5 minus lift 1.6 leaves -0.1 in Particle.Gravity, so the pollen
                    // floats with only a slight fall.
                    P(pollen, Shape.Dot, at, vel, 0.95f, 0.05f, 0.11f, 0.05f, 0.11f, 0.8f, 0f, 1.5f,
                        fade: 1.3f, sizeExp: 1f, lift: 1.6f);
                }
                // A capped sprout growing up from the floor.
                if (Random.value < 0.55f && Slot(saplingUntil, SaplingCap, 1.7f))
                {
                    // Additive but not overlay, so the sprout is depth-tested against the scene;
                    // the slot is held for 1.7 seconds, the lifetime passed to P.
                    var grow = L(Mixed(new Color(0.5f, 1.5f, 0.7f), f), true);
                    const float lifetime = 1.7f;
                    // Flag 4 lifts the quad by its half-height, so the sprout grows up from the
                    // floor instead of around its center.
                    P(grow, Shape.Sprout, floor, Vector3.zero, lifetime,
                        0.06f, 0.27f, 0.05f, 0.52f, 0.95f, 0f, 0f, flags: 4, fade: 2.8f, sizeExp: 0.35f);
                }
                TeamPing(f, at);
                break;
            }
        }
    }

    // ------------------------------------------------------------------
    // Rendering: flipbook sprite particles, camera-facing or flat on the ground.
    // ------------------------------------------------------------------

    private float ScreenAngle(Vector3 dir)
        => Mathf.Atan2(Vector3.Dot(dir, cam.transform.up), Vector3.Dot(dir, cam.transform.right));

    /// <summary>
    /// Returns the cached layer for this tint and blend, or builds one on the ghost material; it
    /// returns null if no material is made, and P and Emit then skip.
    /// </summary>
    private Layer L(Color tint, bool additive = false, bool overlay = false)
    {
        // Additive layers with alpha below 1 also emit a team-colored copy (see P).
        var translucent = additive && tint.a < 0.995f;
        // The key packs each channel, rounded to steps of 1/50, at bits 44, 32 and 20, with
        // translucent, additive and overlay as bits 2, 1 and 0. TeamARgb, for example, gives 80,
        // 20 and 16. Colors within about 0.01 of each other share a layer.
        var key = (translucent ? 4L : 0L) | (long)Mathf.RoundToInt(tint.r * 50f) << 44
            | (long)Mathf.RoundToInt(tint.g * 50f) << 32 | (long)Mathf.RoundToInt(tint.b * 50f) << 20
            | (additive ? 2L : 0L) | (overlay ? 1 : 0);
        if (layers.TryGetValue(key, out var layer)) return layer;
        if (atlas == null) atlas = BuildAtlas();
        // The material starts white; the tint is applied through _BaseColor below.
        var mat = overlays.MakeGhostMaterial(Color.white);
        if (mat == null) return null;
        if (additive)
        {
            // Over-bright colors are lights, not pigment.
            mat.SetFloat("_DstBlend", 1f);
            mat.SetFloat("_Blend", 2f);
        }
        // Overlay layers ignore depth and draw through scene geometry.
        if (overlay) mat.SetFloat("_ZTest", (float)UnityEngine.Rendering.CompareFunction.Always);
        // Tint through the base color and sample the shared atlas.
        mat.SetColor("_BaseColor", new Color(tint.r, tint.g, tint.b, 1f));
        mat.SetTexture("_BaseMap", atlas);
        mat.mainTexture = atlas;
        // Race on Layer holds the translucent flag that P checks.
        layer = new Layer(mat) { Race = translucent, Overlay = overlay };
        layers[key] = layer;
        return layer;
    }

    private void P(Layer layer, Shape shape, Vector3 pos, Vector3 vel, float life,
        float w0, float w1, float h0, float h1, float peak, float spin = 0f, float gravity = 0f,
        byte flags = 0, float fade = 1.2f, float sizeExp = 0.5f,
        float rot = 0f, float lift = 0f, float delay = 0f)
    {
        // With budget left, a translucent layer first emits a copy in the current crisp team color
        // at 90% peak, then the race-colored particle at half life; each costs one budget.
        if (layer == null || budget <= 0) return;
        if (layer.Race)
        {
            var team = Crisp(curTeamA ? TeamARgb : TeamBRgb);
            team.a = 1f;
            // The team color has alpha 1, so the copy's layer is never translucent itself.
            var alpha = L(team, additive: true, overlay: layer.Overlay);
            Emit(alpha, shape, pos, vel, life, w0, w1, h0, h1, peak * 0.9f,
                spin, gravity, flags, fade, sizeExp, rot, lift, delay);
            life *= 0.5f;
        }
        Emit(layer, shape, pos, vel, life, w0, w1, h0, h1, peak,
            spin, gravity, flags, fade, sizeExp, rot, lift, delay);
    }

    private void Emit(Layer layer, Shape shape, Vector3 pos, Vector3 vel, float life,
        float w0, float w1, float h0, float h1, float peak, float spin = 0f, float gravity = 0f,
        byte flags = 0, float fade = 1.2f, float sizeExp = 0.5f,
        float rot = 0f, float lift = 0f, float delay = 0f)
    {
        // Checked again, because the team copy in P may have spent the last unit.
        if (layer == null || budget <= 0) return;
        budget--;
        // A negative Age keeps a delayed particle invisible until it passes zero; Particle.Gravity
        // stores gravity minus lift.
        layer.Add(new Particle
        {
            Pos = pos, Vel = vel,
            Age = -delay, Life = life,
            W0 = w0 * Size, W1 = w1 * Size, H0 = h0 * Size, H1 = h1 * Size,
            Peak = peak, Rot = rot, Spin = spin,
            Gravity = gravity - lift,
            Shape = (byte)shape, Flags = flags, Fade = fade, SizeExp = sizeExp,
        });
    }

    // ------------------------------------------------------------------
    // Sprite atlas: one row per shape, eight fade stages per row.
    // ------------------------------------------------------------------

    private static Texture2D BuildAtlas()
    {
        // Texels are white with shape alpha, so the layer materials supply all color.
        const int cell = TileSize;
        var atlas = new Texture2D(cell * Tiles, cell * ShapeCount, TextureFormat.RGBA32, false)
        {
            wrapMode = TextureWrapMode.Clamp, filterMode = FilterMode.Bilinear, name = "RaceShotAtlas",
        };
        var pixels = new Color32[atlas.width * atlas.height];
        for (var shape = 0; shape < ShapeCount; shape++)
        for (var stage = 0; stage < Tiles; stage++)
        for (var y = 0; y < cell; y++)
        for (var x = 0; x < cell; x++)
        {
            // Maps texel centers into [-1, 1]: x 0 gives about -0.969 and x 31 about 0.969.
            var u = (x + 0.5f) / cell * 2f - 1f;
            var v = (y + 0.5f) / cell * 2f - 1f;
            // Stage 0 is fully transparent and stage 7 is full coverage, so Layer.Update picks
            // brightness by choosing a column.
            var alpha = Mathf.Clamp01(Coverage(shape, u, v)) * (stage / (float)(Tiles - 1));
            // Row-major index: the shape selects a 32-pixel band of rows, the stage a 32-pixel
            // column.
            pixels[(shape * cell + y) * atlas.width + stage * cell + x] =
                new Color32(255, 255, 255, (byte)(alpha * 255f));
        }
        atlas.SetPixels32(pixels);
        atlas.Apply(false);
        return atlas;
    }

    /// <summary>Alpha coverage of each sprite shape at (x, y) in [-1, 1].</summary>
    private static float Coverage(int shape, float x, float y)
    {
        // r, ax and ay are shared by the shape formulas below.
        var r = Mathf.Sqrt(x * x + y * y);
        var ax = Mathf.Abs(x);
        var ay = Mathf.Abs(y);
        switch ((Shape)shape)
        {
            case Shape.Dot:
                // Soft disc, solid out to radius 0.2 and falling to zero at 1.
                return Mathf.Pow(1f - Mathf.SmoothStep(0.20f, 1f, r), 1.3f);
            case Shape.Square:
                // Square whose edges soften between 0.72 and 0.84 along the larger axis.
                return 1f - Mathf.SmoothStep(0.72f, 0.84f, Mathf.Max(ax, ay));
            case Shape.SquareHollow:
            {
                var ring = Mathf.Max(ax, ay);
                // A band between about 0.57 and 0.83 along the larger axis, giving a square
                // outline.
                return Mathf.Clamp01(Mathf.SmoothStep(0.52f, 0.62f, ring) - Mathf.SmoothStep(0.78f, 0.88f, ring));
            }
            case Shape.Diamond:
            {
                // The negative-x side is scaled by 1/0.7, so the diamond reaches about 0.95 on +x
                // but only about 0.67 on -x.
                var d = (x > 0f ? x : -x / 0.7f) + ay / 0.5f;
                return 1f - Mathf.SmoothStep(0.78f, 0.95f, d);
            }
            case Shape.Star:
            {
                // Two thin bright bars tapering toward the edges, combined with a small round
                // core.
                var horizontal = Mathf.Exp(-y * y * 70f) * (1f - ax);
                var vertical = Mathf.Exp(-x * x * 70f) * (1f - ay);
                return Mathf.Max(Mathf.Max(horizontal, vertical), Mathf.Exp(-r * r * 9f));
            }
            case Shape.Leaf:
            {
                // Half-height of 0.5 at the center, narrowing to zero at x = ±1.
                var belly = 0.5f * (1f - x * x);
                return ax < 1f ? 1f - Mathf.SmoothStep(belly - 0.07f, belly, ay) : 0f;
            }
            case Shape.Ring:
                // Gaussian band centered at radius 0.82 with width 0.09.
                return Mathf.Exp(-Mathf.Pow((r - 0.82f) / 0.09f, 2f));
            case Shape.Streak:
                // Soft horizontal bar, solid within 0.12 of the center line and fading toward x =
                // ±1.
                return (1f - Mathf.SmoothStep(0.12f, 0.45f, ay)) * (1f - Mathf.SmoothStep(0.55f, 1f, ax));
            case Shape.Capsule:
            {
                // Distance to a segment from -0.5 to 0.5 on x, so the ends round off at a radius
                // of about 0.41.
                var q = Mathf.Max(0f, ax - 0.5f); // rounded ends, thin body
                return 1f - Mathf.SmoothStep(0.36f, 0.46f, Mathf.Sqrt(q * q + y * y));
            }
            case Shape.Rock:
            {
                var angle = Mathf.Atan2(y, x);
                // The outline radius wobbles with two sine terms, staying between about 0.32 and
                // 0.92.
                var edge = 0.62f + 0.2f * Mathf.Sin(3f * angle + 1f) + 0.1f * Mathf.Sin(5f * angle + 2.0f);
                return 1f - Mathf.SmoothStep(edge - 0.06f, edge, r);
            }
            case Shape.Seed:
            {
                // A filled arc along x.
                var p = (x + 0.9f) / 1.8f; // 0..1 along the arc
                // Outside x from -0.9 to 0.9 the seed is empty.
                if (p < 0f || p > 1f) return 0f;
                // The arch's half-height rises to 0.5 and back, peaking at p of about 0.37 because
                // of the 0.7 power.
                var arch = 0.5f * Mathf.Sin(Mathf.PI * Mathf.Pow(p, 0.7f));
                return 1f - Mathf.SmoothStep(arch - 0.07f, arch, ay);
            }
            case Shape.Sprout:
            {
                // A thin stem with a round bud and two tilted leaves.
                var blade = (1f - Mathf.SmoothStep(0.05f, 0.11f, ax))
                    * (1f - Mathf.SmoothStep(0.3f, 0.4f, y))
                    * Mathf.SmoothStep(-1.05f, -0.9f, y);
                // Round bud of radius about 0.16 centered at y = 0.5 on the stem.
                var tail = 1f - Mathf.SmoothStep(0.12f, 0.20f, Mathf.Sqrt(x * x + (y - 0.5f) * (y - 0.5f)));
                var flip = Mathf.Max(blade, tail);
                // Two ellipses of 0.4 by 0.15, centered 0.34 to either side at y = 0.05 and
                // rotated by ±0.6 radians.
                for (var side = -1; side <= 1; side += 2)
                {
                    const float tilt = 0.6f;
                    var dx = x - side * 0.34f;
                    var dy = y - 0.05f;
                    var bc = Mathf.Cos(side * tilt);
                    var bs = Mathf.Sin(side * tilt);
                    var u = dx * bc + dy * bs;
                    var w = -dx * bs + dy * bc;
                    var d = Mathf.Sqrt(u / 0.4f * (u / 0.4f) + w / 0.15f * (w / 0.15f));
                    flip = Mathf.Max(flip, 1f - Mathf.SmoothStep(0.8f, 1f, d));
                }
                return flip;
            }
            default:
                // Unknown rows stay transparent.
                return 0f;
        }
    }

    // Dictionary holds the active flight per entity; null = known-uncolored tracer.
    private class Flight
    {
        /// <summary>
        /// A class, so changes made through the tracked dictionary or the instants list persist
        /// without being written back.
        /// </summary>
        public Race Race;
        public byte Style;
        public float Strength = 1f;
        public bool TeamA;
        /// <summary>
        /// Position at the previous Advance call, which starts the next trail segment.
        /// </summary>
        public Vector3 Last;
        public Vector3 Dir;
        /// <summary>
        /// Impact point: the instant shot's target, or a tracked round's last seen position.
        /// </summary>
        public Vector3 End;
        /// <summary>
        /// Distance travelled since the last trail sample; Advance leaves it below TrailStep unless
        /// its 40-sample guard stopped the loop.
        /// </summary>
        public float Acc;
        /// <summary>
        /// Trail samples emitted so far, used to thin the trail.
        /// </summary>
        public int Step;

        public bool Instant;      // queued instant shot rather than a tracked entity
        /// <summary>
        /// Distance covered along Dir from From, clamped to Total.
        /// </summary>
        public float Dist;
        public float Total;
        public float Speed;       // travel speed of an instant shot
        public Vector3 From;
    }

    /// <summary>
    /// One layer: a fixed pool of world-space particles rendered as one dynamic mesh of
    /// camera-facing or flat quads.
    /// </summary>
    private class Layer
    {
        /// <summary>
        /// Translucent flag from L; P adds a team copy for every particle on such a layer.
        /// </summary>
        public bool Race;
        public bool Overlay;
        private readonly Mesh mesh;
        private readonly Material mat;
        private readonly Particle[] ps = new Particle[LayerCapacity];
        private readonly Vector3[] verts = new Vector3[LayerCapacity * 4];
        private readonly Vector2[] uvs = new Vector2[LayerCapacity * 4];
        private readonly GameObject go;
        /// <summary>
        /// Where Add starts its search, just after the last slot it filled.
        /// </summary>
        private int next;
        /// <summary>
        /// Live count from the last Update plus any Adds since; Update returns early at zero.
        /// </summary>
        private int alive;

        public Layer(Material material)
        {
            mat = material;
            // Two triangles over the four vertices of each slot, fixed once because slots never
            // move in the buffers.
            var tris = new int[LayerCapacity * 6];
            for (var i = 0; i < LayerCapacity; i++)
            {
                var v = i * 4;
                tris[i * 6] = v; tris[i * 6 + 1] = v + 1; tris[i * 6 + 2] = v + 2;
                tris[i * 6 + 3] = v; tris[i * 6 + 4] = v + 2; tris[i * 6 + 5] = v + 3;
            }
            mesh = new Mesh { name = "RaceShotFx" };
            mesh.MarkDynamic();
            mesh.vertices = verts;
            mesh.uv = uvs;
            mesh.triangles = tris;
            // Vertices are in world space around an object at the origin, so the bounds are large
            // fixed values instead of being recomputed each frame.
            mesh.bounds = new Bounds(Vector3.zero, new Vector3(900f, 300f, 900f));

            // FxLayer lets MaskFromMinimap hide every layer from the minimap.
            go = new GameObject("RaceShotFx") { layer = FxLayer };
            go.AddComponent<MeshFilter>().sharedMesh = mesh;
            var renderer = go.AddComponent<MeshRenderer>();
            renderer.sharedMaterial = mat;
            renderer.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            renderer.receiveShadows = false;
            renderer.allowOcclusionWhenDynamic = false;
        }

        public void Dispose()
        {
            if (go != null) Object.Destroy(go);
            if (mesh != null) Object.Destroy(mesh);
            if (mat != null) Object.Destroy(mat);
        }

        public void Add(Particle p)
        {
            // First free slot from the cursor on; a full layer drops the particle.
            for (var i = 0; i < LayerCapacity; i++)
            {
                // Wraps around from the cursor: with next at 139 it checks 139, then 0, 1 and so
                // on.
                var slot = (next + i) % LayerCapacity;
                if (ps[slot].Live) continue;
                p.Live = true;
                ps[slot] = p;
                next = (slot + 1) % LayerCapacity;
                alive++;
                return;
            }
        }

        public void Update(float dt, Camera cam, bool ready)
        {
            // Nothing moves or redraws while no particles are live or before the atlas exists.
            if (alive == 0 || !ready)
                return;

            // Billboard axes come from the camera; without one, quads face the world axes.
            var right = cam != null ? cam.transform.right : Vector3.right;
            var up = cam != null ? cam.transform.up : Vector3.up;
            alive = 0;
            for (var i = 0; i < LayerCapacity; i++)
            {
                var v = i * 4;
                // Dead slots are collapsed to a point so their quad draws nothing.
                if (!ps[i].Live) { verts[v] = verts[v + 1] = verts[v + 2] = verts[v + 3] = Vector3.zero; continue; }
                var p = ps[i];
                p.Age += dt;
                if (p.Age >= p.Life)
                {
                    p.Live = false;
                    ps[i] = p;
                    verts[v] = verts[v + 1] = verts[v + 2] = verts[v + 3] = Vector3.zero;
                    continue;
                }

                // Motion and spin start only after the delay has run out.
                if (p.Age > 0f)
                {
                    p.Vel.y += p.Gravity * dt;
                    p.Pos += p.Vel * dt;
                    p.Rot += p.Spin * dt;
                    if ((p.Flags & 8) != 0 && p.Pos.y < GroundY)
                    {
                        p.Pos.y = GroundY;
                        // Example: landing at velocity (2, -4, 0) leaves (1.1, 1.2, 0); a fall
                        // slower than 0.6 stops vertically instead.
                        p.Vel = new Vector3(p.Vel.x * 0.55f, p.Vel.y < -0.6f ? -p.Vel.y * 0.3f : 0f, p.Vel.z * 0.55f);
                        p.Spin *= 0.5f;
                    }
                }
                ps[i] = p;
                alive++;

                // Delayed particles remain zero-sized until released.
                if (p.Age <= 0f) { verts[v] = verts[v + 1] = verts[v + 2] = verts[v + 3] = Vector3.zero; continue; }
                // The life fraction f drives size growth through SizeExp and the fade through
                // Fade.
                var f = p.Age / p.Life;
                var grow = Mathf.Pow(f, p.SizeExp);
                var width = Mathf.Lerp(p.W0, p.W1, grow);
                var height = Mathf.Lerp(p.H0, p.H1, grow);
                // The stage ramps in over the first 0.04 seconds, then follows (1 - f)^Fade times
                // Peak, scaled to 0..7. For example, Age 0.1, Life 0.5, Fade 1.2 and Peak 0.9 give
                // about 4.82, which rounds to stage 5.
                var stage = Mathf.Clamp(Mathf.RoundToInt(Mathf.Min(1f, p.Age / 0.04f) * Mathf.Pow(1f - f, p.Fade) * p.Peak * 7f), 0, 7);
                // Stage 0 is the transparent atlas column, so the quad is collapsed instead of
                // drawn.
                if (stage == 0) { verts[v] = verts[v + 1] = verts[v + 2] = verts[v + 3] = Vector3.zero; continue; }

                var angle = p.Rot;
                Vector3 dirX, dirZ;
                if ((p.Flags & 1) != 0)
                {
                    // Flat on the ground.
                    dirX = new Vector3(Mathf.Cos(angle), 0f, Mathf.Sin(angle));
                    dirZ = new Vector3(-Mathf.Sin(angle), 0f, Mathf.Cos(angle));
                }
                else
                {
                    // Camera-facing; stretched sprites turn along their screen velocity.
                    if ((p.Flags & 2) != 0)
                        angle = Mathf.Atan2(Vector3.Dot(p.Vel, up), Vector3.Dot(p.Vel, right));
                    var cos = Mathf.Cos(angle);
                    var sin = Mathf.Sin(angle);
                    dirX = right * cos + up * sin;
                    dirZ = -right * sin + up * cos;
                }

                var at = p.Pos;
                // Base-anchored quads shift up by their half-height, so the sprite's base sits
                // near Pos instead of its center.
                if ((p.Flags & 4) != 0) at += Vector3.up * height;
                // Width and height are half-extents; the quad spans twice each.
                var a = dirX * width;
                var b = dirZ * height;
                verts[v] = at - a - b;
                verts[v + 1] = at + a - b;
                verts[v + 2] = at + a + b;
                verts[v + 3] = at - a + b;

                // Half-texel inset keeps bilinear sampling inside the tile.
                const float padU = 1f / 512f;
                const float padV = 1f / 768f;
                // Column by stage and row by shape, matching BuildAtlas's layout.
                var u0 = stage / (float)Tiles + padU;
                var u1 = (stage + 1) / (float)Tiles - padU;
                var v0 = p.Shape / (float)ShapeCount + padV;
                var v1 = (p.Shape + 1) / (float)ShapeCount - padV;
                uvs[v] = new Vector2(u0, v0);
                uvs[v + 1] = new Vector2(u1, v0);
                uvs[v + 2] = new Vector2(u1, v1);
                uvs[v + 3] = new Vector2(u0, v1);
            }
            // Only vertices and UVs change; the triangle list set in the constructor stays valid.
            mesh.vertices = verts;
            mesh.uv = uvs;
        }
    }

    private struct Particle
    {
        /// <summary>
        /// Stored by value in the Layer array, so Update copies, changes and writes back each one.
        /// </summary>
        public Vector3 Pos, Vel;
        public float Age, Life;
        public float W0, W1, H0, H1;     // extents at age 0 and age = life
        public float Peak;               // peak visibility
        public float Rot, Spin;
        /// <summary>
        /// Added to Vel.y every second; negative values pull downward.
        /// </summary>
        public float Gravity;
        public float Fade;               // exponent on the fade-out curve
        public float SizeExp;            // how the extent eases from start to end
        public byte Shape;
        public byte Flags;               // 1 = flat 2 = stretch 4 = base anchor 8 = bounce
        /// <summary>
        /// Set by Layer.Add and cleared by Update when Age reaches Life.
        /// </summary>
        public bool Live;
    }

    /// <summary>
    /// A ground area: sprites scattered along its axis at the effect's own tick cadence.
    /// </summary>
    private struct Area
    {
        public Vector3 Origin;
        public Vector3 Dir;
        public float Range;
        public float Width;
        /// <summary>
        /// Used only to bound the random start delay in DrainAreas.
        /// </summary>
        public float Interval;
        public uint Color;
        public bool TeamA;
    }

    /// <summary>
    /// One flying body per round, placed each frame from its endpoints after an
    /// optional delay.
    /// </summary>
    private struct Body
    {
        public Race Race;
        public Vector3 From;
        public Vector3 Dir;
        public float Total;      // endpoint-to-endpoint length
        public float Elapsed;    // starts negative through a delay
        public float Duration;   // seconds to traverse
        public float Side;       // side of the path (-1 or +1)
        public float Width;      // path width stamp (0 = default)
        public float Cycle;      // path cycle stamp (0 = default)
        public byte Path;        // shot path style; 0 = straight
        public bool TeamA;
        public uint Color;       // the round's own color
    }

    /// <summary>A charge flash at a shot's origin.</summary>
    private struct Charge { public Vector3 At; public uint Color; public bool TeamA; }

    /// <summary>
    /// Queued instant shot, read once by DrainInstants and then discarded.
    /// </summary>
    private struct Instant
    {
        public Vector3 From;
        public Vector3 To;
        public bool TeamA;
        public byte Style;
        public uint Color;
        // Non-zero when the shot follows a shaped path.
        public uint ShotPath;
    }

    /// <summary>Races with their own effect tables.</summary>
    private enum Race
    {
        /// <summary>
        /// The effect tables name the first five races; Viridiplantae is drawn by their default
        /// branches.
        /// </summary>
        Earthlings = 0, Squishies = 1, Eldarian = 2, Mechinations = 3, Rocklars = 4, Viridiplantae = 5,
    }

    /// <summary>Shape rows in the sprite atlas.</summary>
    private enum Shape : byte
    {
        /// <summary>
        /// Values are atlas row indices and must stay below ShapeCount, which is 12 for these
        /// twelve rows.
        /// </summary>
        Dot = 0, Square = 1, SquareHollow = 2, Diamond = 3, Star = 4, Leaf = 5,
        Ring = 6, Streak = 7, Sprout = 8,
        Capsule = 9, Rock = 10, Seed = 11,
    }
}
