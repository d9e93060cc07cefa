using System.Collections.Generic;
using Unity.Entities;
using UnityEngine;
using UnityEngine.UIElements;

// A small battle between two factions, staged far off-map behind the main menu.
//
// This renders a sliver of the stage into a RenderTexture that the menu shows as a wide picture,
// with shots, impact flashes and an edge fade drawn over it. Two fighter bands face each other,
// fire crosses over in lines with a small flash at the impact point, and casualties fold into the
// ground. Rendering pauses while the loading splash is up. Purely cosmetic: these are plain
// GameObjects, destroyed when the menu goes away. Toggled through Enabled.
public class DistantBattle
{
    const string KeyEnabled = "cs_distant_battle";

    // A stage well outside the playable field so nothing in the battle crosses into the menu sky.
    const float StageY = -7400f;
    const float ViewHalfHeight = 7f; // orthographic-size of the picture camera
    const float Aspect = 5f;         // the picture is a wide, thin strip
    const float FeetFrac = 0.2f;     // where the feet sit in the picture, measured up from the bottom
    const float CenterZ = 8f;        // stage centre, in units forward of the render camera's look point

    // Spawn comes from outside the frustum half-width at the stage (ViewHalfHeight * Aspect = 35)
    // at each end, so a fighter walks into frame.
    const float SpawnDist = 44f;
    const float FrontGap = 7f; // nominal distance between opposite front lines
    const float MaxHeight = 2.6f;
    const float MaxLength = 3.8f;

    static DistantBattle current;
    static Dictionary<string, List<UnitDefinition>> pools;

    public static bool Enabled
    {
        // Defaults to on when the preference has never been written.
        get => PlayerPrefs.GetInt(KeyEnabled, 1) != 0;
        set { PlayerPrefs.SetInt(KeyEnabled, value ? 1 : 0); PlayerPrefs.Save(); }
    }

    public VisualElement Picture => image;
    public VisualElement Overlay => overlay;

    public static DistantBattle Create(VisualElement menuRoot)
    {
        // Batch mode has no rendering to show, so no battle is made. Only one instance lives at a
        // time, and a new Create disposes the previous one.
        if (menuRoot == null || Application.isBatchMode) { return null; }
        current?.Dispose();
        current = new DistantBattle(menuRoot);
        return current;
    }

    readonly VisualElement menuRoot;
    readonly Image image;        // the battle render itself
    readonly VisualElement overlay; // shots, impact flashes, edge fade
    readonly List<Fighter> fighters = new List<Fighter>();
    readonly List<Shot> shots = new List<Shot>();
    readonly List<Flash> flashes = new List<Flash>();
    readonly float[] nextSpawnAt = new float[2]; // per side
    Camera cam;
    RenderTexture texture;
    float time;
    bool disposed;

    DistantBattle(VisualElement menuRoot)
    {
        this.menuRoot = menuRoot;

        image = new Image
        {
            name = "MenuBattleImage",
            pickingMode = PickingMode.Ignore,
            scaleMode = ScaleMode.StretchToFill
        };
        // start collapsed - the frame only shows once the scene is actually rendering
        image.style.position = Position.Absolute;
        image.style.display = DisplayStyle.None;

        overlay = new VisualElement { name = "MenuBattleOverlay", pickingMode = PickingMode.Ignore };
        overlay.style.position = Position.Absolute;
        overlay.style.display = DisplayStyle.None;
        overlay.generateVisualContent += DrawOverlay;

        // Leaving the panel disposes the battle, so its camera, texture and fighters do not
        // outlive the menu.
        image.RegisterCallback<DetachFromPanelEvent>(_ => Dispose());
        // This runs about every 16 ms (roughly 60 Hz). The schedule is never cancelled; once
        // disposed, Tick returns straight away.
        menuRoot.schedule.Execute(Tick).Every(16);
    }

    bool ShouldRun
        => !disposed && Enabled && image.panel != null && menuRoot.resolvedStyle.display != DisplayStyle.None
           && !SplashScreen.Active;

    void Tick()
    {
        if (disposed) { return; }
        // Switching the preference off frees everything. A missing panel only skips the frame,
        // because detaching already disposed the battle.
        if (!Enabled || image.panel == null)
        {
            if (!Enabled) { Teardown(); }
            return;
        }

        if (!ShouldRun)
        {
            // Keep everything, just stop rendering. Field and Medieval render over this element,
            // and the orthographic camera ignores depth, so a frozen live battle would sit on top
            // of them forever.
            if (cam != null) { cam.enabled = false; }
            return;
        }

        // Built lazily on the first tick that can run, and built again after a Teardown if the
        // preference is switched back on.
        if (cam == null && !Build()) { return; }
        cam.enabled = true;

        // cap the step: the first frame after a background pause can be enormous and would teleport people
        float dt = Mathf.Min(Time.unscaledDeltaTime, 0.1f);
        time += dt;

        LayoutPicture();
        Spawn();
        UpdateFighters(dt);
        UpdateShots(dt);

        overlay.MarkDirtyRepaint();
    }

    bool Build()
    {
        // 1280x256 is 5:1, matching Aspect, so StretchToFill does not distort the picture.
        texture = new RenderTexture(1280, 256, 16, RenderTextureFormat.ARGB32)
        {
            name = "MenuDistantBattle",
            antiAliasing = 2
        };
        texture.Create();

        var go = new GameObject("MenuBattleCamera");
        cam = go.AddComponent<Camera>();
        cam.orthographic = true;
        cam.orthographicSize = ViewHalfHeight;
        cam.clearFlags = CameraClearFlags.SolidColor;
        cam.backgroundColor = Background; // the menu's own field colour - no seam between this and what's below
        cam.targetTexture = texture;
        cam.nearClipPlane = 0.1f;
        cam.farClipPlane = 80f;
        cam.cullingMask = ~0;
        cam.allowHDR = false;
        // World sits around 0 and overlay cameras are Base, so this camera lands mid render order -
        // well below the menu canvas either way.
        cam.depth = -50f;

        // Viewport height at the stage is 2 * ViewHalfHeight; the lower edge of the picture sits at
        // vertical frac FeetFrac, so the camera looks slightly below the feet line.
        float t = FeetFrac * 2f - 1f;
        float look = StageY - t * ViewHalfHeight;
        go.transform.position = new Vector3(30f, look, 0f); // well off the playable field, in line with the fighters
        // The camera looks along -x from x = 30 at fighters standing at x = 0. That is 30 units
        // away, inside the near/far range of 0.1 to 80.
        go.transform.rotation = Quaternion.LookRotation(Vector3.left, Vector3.up);

        image.image = texture;
        image.style.display = DisplayStyle.Flex;
        overlay.style.display = DisplayStyle.Flex;

        // The two sides' first arrivals are staggered so they don't walk in mirrored.
        nextSpawnAt[0] = time + 0.3f;
        nextSpawnAt[1] = time + 1.4f;
        return true;
    }

    void Teardown()
    {
        foreach (var f in fighters)
        {
            if (f.Holder != null) { Object.Destroy(f.Holder); }
        }
        fighters.Clear();
        shots.Clear();
        flashes.Clear();

        if (cam != null) { Object.Destroy(cam.gameObject); }
        cam = null;
        if (texture != null) { texture.Release(); Object.Destroy(texture); }
        texture = null;

        image.image = null;
        image.style.display = DisplayStyle.None;
        overlay.style.display = DisplayStyle.None;
    }

    void Dispose()
    {
        if (disposed) { return; }
        disposed = true;
        Teardown();
        if (ReferenceEquals(current, this)) { current = null; }
    }

    void LayoutPicture()
    {
        float w = menuRoot.resolvedStyle.width;
        float h = menuRoot.resolvedStyle.height;
        if (float.IsNaN(w) || float.IsNaN(h) || w < 10f || h < 10f) { return; }

        // Keeps the element at the same 5:1 ratio as the texture.
        float height = w / Aspect;
        // sit in the sky, its field reaching down under the title
        float top = h * 0.6f - 0.8f * height;

        foreach (var el in new VisualElement[] { image, overlay })
        {
            el.style.left = 0;
            el.style.width = w;
            el.style.height = height;
            el.style.top = top;
        }
    }

    static void BuildPools()
    {
        pools = new Dictionary<string, List<UnitDefinition>>();
        foreach (var asset in Resources.LoadAll<TextAsset>("Units"))
        {
            if (!UnitDefinitionLoader.TryParse(asset, out var def)) { continue; }
            // Summoned, untargetable, passable and timed units are left out of the pools.
            if (def.spawnOnly || def.untargetable || def.passable || def.lifetimeSeconds > 0f) { continue; }
            // low tiers only: this is a skirmish seen from a mile away, not the decisive battle
            if (def.tier < 1 || def.tier > 2) { continue; }
            if (UnitModelLookup.Find(def.model) == null) { continue; }

            // Units with no race fall into the "earthlings" pool.
            string race = string.IsNullOrEmpty(def.race) ? "earthlings" : def.race;
            if (!pools.TryGetValue(race, out var list)) { pools[race] = list = new List<UnitDefinition>(); }
            list.Add(def);
        }
    }

    // Any race that has at least one usable unit.
    static string RandomRaceId()
    {
        var ids = new List<string>();
        foreach (var kv in pools) { if (kv.Value.Count > 0) { ids.Add(kv.Key); } }
        return ids.Count == 0 ? null : ids[Random.Range(0, ids.Count)];
    }

    int Alive(int side)
    {
        int n = 0;
        foreach (var f in fighters) { if (f.Side == side && !f.Dead) { n++; } }
        return n;
    }

    void Spawn()
    {
        if (pools == null) { BuildPools(); }

        for (int side = 0; side < 2; side++)
        {
            int dir = side == 0 ? 1 : -1;
            // Fighters store their side as dir (+1 or -1), while nextSpawnAt is indexed 0/1. The
            // count must therefore use dir.
            if (Alive(dir) >= 2) { continue; }      // at most two living fighters per side
            if (time < nextSpawnAt[side]) { continue; }

            // Side +1 prefers the menu theme's race and side -1 always draws at random; either
            // falls back to random when the pool is empty.
            string race = dir > 0 ? MenuTheme.ThemeRaceId : null;
            if (race == null || !pools.ContainsKey(race) || pools[race].Count == 0) { race = RandomRaceId(); }
            // With no usable race at all, the side checks again in 5 seconds instead of every
            // tick.
            if (race == null) { nextSpawnAt[side] = time + 5f; continue; }

            var list = pools[race];
            var f = MakeFighter(list[Random.Range(0, list.Count)], race, dir);
            // The timer is reset even when MakeFighter fails, so a bad model is not retried every
            // frame.
            nextSpawnAt[side] = time + Random.Range(1.5f, 3.5f);
            if (f != null) { fighters.Add(f); }
        }
    }

    Fighter MakeFighter(UnitDefinition def, string raceId, int side)
    {
        var prefab = UnitModelLookup.Find(def.model);
        if (prefab == null) { return null; }

        // Side +1 starts at 8 - 44 = -36 and side -1 at 8 + 44 = 52, both beyond the ±35
        // half-width.
        float z = CenterZ - side * SpawnDist;
        var holder = new GameObject("MenuBattleUnit_" + def.model);
        holder.transform.position = new Vector3(0f, StageY, z);
        // Side -1 is turned around so the two bands face each other.
        holder.transform.rotation = side <= 0 ? Quaternion.Euler(0, 180, 0) : Quaternion.identity;

        var model = Object.Instantiate(prefab, holder.transform);
        model.transform.localPosition = Vector3.zero;
        model.transform.localRotation = Quaternion.identity;

        // equipment is authored as a sibling prefab merged at baking (UnitModelHydrator)
        var equipment = UnitPartLibrary.FindPrefab(def.model);
        // Equipment is parented to the model, so it scales and tilts together with it.
        if (equipment != null) { Object.Instantiate(equipment, model.transform); }

        // No colliders from here on: spawn-time PhysicsShapeAuthoring bakes shapes into the prefab
        // mesh assets themselves, so a spare collider on a battle stand-in would inflate the whole
        // match's physics world at entity conversion.
        foreach (var col in model.GetComponentsInChildren<Collider>()) { Object.Destroy(col); }

        // bounds over every mesh renderer - skinned meshes report their rest pose, which is what
        // a still stand-in wants
        var bounds = new Bounds();
        bool any = false;
        var renderers = new List<Renderer>();
        foreach (var r in model.GetComponentsInChildren<Renderer>())
        {
            if (r is not MeshRenderer && r is not SkinnedMeshRenderer) { continue; }
            renderers.Add(r);
            // The first renderer seeds the bounds. Encapsulating into a default Bounds would drag
            // in the origin.
            if (!any) { bounds = r.bounds; any = true; }
            else { bounds.Encapsulate(r.bounds); }
        }
        // A model with no mesh renderers has nothing to frame, so it is discarded.
        if (!any) { Object.Destroy(holder); return null; }

        // scale down (never up) so both height and length of every model stay strictly inside the frame
        float height = Mathf.Max(bounds.size.y, 0.05f);
        float length = Mathf.Max(bounds.size.z, bounds.size.x, 0.05f);
        // For example, a model 5.2 high is scaled by 2.6 / 5.2 = 0.5. A small model keeps a scale
        // of 1.
        float scale = Mathf.Min(1f, MaxHeight / height, MaxLength / length);

        // where the model's lowest point ends up after scaling
        float footOffset = -(bounds.min.y - StageY) * scale;

        // faction glow - the team's colour, written as a property block on each NeonUnit material:
        // no instances, so the fighters still share batches per race.
        var team = TeamGlowColors.Get(side <= 0 ? TeamID.A : TeamID.B);
        var glow = new MaterialPropertyBlock();
        glow.SetColor("_EmissionColor", new Color(team.x, team.y, team.z, 1f));
        foreach (var r in renderers)
        {
            var mats = r.sharedMaterials;
            for (int i = 0; i < mats.Length; i++)
            {
                // Only NeonUnit slots get the team glow; other materials keep their own emission.
                if (mats[i] == null || !mats[i].name.StartsWith("NeonUnit")) { continue; }
                r.SetPropertyBlock(glow, i);
            }
        }

        // the faction scatter colour - the race's own projectile colour, or its main colour
        var shot = Color.white;
        foreach (var race in RaceCatalog.All)
        {
            // If several races share an id, the last match wins. An unknown race shoots white.
            if (race.id == raceId) { shot = RaceCatalog.ParseColor(string.IsNullOrEmpty(race.projectileColor) ? race.color : race.projectileColor); }
        }

        bool flies = def.flight != null && def.flight.isFlying;
        var f = new Fighter
        {
            Holder = holder,
            Model = model,
            Side = side,
            Z = z,
            Scale = scale,
            FootOffset = footOffset,
            Flier = flies,
            Lift = flies ? 1.8f : 0f,
            Phase = Random.value * 6.28f,
            Cool = Random.Range(0.8f, 1.8f),
            Speed = Mathf.Clamp(def.movement != null ? def.movement.speed : 2f, 1.2f, 3f) * 0.8f,
            CenterHeight = Mathf.Min(height * scale, MaxHeight) * 0.5f,
            ShotColor = shot,
            Muzzle = flies ? model.transform.Find("MuzzleAir") ?? model.transform.Find("Muzzle") : model.transform.Find("Muzzle")
        };
        // Assigned before the fighter joins the list, so FreeSlot only sees fighters already
        // present.
        f.Slot = FreeSlot(side);
        model.transform.localScale = Vector3.one * scale;
        return f;
    }

    // Front line 0, or 1 if someone already stands there.
    int FreeSlot(int side)
    {
        bool frontTaken = false;
        foreach (var f in fighters) { if (f.Side == side && !f.Dead && f.Slot == 0) { frontTaken = true; } }
        return frontTaken ? 1 : 0;
    }

    void UpdateFighters(float dt)
    {
        // The meeting line sways between z = 5 and z = 11, with a period of 2π / 0.25 ≈ 25 s.
        float line = CenterZ + Mathf.Sin(time * 0.25f) * 3f;

        for (int i = fighters.Count - 1; i >= 0; i--)
        {
            var f = fighters[i];
            if (f.Holder == null) { fighters.RemoveAt(i); continue; }

            if (f.Dead)
            {
                f.Dying += dt;
                // The fall lasts 0.9 s. The body tips to -75° and shrinks to nothing over the last
                // 30% of it.
                float k = Mathf.Clamp01(f.Dying / 0.9f);
                f.Model.transform.localRotation = Quaternion.Euler(-75f * k, 0f, 0f);
                f.Model.transform.localScale = Vector3.one * f.Scale * (k > 0.7f ? 1f - (k - 0.7f) / 0.3f : 1f);
                // A flier's lift drains as it falls, so it comes down to the ground line.
                f.Model.transform.localPosition = new Vector3(0f, f.FootOffset + f.Lift * (1f - k), 0f);
                // Removing by index is safe because the loop runs backwards.
                if (k >= 1f) { Object.Destroy(f.Holder); fighters.RemoveAt(i); }
                continue;
            }

            // a back-line fighter pushes up once the front line has thinned
            if (f.Slot == 1 && FreeSlotOpen(f)) { f.Slot = 0; }

            // For example, with line = 8, side +1's front stands at 4.5 and its back at 3, while
            // side -1's front stands at 11.5 and its back at 13.
            float want = f.Side > 0 ? line - FrontGap * 0.5f - f.Slot * 1.5f : line + FrontGap * 0.5f + f.Slot * 1.5f;
            float dz = want - f.Z;
            bool walking = Mathf.Abs(dz) > 0.05f;

            // walk pace since these are not body-sized; close to a run for a stand-in with legs
            // that size. Much faster off-screen so the bodies don't linger.
            float rate = f.Speed * (Mathf.Abs(dz) > 8f ? 3f : 1f);
            // The step is capped at the remaining distance, so the fighter never overshoots its
            // post and jitters.
            if (walking) { f.Z += Mathf.Sign(dz) * Mathf.Min(Mathf.Abs(dz), rate * dt); }

            f.Phase += dt * (walking ? rate * 3.2f : 1.4f);
            f.Holder.transform.position = new Vector3(0f, StageY, f.Z);

            // stride: a slow lift of the feet (of the hull, for a flier)
            float bob = f.Flier
                ? Mathf.Sin(time * 2f + f.Phase) * 0.18f
                : walking ? Mathf.Abs(Mathf.Sin(f.Phase)) * 0.08f : 0f;
            f.Model.transform.localPosition = new Vector3(0f, f.FootOffset + f.Lift + bob, 0f);
            f.Model.transform.localRotation = Quaternion.Euler(walking ? 3f : 0f, 0f, 0f);

            f.Cool -= dt;
            // Fire resets Cool even when no enemy is in range, so an idle fighter retries about
            // once a second.
            if (f.Cool <= 0f) { Fire(f); }
        }
    }

    bool FreeSlotOpen(Fighter me)
    {
        foreach (var f in fighters) { if (f != me && f.Side == me.Side && !f.Dead && f.Slot == 0) { return false; } }
        return true;
    }

    // A fighter fires at a random enemy in range - a shot running over to the other side,
    // so matched fire crosses in lines.
    void Fire(Fighter f)
    {
        f.Cool = Random.Range(0.9f, 1.9f);

        var target = new List<Fighter>();
        foreach (var o in fighters)
        {
            // The 13-unit range covers the 7-unit front gap plus the back slots, but not a
            // newcomer still near its spawn point.
            if (o.Side != f.Side && !o.Dead && Mathf.Abs(o.Z - f.Z) < 13f) { target.Add(o); }
        }
        if (target.Count == 0) { return; }
        var enemy = target[Random.Range(0, target.Count)];

        var from = f.Muzzle != null ? f.Muzzle.position : f.Holder.transform.position + Vector3.up * (f.CenterHeight + f.Lift);
        var to = enemy.Holder.transform.position + Vector3.up * (enemy.CenterHeight + enemy.Lift);
        // Shots travel at ~30 units per second: a slow, very visible trail between two stand-ins.
        float dist = Mathf.Abs(enemy.Z - f.Z);
        shots.Add(new Shot
        {
            From = from,
            To = to,
            Dur = Mathf.Max(0.18f, dist / 30f),
            Color = f.ShotColor,
            Target = enemy,
            // under a third of fire lands; the rest are misses that still flash
            Hits = Random.value < 0.3f
        });
    }

    void UpdateShots(float dt)
    {
        for (int i = shots.Count - 1; i >= 0; i--)
        {
            var s = shots[i];
            s.T += dt / s.Dur;
            if (s.T < 1f) { continue; }

            shots.RemoveAt(i);
            // Shots at a target that died or was destroyed in flight vanish with no flash.
            if (s.Target == null || s.Target.Dead || s.Target.Holder == null) { continue; }

            flashes.Add(new Flash { At = s.To, Color = s.Color });
            if (s.Hits && --s.Target.Hp <= 0) { s.Target.Dead = true; }
        }

        for (int i = flashes.Count - 1; i >= 0; i--)
        {
            flashes[i].Age += dt;
            if (flashes[i].Age > 0.3f) { flashes.RemoveAt(i); }
        }
    }

    Vector2 Project(Vector3 world, float w, float h)
    {
        var vp = cam.WorldToViewportPoint(world);
        // Viewport y points up and UI y points down, so y is flipped.
        return new Vector2(vp.x * w, (1f - vp.y) * h);
    }

    void DrawOverlay(MeshGenerationContext mgc)
    {
        float w = overlay.contentRect.width, h = overlay.contentRect.height;
        if (cam == null || w < 2f || h < 2f) { return; }
        var p = mgc.painter2D;

        // shot traces: a trail pointing back along the flight and a bright head
        foreach (var s in shots)
        {
            var head = Project(Vector3.Lerp(s.From, s.To, s.T), w, h);
            // The tail trails the head by a quarter of the flight and is clamped at the muzzle for
            // the first quarter.
            var tail = Project(Vector3.Lerp(s.From, s.To, Mathf.Max(0f, s.T - 0.25f)), w, h);

            p.lineCap = LineCap.Round;
            p.lineWidth = 6f;
            p.strokeColor = new Color(s.Color.r, s.Color.g, s.Color.b, 0.3f);
            p.BeginPath(); p.MoveTo(tail); p.LineTo(head); p.Stroke();
            p.lineWidth = 2.2f;
            p.strokeColor = Color.Lerp(s.Color, Color.white, 0.55f);
            p.BeginPath(); p.MoveTo(tail); p.LineTo(head); p.Stroke();
        }

        // impact flash: one expanding circle, long enough to register
        foreach (var f in flashes)
        {
            // k runs from 0 to 1 over the 0.3 s life. Radius grows from 3 to 15 while alpha falls
            // from 0.55 to 0.
            float k = f.Age / 0.3f;
            p.fillColor = new Color(f.Color.r, f.Color.g, f.Color.b, 0.55f * (1f - k));
            p.BeginPath();
            p.Arc(Project(f.At, w, h), 3f + 12f * k, new Angle(0), new Angle(360), ArcDirection.Clockwise);
            p.Fill();
        }

        // Almost total edge fade: just enough picture in the middle to read, and nothing of the
        // frustum's sides - any visible vertical seam there never quite meets the menu field.
        float top = h * 0.3f, bottom = h * 0.1f, side = w * 0.12f;
        for (int i = 0; i < 10; i++)
        {
            // Alpha falls from about 0.93 at the outer band to about 0.01 at the innermost. The
            // bands overlap at the corners and stack there.
            float a = Mathf.Pow(1f - (i + 0.5f) / 10f, 1.5f);
            p.fillColor = new Color(Background.r, Background.g, Background.b, a);

            // The extra 0.5 px overlaps neighbouring bands so no hairline gaps show between them.
            FillRect(p, 0, i * top / 10f, w, top / 10f + 0.5f);
            FillRect(p, 0, h - (i + 1) * bottom / 10f, w, bottom / 10f + 0.5f);
            FillRect(p, i * side / 10f, 0, side / 10f + 0.5f, h);
            FillRect(p, w - (i + 1) * side / 10f, 0, side / 10f + 0.5f, h);
        }
    }

    static void FillRect(Painter2D p, float x, float y, float width, float height)
    {
        p.BeginPath();
        p.MoveTo(new Vector2(x, y));
        p.LineTo(new Vector2(x + width, y));
        p.LineTo(new Vector2(x + width, y + height));
        p.LineTo(new Vector2(x, y + height));
        p.ClosePath();
        p.Fill();
    }

    static readonly Color Background = new Color(5f / 255f, 8f / 255f, 12f / 255f, 1f);

    class Fighter
    {
        public GameObject Holder, Model;
        public int Side, Slot;
        public float Z, Speed, Scale, FootOffset, Lift, Phase, Cool, Dying;
        /// <summary>
        /// Only landed hits (Hits) subtract from this.
        /// </summary>
        public int Hp = 3;
        public bool Flier, Dead;
        public float CenterHeight;
        public Color ShotColor;
        public Transform Muzzle;
    }

    class Shot
    {
        public Vector3 From, To;
        public float T, Dur;
        public Color Color;
        public Fighter Target;
        public bool Hits;
    }

    class Flash
    {
        public Vector3 At;
        public float Age;
        public Color Color;
    }
}
