using System;
using System.Linq;
using Unity.Collections;
using Unity.Entities;
using Unity.Mathematics;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.UIElements;

/// <summary>
/// Mini-map: a top-down orthographic camera rendering into a RenderTexture that is bound as the
/// background of the HUD's MinimapPanel (Hud.uxml). Purely local and cosmetic.
///
/// A left-click over the panel jumps the RTS camera (<see cref="RtsCameraController.JumpTo"/>)
/// to the clicked world position, converted back through the minimap camera's own viewport
/// projection. ClickJumps counts the jumps issued.
///
/// The map bounds are computed once, from the team zones and spawn anchors, after both exist in
/// the simulation world, and then kept for the rest of the match.
/// </summary>
public class MinimapController : MonoBehaviour
{
    [SerializeField] private Camera minimapCamera;

    // Render target of the minimap camera, also used as the panel's background.
    [SerializeField] private RenderTexture minimapRenderTexture;

    // World units added around the map bounds when framing the camera.
    [SerializeField] private float boundsPadding = 5f;

    // Height of the minimap camera above the ground plane.
    [SerializeField] private float cameraHeight = 60f;

    private LockstepClient lockstepClient;
    private RtsCameraController cameraController;

    /// <summary>
    /// Once true it stays true, so the bounds are never recomputed during the match.
    /// </summary>
    private bool boundsValid;
    private float2 mapOrigin;
    private float2 mapSize;
    private bool cameraFramed;

    // Number of minimap clicks that issued a camera jump.
    public static int ClickJumps;

    private int hudPanelVersion = -1;
    private PanelRenderer hudPanelRenderer;
    private VisualElement minimapPanelElement;

    private void Start()
    {
        lockstepClient = FindAnyObjectByType<LockstepClient>();
        cameraController = FindAnyObjectByType<RtsCameraController>();
    }

    private void OnEnable()
    {
        hudPanelRenderer = FindAnyObjectByType<PanelRenderer>();
        if (hudPanelRenderer == null)
        {
            Debug.LogError("[MinimapController] No PanelRenderer found in the scene -- see Assets/UI/Hud.uxml. The minimap will not render or be clickable.");
            return;
        }

        hudPanelRenderer.RegisterUIReloadCallback(OnHudReload);
    }

    private void OnDisable()
    {
        if (hudPanelRenderer != null)
        {
            hudPanelRenderer.UnregisterUIReloadCallback(OnHudReload);
        }
    }

    private void OnHudReload(PanelRenderer renderer, VisualElement root, int version)
    {
        // Skips repeat callbacks for the same panel version; a new version rebinds the texture to
        // the new panel element.
        if (version == hudPanelVersion)
        {
            return;
        }

        hudPanelVersion = version;
        minimapPanelElement = root.Q<VisualElement>("MinimapPanel");
        TryBindRenderTexture();
    }

    private void TryBindRenderTexture()
    {
        // Bound as the panel's own background rather than a child image element.
        if (minimapPanelElement == null || minimapRenderTexture == null)
        {
            return;
        }

        // Also called from TryFrameCamera, whichever happens last; either order leaves the texture
        // bound.
        minimapPanelElement.style.backgroundImage = new StyleBackground(Background.FromRenderTexture(minimapRenderTexture));
    }

    private void Update()
    {
        if (!boundsValid)
        {
            TryCacheMapBounds();
        }

        // Camera framing and clicks both depend on the cached bounds.
        if (!boundsValid)
        {
            return;
        }

        if (!cameraFramed)
        {
            TryFrameCamera();
        }

        HandleClick();
    }

    private void TryCacheMapBounds()
    {
        var world = World.DefaultGameObjectInjectionWorld;
        if (world == null)
        {
            return;
        }

        var entityManager = world.EntityManager;
        var zoneQuery = entityManager.CreateEntityQuery(typeof(TeamZoneConfig));
        var anchorQuery = entityManager.CreateEntityQuery(typeof(SpawnAnchor), typeof(SimPosition));

        // Wait until both team zones and both spawn anchors exist.
        if (zoneQuery.CalculateEntityCount() < 2 || anchorQuery.CalculateEntityCount() < 2)
        {
            return;
        }

        using var zones = zoneQuery.ToComponentDataArray<TeamZoneConfig>(Allocator.Temp);
        using var anchors = anchorQuery.ToComponentDataArray<SimPosition>(Allocator.Temp);

        float2 min = new(float.MaxValue, float.MaxValue);
        // Starting at the float extremes lets the first point set both min and max.
        float2 max = new(float.MinValue, float.MinValue);
        foreach (var zone in zones)
        {
            min = math.min(min, zone.Origin);
            // Zone Origin and Size are treated as 2D rectangles, Origin + Size being the far
            // corner.
            max = math.max(max, zone.Origin + zone.Size);
        }

        foreach (var anchor in anchors)
        {
            // Simulation positions are fixed-point and only converted to float here, for display.
            float2 p = anchor.Value.ToFloat2();
            min = math.min(min, p);
            max = math.max(max, p);
        }

        mapOrigin = min;
        mapSize = max - min;
        boundsValid = true;
    }

    private void TryFrameCamera()
    {
        if (minimapCamera == null)
        {
            Debug.LogError("[MinimapController] No minimapCamera assigned -- see the Inspector field on this component. The minimap will stay blank.");
            // Marked framed anyway so the error is logged once instead of every frame.
            cameraFramed = true;
            return;
        }

        float2 center = mapOrigin + mapSize * 0.5f;
        minimapCamera.transform.position = new Vector3(center.x, cameraHeight, center.y);
        // Looking straight down with no yaw, so world X maps to viewport x and world Z to viewport
        // y.
        minimapCamera.transform.rotation = Quaternion.Euler(90f, 0f, 0f);

        minimapCamera.orthographic = true;

        // Half-height covers the longer of X/Z plus the padding, so the whole map fits.
        minimapCamera.orthographicSize = math.max(mapSize.x, mapSize.y) * 0.5f + boundsPadding;

        if (minimapRenderTexture != null)
        {
            minimapCamera.targetTexture = minimapRenderTexture;
        }

        TryBindRenderTexture();
        cameraFramed = true;
    }

    // A left-click over the minimap panel jumps the RTS camera to that point on the ground
    // plane, found by casting a ray from the minimap camera through the clicked viewport point.
    private void HandleClick()
    {
        if (Mouse.current == null || !Mouse.current.leftButton.wasPressedThisFrame)
        {
            return;
        }

        if (cameraController == null || minimapCamera == null)
        {
            return;
        }

        if (!TryGetMinimapViewportPoint(Mouse.current.position.ReadValue(), out var fraction))
        {
            return;
        }

        var ray = minimapCamera.ViewportPointToRay(new Vector3(fraction.x, fraction.y, 0f));
        var ground = new Plane(Vector3.up, Vector3.zero);
        // A ray parallel to or facing away from the y = 0 plane has no hit, and the click is
        // ignored.
        if (!ground.Raycast(ray, out float enter))
        {
            return;
        }

        var worldPoint = ray.GetPoint(enter);
        cameraController.JumpTo(worldPoint);
        // Counts only clicks that actually issued a jump.
        ClickJumps++;
    }

    // The minimap panel element from Hud.uxml.
    public VisualElement PanelElement => minimapPanelElement;

    // Projects a world position into a 0..1 fraction of the minimap through the minimap
    // camera's viewport. Returns false before the camera is framed or when the point lies
    // outside the visible area.
    public bool TryWorldToFraction(UnityEngine.Vector3 world, out Vector2 fraction)
    {
        fraction = default;

        if (minimapCamera == null || !cameraFramed)
        {
            return false;
        }

        // WorldToViewportPoint gives bottom-left-origin 0..1 coordinates for visible points.
        var viewport = minimapCamera.WorldToViewportPoint(world);
        if (viewport.x < 0f || viewport.x > 1f || viewport.y < 0f || viewport.y > 1f)
        {
            return false;
        }

        fraction = new Vector2(viewport.x, viewport.y);
        return true;
    }

    public bool IsPointerOverMinimap()
    {
        if (Mouse.current == null)
        {
            return false;
        }

        return TryGetMinimapViewportPoint(Mouse.current.position.ReadValue(), out _);
    }

    // Converts a screen position to panel space, hit-tests the minimap panel and returns the
    // point as a bottom-left-origin viewport fraction.
    private bool TryGetMinimapViewportPoint(Vector2 screenPos, out Vector2 viewportPoint)
    {
        viewportPoint = default;
        // A detached element has no panel to convert coordinates against.
        if (minimapPanelElement == null || minimapPanelElement.panel == null)
        {
            return false;
        }
        if (minimapPanelElement.resolvedStyle.display == DisplayStyle.None)
        {
            return false;
        }

        // Input System screen positions start at the bottom-left, while ScreenToPanel expects a
        // top-left origin, hence the flip.
        var hudScreenPos = new Vector2(screenPos.x, Screen.height - screenPos.y);
        Vector2 panelPoint = RuntimePanelUtils.ScreenToPanel(minimapPanelElement.panel, hudScreenPos);
        var worldBound = minimapPanelElement.worldBound;
        if (!worldBound.Contains(panelPoint))
        {
            return false;
        }

        float frameU = (panelPoint.x - worldBound.x) / worldBound.width;
        float frameV = (panelPoint.y - worldBound.y) / worldBound.height;
        // The panel's v grows downward and the viewport's y grows upward. Example: a click 25%
        // down the panel gives y = 0.75.
        viewportPoint = new Vector2(frameU, 1f - frameV);

        return true;
    }
}
