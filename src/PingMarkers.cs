/*
 * Turns pings from a LockstepClient into temporary HUD markers and minimap blips. Bind subscribes
 * OnPing to the client's PingReceived event. Each accepted ping builds a 64 pixel container of
 * ring, beam, badge and name under hudRoot and joins the active list. Update must run every
 * refresh: it ages markers, drops expired ones, projects world points to panel coordinates, pins
 * off-screen markers to the edges and animates ring and blip. Unbind and expiry both detach
 * elements through Remove.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UIElements;

/// <summary>
/// Network pings on the board: a pulsing ring, a beacon beam down to the ground, a glyph badge above it and the
/// sender's name, tinted by team, plus a matching blip on the minimap when the point maps onto it. Markers fade
/// out after a few seconds.
/// </summary>
public class PingMarkers
{
    /// <summary>
    /// A marker lives 6 seconds; over the last 1.5 of them its opacity ramps from 1 to 0.
    /// </summary>
    const float Lifetime = 6f;
    const float FadeTime = 1.5f;
    /// <summary>
    /// At most 12 markers exist at once; a further ping evicts the oldest.
    /// </summary>
    const int MaxActive = 12;
    /// <summary>
    /// Pixel inset from the panel's left, right and bottom edges, used both to decide on-screen and
    /// to clamp off-screen markers.
    /// </summary>
    const float Margin = 54f;

    readonly VisualElement hudRoot;
    LockstepClient client;
    VisualElement minimapParent;
    readonly List<Active> active = new List<Active>();

    /// <summary>
    /// Per-ping state: world point, birth time in unscaled seconds, team colour and the elements
    /// Remove detaches. Blip is created on demand in UpdateBlip.
    /// </summary>
    class Active
    {
        public PingKind Kind;
        public int Sender;
        public Vector3 World;
        public float Born;
        public Color Color;
        public VisualElement Container, Ring, Beam, Badge;
        public Label Name;
        public VisualElement Blip;
    }

    public PingMarkers(VisualElement hudRoot) { this.hudRoot = hudRoot; }

    /// <summary>Subscribes to the client's pings; binding the same client again does nothing.</summary>
    public void Bind(LockstepClient lockstepClient)
    {
        // The old handler is removed before the new one is added so one client never delivers the
        // same ping twice to this instance.
        if (client == lockstepClient) return;
        if (client != null) client.PingReceived -= OnPing;
        client = lockstepClient;
        if (client != null) client.PingReceived += OnPing;
    }

    public void Unbind()
    {
        if (client != null) client.PingReceived -= OnPing;
        client = null;
        // Detaches every marker's elements before clearing the list, so nothing stays on the HUD
        // or minimap.
        foreach (var a in active) Remove(a);
        active.Clear();
    }

    void OnPing(int from, PingKind kind, float x, float z)
    {
        // Pings MatchComms rejects for this viewer are dropped before any element is built; -1 is
        // passed as the player id when no client is bound.
        if (!MatchComms.ShowPing(from, client != null ? client.PlayerId : -1)) return;

        // Born uses unscaled time, so pausing or slowing the game does not change the lifetime.
        // Senders 0 to 2 get the team A colour, all others team B.
        var a = new Active { Kind = kind, Sender = from, World = new Vector3(x, 0f, z), Born = Time.unscaledTime,
                             Color = from < 3 ? CommsPanel.TeamAColor : CommsPanel.TeamBColor };
        a.Container = new VisualElement();
        // Children are placed relative to this 64 by 64 box, whose centre (32, 32) Update puts on
        // the ping's screen point.
        a.Container.style.position = Position.Absolute;
        a.Container.style.width = 64f;
        a.Container.style.height = 64f;
        a.Container.pickingMode = PickingMode.Ignore;

        a.Ring = new VisualElement();
        a.Ring.style.position = Position.Absolute;
        // 52 pixels inset by 6 centres the ring at (32, 32); a 26 radius on every corner makes it
        // a circle.
        a.Ring.style.left = 6f; a.Ring.style.top = 6f;
        a.Ring.style.width = 52f; a.Ring.style.height = 52f;
        const float ringRadius = 26f;
        a.Ring.style.borderTopLeftRadius = ringRadius;
        a.Ring.style.borderTopRightRadius = ringRadius;
        a.Ring.style.borderBottomLeftRadius = ringRadius;
        a.Ring.style.borderBottomRightRadius = ringRadius;
        a.Ring.style.borderLeftWidth = a.Ring.style.borderRightWidth = a.Ring.style.borderTopWidth = a.Ring.style.borderBottomWidth = 2f;
        a.Ring.style.borderLeftColor = a.Ring.style.borderRightColor = a.Ring.style.borderTopColor = a.Ring.style.borderBottomColor = a.Color;
        a.Ring.pickingMode = PickingMode.Ignore;
        a.Container.Add(a.Ring);

        // Beacon beam: drops from the pin toward the ground below the badge.
        a.Beam = new VisualElement();
        a.Beam.style.position = Position.Absolute;
        // Left 31 plus half the 2 pixel width centres the beam at x = 32; it runs from y -34 to
        // 30, ending 2 pixels short of the box centre.
        a.Beam.style.left = 31f;
        a.Beam.style.top = -34f;
        a.Beam.style.width = 2f;
        a.Beam.style.height = 64f;
        a.Beam.style.backgroundColor = new Color(a.Color.r, a.Color.g, a.Color.b, 0.7f);
        a.Beam.pickingMode = PickingMode.Ignore;
        a.Container.Add(a.Beam);

        a.Badge = new VisualElement();
        a.Badge.style.position = Position.Absolute;
        // Left 11 plus half of 42 centres the badge at x = 32; it floats above the point, from y
        // -78 to -36.
        a.Badge.style.left = 11f; a.Badge.style.top = -78f;
        a.Badge.style.width = 42f; a.Badge.style.height = 42f;
        const float badgeRadius = 21f;
        a.Badge.style.borderTopLeftRadius = badgeRadius;
        a.Badge.style.borderTopRightRadius = badgeRadius;
        a.Badge.style.borderBottomLeftRadius = badgeRadius;
        a.Badge.style.borderBottomRightRadius = badgeRadius;
        a.Badge.style.backgroundColor = new Color(0.02f, 0.05f, 0.09f, 0.88f);
        a.Badge.style.borderLeftWidth = a.Badge.style.borderRightWidth = a.Badge.style.borderTopWidth = a.Badge.style.borderBottomWidth = 2f;
        a.Badge.style.borderLeftColor = a.Badge.style.borderRightColor = a.Badge.style.borderTopColor = a.Badge.style.borderBottomColor = a.Color;
        a.Badge.style.alignItems = Align.Center;
        a.Badge.style.justifyContent = Justify.Center;
        a.Badge.pickingMode = PickingMode.Ignore;
        a.Badge.Add(new PingIcon(PingIcon.GlyphOf(kind), 28f, a.Color));
        a.Container.Add(a.Badge);

        // Rich text is off so a player name is shown literally rather than read as markup.
        a.Name = new Label(client != null ? client.NameOfPlayer(from) : "");
        a.Name.enableRichText = false;
        a.Name.style.position = Position.Absolute;
        // A 144 pixel label starting at -40 is centred on x = 32, above the badge.
        a.Name.style.left = -40f;
        a.Name.style.width = 144f;
        a.Name.style.top = -100f;
        a.Name.style.unityTextAlign = TextAnchor.MiddleCenter;
        a.Name.style.fontSize = 12f;
        a.Name.style.color = a.Color;
        a.Name.pickingMode = PickingMode.Ignore;
        a.Container.Add(a.Name);

        hudRoot.Add(a.Container);

        // Eviction takes index 0, the oldest, because markers are appended in arrival order.
        if (active.Count >= MaxActive) { Remove(active[0]); active.RemoveAt(0); }
        active.Add(a);
    }

    void Remove(Active a)
    {
        // Null-conditional calls cover markers whose blip was never created.
        a.Container?.RemoveFromHierarchy();
        a.Blip?.RemoveFromHierarchy();
    }

    /// <summary>Project live markers to the board. Call once per Hud refresh tick.</summary>
    public void Update(Camera camera, MinimapController minimap)
    {
        if (active.Count == 0) return;
        float now = Time.unscaledTime;
        var panel = hudRoot;
        // Without a panel the HUD root is not attached and panel coordinates cannot be computed,
        // so nothing is moved or aged out until it is.
        if (panel.panel == null) return;
        float panelW = panel.resolvedStyle.width, panelH = panel.resolvedStyle.height;
        var minimapPanel = minimap != null ? minimap.PanelElement : null;

        // Iterates backward so RemoveAt on an expired marker does not skip the next one.
        for (int i = active.Count - 1; i >= 0; i--)
        {
            var a = active[i];
            float age = now - a.Born;
            if (age >= Lifetime)
            {
                Remove(a);
                active.RemoveAt(i);
                continue;
            }

            // Example: at age 5.25 the fade gives (6 - 5.25) / 1.5 = 0.5.
            float alpha = age < Lifetime - FadeTime ? 1f : Mathf.Clamp01((Lifetime - age) / FadeTime);
            bool onScreen = false;
            Vector2 screenPos = new Vector2(panelW * 0.5f, panelH * 0.5f);
            if (camera != null)
            {
                // Off-screen markers are kept clear of the top strip (y < 144) and the screen edges.
                var s = camera.WorldToScreenPoint(a.World);
                // A positive z means the point is in front of the camera; behind it the marker
                // falls back to the panel centre.
                if (s.z > 0f)
                {
                    // Screen y counts from the bottom while panel y counts from the top, so it is
                    // flipped before conversion.
                    screenPos = RuntimePanelUtils.ScreenToPanel(panel.panel, new Vector2(s.x, Screen.height - s.y));
                    onScreen = screenPos.x >= Margin && screenPos.x <= panelW - Margin &&
                               screenPos.y >= 144f && screenPos.y <= panelH - Margin;
                }
                else screenPos = new Vector2(panelW * 0.5f, panelH * 0.5f);
            }
            // Off-screen, behind-camera and camera-less markers are clamped into the allowed band;
            // the Max calls keep each range valid when the panel is smaller than its margins.
            if (!onScreen)
            {
                screenPos.x = Mathf.Clamp(screenPos.x, Margin, Mathf.Max(Margin, panelW - Margin));
                screenPos.y = Mathf.Clamp(screenPos.y, 144f, Mathf.Max(144f, panelH - Margin));
            }
            // Subtracting 32 puts the centre of the 64 pixel container on the point.
            a.Container.style.left = screenPos.x - 32f;
            a.Container.style.top = screenPos.y - 32f;
            a.Container.style.opacity = alpha;
            // Off-screen markers hide ring and beam, leaving badge and name as an edge indicator.
            a.Ring.style.display = onScreen ? DisplayStyle.Flex : DisplayStyle.None;
            a.Beam.style.display = onScreen ? DisplayStyle.Flex : DisplayStyle.None;

            // Expanding, fading ring pulse.
            float pulse = Mathf.Repeat(age * 0.9f, 1f);
            // pulse cycles 0 to 1 every 1 / 0.9, about 1.11 seconds; scale grows 0.55 to 1.3 while
            // ring opacity falls 1 to 0.2, on top of the container fade.
            float scale = 0.55f + pulse * 0.75f;
            a.Ring.style.scale = new StyleScale(new Scale(new Vector3(scale, scale, 1f)));
            a.Ring.style.opacity = 1f - pulse * 0.8f;

            // Minimap echo blip where the point maps onto the minimap.
            UpdateBlip(a, minimapPanel, minimap, alpha, age);
        }
    }

    void UpdateBlip(Active a, VisualElement minimapPanel, MinimapController minimap, float alpha, float age)
    {
        // Blips are hidden, not destroyed, when there is no minimap or the point does not map onto
        // it.
        if (minimapPanel == null || minimap == null || !minimap.TryWorldToFraction(a.World, out var frac))
        {
            if (a.Blip != null) a.Blip.style.display = DisplayStyle.None;
            return;
        }
        // The blip is rebuilt when the minimap panel element changes, moving it off the old
        // parent.
        if (a.Blip == null || a.Blip.parent != minimapPanel)
        {
            a.Blip?.RemoveFromHierarchy();
            a.Blip = new VisualElement();
            a.Blip.style.position = Position.Absolute;
            a.Blip.style.width = a.Blip.style.height = 18f;
            a.Blip.pickingMode = PickingMode.Ignore;
            a.Blip.Add(new PingIcon(PingIcon.GlyphOf(a.Kind), 18f, a.Color));
            minimapPanel.Add(a.Blip);
        }
        a.Blip.style.display = DisplayStyle.Flex;
        // Fractions become percentages of the minimap panel, with y inverted because panel y grows
        // downward: frac (0.25, 0.8) lands 25 percent from the left and 20 percent from the top.
        // The -9 margins centre the 18 pixel blip.
        a.Blip.style.left = new Length(frac.x * 100f, LengthUnit.Percent);
        a.Blip.style.top = new Length((1f - frac.y) * 100f, LengthUnit.Percent);
        a.Blip.style.marginLeft = -9f;
        a.Blip.style.marginTop = -9f;
        // Opacity swings between 0.3 and 1.0 times alpha, one cycle about every 0.79 seconds.
        a.Blip.style.opacity = alpha * (0.65f + 0.35f * Mathf.Sin(age * 8f)); // gentle heartbeat
    }
}
