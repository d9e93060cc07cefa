using System.Collections.Generic;
using UnityEngine;
using Unity.Mathematics;

/// For a bunch of legacy-UI unit buttons: each gets its own lit, camera-aimed, auto-rotating 3D model painted onto a
/// small RenderTexture that the button then shows as a RawImage.
public class UnitIconRenderer : MonoBehaviour
{
    public const int SlotCount = 9;

    // Slots past SlotCount, for screens that show more buttons than the main row.
    public const int ExtraSlots = 5;

    private const int TexSize = 128;
    private const float DegreesPerSecond = 35f;
    /// <summary>
    /// Each slot's camera frames its own model, so the far-off placement keeps these copies away
    /// from the scene's main view.
    /// </summary>
    private const float FarAwayY = -5000f; // Each slot's prefab instance parks here so nothing else in the scene ever sees it.
    /// <summary>
    /// With slots 100 apart, slot 3 sits at x=300; a model wider than the spacing could still show
    /// up in a neighbouring slot's camera.
    /// </summary>
    private const float SlotSpacingX = 100f; // Offsets each slot's prefab far apart on X (still at FarAwayY) so no two ever share exact coordinates.

    /// The team whose glow color tints the icons; unset (every other mode) keeps the prefab's own emission.
    private TeamID tintTeam;
    private bool hasTint;

    private readonly Slot[] slots = new Slot[SlotCount + ExtraSlots];
    private readonly Dictionary<string, GameObject> prefabCache = new Dictionary<string, GameObject>();
    /// <summary>
    /// A name that failed stays failed for the life of this component, even if the prefab appears
    /// later.
    /// </summary>
    private readonly HashSet<string> failed = new HashSet<string>(); // a missing model is said once, not once a frame for a row that never changes

    /// Returns that slot's (lazily created) RenderTexture for the caller to show in its button, or null if nothing
    /// was drawn -- `modelKey` == "" (no unit known for that slot) or the prefab couldn't be found (see UnitModelLookup).
    /// `modelKey` is the unit's `model` field: the prefab's name.
    public RenderTexture ShowInSlot(int slotIndex, string modelKey)
    {
        if (slotIndex < 0 || slotIndex >= slots.Length) return null;
        Slot slot = EnsureSlot(slotIndex);
        // The old instance is cleared first, so a failed lookup leaves the slot blank instead of
        // showing the previous unit.
        ClearSlot(slot);
        if (string.IsNullOrEmpty(modelKey) || failed.Contains(modelKey)) return null;

        if (!prefabCache.TryGetValue(modelKey, out GameObject prefab))
        {
            prefab = UnitModelLookup.Find(modelKey);
            if (prefab == null)
            {
                // There is no other signal for this -- the button just shows nothing where it drew before.
                Debug.LogWarning($"[UnitIconRenderer] no prefab named {modelKey} under Resources/UnitModels -- that unit's button will show its name instead of an icon.");
                failed.Add(modelKey);
                return null;
            }
            prefabCache[modelKey] = prefab;
        }

        var spawnPos = new Vector3(slotIndex * SlotSpacingX, FarAwayY, 0f);
        GameObject instance = Instantiate(prefab, spawnPos, Quaternion.identity, transform);
        instance.name = $"UnitIcon_{modelKey}";

        GameObject partPrefab = UnitPartLibrary.FindPrefab(modelKey);
        // An extra part, if the library has one for this key, is parented under the instance so it
        // spins and tints with it.
        if (partPrefab != null) Instantiate(partPrefab, instance.transform);

        // The icon copy is for display only: strip its colliders.
        Collider[] colliders = instance.GetComponentsInChildren<Collider>();
        // Destroy takes effect at the end of the frame, which is after the bounds are measured
        // below.
        for (int i = 0; i < colliders.Length; i++)
            Destroy(colliders[i]);

        Renderer[] renderers = instance.GetComponentsInChildren<Renderer>();
        if (renderers.Length == 0)
        {
            Debug.LogWarning($"[UnitIconRenderer] prefab {modelKey} has no Renderers -- nothing to draw.");
            Destroy(instance);
            failed.Add(modelKey);
            return null;
        }

        Bounds bounds = renderers[0].bounds;
        // Bounds are in world space and taken before any rotation, so the framing is set once per
        // ShowInSlot call.
        for (int i = 1; i < renderers.Length; i++) bounds.Encapsulate(renderers[i].bounds);

        // Auto-frame: orthographic size = bounding-sphere radius (generous but never clipping, whichever way the model spins) * 1.05,
        // camera above and in front of the model on -Z, looking at its center.
        float radius = Mathf.Max(bounds.extents.magnitude, 0.01f);
        Camera cam = slot.Camera;
        cam.orthographicSize = radius * 1.05f;
        // Everything the camera draws is bounded by the framing above, so cut the far plane down to just past that.
        cam.farClipPlane = radius * 8f;
        // The camera is about 3.1 radii away, well inside the far plane at 8 radii.
        cam.transform.position = bounds.center + new Vector3(0f, radius * 0.9f, -radius * 3f);
        cam.transform.LookAt(bounds.center);

        slot.Instance = instance;
        slot.Center = bounds.center;
        slot.Key = modelKey;
        ApplyTint(slot);
        // Turned on only after the model, framing and tint are set, so the first render is already
        // correct.
        cam.enabled = true;
        return slot.Texture;
    }

    public void HideAll()
    {
        // Only the main row is cleared; the extra slots are left to HideExtras.
        for (int i = 0; i < SlotCount; i++)
            if (slots[i] != null) ClearSlot(slots[i]);
    }

    /// Clears the slots past SlotCount.
    public void HideExtras()
    {
        for (int i = SlotCount; i < slots.Length; i++)
            if (slots[i] != null) ClearSlot(slots[i]);
    }

    /// Idempotent: only re-tints when the team actually changes.
    public void SetTeam(TeamID team)
    {
        if (hasTint && tintTeam == team) return;
        tintTeam = team;
        // Slots shown later are tinted by ApplyTint inside ShowInSlot.
        hasTint = true;
        foreach (Slot slot in slots)
            if (slot != null && slot.Instance != null) ApplyTint(slot);
    }

    private Slot EnsureSlot(int index)
    {
        if (slots[index] != null) return slots[index];

        // A 16-bit depth buffer gives depth sorting for the model's own parts.
        var tex = new RenderTexture(TexSize, TexSize, 16, RenderTextureFormat.ARGB32) { name = "UnitIconSlot" + index, antiAliasing = 2 };
        tex.Create();

        var camObj = new GameObject("UnitIconCamera" + index);
        camObj.transform.SetParent(transform, false);
        var cam = camObj.AddComponent<Camera>();
        cam.orthographic = true;
        cam.clearFlags = CameraClearFlags.SolidColor;
        cam.backgroundColor = new Color(0.06f, 0.08f, 0.12f, 1f);
        cam.targetTexture = tex;
        cam.nearClipPlane = 0.1f;
        // Culling mask -1 renders every layer; the isolation comes only from the far position and
        // the short far plane.
        cam.cullingMask = -1;
        cam.allowHDR = false;
        cam.enabled = false; // enabled once something is shown in the slot

        slots[index] = new Slot { Camera = cam, Texture = tex };
        return slots[index];
    }

    private static void ClearSlot(Slot slot)
    {
        slot.Camera.enabled = false;
        if (slot.Instance != null) Destroy(slot.Instance);
        slot.Instance = null;
        // A null Key marks an empty slot.
        slot.Key = null;
    }

    /// Each NeonUnit* material's own _EmissionColor gets overridden through a MaterialPropertyBlock. Only NeonUnit* materials are touched.
    private void ApplyTint(Slot slot)
    {
        if (!hasTint || slot.Instance == null) return; // every other mode: the prefab's own emission, nothing to decide
        float4 tint = TeamGlowColors.Get(tintTeam);
        var block = new MaterialPropertyBlock();
        // Alpha is forced to 1 whatever the team color's w component is.
        block.SetColor("_EmissionColor", new Color(tint.x, tint.y, tint.z, 1f));
        foreach (Renderer renderer in slot.Instance.GetComponentsInChildren<Renderer>())
        {
            Material[] mats = renderer.sharedMaterials;
            for (int i = 0; i < mats.Length; i++)
                if (mats[i] != null && mats[i].name.StartsWith("NeonUnit"))
                    renderer.SetPropertyBlock(block, i);
        }
    }

    private void Update()
    {
        // Unscaled time keeps the icons spinning while the game is paused.
        float delta = DegreesPerSecond * Time.unscaledDeltaTime;
        // The icon cameras render every other frame -- these pieces are slow and the screen is small.
        bool renderThisFrame = (Time.frameCount & 1) == 0;
        for (int i = 0; i < slots.Length; i++)
        {
            Slot slot = slots[i];
            if (slot == null || slot.Instance == null) continue;
            // The model spins around its bounds centre rather than its pivot, so the framing stays
            // valid as it turns.
            slot.Instance.transform.RotateAround(slot.Center, Vector3.up, delta);
            slot.Camera.enabled = renderThisFrame;
        }
    }

    private void OnDestroy()
    {
        // RenderTextures are GPU allocations, not managed memory -- the GC never touches them.
        foreach (Slot slot in slots)
            if (slot != null && slot.Texture != null) slot.Texture.Release();
    }

    private class Slot
    {
        public Camera Camera;
        public RenderTexture Texture;
        public GameObject Instance;
        public Vector3 Center;
        /// What `Instance` was built from (see `UnitIconRenderer.ShowInSlot`).
        public string Key;
    }
}

/// Loading is kept separate from ShowInSlot's instancing so the prefabs are looked up once, not once per slot.
///
/// By model name rather than unit name (see UnitDefinition.model).
public static class UnitModelLookup
{
    /// <summary>
    /// Built on the first call and never rebuilt, so prefabs added later are not seen.
    /// </summary>
    private static Dictionary<string, GameObject> cache;

    /// By `UnitDefinition.model`. Null stays null rather than falling back to something plausible-looking:
    /// a wrong model is worse than no model.
    public static GameObject Find(string modelName)
    {
        if (string.IsNullOrEmpty(modelName)) return null;
        if (cache == null)
        {
            cache = new Dictionary<string, GameObject>();
            // Loads every GameObject prefab under Resources/UnitModels, including subfolders, all
            // at once.
            foreach (GameObject prefab in Resources.LoadAll<GameObject>("UnitModels"))
            {
                if (prefab == null) continue;
                if (cache.ContainsKey(prefab.name))
                {
                    Debug.LogWarning($"[UnitModelLookup] two model prefabs are both named \"{prefab.name}\" -- the first one found wins; rename one.");
                    continue;
                }
                cache[prefab.name] = prefab;
            }
        }
        return cache.TryGetValue(modelName, out GameObject found) ? found : null;
    }
}
