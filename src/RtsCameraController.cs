using UnityEngine;
using Unity.Entities;
using Unity.Mathematics;
using Unity.Collections;
using Unity.Transforms;
using UnityEngine.InputSystem;
using System.Collections.Generic;

/// <summary>
/// Isometric RTS camera with WASD panning with a speed ramp, mouse-wheel and key zoom,
/// left/right 90° rotation eased toward a target angle while held (back home when released),
/// cosmetic glides to points of interest, and a first-person mode that rides along with a
/// unit. All camera state is client-only view state: nothing is sent and nothing feeds the
/// lockstep simulation. Render proxies belonging to the followed unit are hidden, not destroyed.
/// </summary>
public class RtsCameraController : MonoBehaviour
{
    [SerializeField] private float panSpeed = 25f;
    [SerializeField] private float panSpeedMax = 55f;
    [SerializeField] private float panRampUpSeconds = 1.2f;
    [SerializeField] private float rotateSpeed = 360f;
    [SerializeField] private float scrollSensitivity = 0.05f;
    [SerializeField] private float zoomMin = 0.09f;
    [SerializeField] private float zoomMax = 2.5f;

    private bool gliding;
    private Vector3 glideTarget;
    private float glideZoom = -1f;
    private const float KeyZoomSpeed = 1.2f;

    private LockstepClient lockstepClient;
    private Camera cam;
    private bool initialized;

    private Vector3 focusPoint;
    private float pitchDegrees;
    private float yawDegrees;
    private float homeYawDegrees;
    private float baseDistance;
    private float zoomScale = 1f;
    private float currentPanSpeed;


    // ---- First-person mode. Client-only view state: never sent, never in snapshots ----
    private bool firstPerson;
    public bool FirstPerson => firstPerson;
    public bool FirstPersonFree { get; private set; }

    /// <summary>Free-look toggle. true: the view stops following the aim target and keeps its
    /// current look; false: the aim follows the target again. View-local only.</summary>
    public void SetFirstPersonFree(bool free)
    {
        if (free == FirstPersonFree) return;
        FirstPersonFree = free;
        if (free)
        {
            // Fold the current free look into the base angles before unlocking, so the returning
            // view is continuous instead of animating back minutes of accumulated offset.
            fpYaw = Mathf.Repeat(fpYaw + fpLookYaw + 180f, 360f) - 180f;
            fpPitch = Mathf.Clamp(fpPitch + fpLookPitch, -85f, 85f);
            fpLookYaw = 0f;
            fpLookPitch = 0f;
        }
    }
    private Entity fpUnit = Entity.Null;
    public Entity FirstPersonUnit => fpUnit;
    private float fpYaw, fpPitch;       // actual view angles, eased (degrees)
    private float fpGlance;             // smoothed glance offset (degrees): ±90, 0
    public float FirstPersonNoticeUntil { get; private set; }
    public string FirstPersonNotice { get; private set; } = "";
    private float fpHomeYaw;
    private const float FpFov = 75f;
    // Eye height scales with the collider radius (clamped), flying units go up by
    // their flight height, plus a fixed offset on top of the model.
    private const float EyeAboveModel = 2.5f;   // world units, on top of radius*2.2 and the flight offset
    
	private readonly List<Entity> fpHidden = new List<Entity>();
    private float fpLookYaw, fpLookPitch;   // free-look offset (degrees): mouse drag + return-to-idle
    private float fpFov, fpNear;            // restored on exit
    private const float MouseDegreesPerPixel = 0.11f;
    private const float LookReturnSeconds = 3f;
    private float fpIdle;                   // seconds since last mouse input
    private Vector3 fpPos;                  // displayed eye point (eased)
    private Vector3 fpLastGround;           // where the view/unit last stood on the ground (exit fallback)
    private bool fpStarted;
    private float fpRescan;

    // Team of the followed unit, latched every first-person frame so a successor on the
    // same team can be found once the unit dies.
    private TeamID fpTeam;

    void Start()
    {
        lockstepClient = Object.FindAnyObjectByType<LockstepClient>();
        cam = GetComponent<Camera>();
        currentPanSpeed = panSpeed;
    }

    void Update()
    {
        if (!initialized)
        {
            TryInitialize();
            return;
        }
        if (firstPerson)
        {
            UpdateFirstPerson();
            return;
        }
        HandlePan();
        HandleZoom();
        HandleRotate();
        UpdateGlide();
        ApplyTransform();
    }

    private void TryInitialize()
    {
        // Wait for the local player id to arrive in HandleStart.
        if (lockstepClient == null || lockstepClient.PlayerId == 255) return;

        var world = World.DefaultGameObjectInjectionWorld;
        if (world == null) return;
        var em = world.EntityManager;

        // Wait for the matchmade layout too: until it's ready, the local
        // player's zone doesn't exist and PlacementZoneSpawner spawns units at
        // the world top-right; focusing then would leave this camera stuck away
        // from its own army. slot = id % 3.
        var cfgQ = em.CreateEntityQuery(typeof(MatchConfig));
        // Exactly one MatchConfig is required; GetSingletonEntity would throw on zero or several.
        if (cfgQ.CalculateEntityCount() != 1) return;  // pre-HandleStart empty world, read-only
        if (!em.GetComponentData<MatchConfig>(cfgQ.GetSingletonEntity()).LayoutReady) return;
        // Slot = id % 3, so players 1 and 4 share slot 1; the zone match also needs LocalTeam to
        // tell them apart.
        int localSlot = lockstepClient.PlayerId % 3;

        var zoneQ = em.CreateEntityQuery(typeof(PlacementZone));
        var zones = zoneQ.ToComponentDataArray<PlacementZone>(Allocator.Temp);
        bool found = false;
        foreach (var z in zones)
        {
            if (z.Team == lockstepClient.LocalTeam && z.PlayerSlot == localSlot)
            {
                // Focus is the zone's centre: origin (10, 20) with size (8, 4) gives (14, 22) on
                // the ground plane.
                float2 c = z.Origin + z.Size * 0.5f;
                focusPoint = new Vector3(c.x, 0f, c.y);
                found = true;
                break;
            }
        }
        zones.Dispose();
        if (!found) return;  // no zone for this slot — retry until HandleStart spawns the zones

        pitchDegrees = transform.eulerAngles.x;
        yawDegrees = transform.eulerAngles.y;
        homeYawDegrees = yawDegrees;
        // Distance from the scene's starting camera to the zone centre becomes the zoom-1 orbit
        // radius; ApplyTransform scales it by zoomScale.
        baseDistance = Vector3.Distance(transform.position, focusPoint);

		// Enemy placement markers are culled for players; replays, sandbox and
		// spectators keep both marker layers visible.
        int selfLayer = LayerMask.NameToLayer(lockstepClient.LocalTeam == TeamID.A ? "TeamBMarkers" : "TeamAMarkers");
        if (selfLayer < 0)
        {
            Debug.LogError("[RtsCameraController] Layer 'TeamAMarkers'/'TeamBMarkers' not found -- restart the Editor so ProjectSettings/TagManager.asset's new layers are picked up. Enemy placement markers will stay visible until then.");
        }
        else if (!lockstepClient.IsReplay && !lockstepClient.IsSandbox && !lockstepClient.IsSpectator)
            cam.cullingMask &= ~(1 << selfLayer);

        initialized = true;
    }

    /// <summary>Restores both marker layers to the culling mask.</summary>
    public void ShowAllMarkers()
    {
        if (cam == null) return;
        int layerA = LayerMask.NameToLayer("TeamAMarkers");
        int layerB = LayerMask.NameToLayer("TeamBMarkers");
        if (layerA >= 0) cam.cullingMask |= (1 << layerA);
        if (layerB >= 0) cam.cullingMask |= (1 << layerB);
    }

    /// <summary>Leaves first-person and moves the focus straight to <paramref name="worldPos"/>
    /// without a glide. Only changes the local view.</summary>
    public void JumpTo(Vector3 worldPos)
    {
        if (!initialized) return;
        if (firstPerson) ExitFirstPerson(false);
        if (gliding) { gliding = false; GlideInterrupted = true; }
        focusPoint = worldPos;
    }

    // ------------------ First-person mode ------------------
    // Client-only view state: never sent, never in snapshots, never read by the lockstep
    // simulation. Aim uses simulation data only.

    public bool EnterFirstPerson(Entity unit)
    {
        if (!initialized || firstPerson || cam == null) return false;
        var world = World.DefaultGameObjectInjectionWorld;
        if (world == null) return false;
        var em = world.EntityManager;
        if (!UnitAlive(em, unit)) return false;

        // FOV and near plane are saved before being overridden so ExitFirstPerson can put back the
        // RTS values exactly.
        fpFov = cam.fieldOfView;
        fpNear = cam.nearClipPlane;
        cam.fieldOfView = FpFov;
        cam.nearClipPlane = 0.05f;
        gliding = false;
        firstPerson = true;
        fpStarted = false;
        fpGlance = 0f;
        fpLookYaw = 0f;
        fpLookPitch = 0f;
        // Idle starts past LookReturnSeconds so no drag offset lingers; any leftover would begin
        // easing back at once.
        fpIdle = 99f;
        FirstPersonFree = false;
        FirstPersonNotice = "";
        Follow_Begin(em, unit);
        return true;
    }

    /// <param name="toUnit">true: put the RTS focus where the followed unit last stood.
    /// false: keep the previous RTS focus. Pure view-local choice, never state.</param>
    public void ExitFirstPerson(bool toUnit)
    {
        if (!firstPerson) return;
        firstPerson = false;
        var world = World.DefaultGameObjectInjectionWorld;
        if (world != null) Reveal(world.EntityManager);
        Cursor.lockState = CursorLockMode.None;
        if (cam != null)
        {
            cam.fieldOfView = fpFov;
            cam.nearClipPlane = fpNear;
        }
        // fpLastGround is updated every first-person frame, so this is where the followed unit
        // stood most recently.
        if (toUnit) focusPoint = fpLastGround;
        // Resetting the ramp stops RTS panning from starting at a stale top speed.
        currentPanSpeed = panSpeed;
    }

    // Alive: exists, has a transform and health, and is not dead.
    private static bool UnitAlive(EntityManager em, Entity e)
    {
        return em.Exists(e) && em.HasComponent<Unity.Transforms.LocalTransform>(e)
            && em.HasComponent<UnitHealth>(e) && !em.GetComponentData<UnitHealth>(e).IsDead;
    }

    private void Follow_Begin(EntityManager em, Entity unit)
    {
        // Reveal runs first so the previous unit's parts become visible again before the list is
        // refilled for the new unit.
        Reveal(em);
        fpUnit = unit;
        fpRescan = 0f;
        Hide(em);
    }

    private void Hide(EntityManager em)
    {
        AddHidden(em, fpUnit);
        var partQ = em.CreateEntityQuery(ComponentType.ReadOnly<UnitPartProxy>());
        using (var parts = partQ.ToComponentDataArray<UnitPartProxy>(Allocator.Temp))
        using (var ents = partQ.ToEntityArray(Allocator.Temp))
            for (int i = 0; i < parts.Length; i++)
                if (parts[i].Owner == fpUnit) AddHidden(em, ents[i]);
        partQ.Dispose();
        // the unit's health bar entities
        var barQ = em.CreateEntityQuery(ComponentType.ReadOnly<HealthBarLink>());
        using (var bars = barQ.ToComponentDataArray<HealthBarLink>(Allocator.Temp))
        using (var ents = barQ.ToEntityArray(Allocator.Temp))
            for (int i = 0; i < bars.Length; i++)
                if (bars[i].Owner == fpUnit) AddHidden(em, ents[i]);
        barQ.Dispose();
    }

    /// <summary>DisableRendering on the entity and every descendant (render proxies are chains).
    /// Tracked for the exit reveal.</summary>
    private void AddHidden(EntityManager em, Entity root)
    {
        var stack = new System.Collections.Generic.Stack<Entity>();
        stack.Push(root);
        while (stack.Count > 0)
        {
            Entity e = stack.Pop();
            if (!em.Exists(e)) continue;
            // Only entities this method disabled are recorded, so Reveal never re-enables
            // something another system had hidden.
            if (!em.HasComponent<Unity.Rendering.DisableRendering>(e))
            {
                em.AddComponent<Unity.Rendering.DisableRendering>(e);
                fpHidden.Add(e);
            }
            if (em.HasBuffer<Unity.Transforms.Child>(e))
            {
                var kids = em.GetBuffer<Unity.Transforms.Child>(e, false);
                // Descendants are pushed after their parent, so a whole proxy chain is disabled
                // even when only the root is registered as a part.
                for (int i = 0; i < kids.Length; i++) stack.Push(kids[i].Value);
            }
        }
    }

    /// <summary>Remove DisableRendering from everything Hide added, except the followed unit
    /// once it has died.</summary>
    private void Reveal(EntityManager em)
    {
        foreach (var e in fpHidden)
        {
            // A dead followed unit keeps DisableRendering, so its corpse stays hidden; entities
            // destroyed since hiding are skipped.
            if (em.Exists(e) && em.HasComponent<Unity.Rendering.DisableRendering>(e)
                && (e != fpUnit || UnitAlive(em, e)))
                em.RemoveComponent<Unity.Rendering.DisableRendering>(e);
        }
        fpHidden.Clear();
    }

    /// <summary>Nearest living non-objective unit of <paramref name="team"/> to the point;
    /// Entity.Null when the team has none left.</summary>
    private Entity FindSuccessor(EntityManager em, TeamID team, float3 from)
    {
        var q = em.CreateEntityQuery(new EntityQueryDesc
        {
            All = new[] { ComponentType.ReadOnly<UnitTeam>(), ComponentType.ReadOnly<UnitHealth>(), ComponentType.ReadOnly<LocalTransform>() },
            None = new[] { ComponentType.ReadOnly<Objective>() },
        });
        using (NativeArray<Entity> ents = q.ToEntityArray(Allocator.Temp))
        using (NativeArray<UnitTeam> teams = q.ToComponentDataArray<UnitTeam>(Allocator.Temp))
        using (NativeArray<UnitHealth> hps = q.ToComponentDataArray<UnitHealth>(Allocator.Temp))
        using (NativeArray<LocalTransform> xfs = q.ToComponentDataArray<LocalTransform>(Allocator.Temp))
        {
            q.Dispose();
            Entity best = Entity.Null;
            float bestDist = float.MaxValue;
            for (int i = 0; i < ents.Length; i++)
            {
                if (teams[i].Id != team || hps[i].IsDead) continue;
                float d = math.distancesq(xfs[i].Position, from);
                if (d < bestDist) { bestDist = d; best = ents[i]; }
            }
            return best;
        }
    }

    private void UpdateFirstPerson()
    {
        var world = World.DefaultGameObjectInjectionWorld;
        if (world == null) { ExitFirstPerson(true); return; }
        var em = world.EntityManager;

        // The followed unit died: follow the nearest living teammate instead, or leave
        // first-person when the team has none left. Pure view state.
        if (!UnitAlive(em, fpUnit))
        {
            // The successor search starts from the last ground point, because the dead unit may
            // have lost its transform; this relies on fpTeam being latched in an earlier frame.
            Entity replacement = FindSuccessor(em, fpTeam, new float3(fpLastGround.x, 0f, fpLastGround.z));
            if (replacement == Entity.Null) { ExitFirstPerson(true); return; }
            Follow_Begin(em, replacement);
            // Clearing fpStarted makes the next block snap position and angles to the new unit
            // instead of easing across the map from the old one.
            fpStarted = false;
            fpLookYaw = 0f; fpLookPitch = 0f;
            FirstPersonNotice = "Your unit fell: now following another";
            FirstPersonNoticeUntil = Time.unscaledTime + LookReturnSeconds;
        }

        fpRescan -= Time.deltaTime;
        // Rescans every 0.5 s so proxies and health bars created after entry are also hidden;
        // AddHidden skips entities already disabled, so repeats don't duplicate entries.
        if (fpRescan <= 0f) { fpRescan = 0.5f; Hide(em); }

        // Safe to read only after the liveness check above, which either replaced fpUnit with a
        // living unit or left first-person.
        var xf = em.GetComponentData<LocalTransform>(fpUnit);
        float3 p = xf.Position;
        fpLastGround = new Vector3(p.x, 0f, p.z);
        TeamID team = em.HasComponent<UnitTeam>(fpUnit) ? em.GetComponentData<UnitTeam>(fpUnit).Id : TeamID.A;
        fpTeam = team;
        float radius = em.HasComponent<UnitCollider>(fpUnit)
            ? math.max(0.3f, em.GetComponentData<UnitCollider>(fpUnit).Radius) : 0.5f;
        bool flying = em.HasComponent<UnitFlight>(fpUnit) && em.GetComponentData<UnitFlight>(fpUnit).IsFlying;
        float3 fwd3 = math.mul(xf.Rotation, new float3(0f, 0f, 1f));
        Vector3 fwd = new Vector3(fwd3.x, 0f, fwd3.z);
        // A unit rotated to face straight up or down has almost no flat forward; world forward
        // stops normalized and Atan2 from getting a zero vector.
        if (fwd.sqrMagnitude < 1e-4f) fwd = Vector3.forward;
        float unitYaw = Mathf.Atan2(fwd.x, fwd.z) * Mathf.Rad2Deg;

        // The model-top term is clamped to [0.5, 2.5]: radius 0.3 gives 0.66, so the eye sits at
        // 3.16, or 6.16 while flying; any radius from about 1.14 up caps at 5 (8 flying).
        float eyeUp = Mathf.Clamp(radius * 2.2f, 0.5f, EyeAboveModel)
            + (flying ? SimulationConstants.FlyingHeight : 0f) + EyeAboveModel;          // eye = model top, maybe + flight height
        Vector3 itemPt = new Vector3(p.x, eyeUp, p.z) - fwd.normalized * (radius * 0.5f);  // pulled back half a radius so the model sits just ahead

        // aim: nearest alive enemy within this unit's attack range (simulation data only)
        float atkRange = 8f;
        if (em.HasComponent<UnitAttackStats>(fpUnit))
        {
            var s = em.GetComponentData<UnitAttackStats>(fpUnit);
            float r = Mathf.Max(new float[] {
                s.Ground.CanAttack ? s.Ground.Range.ToFloat() : 0f,
                s.Air.CanAttack ? s.Air.Range.ToFloat() : 0f, 4f });
            // Range is the larger of the ground and air ranges that can attack, never below 4,
            // plus 2 of slack: a unit with ground range 6 and no air attack aims within 8.
            atkRange = r + 2f;
        }
        var tq = em.CreateEntityQuery(ComponentType.ReadOnly<UnitTeam>(), ComponentType.ReadOnly<UnitHealth>(), ComponentType.ReadOnly<LocalTransform>());
        using (NativeArray<UnitTeam> teams = tq.ToComponentDataArray<UnitTeam>(Allocator.Temp))
        using (NativeArray<UnitHealth> hps = tq.ToComponentDataArray<UnitHealth>(Allocator.Temp))
        using (NativeArray<LocalTransform> xfs = tq.ToComponentDataArray<LocalTransform>(Allocator.Temp))
        {
            tq.Dispose();
            // The search starts at the squared attack range, so only enemies strictly inside it
            // can win, and each hit narrows the bound to the nearest one found so far.
            float bestD2 = atkRange * atkRange;
            bool hasTarget = false;
            float targetYaw = 0f, targetPitch = 6f;
            for (int i = 0; i < teams.Length; i++)
            {
                if (teams[i].Id == team || hps[i].IsDead) continue;
                float dx = xfs[i].Position.x - p.x, dz = xfs[i].Position.z - p.z;
                float d2 = dx * dx + dz * dz;
                // Enemies closer than 1e-4 squared (stacked on the unit) are skipped, since Atan2
                // of a near-zero offset would give an arbitrary yaw.
                if (d2 >= bestD2 || d2 < 1e-4f) continue;
                bestD2 = d2; hasTarget = true;
                targetYaw = Mathf.Atan2(dx, dz) * Mathf.Rad2Deg;
                // pitch from the eye to just above the target's position
                targetPitch = Mathf.Atan2(eyeUp - xfs[i].Position.y - 0.6f, Mathf.Sqrt(d2)) * Mathf.Rad2Deg;
            }
            if (!hasTarget)
            {
                // no enemy in range: look toward the nearest enemy objective, else along own facing
                var saq = em.CreateEntityQuery(ComponentType.ReadOnly<Objective>(), ComponentType.ReadOnly<UnitTeam>(),
                    ComponentType.ReadOnly<UnitHealth>(), ComponentType.ReadOnly<LocalTransform>());
                using (NativeArray<UnitTeam> sat = saq.ToComponentDataArray<UnitTeam>(Allocator.Temp))
                using (NativeArray<UnitHealth> sah = saq.ToComponentDataArray<UnitHealth>(Allocator.Temp))
                using (NativeArray<LocalTransform> sax = saq.ToComponentDataArray<LocalTransform>(Allocator.Temp))
                {
                    saq.Dispose();
                    float bestHome = float.MaxValue;
                    for (int i = 0; i < sat.Length; i++)
                    {
                        if (sat[i].Id == team || sah[i].IsDead) continue;
                        float dx = sax[i].Position.x - p.x, dz = sax[i].Position.z - p.z;
                        float d2 = dx * dx + dz * dz;
                        if (d2 >= bestHome) continue;
                        bestHome = d2; hasTarget = true;
                        targetYaw = Mathf.Atan2(dx, dz) * Mathf.Rad2Deg; targetPitch = 6f;
                    }
                }
                if (!hasTarget) { targetYaw = unitYaw; targetPitch = 6f; }
            }

            // free look (client-only input): mouse drag adds an offset that eases back
            // once the mouse has been idle for a few seconds; chat, menus and Ctrl release the cursor
            bool ctrlHeld = Keyboard.current != null
                && (Keyboard.current.leftCtrlKey.isPressed || Keyboard.current.rightCtrlKey.isPressed);
            bool inputBlocked = ChatBox.IsTyping || GameMenu.IsOpen || Encyclopedia.IsOpen || ctrlHeld;
            Cursor.lockState = inputBlocked ? CursorLockMode.None : CursorLockMode.Locked;
            if (!inputBlocked && Mouse.current != null)
            {
                Vector2 d = Mouse.current.delta.ReadValue();
                if (d.sqrMagnitude > 0.01f)
                {
                    fpLookYaw += d.x * MouseDegreesPerPixel;
                    fpLookPitch = Mathf.Clamp(fpLookPitch - d.y * MouseDegreesPerPixel, -70f, 70f);
                    fpIdle = 0f;
                }
            }
            fpIdle += Time.deltaTime;
            // The ease back only starts after 3 s without mouse input; while free, the drag offset
            // is held indefinitely.
            if (fpIdle > LookReturnSeconds && !FirstPersonFree)
            {
                // 1 − e^(−2.5·dt) makes the return frame-rate independent: about 4% per frame at
                // 60 fps and about 92% after one second.
                float k = 1f - Mathf.Exp(-2.5f * Time.deltaTime);
                fpLookYaw = Mathf.LerpAngle(fpLookYaw, 0f, k);
                fpLookPitch = Mathf.Lerp(fpLookPitch, 0f, k);
            }

            // rotate-key glance eases toward 90° steps off the target (view animation only)
            bool left = Keyboard.current != null && KeyBindings.IsPressed(GameAction.RotateLeft) && !inputBlocked;
            bool right = Keyboard.current != null && KeyBindings.IsPressed(GameAction.RotateRight) && !inputBlocked;
            // Both rotate keys held cancel out to no glance.
            float glanceT = (left && !right) ? -90f : ((right && !left) ? 90f : 0f);
            fpGlance = Mathf.MoveTowards(fpGlance, glanceT, rotateSpeed * Time.deltaTime);

            if (!fpStarted)
            {
                fpStarted = true;
                fpPos = itemPt;
                fpYaw = targetYaw;
                fpPitch = targetPitch;
            }
            else if (FirstPersonFree)
            {
                // Free look pins the target to the current view so the easing below becomes a
                // no-op.
                targetYaw = fpYaw;          // hold your own look
                targetPitch = fpPitch;
            }
            fpPos = Vector3.Lerp(fpPos, itemPt, 1f - Mathf.Exp(-18f * Time.deltaTime));
            // Yaw turns at up to 220°/s and pitch at 60°/s, so a sudden target switch becomes a
            // visible swing rather than a cut.
            fpYaw = Mathf.MoveTowardsAngle(fpYaw, targetYaw, 220f * Time.deltaTime);
            fpPitch = Mathf.MoveTowards(fpPitch, targetPitch, 60f * Time.deltaTime);

            transform.position = fpPos;
            // Base pitch plus drag is clamped to ±85° so the view never flips over a pole.
            transform.rotation = Quaternion.Euler(Mathf.Clamp(fpPitch + fpLookPitch, -85f, 85f),
                fpYaw + fpGlance + fpLookYaw, 0f);
        }
    }

    /// <summary>True once a glide has been cut short by manual panning or a jump;
    /// cleared when the next glide starts.</summary>
    public bool GlideInterrupted { get; private set; }
    public bool Initialized => initialized;

    /// <summary>Instant zoom set, clamped to [zoomMin, zoomMax]. Cancels any in-flight
    /// glide zoom so the lerp cannot fight the choice.</summary>
    public void SetZoomNow(float zoom)
    {
        glideZoom = -1f;
        zoomScale = Mathf.Clamp(zoom, zoomMin, zoomMax);
    }

    /// <summary>Current zoom scale; wheel, keys and glides all write this one value.</summary>
    public float ZoomScale => zoomScale;

    /// <summary>Glides the camera focus to a point and, when <paramref name="zoom"/> is positive,
    /// eases to that zoom as well (e.g. 0.5 = half-view, 0.25 = quarter-view). Exits
    /// first-person like every other programmatic camera move.</summary>
    public void GlideTo(Vector3 worldPos, float zoom = -1f)
    {
        if (!initialized) return;
        if (firstPerson) ExitFirstPerson(false);
        glideTarget = new Vector3(worldPos.x, 0f, worldPos.z);
        glideZoom = zoom;
        gliding = true;
        GlideInterrupted = false;
    }

    /// <summary>Keep gliding toward a moving point without restarting the glide:
    /// repeated calls just update the target; silent once the player's own input
    /// cancelled the glide (GlideInterrupted).</summary>
    public void Follow(Vector3 worldPos)
    {
        if (!initialized || GlideInterrupted) return;
        glideTarget = new Vector3(worldPos.x, 0f, worldPos.z);
        gliding = true;
    }

    /// <summary>Cosmetic glide with a frame-rate independent exponential rate: focus always,
    /// zoom when requested. Settled once both the focus and the requested zoom are
    /// close enough to their targets.</summary>
    private void UpdateGlide()
    {
        if (!gliding) return;

        // With rate 4, about 98% of the remaining distance is covered in one second whatever the
        // frame rate.
        focusPoint = Vector3.Lerp(focusPoint, glideTarget, 1f - Mathf.Exp(-4f * Time.deltaTime));

        if (glideZoom > 0f)
        {
            float zt = Mathf.Clamp(glideZoom, zoomMin, zoomMax);
            zoomScale = Mathf.Lerp(zoomScale, zt, 1f - Mathf.Exp(-4f * Time.deltaTime));
        }

        // The zoom check compares against the unclamped glideZoom; a request outside [zoomMin,
        // zoomMax] never meets it, so the glide keeps running until something else stops it.
        if ((focusPoint - glideTarget).sqrMagnitude < 0.01f
            && (glideZoom <= 0f || Mathf.Abs(zoomScale - glideZoom) < 0.01f))
            gliding = false;
    }

    private void HandlePan()
    {
        if (Keyboard.current == null) return;

        Vector2 dir = Vector2.zero;
        if (KeyBindings.IsPressed(GameAction.CameraUp))    dir.y += 1;
        if (KeyBindings.IsPressed(GameAction.CameraDown))  dir.y -= 1;
        if (KeyBindings.IsPressed(GameAction.CameraRight)) dir.x += 1;
        if (KeyBindings.IsPressed(GameAction.CameraLeft))  dir.x -= 1;

        // Chat composer open: don't treat typed characters as camera keys, drop the ramp.
        if (ChatBox.IsTyping || GameMenu.IsOpen || Encyclopedia.IsOpen) dir = Vector2.zero;

        if (dir.sqrMagnitude < 0.0001f)
        {
            // Releasing the keys, or opening chat, menu or encyclopedia, drops the ramp back to
            // base speed.
            currentPanSpeed = panSpeed;
            return;
        }
        // Manual ground movement cancels an active glide.
        if (gliding) { gliding = false; GlideInterrupted = true; }
        dir.Normalize();
        // The ramp climbs from panSpeed to panSpeedMax in panRampUpSeconds: (55 − 25) / 1.2 = 25
        // units/s².
        currentPanSpeed = Mathf.MoveTowards(currentPanSpeed, panSpeedMax,
            (panSpeedMax - panSpeed) / panRampUpSeconds * Time.deltaTime);
        Quaternion yawRot = Quaternion.Euler(0f, yawDegrees, 0f);
        Vector3 forward = yawRot * Vector3.forward;
        Vector3 right = yawRot * Vector3.right;
        // Pan speed is multiplied by zoomScale, so the view crosses the screen at a similar rate
        // at any zoom.
        focusPoint += (forward * dir.y + right * dir.x) * currentPanSpeed * zoomScale * Time.deltaTime;
    }

    /// <summary>Mouse wheel zooms linearly, the zoom keys exponentially (frame-rate independent),
    /// both clamped to [zoomMin, zoomMax]. Ignored while the encyclopedia is open; the wheel
    /// also while the pointer is over a tutorial card (<see cref="TutorialGate.PointerOverCard"/>),
    /// the keys while chat or the menu has focus. Any zoom input cancels an in-flight
    /// glide zoom so the glide's lerp cannot fight the player's input.</summary>
    private void HandleZoom()
    {
        if (Encyclopedia.IsOpen) return;
        float scroll = Mouse.current != null && !TutorialGate.PointerOverCard
            ? Mouse.current.scroll.ReadValue().y : 0f;
        float keyDir = 0f;
        if (Keyboard.current != null && !ChatBox.IsTyping && !GameMenu.IsOpen)
        {
            if (KeyBindings.IsPressed(GameAction.ZoomOut)) keyDir += 1f;
            if (KeyBindings.IsPressed(GameAction.ZoomIn))  keyDir -= 1f;
        }
        if (Mathf.Approximately(scroll, 0f) && Mathf.Approximately(keyDir, 0f)) return;

        glideZoom = -1f;
        if (!Mathf.Approximately(scroll, 0f))
            zoomScale = Mathf.Clamp(zoomScale - scroll * scrollSensitivity, zoomMin, zoomMax);
        if (!Mathf.Approximately(keyDir, 0f))
            zoomScale = Mathf.Clamp(zoomScale * Mathf.Exp(keyDir * KeyZoomSpeed * Time.deltaTime), zoomMin, zoomMax);
    }

    private void HandleRotate()
    {
        if (Keyboard.current == null) return;

        bool left  = KeyBindings.IsPressed(GameAction.RotateLeft)  && !ChatBox.IsTyping && !GameMenu.IsOpen && !Encyclopedia.IsOpen;
        bool right = KeyBindings.IsPressed(GameAction.RotateRight) && !ChatBox.IsTyping && !GameMenu.IsOpen && !Encyclopedia.IsOpen;

        float targetYaw = homeYawDegrees;
        if (left && !right)       targetYaw = homeYawDegrees - 90f;
        else if (right && !left)  targetYaw = homeYawDegrees + 90f;

        // Yaw only ever aims at home or home ±90°; releasing both keys turns it back home.
        yawDegrees = Mathf.MoveTowardsAngle(yawDegrees, targetYaw, rotateSpeed * Time.deltaTime);
    }

    private void ApplyTransform()
    {
        Quaternion rotation = Quaternion.Euler(pitchDegrees, yawDegrees, 0f);
        Vector3 backward = rotation * Vector3.forward;
        // The camera sits behind the focus along its view direction at baseDistance·zoomScale, so
        // zoom 0.5 halves the distance.
        transform.position = focusPoint - backward * (baseDistance * zoomScale);
        transform.rotation = rotation;
    }
}
