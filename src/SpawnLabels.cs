using Unity.Entities;
using Unity.Mathematics;
using UnityEngine;
using UnityEngine.UIElements;

// In-world labels over each team's spawn-strip ribbon: whose tank sits where,
// and - when that player is first in line - how soon they enter the field.
// Live players only: it reads names and readiness, and per-player lines would
// otherwise leak through replays and spectating.
public class SpawnLabels
{
    readonly VisualElement layer;
    /// <summary>
    /// One tag per team index. Index 0 is team 0, and index 1 is every other team.
    /// </summary>
    readonly Label[] tags = new Label[2];
    EntityQuery stripQuery, waveQuery, disconnectedQuery;
    World queryWorld;

    static readonly Color Quiet = new Color(0.66f, 0.74f, 0.82f);
    const float TagWidth = 170f, TagHeight = 36f;
    const float TagGap = 1.4f; // world gap from the ribbon's near edge

    public SpawnLabels(VisualElement hudRoot)
    {
        layer = new VisualElement { pickingMode = PickingMode.Ignore };
        layer.style.position = Position.Absolute;
        layer.style.left = layer.style.top = layer.style.right = layer.style.bottom = 0;
        // Below gameplay panels and scrims.
        hudRoot.Insert(0, layer);

        for (int t = 0; t < 2; t++) tags[t] = MakePill(TagWidth, TagHeight, 11f);
    }

    Label MakePill(float width, float height, float fontSize)
    {
        var label = new Label { pickingMode = PickingMode.Ignore };
        label.style.position = Position.Absolute;
        label.style.width = width;
        label.style.height = height;
        label.style.unityTextAlign = TextAnchor.MiddleCenter;
                label.style.unityFontStyleAndWeight = FontStyle.Bold;
        label.style.fontSize = fontSize;
        label.style.letterSpacing = 1f;
        label.style.whiteSpace = WhiteSpace.Normal;
        label.style.backgroundColor = new Color(0.04f, 0.07f, 0.11f, 0.80f);
        label.style.borderTopWidth = label.style.borderBottomWidth =
        label.style.borderLeftWidth = label.style.borderRightWidth = 1.5f;
        label.style.borderTopLeftRadius = label.style.borderTopRightRadius =
        label.style.borderBottomLeftRadius = label.style.borderBottomRightRadius = 6f;
        label.style.marginTop = label.style.marginBottom = 0f;
        label.style.marginLeft = label.style.marginRight = 0f;
        label.style.paddingTop = label.style.paddingBottom = 0f;
        label.style.paddingLeft = label.style.paddingRight = 0f;
        label.style.display = DisplayStyle.None;
        layer.Add(label);
        return label;
    }

    public void Update(Camera camera, LockstepClient client, bool allowed)
    {
        World world = World.DefaultGameObjectInjectionWorld;
        // Only seated players in a live match see the labels.
        if (!allowed || camera == null || client == null || world == null || layer.panel == null
            || client.PlayerId == 255 || client.IsReplay || client.IsSpectator)
        {
            HideAll();
            return;
        }

        // The queries belong to a single world's EntityManager, so they are rebuilt whenever the
        // world changes.
        if (queryWorld != world)
        {
            EntityManager em = world.EntityManager;
            stripQuery = em.CreateEntityQuery(typeof(SpawnStrip));
            waveQuery = em.CreateEntityQuery(typeof(WaveTimer));
            disconnectedQuery = em.CreateEntityQuery(typeof(DisconnectedPlayers));
            queryWorld = world;
        }
        // Both GetSingleton and the strip loop need these entities, so the tags are hidden until
        // they exist.
        if (stripQuery.IsEmptyIgnoreFilter || waveQuery.IsEmptyIgnoreFilter)
        {
            HideAll();
            return;
        }

        WaveTimer timer = waveQuery.GetSingleton<WaveTimer>();
        // When there is no DisconnectedPlayers entity, the mask is 0.
        byte mask = disconnectedQuery.IsEmptyIgnoreFilter ? (byte)0
            : disconnectedQuery.GetSingleton<DisconnectedPlayers>().Mask;

        var placed = new bool[2];
        using (var strips = stripQuery.ToComponentDataArray<SpawnStrip>(Unity.Collections.Allocator.Temp))
        {
            foreach (SpawnStrip strip in strips)
            {
                // Any team byte other than 0 maps to tag 1.
                int t = (byte)strip.Team == 0 ? 0 : 1;
                placed[t] = true;
                Place(camera, client, t, strip, timer.WaveIndex, mask);
            }
        }
        // A tag whose team had no strip this frame is hidden, so it cannot stay at an old
        // position.
        for (int t = 0; t < 2; t++)
            if (!placed[t])
                Hide(t);
    }

    void Place(Camera camera, LockstepClient client, int t, SpawnStrip strip, int waveIndex, byte mask)
    {
        // Only the local team's strip is labelled, and never with the local
        // player's own name.
        Color border = default;
        string text = strip.Team == client.LocalTeam ? TagText(client, strip.Team, waveIndex, mask, out border) : null;
        if (text == null)
        {
            Hide(t);
            return;
        }

        // The near and far points sit TagGap beyond the ribbon's two z edges. With Origin.y 10 and
        // Size.y 4, near is at z 8.6 and far is at z 15.4.
        float2 centre = strip.Origin.ToFloat2() + strip.Size.ToFloat2() * 0.5f;
        Vector3 near = new Vector3(centre.x, 0f, strip.Origin.ToFloat2().y - TagGap);
        Vector3 far = new Vector3(centre.x, 0f, strip.Origin.ToFloat2().y + strip.Size.ToFloat2().y + TagGap);

        Vector3 sNear = camera.WorldToScreenPoint(near);
        Vector3 sFar = camera.WorldToScreenPoint(far);
        bool nearOn = sNear.z > 0f, farOn = sFar.z > 0f;
        // Anchor on the end that sits higher on screen, or on whichever end is
        // in front of the camera when only one is.
        if (!nearOn && !farOn) { Hide(t); return; }
        // When both ends are in front of the camera, the end with the larger screen y wins, which
        // is the one higher on screen.
        Vector3 front = nearOn && (!farOn || sNear.y > sFar.y) ? sNear : sFar;

        Label label = tags[t];
        label.text = text;
        label.style.color = Quiet;
        label.style.borderTopColor = label.style.borderBottomColor =
        label.style.borderLeftColor = label.style.borderRightColor = border;

        // Screen y is flipped into panel space the same way the siege bars do it.
        Vector2 panel = RuntimePanelUtils.ScreenToPanel(layer.panel, new Vector2(front.x, Screen.height - front.y));
        Rect b = layer.worldBound;
        // Keeps the tag at least 6 px inside the layer. Max stops the upper bound from falling
        // below the lower one when the layer is narrower than the tag plus 12 px.
        label.style.left = Mathf.Clamp(panel.x - TagWidth * 0.5f, b.xMin + 6f, Mathf.Max(b.xMin + 6f, b.xMax - TagWidth - 6f));
        // TagHeight - 18 is 18, half of 36, so the tag is centred vertically on the anchor before
        // the 6 px clamp is applied.
        label.style.top = Mathf.Clamp(panel.y - (TagHeight - 18f), b.yMin + 6f, Mathf.Max(b.yMin + 6f, b.yMax - TagHeight - 6f));
        label.style.display = DisplayStyle.Flex;
    }

    // Names the player whose slot spawns this wave and, if the local player
    // comes up within the next three waves, how soon.
    static string TagText(LockstepClient client, TeamID team, int waveIndex, byte mask, out Color border)
    {
        border = default;
        // Team 0 owns slots 0 to 2, and any other team owns slots 3 to 5.
        int baseSlot = (byte)team == 0 ? 0 : 3;
        int people = 0;
        // Only slots that have a non-empty name count as people.
        for (int i = 0; i < 3; i++)
            if (client.PlayerNames != null && baseSlot + i < client.PlayerNames.Length
                && !string.IsNullOrEmpty(client.PlayerNames[baseSlot + i]))
                people++;

        int anchorSlot = SpawningSystem.CurrentSlotForTeam(team, waveIndex, mask);
        int anchor = anchorSlot < 0 ? -1 : baseSlot + anchorSlot;
        // Nothing to say with at most one named player, no current slot, or
        // when the local player is the one up now.
        if (people <= 1 || anchor < 0 || anchor == client.PlayerId)
            return null;

        Color me = (byte)team == 0 ? CommsPanel.TeamAColor : CommsPanel.TeamBColor;
        int waves = 0;
        // Looks up to three waves ahead for the local player's slot. If it is not found, waves
        // stays 0 and no second line is added.
        for (int k = 1; k <= 3; k++)
        {
            int s = SpawningSystem.CurrentSlotForTeam(team, waveIndex + k, mask);
            if (s >= 0 && baseSlot + s == client.PlayerId) { waves = k; break; }
        }
        string who = client.NameOfPlayer(anchor);
        string response = waves == 1 ? "you go after " + who
            : waves > 1 ? "you go in " + (waves + 1) + " waves"
            : "";
        // The border uses the team colour at 45% alpha. On every path that returns null, the
        // border is left at default.
        border = new Color(me.r, me.g, me.b, 0.45f);
        return who + "'s spawn" + (response.Length > 0 ? "\n" + response : "");
    }

    void Hide(int t) => tags[t].style.display = DisplayStyle.None;
    void HideAll() { Hide(0); Hide(1); }
}
