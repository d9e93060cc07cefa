using System;
using System.Collections.Generic;
using Unity.Mathematics;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.UIElements;

/// <summary>
/// The game's opening splash, shown once when the app opens.
///
/// A dark screen fills with a faint purple neon grid. The CYBERSTRIKE title
/// fades in, grey with a purple outline and glow, and two diagonal shine bands
/// sweep across it.
///
/// Then a real Caterplexy, built from its own unit prefab and wearing its team
/// glow, walks on from the left. It is rendered to a texture and fires small
/// green needles from its gun and missiles that climb away and leave blue
/// vapour trails that fade out behind them.
///
/// Everything on screen is UIElements layout, styles and vector drawing.
/// </summary>
public class SplashScreen
{
    static bool shownThisRun;
    public static bool Active { get; private set; }

    const string KeyEnabled = "cs_intro";
    public static bool Enabled
    {
        get { return PlayerPrefs.GetInt(KeyEnabled, 1) != 0; }
        set { PlayerPrefs.SetInt(KeyEnabled, value ? 1 : 0); PlayerPrefs.Save(); }
    }
    public static void ShowOnce(VisualElement hudRoot)
    {
        // The flag is set before the Enabled and command-line checks, so a run where the splash is
        // off or suppressed still counts as shown and a later call will not bring it up.
        if (shownThisRun || hudRoot == null || Application.isBatchMode) return;
        shownThisRun = true;
        if (!Enabled) return;
        foreach (string arg in Environment.GetCommandLineArgs())
            if (arg == "-nosplash") return;
        new SplashScreen(hudRoot);
    }

    // Timeline, in seconds since the splash opened.
    const float SoundAt = 0.30f;
    const float TitleFadeStart = 0.30f;
    const float TitleFadeEnd = 1.10f;
    const float ShineAngle = 20f;
    const float ShineStart = 1.20f;
    const float ShineEnd = 4.20f;
    const string CatModel = "CaterplexyUnit";
    const float WalkStart = 0.6f;
    const float WalkEnd = 6.6f;
    const float FireFrom = 1.4f;
    const float FireUntil = 6.2f;
    const float ClimbAngle = 70f;
    const float RibbonLife = 0.55f;
    const float FadeOutStart = 6.4f;
    const float End = 7.2f;

    readonly VisualElement overlay;
    readonly VisualElement gridLayer;
    readonly VisualElement shotsLayer;
    readonly VisualElement fxLayer;
    readonly VisualElement wrapper;
    readonly Image catImage;
    readonly Label hint;

    // The title and its two clipped copies.
    readonly Label baseLabel;
    readonly Label topLabel;
    readonly Label bottomLabel;
    readonly List<Band> bands = new List<Band>();

    // The captured Caterplexy.
    GameObject catInstance;
    Camera catCamera;
    RenderTexture catTexture;
    Transform muzzle, muzzleAir;
    Vector3 catHome;
    float catFeetViewY = 0.2f;   // how far up the rendered view the feet sit, 0 at the bottom
    float catLeft, catTop, catWidth, catHeight;

    // Projectiles in flight, and the ribbons left behind by ones that have gone.
    readonly List<Shot> shots = new List<Shot>();
    readonly List<List<Vector3>> deadTrails = new List<List<Vector3>>();
    readonly List<Fx> effects = new List<Fx>();
    static readonly Color HullColor = new Color(0.02f, 0.045f, 0.08f, 1f);
    static readonly Color GlowColor = new Color(0.10f, 0.85f, 1f, 1f);

    IVisualElementScheduledItem tick;
    float startTime, lastTime;
    float width = 1280f, height = 720f;
    bool soundStarted;
    bool skipping, finished;
    float skipStartedAt;
    /// <summary>
    /// Firing is disabled until BuildCat sets real times.
    /// </summary>
    float nextNeedleAt = float.MaxValue, nextMissileAt = float.MaxValue;

    sealed class Band
    {
        public VisualElement Window, Stage;
        public Label Text;
        public float Fraction;
    }

    sealed class Shot
    {
        public VisualElement Root;
        public float X, Y, Speed, Accel;
        public bool Missile;
        public List<Vector3> Trail;        // x, y, age in seconds
        public Vector2 A, B, C;            // quadratic climb curve
        public float T, Angle;             // progress along the curve, flight direction
    }

    sealed class Fx
    {
        public VisualElement Root;
        public float X, Y, Age, Life, FromSize, ToSize, Alpha;
    }

    SplashScreen(VisualElement hudRoot)
    {
        Active = true;
        startTime = lastTime = Time.unscaledTime;

        // Position picking makes the full-screen overlay receive pointer events, so the HUD
        // underneath gets none while it shows.
        overlay = new VisualElement { name = "SplashScreen", pickingMode = PickingMode.Position };
        overlay.style.position = Position.Absolute;
        overlay.style.left = overlay.style.right = overlay.style.top = overlay.style.bottom = 0;
        overlay.style.backgroundColor = new Color(5f / 255f, 8f / 255f, 12f / 255f, 1f);
        overlay.style.overflow = Overflow.Hidden;

        // Caterplexy first, FX and grid over it, the text over everything.
        catImage = new Image { pickingMode = PickingMode.Ignore, scaleMode = ScaleMode.StretchToFill };
        catImage.style.position = Position.Absolute;
        // The image stays hidden unless BuildCat gets as far as producing a texture.
        catImage.style.display = DisplayStyle.None;
        overlay.Add(catImage);

        shotsLayer = Fill();
        overlay.Add(shotsLayer);

        fxLayer = Fill();
        fxLayer.generateVisualContent += DrawFx;
        overlay.Add(fxLayer);

        gridLayer = Fill();
        gridLayer.style.opacity = 0f;
        gridLayer.generateVisualContent += DrawGrid;
        overlay.Add(gridLayer);

        var center = new VisualElement { pickingMode = PickingMode.Ignore };
        center.style.position = Position.Absolute;
        center.style.left = center.style.right = 0;
        center.style.top = new Length(17f, LengthUnit.Percent);
        center.style.alignItems = Align.Center;
        overlay.Add(center);

        wrapper = new VisualElement { pickingMode = PickingMode.Ignore };
        wrapper.style.opacity = 0f;   // faded in by Tick
        center.Add(wrapper);

        // The grey title with a purple outline and a soft purple glow.
        baseLabel = TitleLabel(new Color(0.49f, 0.53f, 0.58f), false);
        baseLabel.style.unityTextOutlineWidth = 1.4f;
        baseLabel.style.unityTextOutlineColor = new Color(0.82f, 0.28f, 0.95f, 1f);
        baseLabel.style.textShadow = new TextShadow
        {
            offset = Vector2.zero, blurRadius = 18f,
            color = new Color(0.80f, 0.24f, 0.90f, 0.55f),
        };
        wrapper.Add(baseLabel);

        // The top and bottom halves, each clipped to half the title height.
        var topClip = Clip(0f, 50f);
        topLabel = TitleLabel(new Color(0.91f, 0.94f, 0.97f), true);
        topClip.Add(topLabel);
        wrapper.Add(topClip);

        var bottomClip = Clip(50f, 50f);
        bottomLabel = TitleLabel(new Color(0.60f, 0.65f, 0.72f), true);
        bottomClip.Add(bottomLabel);
        wrapper.Add(bottomClip);

        // Two shine bands over the same letters, the wide one soft and
        // white-cyan, the narrow one whiter.
        bands.Add(MakeBand(0.200f, new Color(0.85f, 0.92f, 1f, 0.32f)));
        bands.Add(MakeBand(0.055f, new Color(1f, 1f, 1f, 0.95f)));

        hint = new Label("PRESS ANY KEY TO SKIP") { pickingMode = PickingMode.Ignore };
        hint.style.position = Position.Absolute;
        hint.style.left = hint.style.right = 0;
        hint.style.bottom = 14;
        hint.style.unityTextAlign = TextAnchor.MiddleCenter;
        hint.style.color = new Color(0.42f, 0.48f, 0.55f);
        hint.style.letterSpacing = 2f;
        hint.style.opacity = 0f;
        overlay.Add(hint);

        overlay.RegisterCallback<GeometryChangedEvent>(_ => OnResized());
        wrapper.RegisterCallback<GeometryChangedEvent>(_ => OnTitleResized());
        // Removing the overlay from outside still releases the camera, the texture and the audio.
        overlay.RegisterCallback<DetachFromPanelEvent>(_ => Finish());

        hudRoot.Add(overlay);
        // BringToFront puts the overlay above anything already in the HUD root.
        overlay.BringToFront();

        // Any failure in building the model is logged and the partial build is torn down; the rest
        // of the splash still runs without it.
        try { BuildCat(); }
        catch (Exception ex)
        {
            // The splash should never take the whole menu down with it.
            Debug.LogWarning("[Splash] the Caterplexy could not be drawn: " + ex.Message);
            DestroyCat();
        }

        // The update runs about every 16 ms, roughly 60 times a second, on the overlay's
        // scheduler, so it stops when the overlay leaves the panel.
        tick = overlay.schedule.Execute(Tick).Every(16);
    }

    static VisualElement Fill()
    {
        var element = new VisualElement { pickingMode = PickingMode.Ignore };
        element.style.position = Position.Absolute;
        element.style.left = element.style.right = element.style.top = element.style.bottom = 0;
        return element;
    }

    readonly List<Label> titleLabels = new List<Label>();

    Label TitleLabel(Color color, bool overlayCopy)
    {
        var label = new Label("CYBERSTRIKE") { pickingMode = PickingMode.Ignore };
        label.style.unityFontStyleAndWeight = FontStyle.BoldAndItalic;
        label.style.color = color;
        label.style.letterSpacing = 8f;
        label.style.whiteSpace = WhiteSpace.NoWrap;
        label.style.marginLeft = label.style.marginRight = label.style.marginTop = label.style.marginBottom = 0;
        label.style.paddingLeft = label.style.paddingRight = label.style.paddingTop = label.style.paddingBottom = 0;
        if (overlayCopy)
        {
            // Copies are pinned to the top left of their container so they
            // line up with the base label.
            label.style.position = Position.Absolute;
            label.style.left = 0;
            label.style.top = 0;
        }
        titleLabels.Add(label);
        return label;
    }

    static VisualElement Clip(float topPercent, float heightPercent)
    {
        // overflow: hidden with no border radius is a real clipping rect.
        return new VisualElement
        {
            pickingMode = PickingMode.Ignore,
            style =
            {
                position = Position.Absolute,
                left = 0, right = 0,
                top = new Length(topPercent, LengthUnit.Percent),
                height = new Length(heightPercent, LengthUnit.Percent),
                overflow = Overflow.Hidden,
            },
        };
    }

    Band MakeBand(float fraction, Color color)
    {
        var band = new Band { Fraction = fraction };

        // A rotated clipping window holding a counter-rotated stage, so the
        // copy of the title inside stays upright and lines up with the base.
        band.Window = new VisualElement { pickingMode = PickingMode.Ignore };
        band.Window.style.position = Position.Absolute;
        band.Window.style.overflow = Overflow.Hidden;
        band.Window.style.rotate = new Rotate(new Angle(ShineAngle));
        band.Window.style.opacity = 0f;

        band.Stage = new VisualElement { pickingMode = PickingMode.Ignore };
        band.Stage.style.position = Position.Absolute;
        band.Stage.style.rotate = new Rotate(new Angle(-ShineAngle));

        band.Text = TitleLabel(color, true);
        band.Stage.Add(band.Text);
        band.Window.Add(band.Stage);
        wrapper.Add(band.Window);
        return band;
    }

    /// <summary>
    /// Instantiates the Caterplexy from its unit prefab, adds its extra parts,
    /// strips its colliders and gives its neon materials an enemy team's glow
    /// through a property block. An orthographic camera looks at it side-on
    /// and renders it into a texture that is shown on the overlay.
    /// </summary>
    void BuildCat()
    {
        GameObject prefab = UnitModelLookup.Find(CatModel);
        if (prefab == null) return;

        // Placed far away from the play area so nothing else sees it.
        catHome = new Vector3(0f, -6200f, 0f);
        catInstance = UnityEngine.Object.Instantiate(prefab, catHome, Quaternion.identity);
        catInstance.name = "SplashCaterplexy";

        var extrasPrefab = UnitPartLibrary.FindPrefab(CatModel);
        if (extrasPrefab != null)
            UnityEngine.Object.Instantiate(extrasPrefab, catInstance.transform);

        muzzle = catInstance.transform.Find("Muzzle");
        muzzleAir = catInstance.transform.Find("MuzzleAir");

        // No colliders: it is only a picture on the menu.
        foreach (Collider collider in catInstance.GetComponentsInChildren<Collider>())
            UnityEngine.Object.Destroy(collider);

        var renderers = catInstance.GetComponentsInChildren<Renderer>();
        // Without renderers there are no bounds to frame, so the model is dropped.
        if (renderers.Length == 0) { DestroyCat(); return; }

        var bounds = renderers[0].bounds;
        for (int i = 1; i < renderers.Length; i++) bounds.Encapsulate(renderers[i].bounds);

        float4 glow = TeamGlowColors.Get(TeamID.B);
        var block = new MaterialPropertyBlock();
        block.SetColor("_EmissionColor", new Color(glow.x, glow.y, glow.z, 1f));
        foreach (var renderer in renderers)
        {
            var materials = renderer.sharedMaterials;
            // The block is applied per material slot, so only NeonUnit materials pick up the team
            // emission; the shared materials themselves are not changed.
            for (int i = 0; i < materials.Length; i++)
                if (materials[i] != null && materials[i].name.StartsWith("NeonUnit"))
                    renderer.SetPropertyBlock(block, i);
        }

        // Viewed side-on with a level camera, framed into a 2:1 texture so the
        // whole figure fits inside it.
        var pieces = new[] { bounds.extents.y * 1.5f, bounds.extents.z * 0.78f, 0.3f };
        float distance = 30f;
        float halfHeight = Mathf.Max(pieces);

        // The feet are at the bottom of the bounds, which sits this far up the
        // rendered view.
        catFeetViewY = 0.5f - bounds.extents.y / (2f * halfHeight);

        catTexture = new RenderTexture(768, 384, 16, RenderTextureFormat.ARGB32) { name = "SplashCaterplexy", antiAliasing = 2 };
        catTexture.Create();

        var camera = new GameObject("SplashCamera");
        catCamera = camera.AddComponent<Camera>();
        catCamera.orthographic = true;
        catCamera.orthographicSize = halfHeight;
        catCamera.clearFlags = CameraClearFlags.SolidColor;
        catCamera.backgroundColor = new Color(5f / 255f, 8f / 255f, 12f / 255f, 1f);
        catCamera.targetTexture = catTexture;
        catCamera.nearClipPlane = 0.1f;
        catCamera.farClipPlane = 80f;
        // -1 renders every layer; the model's remote position keeps other objects out of the
        // frame.
        catCamera.cullingMask = -1;
        catCamera.allowHDR = false;
        // The camera is 30 units along +x looking back along -x, which makes the z axis horizontal
        // in the image. The far plane of 80 leaves room behind the model.
        camera.transform.position = bounds.center + Vector3.right * distance;
        camera.transform.rotation = Quaternion.LookRotation(Vector3.left, Vector3.up);

        catImage.image = catTexture;
        catImage.style.display = DisplayStyle.Flex;
        nextNeedleAt = FireFrom;
        nextMissileAt = 2.1f;
    }

    void DestroyCat()
    {
        if (catInstance != null) UnityEngine.Object.Destroy(catInstance);
        if (catCamera != null) UnityEngine.Object.Destroy(catCamera.gameObject);
        // The texture is released before it is destroyed.
        if (catTexture != null) { catTexture.Release(); UnityEngine.Object.Destroy(catTexture); }
        catInstance = null; catCamera = null; catTexture = null;
        catImage.style.display = DisplayStyle.None;
        // DestroyCat can run with nothing built, and leaves firing disabled.
        nextNeedleAt = nextMissileAt = float.MaxValue;
    }

    void OnResized()
    {
        float w = overlay.resolvedStyle.width, h = overlay.resolvedStyle.height;
        // Before layout the sizes are NaN, and tiny sizes are ignored so the last good width and
        // height are kept.
        if (float.IsNaN(w) || float.IsNaN(h) || w < 10f || h < 10f) return;
        width = w; height = h;

        // The title scales with the screen width, within limits.
        float fontSize = Mathf.Clamp(w * 0.088f, 36f, 150f);
        foreach (var label in titleLabels) label.style.fontSize = fontSize;

        hint.style.fontSize = Mathf.Max(10f, h * 0.016f);
    }

    void OnTitleResized()
    {
        float h = wrapper.resolvedStyle.height;
        // The wrapper height is NaN or zero before the title is laid out.
        if (float.IsNaN(h) || h < 1f) return;
        // Lift the bottom copy by half the title height so its clip shows the
        // lower half of the letters.
        bottomLabel.style.top = -h * 0.5f;
    }

    void Tick()
    {
        if (finished) return;
        float now = Time.unscaledTime;
        float t = now - startTime;
        // dt is capped at 0.1 s, so a hitch moves shots at most 0.1 s worth of travel.
        float dt = Mathf.Min(now - lastTime, 0.1f);   // never a huge jump after a stall
        lastTime = now;

        // Presses during the first 0.4 s are ignored. Skipping also stops the audio.
        if (!skipping && t > 0.4f && SkipPressed())
        {
            skipping = true;
            skipStartedAt = t;
            AudioManager.StopSplash();
        }

        // Once a skip has begun, the sound is never started.
        if (!soundStarted && !skipping && t >= SoundAt)
        {
            soundStarted = true;
            AudioManager.PlaySplash();
        }

        gridLayer.style.opacity = Mathf.Clamp01(t / 0.8f) * 0.8f;
        gridLayer.MarkDirtyRepaint();
        fxLayer.MarkDirtyRepaint();

        wrapper.style.opacity = Mathf.SmoothStep(0f, 1f, Mathf.InverseLerp(TitleFadeStart, TitleFadeEnd, t));
        hint.style.opacity = Mathf.Clamp01((t - 1.0f) / 0.6f);

        UpdateShine(t);
        UpdateCat(t, dt);
        UpdateShots(dt);

        // A skip fades out over 0.35 s from the moment it is pressed. Otherwise the fade runs from
        // FadeOutStart to End; at t = 6.8 the opacity is 0.5.
        float fade = skipping ? 1f - (t - skipStartedAt) / 0.35f
                   : t < FadeOutStart ? 1f
                   : 1f - (t - FadeOutStart) / (End - FadeOutStart);
        overlay.style.opacity = Mathf.Clamp01(fade);
        // Finish is guarded by the finished flag, so this call and the detach callback can both
        // reach it without doing the work twice.
        if (fade <= 0f) Finish();
    }

    static bool SkipPressed()
    {
        if (Keyboard.current != null && Keyboard.current.anyKey.wasPressedThisFrame) return true;
        return Mouse.current != null && Mouse.current.leftButton.wasPressedThisFrame;
    }

    /// <summary>
    /// The diagonal shine across the letters. Each band is its own small
    /// window, canted at a fixed angle, that clips a copy of the title as it
    /// sweeps from off the left edge to off the right.
    /// </summary>
    void UpdateShine(float t)
    {
        float w = wrapper.resolvedStyle.width, h = wrapper.resolvedStyle.height;
        if (float.IsNaN(w) || float.IsNaN(h) || w < 10f) return;

        // `ease-in-out`, and visible only while it runs.
        float raw = Mathf.InverseLerp(ShineStart, ShineEnd, t);
        float progress = Mathf.SmoothStep(0f, 1f, raw);
        float mid = h * 0.5f;
        foreach (var band in bands)
        {
            // The band stays hidden before ShineStart and after ShineEnd.
            band.Window.style.opacity = raw <= 0f || raw >= 1f ? 0f : 1f;
            if (raw <= 0f || raw >= 1f) continue;

            float barWidth = band.Fraction * w;
            // The band starts 1.4 bar widths off the left edge and ends the same distance past the
            // right, so it is fully out of view at both ends of the sweep.
            float stageLeft = Mathf.Lerp(-barWidth * 1.4f, w + barWidth * 1.4f, progress);
            band.Window.style.left = stageLeft;
            band.Window.style.top = -mid;
            band.Window.style.width = barWidth;
            // The window extends half the title height above and below, so the canted strip still
            // covers the full letter height.
            band.Window.style.height = h + mid * 2f;

            // These offsets cancel the window's own left offset and its top of -mid, so the copy
            // inside lines up with the base title.
            band.Stage.style.left = -stageLeft;
            band.Stage.style.top = mid;
            band.Stage.style.width = w;
            band.Stage.style.height = h;
            // The pivot is the window's centre, expressed in stage coordinates, so the
            // counter-rotation turns about the same point as the window and the letters stay
            // upright.
            band.Stage.style.transformOrigin = new TransformOrigin(
                new Length(stageLeft + barWidth * 0.5f, LengthUnit.Pixel),
                new Length(h * 0.5f, LengthUnit.Pixel));
        }
    }

    /// <summary>
    /// The neon grid drawn full screen: spokes from a point on the horizon out
    /// to the bottom edge, a bright horizon line, and horizontal bands that
    /// crawl toward the viewer and scroll endlessly.
    /// </summary>
    void DrawGrid(MeshGenerationContext ctx)
    {
        var p = ctx.painter2D;
        float w = gridLayer.contentRect.width, h = gridLayer.contentRect.height;
        if (w < 10f || h < 10f) return;

        // The vanishing point sits just below the middle.
        float vx = w * 0.5f, vy = h * 0.56f;
        float t = Time.unscaledTime - startTime;

        p.lineWidth = 1f;
        p.strokeColor = new Color(0.72f, 0.28f, 0.95f, 0.3f);
        const int spokes = 16;
        for (int i = -spokes; i <= spokes; i++)
        {
            p.BeginPath();
            p.MoveTo(new Vector2(vx, vy));
            // Spokes land 0.11 of the width apart at the bottom; the outer ones reach 1.76 widths
            // from centre, well past both edges.
            p.LineTo(new Vector2(vx + i * w * 0.11f, h));
            p.Stroke();
        }

        // Bands spread apart as they come forward, like a floor passing under
        // you, and they move toward the bottom of the screen.
        const int bands = 16;
        // The offset wraps within 0..1 and moves each band one slot per cycle, so the scroll loops
        // without a visible jump.
        float offset = (t * 0.35f) % 1f;
        for (int i = 0; i < bands; i++)
        {
            float u = (i + offset) / bands;
            // Squaring u spaces the bands further apart toward the bottom. With 16 bands and
            // offset 0, band 8 sits a quarter of the way from the horizon down.
            float y = vy + (h - vy) * u * u;
            p.strokeColor = new Color(0.72f, 0.28f, 0.95f, 0.1f + 0.3f * u);
            p.BeginPath();
            p.MoveTo(new Vector2(0f, y));
            p.LineTo(new Vector2(w, y));
            p.Stroke();
        }

        p.lineWidth = 2f;
        p.strokeColor = new Color(0.95f, 0.4f, 0.95f, 0.65f);
        p.BeginPath();
        p.MoveTo(new Vector2(0f, vy));
        p.LineTo(new Vector2(w, vy));
        p.Stroke();
    }

    // --- the Caterplexy ---

    void UpdateCat(float t, float dt)
    {
        if (catInstance == null || catCamera == null) return;
        // Sizes are scaled relative to a 720 px tall screen.
        float scale = height / 720f;

        // A small bob and rock while it walks.
        float bob = t * 11.0f;
        catInstance.transform.position = catHome + new Vector3(0f, Mathf.Abs(Mathf.Sin(bob)) * 0.05f, 0f);
        catInstance.transform.rotation = Quaternion.Euler(Mathf.Sin(bob) * 2.5f, 0f, 0f);

        // The image is two by one, like the render texture, and about a third
        // of the screen tall.
        catHeight = height * 0.34f;
        catWidth = catHeight * 2f;

        float frac = Mathf.InverseLerp(WalkStart, WalkEnd, t);
        // The walk starts with the feet 22% of the width off the left edge and ends 25% past the
        // right. Before WalkStart the model waits off screen.
        float footX = Mathf.Lerp(-0.22f * width, 1.25f * width, frac);
        // The feet walk along a line 0.8 of the way down the screen.
        float footY = height * 0.8f;

        catLeft = footX - catWidth * 0.5f;
        // Raise the image so the feet inside it land on that line.
        catTop = footY - (1f - catFeetViewY) * catHeight;
        catImage.style.left = catLeft;
        catImage.style.top = catTop;
        catImage.style.width = catWidth;
        catImage.style.height = catHeight;

        // Shots start only once the feet are 2% of the width in from the left edge, and stop at
        // FireUntil.
        if (t >= FireFrom && t <= FireUntil && footX > width * 0.02f)
        {
            if (t >= nextNeedleAt) { FireNeedle(scale); nextNeedleAt = t + UnityEngine.Random.Range(0.14f, 0.42f); }
            if (t >= nextMissileAt) { FireMissile(scale); nextMissileAt = t + UnityEngine.Random.Range(0.9f, 1.7f); }
        }
    }

    /// <summary>Where a marker on the Caterplexy lands on the overlay, by asking the splash camera what it sees there.</summary>
    Vector2 MuzzlePoint(Transform marker)
    {
        Vector3 vp = catCamera.WorldToViewportPoint((marker != null ? marker : catInstance.transform).position);
        // Viewport y grows upward and UI y grows downward, hence 1 - vp.y. Without a marker, the
        // model's own origin stands in.
        return new Vector2(catLeft + vp.x * catWidth, catTop + (1f - vp.y) * catHeight);
    }

    void FireNeedle(float scale)
    {
        Vector2 origin = MuzzlePoint(muzzle);
        if (origin.x > width - ShineAngle) return;
        var root = new VisualElement { pickingMode = PickingMode.Ignore };
        root.style.position = Position.Absolute;
        // This scale never falls below 0.6.
        float s = Mathf.Max(WalkStart, scale);
        Child(root, -44f * s, -1.5f * s, 44f * s, 3f * s, new Color(0.62f, 1f, 0.29f, 0.5f), 2f);
        Child(root, -12f * s, -12f * s, 24f * s, 24f * s, new Color(0.62f, 1f, 0.29f, 0.22f), 12f * s);
        Child(root, -5f * s, -5f * s, 10f * s, 10f * s, new Color(0.8f, 1f, 0.55f, 1f), 5f * s);
        shotsLayer.Add(root);
        shots.Add(new Shot { Root = root, X = origin.x, Y = origin.y, Speed = 950f * s, Accel = 0f });
        Place(shots[shots.Count - 1]);
    }

    void FireMissile(float scale)
    {
        Vector2 origin = MuzzlePoint(muzzleAir != null ? muzzleAir : muzzle);
        if (origin.x > width - ShineAngle) return;

        float s = Mathf.Max(WalkStart, scale);

        // The climb starts a little ahead of and above the launch point.
        Vector2 start = origin + new Vector2(UnityEngine.Random.Range(0.010f, 0.030f) * width, -UnityEngine.Random.Range(0.14f, 0.22f) * height);

        // The curve ends heading for a point past the top right corner, at most
        // 70 degrees off the horizon. Past its end the missile flies straight.
        Vector2 target = new Vector2(width + ShineAngle, -20f) - start;
        // y is negated because UI y points down. Steep targets are limited to ClimbAngle, so the
        // curve never ends more than 70 degrees off the horizon.
        float crest = Mathf.Min(ClimbAngle, Mathf.Atan2(-target.y, target.x) * Mathf.Rad2Deg);
        Vector2 climb = new Vector2(Mathf.Cos(crest * Mathf.Deg2Rad), -Mathf.Sin(crest * Mathf.Deg2Rad));
        Vector2 end = start + climb * (UnityEngine.Random.Range(0.14f, 0.20f) * width);

        shots.Add(new Shot
        {
            X = origin.x, Y = origin.y, Speed = 300f * s, Accel = 1500f * s, Missile = true,
            Trail = new List<Vector3>(),
            A = origin, B = start, C = end,
            Angle = Mathf.Atan2(start.y - origin.y, start.x - origin.x),
        });
    }

    static Vector2 Curve(Shot m, float t)
    {
        // Quadratic Bezier through A, B and C, with T running from 0 to 1.
        return (1f - t) * (1f - t) * m.A + 2f * (1f - t) * t * m.B + t * t * m.C;
    }

    static Vector2 CurveTangent(Shot m, float t)
    {
        // Derivative of the curve; its direction gives the missile's heading.
        return 2f * (1f - t) * (m.B - m.A) + 2f * t * (m.C - m.B);
    }

    static void Child(VisualElement parent, float x, float y, float w, float h, Color color, float radius)
    {
        var c = new VisualElement { pickingMode = PickingMode.Ignore };
        c.style.position = Position.Absolute;
        c.style.left = x; c.style.top = y;
        c.style.width = w; c.style.height = h;
        c.style.backgroundColor = color;
        c.style.borderTopLeftRadius = c.style.borderTopRightRadius =
        c.style.borderBottomLeftRadius = c.style.borderBottomRightRadius = radius;
        parent.Add(c);
    }

    static void Place(Shot s)
    {
        if (s.Root == null) return;
        s.Root.style.left = s.X;
        s.Root.style.top = s.Y;
    }

    void UpdateShots(float dt)
    {
        float scale = Mathf.Max(WalkStart, height / 720f);
        for (int i = shots.Count - 1; i >= 0; i--)
        {
            var s = shots[i];
            // Needles have no acceleration and keep 950 * s. Missiles speed up from 300 to a cap
            // of 1250 * scale px/s.
            s.Speed = Mathf.Min(s.Speed + s.Accel * dt, 1250f * scale);

            bool gone;
            if (s.Missile)
            {
                if (s.T < 1f)
                {
                    Vector2 tangent = CurveTangent(s, s.T);
                    // The step in T is the distance travelled divided by the tangent length, which
                    // approximates constant on-screen speed. The floor of 40 keeps a near-zero
                    // tangent from producing a huge jump, and T is clamped at 1 so the straight
                    // flight takes over.
                    s.T = Mathf.Min(1f, s.T + s.Speed * dt / Mathf.Max(40f, tangent.magnitude));
                    Vector2 point = Curve(s, s.T);
                    s.X = point.x;
                    s.Y = point.y;

                    tangent = CurveTangent(s, s.T);
                    // The heading is only taken from a non-degenerate tangent; otherwise the last
                    // angle is kept.
                    if (tangent.sqrMagnitude > 1f) s.Angle = Mathf.Atan2(tangent.y, tangent.x);
                }
                else
                {
                    s.X += Mathf.Cos(s.Angle) * s.Speed * dt;
                    s.Y += Mathf.Sin(s.Angle) * s.Speed * dt;
                }

                LayRibbon(s, dt, scale);
                // Judged by the tail, where the trail is anchored, so the
                // missile is only gone once its tail has left the screen.
                float nose = 42f * scale;
                float headX = s.X - Mathf.Cos(s.Angle) * nose;
                float headY = s.Y - Mathf.Sin(s.Angle) * nose;
                gone = headX > width + 10f || headY < -10f;
            }
            else
            {
                s.X += s.Speed * dt;
                Place(s);
                // Needles leave once fully 30 px past the right edge.
                gone = s.X > width + 30f;
            }

            if (gone)
            {
                // A needle ends in a puff at the screen's right edge.
                if (!s.Missile)
                    Puff(width - 6f, s.Y, 26f * scale, 96f * scale, 0.30f, new Color(0.7f, 1f, 0.4f), 0.7f);
                if (s.Root != null) s.Root.RemoveFromHierarchy();
                // A dead missile's trail keeps ageing and drawing until every point has expired.
                if (s.Trail != null) deadTrails.Add(s.Trail);
                shots.RemoveAt(i);
            }
        }

        for (int i = deadTrails.Count - 1; i >= 0; i--)
        {
            AgeTrail(deadTrails[i], dt);
            // A dead trail is dropped once all its points have aged out.
            if (deadTrails[i].Count == 0) deadTrails.RemoveAt(i);
        }

        for (int i = effects.Count - 1; i >= 0; i--)
        {
            var fx = effects[i];
            fx.Age += dt;
            // p runs from 0 to 1 over the effect's life. The puff grows from its start size to its
            // end size while its opacity falls to zero.
            float p = fx.Age / fx.Life;
            if (p >= 1f)
            {
                fx.Root.RemoveFromHierarchy();
                effects.RemoveAt(i);
                continue;
            }

            float size = Mathf.Lerp(fx.FromSize, fx.ToSize, p);
            fx.Root.style.left = fx.X - size * 0.5f;
            fx.Root.style.top = fx.Y - size * 0.5f;
            fx.Root.style.width = fx.Root.style.height = size;
            fx.Root.style.borderTopLeftRadius = fx.Root.style.borderTopRightRadius =
            fx.Root.style.borderBottomLeftRadius = fx.Root.style.borderBottomRightRadius = size * 0.5f;
            fx.Root.style.opacity = fx.Alpha * (1f - p);
        }
    }

    static void AgeTrail(List<Vector3> trail, float dt)
    {
        // z holds each point's age. Points are appended in order, so the oldest sit at the front
        // and expire from there.
        for (int i = 0; i < trail.Count; i++) trail[i] = new Vector3(trail[i].x, trail[i].y, trail[i].z + dt);
        while (trail.Count > 0 && trail[0].z >= RibbonLife) trail.RemoveAt(0);
    }

    static void LayRibbon(Shot shot, float dt, float s)
    {
        AgeTrail(shot.Trail, dt);

        // Anchored at the tail of the missile, so the vapour comes out of the
        // back of it.
        float nose = 42f * s;
        var anchor = new Vector3(shot.X - Mathf.Cos(shot.Angle) * nose, shot.Y - Mathf.Sin(shot.Angle) * nose, 0f);
        // A new point is added only after the tail has moved more than 3 px (9 is 3 squared),
        // which keeps the point count bounded.
        if (shot.Trail.Count == 0 || ((Vector2)anchor - (Vector2)shot.Trail[shot.Trail.Count - 1]).sqrMagnitude > 9f)
            shot.Trail.Add(anchor);
    }

    void DrawFx(MeshGenerationContext ctx)
    {
        var p = ctx.painter2D;
        // Nothing is drawn when there are no missiles or trails in flight. Needles are elements
        // and not painted here.
        if (shots.Count == 0 && deadTrails.Count == 0) return;
        p.lineCap = LineCap.Round;

        float scale = 140f * Mathf.Max(WalkStart, height / 720f);
        foreach (var trail in deadTrails) DrawRibbon(p, trail, 0.07f * scale);

        foreach (var s in shots)
            if (s.Missile)
            {
                DrawRibbon(p, s.Trail, 0.07f * scale);
                DrawMissile(p, s.X, s.Y, scale, s.Angle);
            }
    }

    static void DrawRibbon(Painter2D p, List<Vector3> pts, float baseWidth)
    {
        for (int i = 1; i < pts.Count; i++)
        {
            var a = pts[i - 1];
            var b = pts[i];
            // A segment's fade comes from the mean age of its two ends: 0 when fresh and 1 at
            // RibbonLife.
            float fade = Mathf.Clamp01((a.z + b.z) * 0.5f / RibbonLife);
            float width = baseWidth * (1f - fade);
            // Segments thinner than 0.6 px are skipped.
            if (width < 0.6f) continue;

            p.BeginPath();
            p.MoveTo(new Vector2(a.x, a.y));
            p.LineTo(new Vector2(b.x, b.y));
            p.lineWidth = width * 2.8f;
            p.strokeColor = new Color(GlowColor.r, GlowColor.g, GlowColor.b, 0.22f * (1f - fade));
            p.Stroke();

            p.BeginPath();
            p.MoveTo(new Vector2(a.x, a.y));
            p.LineTo(new Vector2(b.x, b.y));
            p.lineWidth = width;
            p.strokeColor = new Color(0.6f, 0.96f, 1f, 1f - fade);
            p.Stroke();
        }
    }

    /// <summary>
    /// A missile in vector form: a dark hull with a pointed nose and tail
    /// fins, glowing edge lines, and an engine glow at the back.
    /// </summary>
    static void DrawMissile(Painter2D p, float x, float y, float u, float angle)
    {
        float cos = Mathf.Cos(angle), sin = Mathf.Sin(angle);
        // Maps a point in missile-local coordinates, with x toward the nose, to the overlay by
        // rotating it by angle and moving it to (x, y).
        Vector2 R(float lx, float ly)
        {
            return new Vector2(x + lx * cos - ly * sin, y + lx * sin + ly * cos);
        }

        // Every dimension is a fraction of u, so the missile scales with the screen height.
        float tailX = -0.22f * u, noseX = 0.14f * u, tip = 0.27f * u;
        float barrel = 0.045f * u, fin = 0.11f * u, tailFin = -0.10f * u;

        p.fillColor = HullColor;
        p.BeginPath();
        p.MoveTo(R(tailX, -barrel)); p.LineTo(R(noseX, -barrel));
        p.LineTo(R(noseX, barrel)); p.LineTo(R(tailX, barrel));
        p.ClosePath();
        p.Fill();

        p.BeginPath();
        p.MoveTo(R(noseX, -barrel)); p.LineTo(R(tip, 0f)); p.LineTo(R(noseX, barrel));
        p.ClosePath();
        p.Fill();

        p.BeginPath();
        p.MoveTo(R(tailX, -fin)); p.LineTo(R(tailFin, -barrel));
        p.LineTo(R(tailFin, barrel)); p.LineTo(R(tailX, fin));
        p.ClosePath();
        p.Fill();

        // Glowing edge lines: a wide soft pass, then a thin bright one.
        float bar = 0.047f * u;
        p.lineCap = LineCap.Round;
        for (int layer = 0; layer < 2; layer++)
        {
            p.lineWidth = layer == 0 ? 0.075f * u : 0.024f * u;
            p.strokeColor = layer == 0
                ? new Color(GlowColor.r, GlowColor.g, GlowColor.b, 0.28f)
                : new Color(0.55f, 0.97f, 1f, 1f);

            for (int side = 0; side < 2; side++)
            {
                float s = side == 0 ? -1f : 1f;
                p.BeginPath();
                p.MoveTo(R(tailX, s * bar)); p.LineTo(R(noseX, s * bar)); p.LineTo(R(tip * 0.93f, s * bar * 0.12f));
                p.Stroke();
                p.BeginPath();
                p.MoveTo(R(tailX, s * (fin - 0.004f * u))); p.LineTo(R(tailFin, s * (barrel + 0.002f * u)));
                p.Stroke();
            }
        }

        p.fillColor = new Color(GlowColor.r, GlowColor.g, GlowColor.b, 0.30f);
        p.BeginPath();
        // The engine glow is a circle centred just behind the tail.
        p.Arc(R(tailX - 0.03f * u, 0f), 0.13f * u, Angle.Degrees(0f), Angle.Degrees(360f));
        p.ClosePath();
        p.Fill();

        p.fillColor = new Color(0.85f, 1f, 1f, 1f);
        p.BeginPath();
        // A bright exhaust strip runs from the tail out to -0.30 u.
        p.MoveTo(R(-0.30f * u, -0.034f * u)); p.LineTo(R(tailX, -0.034f * u));
        p.LineTo(R(tailX, 0.034f * u)); p.LineTo(R(-0.30f * u, 0.034f * u));
        p.ClosePath();
        p.Fill();
    }

    void Puff(float x, float y, float from, float to, float life, Color color, float alpha)
    {
        var el = new VisualElement { pickingMode = PickingMode.Ignore };
        el.style.position = Position.Absolute;
        el.style.backgroundColor = color;
        shotsLayer.Add(el);
        effects.Add(new Fx { Root = el, X = x, Y = y, FromSize = from, ToSize = to, Life = life, Alpha = alpha });
    }

    void Finish()
    {
        if (finished) return;
        finished = true;
        Active = false;
        // The scheduled update may not exist yet if the build failed early, hence the null check.
        tick?.Pause();
        AudioManager.StopSplash();
        DestroyCat();
        overlay.RemoveFromHierarchy();
    }
}
