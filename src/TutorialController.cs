/*
 * Runs a scripted lesson on top of a live match. It draws a HUD card and overlays, and it gates
 * the player's clicks and purchases until each step's outcome test passes. The constructor builds
 * the step list and every overlay element once. The host then calls Tick every frame, which
 * re-places the overlays, recomputes the step's spotlight rectangles, writes click permissions
 * into the static TutorialGate and polls the step's Done test. BeginStep snapshots counters from
 * the LockstepClient and the ECS world so each test compares against its own start, then applies
 * the step's gates and OnBegin. Running past the last step releases every gate and leaves an
 * ordinary match.
 */
using System;
using System.Collections.Generic;
using Unity.Collections;
using Unity.Entities;
using Unity.Mathematics;
using Unity.Transforms;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.UIElements;

// The interactive walkthrough. It runs inside an ordinary match and steers
// itself with step completion tests that watch for OUTCOMES, never for
// clicks: a command arrived, a currency moved, a wave ran, a unit was
// selected.
//
// UI: a dark card top-right with a step counter, title, body text, an
// optional task checklist and live status, then Let-time-pass / Skip / Quit
// controls. A step can light spots on screen; while it waits, clicks are
// locked to those spots.
public class TutorialController {
    /// <summary>
    /// Source of the tutorial-only counters and controls: sent-command counts, pings, chats, the
    /// relative tick, the pause flag and run-for requests. Step tests read it every frame, and
    /// BeginStep copies its counters into the *Base fields so tests can count from step start.
    /// </summary>
    private readonly LockstepClient client;
    /// <summary>
    /// The HUD element every overlay is added to. It is also the coordinate frame: overlay left and
    /// top values are computed relative to its worldBound, and its panel converts screen points to
    /// panel points.
    /// </summary>
    private readonly VisualElement root;
    /// <summary>
    /// Filled once by BuildSteps. stepIndex, econStep, tierStep and WatchStep are all positions in
    /// this list, so inserting, removing or reordering a step shifts what they point at.
    /// </summary>
    private readonly List<Step> steps = new List<Step>();
    /// <summary>
    /// Stays -1 until the first Tick after set-up calls BeginStep. While it lies outside the list,
    /// Tick returns before any step logic runs.
    /// </summary>
    private int stepIndex = -1;
    /// <summary>
    /// Unscaled time at which a completed step advances, or -1 while no completion is pending. Tick
    /// sets it one second after Done passes and Advance resets it, so the "Nice!" title stays up
    /// for that second.
    /// </summary>
    private float doneAt = -1f;

    private readonly TutorialSpotlight spotlight;
    private readonly VisualElement calloutBox;
    private VisualElement tasksBox;
    private Label tasksProgress;
    private readonly VisualElement bankSample;
    private readonly VisualElement zoomBox;
    private readonly VisualElement zoomLine;
    private readonly VisualElement symbolRow;
    private readonly VisualElement fakeEffects;
    private readonly VisualElement demoCard;
    /// <summary>
    /// Filled lazily by the Rig property. Once a controller is found it is reused, and every camera
    /// move goes through it.
    /// </summary>
    private RtsCameraController cameraRig;
    /// <summary>
    /// Wave-follow state for the watch step. followed is the unit the camera tracks, and following
    /// records that the first zoom-in glide has been issued so it happens once. BeginStep clears
    /// both at every step.
    /// </summary>
    private bool following;
    private Entity followed = Entity.Null;

    private readonly VisualElement card;
    private readonly VisualElement extrasBox;
    private readonly ScrollView bodyScroll; // only this part scrolls; heading and controls stay put
    private readonly Label stepLabel;
    private readonly Label titleLabel;
    private readonly Label bodyLabel;
    private readonly Label statusLabel;
    private readonly Label pausedLabel;
    private readonly Button waitButton;
    private readonly Button skipButton;
    /// <summary>
    /// Set when BeginStep runs past the last step. From then on Tick only fits the card and tracks
    /// the pointer.
    /// </summary>
    private bool finished;
    /// <summary>
    /// Flips on the first Tick after the client stops setting up. At that point the
    /// start-of-tutorial economy is read and the first step begins.
    /// </summary>
    private bool started;
    /// <summary>
    /// Per command type, the client's sent count when the current step began; Since subtracts it.
    /// The array has 32 slots, BeginStep fills types 0 to 31, and Since masks the type with &amp;
    /// 31 so any value indexes inside the array.
    /// </summary>
    private readonly int[] sentBase = new int[32];
    /// <summary>
    /// These and the fields up to tierBase are start-of-step snapshots taken in BeginStep: pings,
    /// chats, upgrade purchases, wave index, Bit Generators bought and highest tier. A step's test
    /// passes once the live value rises past its snapshot.
    /// </summary>
    private int pingBase;
    private int chatBase;
    private int buyBase;
    private int waveBase;
    private int econBase;
    private int tierBase;
    /// <summary>
    /// Taken once, when the tutorial starts, not when a step starts. The AlreadyDone tests compare
    /// against these values, so a purchase made before the economy steps came up is noticed.
    /// econAtStart stays -1 until then.
    /// </summary>
    private int tierAtStart;
    private int econAtStart = -1;
    /// <summary>
    /// True while the current step's AlreadyDone test passed when the step began. The step then
    /// shows its AlreadyTitle and AlreadyBody, hides tasks and status, locks clicks and never runs
    /// Done, so only Next moves on.
    /// </summary>
    private bool teasing;
    /// <summary>
    /// Indices of the Bit Generator and tier steps, found by title in the constructor. BeginStep
    /// blocks economy and tier purchases on every step before them. When a title is not found the
    /// index stays int.MaxValue, and the block then stays on for every step.
    /// </summary>
    private int econStep = int.MaxValue;
    private int tierStep = int.MaxValue;
    /// <summary>
    /// The team A objective entity when the step began. The final step finishes when ReadObjective
    /// returns a different entity.
    /// </summary>
    private Entity objectiveBase;
    private const string RiotTrooper = "Riot Trooper";
    // Index of the wave-watching step, where the camera follows the new wave.
    private const int WatchStep = 10;
    // Placements the build step asks for.
    private const int PlaceTarget = 3;
    /// <summary>
    /// MinimapController.ClickJumps at step begin. The minimap step passes on the first jump after
    /// it.
    /// </summary>
    private int minimapBase;
    private const string CloakExample = "Sniper";
    private const string RevealExample = "M.C.L.A.V.";
    /// <summary>
    /// The next three queries are created together, the first time MakeQueries finds a world, and
    /// are kept for the controller's lifetime; queriesMade records that they exist.
    /// </summary>
    private EntityQuery waveQuery;
    private EntityQuery economyQuery;
    private EntityQuery objectiveQuery;
    private bool queriesMade;

    public TutorialController(VisualElement hudRoot, LockstepClient client) {
        this.client = client;
        root = hudRoot;
        // Limits left over in the static gate are cleared first. Steps are built before the two
        // index lookups, because those lookups search the built list by title.
        TutorialGate.ClearLimits();
        BuildSteps();
        // FindIndex returns -1 when no step has the title. The checks below turn that into
        // int.MaxValue, so the "index < econStep" and "index < tierStep" tests in BeginStep keep
        // those purchases blocked.
        econStep = steps.FindIndex(x => x.Title == "Buy a Bit Generator");
        tierStep = steps.FindIndex(x => x.Title == "Unlock a tier");
        if (econStep < 0) {
            econStep = int.MaxValue;
        }
        if (tierStep < 0) {
            tierStep = int.MaxValue;
        }

        // Overlays are added to hudRoot in draw order, and later children draw over earlier ones.
        // The spotlight therefore lies over the demo card and the fake effects box, and the card,
        // added last, sits above everything.
        demoCard = TutorialDemoCard.Create();
        hudRoot.Add(demoCard);
        fakeEffects = TutorialFakeUnit.CreateEffects(true);
        hudRoot.Add(fakeEffects);
        spotlight = new TutorialSpotlight();
        hudRoot.Add(spotlight);

        // Floating explanation for one part of the demo card. BeginStep fills it only for demo
        // steps that have CalloutMarkup, and PlaceCallout moves it every frame. PickingMode.Ignore
        // lets clicks pass through it.
        calloutBox = new VisualElement { pickingMode = PickingMode.Ignore };
        calloutBox.style.position = Position.Absolute;
        calloutBox.style.width = StyleKeyword.Auto;
        calloutBox.style.minWidth = 230f;
        calloutBox.style.maxWidth = 380f;
        calloutBox.style.paddingLeft = calloutBox.style.paddingRight = 10f;
        calloutBox.style.paddingTop = calloutBox.style.paddingBottom = 8f;
        calloutBox.style.backgroundColor = new Color(0.04f, 0.08f, 0.13f, 0.97f);
        calloutBox.style.borderBottomWidth = calloutBox.style.borderLeftWidth = calloutBox.style.borderRightWidth = calloutBox.style.borderTopWidth = 2f;
        calloutBox.style.borderBottomColor = calloutBox.style.borderLeftColor = calloutBox.style.borderRightColor = calloutBox.style.borderTopColor = new Color(1f, 0.84f, 0.5f);
        calloutBox.style.borderBottomLeftRadius = calloutBox.style.borderBottomRightRadius = calloutBox.style.borderTopLeftRadius = calloutBox.style.borderTopRightRadius = 8f;
        calloutBox.style.display = DisplayStyle.None;
        hudRoot.Add(calloutBox);

        // Sample Bit Bank card, scaled 1.7 about its top centre. BankSampleRect multiplies by the
        // same 1.7 to compute the lit box, so the two numbers must stay equal.
        bankSample = ZoneBankLabels.CreateSample(22, true);
        bankSample.style.transformOrigin = new TransformOrigin(Length.Percent(50f), 0f);
        bankSample.style.scale = new Scale(new Vector3(1.7f, 1.7f, 1f));
        hudRoot.Add(bankSample);

        // Transparent layer stretched over the whole HUD. Its generateVisualContent draws the
        // Bezier lines, and UpdateZoomLines asks it to repaint every frame while it is displayed.
        zoomLine = new VisualElement { pickingMode = PickingMode.Ignore };
        zoomLine.style.position = Position.Absolute;
        zoomLine.style.left = zoomLine.style.top = zoomLine.style.right = zoomLine.style.bottom = 0f;
        zoomLine.style.display = DisplayStyle.None;
        zoomLine.generateVisualContent += DrawZoomLines;
        hudRoot.Add(zoomLine);

        // Magnified unit-button copies for the zoom step. BuildZoomBox refills it each time such a
        // step begins.
        zoomBox = new VisualElement { pickingMode = PickingMode.Ignore };
        zoomBox.style.position = Position.Absolute;
        zoomBox.style.left = 300f;
        zoomBox.style.top = 120f;
        zoomBox.style.paddingLeft = zoomBox.style.paddingRight = zoomBox.style.paddingTop = zoomBox.style.paddingBottom = 10f;
        zoomBox.style.backgroundColor = new Color(0.04f, 0.08f, 0.13f, 0.97f);
        zoomBox.style.borderBottomWidth = zoomBox.style.borderLeftWidth = zoomBox.style.borderRightWidth = zoomBox.style.borderTopWidth = 2f;
        zoomBox.style.borderBottomColor = zoomBox.style.borderLeftColor = zoomBox.style.borderRightColor = zoomBox.style.borderTopColor = new Color(0.35f, 0.72f, 1f);
        zoomBox.style.borderBottomLeftRadius = zoomBox.style.borderBottomRightRadius = zoomBox.style.borderTopLeftRadius = zoomBox.style.borderTopRightRadius = 10f;
        zoomBox.style.display = DisplayStyle.None;
        hudRoot.Add(zoomBox);

        // Row of effect symbols that PlaceSymbolRow keeps over the focused unit's head. BeginStep
        // refills it for UnitSymbols steps.
        symbolRow = new VisualElement { pickingMode = PickingMode.Ignore };
        symbolRow.style.position = Position.Absolute;
        symbolRow.style.flexDirection = FlexDirection.Row;
        symbolRow.style.alignItems = Align.Center;
        symbolRow.style.paddingLeft = symbolRow.style.paddingRight = 6f;
        symbolRow.style.paddingTop = symbolRow.style.paddingBottom = 4f;
        symbolRow.style.backgroundColor = new Color(0.04f, 0.08f, 0.13f, 0.9f);
        symbolRow.style.borderBottomLeftRadius = symbolRow.style.borderBottomRightRadius = symbolRow.style.borderTopLeftRadius = symbolRow.style.borderTopRightRadius = 8f;
        symbolRow.style.display = DisplayStyle.None;
        hudRoot.Add(symbolRow);

        // Only the card uses PickingMode.Position, so it takes clicks while the other overlays let
        // them through. UpdatePointerOverCard reports to the gate when the pointer is over it.
        card = new VisualElement { pickingMode = PickingMode.Position };
        card.style.position = Position.Absolute;
        card.style.right = 16f;
        card.style.top = 70f;
        card.style.width = 340f;
        card.style.paddingLeft = card.style.paddingRight = 14f;
        card.style.paddingTop = card.style.paddingBottom = 12f;
        card.style.backgroundColor = new Color(0.04f, 0.08f, 0.13f, 0.96f);
        card.style.borderBottomWidth = card.style.borderLeftWidth = card.style.borderRightWidth = card.style.borderTopWidth = 2f;
        card.style.borderBottomColor = card.style.borderLeftColor = card.style.borderRightColor = card.style.borderTopColor = new Color(0.35f, 0.72f, 1f);
        card.style.borderBottomLeftRadius = card.style.borderBottomRightRadius = card.style.borderTopLeftRadius = card.style.borderTopRightRadius = 10f;

        stepLabel = MakeLabel(12, new Color(0.55f, 0.75f, 0.95f), 4);
        titleLabel = MakeLabel(18, Color.white, 6);
        bodyLabel = MakeLabel(14, new Color(0.85f, 0.90f, 0.95f), 8);
        bodyLabel.style.whiteSpace = WhiteSpace.Normal;
        statusLabel = MakeLabel(13, new Color(1f, 0.85f, 0.45f), 8);
        pausedLabel = MakeLabel(12, new Color(0.6f, 0.7f, 0.8f), 8);
        extrasBox = new VisualElement { pickingMode = PickingMode.Ignore };
        extrasBox.style.marginBottom = 4f;
        // When FitCard caps the card's height, only this scroll view can shrink (flexShrink 1).
        // The step label, the title and the button row have flexShrink 0 and keep their size.
        bodyScroll = new ScrollView(ScrollViewMode.Vertical);
        bodyScroll.horizontalScrollerVisibility = ScrollerVisibility.Hidden;
        bodyScroll.style.flexShrink = 1f;
        tasksProgress = MakeLabel(12, new Color(0.61f, 0.89f, 0.70f), 4);
        tasksProgress.style.display = DisplayStyle.None;
        // Wrapping row of task chips. BuildTasks fills it and UpdateTasks recolours it; it is
        // hidden when a step has no tasks.
        tasksBox = new VisualElement { pickingMode = PickingMode.Ignore };
        tasksBox.style.flexDirection = FlexDirection.Row;
        tasksBox.style.flexWrap = Wrap.Wrap;
        tasksBox.style.marginBottom = 6f;
        tasksBox.style.display = DisplayStyle.None;
        bodyScroll.Add(bodyLabel);
        bodyScroll.Add(extrasBox);
        bodyScroll.Add(tasksProgress);
        bodyScroll.Add(tasksBox);
        bodyScroll.Add(statusLabel);
        bodyScroll.Add(pausedLabel);
        stepLabel.style.flexShrink = 0f;
        titleLabel.style.flexShrink = 0f;
        card.Add(stepLabel);
        card.Add(titleLabel);
        card.Add(bodyScroll);

        var buttons = new VisualElement();
        buttons.style.flexDirection = FlexDirection.Row;
        buttons.style.flexWrap = Wrap.Wrap;
        buttons.style.flexShrink = 0f;
        // Asks the client to run 600 ticks. The button shows only on OfferWait steps that are not
        // already done. The skip button calls Advance, which starts the next visible step without
        // checking Done; on info steps it is relabelled Next.
        waitButton = MakeButton("Let time pass (10 s)", () => client.TutorialRunFor(600));
        skipButton = MakeButton("Skip step", Advance);
        Button quitButton = MakeButton("Quit tutorial", () => MatchSession.ReturnToMenu());
        buttons.Add(waitButton);
        buttons.Add(skipButton);
        buttons.Add(quitButton);
        card.Add(buttons);
        hudRoot.Add(card);
    }

    /// <summary>
    /// Labels ignore picking so they never take clicks meant for the card's buttons. whiteSpace
    /// Normal lets long text wrap inside the 340-wide card.
    /// </summary>
    private static Label MakeLabel(int size, Color color, int bottom) {
        var l = new Label { pickingMode = PickingMode.Ignore };
        l.style.fontSize = size;
        l.style.color = color;
        l.style.marginBottom = bottom;
        l.style.whiteSpace = WhiteSpace.Normal;
        return l;
    }

    private static Button MakeButton(string text, Action click) {
        var b = new Button(click) { text = text };
        b.style.marginRight = 6f;
        b.style.marginTop = 2f;
        b.style.fontSize = 12f;
        return b;
    }

    /// <summary>
    /// Short builder for checklist entries. Each Done function is polled by UpdateTasks every frame
    /// until it first returns true.
    /// </summary>
    private static TaskItem T(string label, Func<bool> done) {
        return new TaskItem { Label = label, Done = done };
    }

    /// <summary>
    /// The bare key label, without the brackets that Key adds; used in task chip text.
    /// </summary>
    private static string KeyName(GameAction action) {
        return KeyBindings.Label(KeyBindings.Get(action));
    }

    // The plan, in order. A step completes when its test passes; tests read
    // sim outcomes only.
    private void BuildSteps() {
        // Bracketed chat key for the chat step's body. Like every Body string here, it is read
        // once, when the steps are built.
        string ch = "[" + KeyBindings.Label(KeyBindings.Get(GameAction.Chat)) + "]";
        // An info step whose Done never passes, so only the Next button leaves it. Friendly makes
        // the title large, bold and green.
        steps.Add(new Step {
            Title = "Welcome!",
            Friendly = true,
            Body = "<size=20><b><color=#5FE27F>Everything is fine.</color></b></size>\n" +
                "Welcome to CYBERSTRIKE.\n" +
                "You and your team build armies. Your units do not take orders: you place them on your build area, and they march out in waves to fight in the middle of the battlefield. Spend your bits on better units, upgrades and more income, and win by destroying the enemy's mini-base, then their main base.\n" +
                "This tutorial walks you through your first game, one step at a time. It expects your keys to be as the game shipped them (nothing rebound), so if you have changed any in Settings, change them back for now.\n" +
                "Click Next to begin.",
            Info = true,
            Done = () => false,
        });
        // ShowIf hides both race steps once TutorialRelTick is 0 or more, which the Lock in step
        // treats as the match having started; BeginStep skips hidden steps. Done also accepts a
        // started match, so the step cannot hang. OnlyRace 0 limits the choice to the first race,
        // and RaceStatus reads race 0 as the Earthlings.
        steps.Add(new Step {
            Title = "Pick the Earthlings",
            ShowIf = () => client.TutorialRelTick < 0,
            Body =
                "Every race fights differently. The Earthlings are the plain, all-round one, and the examples in this tutorial use them, so the other races are switched off for now.\n" +
                "Click the lit-up Earthlings card.",
            Done = () => EarthlingsCardSelected() || client.TutorialRelTick >= 0,
            Status = () => EarthlingsCardSelected() ? "Earthlings selected." : "Click the lit-up Earthlings card.",
            OnBegin = () => TutorialGate.OnlyRace = 0,
            Spotlight = () => Lit(FirstChildRect("RaceCards")),
        });
        // Passes when the relative tick reaches 0. RaceStatus reports whether a race is locked and
        // whether it is race 0, and the spotlight lights the lock-in button.
        steps.Add(new Step {
            Title = "Lock in",
            ShowIf = () => client.TutorialRelTick < 0,
            Body = "Now press the lit-up Lock In button to confirm your pick. The match starts a few seconds after both sides have locked in.",
            Done = () => client.TutorialRelTick >= 0,
            Status = RaceStatus,
            OnBegin = () => TutorialGate.OnlyRace = 0,
            Spotlight = () => Lit(UiRect("RaceLockInButton")),
        });
        // NoClicks locks every click and passes no lit rectangles, so only keys and the wheel work
        // here. keysSeen is cleared at every step begin, so each key must be pressed during this
        // step. The chips and Done read the same set, so all six chips tick exactly when Done
        // passes.
        steps.Add(new Step {
            Title = "Move and zoom the camera",
            Tasks = () => new[] {
                T(KeyName(GameAction.CameraUp) + " up", () => keysSeen.Contains(GameAction.CameraUp)),
                T(KeyName(GameAction.CameraLeft) + " left", () => keysSeen.Contains(GameAction.CameraLeft)),
                T(KeyName(GameAction.CameraDown) + " down", () => keysSeen.Contains(GameAction.CameraDown)),
                T(KeyName(GameAction.CameraRight) + " right", () => keysSeen.Contains(GameAction.CameraRight)),
                T("Zoom in", () => keysSeen.Contains(GameAction.ZoomIn)),
                T("Zoom out", () => keysSeen.Contains(GameAction.ZoomOut)),
            },
            NoClicks = true,
            Body =
                "You are looking at your side of the battlefield. The camera keys are the W, A, S and D keys on your keyboard. Press each one to look around:\n" +
                "W moves up, A moves left, S moves down, D moves right.\n" +
                "Then zoom in and out: scroll the mouse wheel up to zoom in and down to zoom out, or use " + Key(GameAction.ZoomIn) + " to zoom in and " + Key(GameAction.ZoomOut) + " to zoom out.",
            Done = () => KeysSeen(GameAction.CameraUp, GameAction.CameraLeft, GameAction.CameraDown, GameAction.CameraRight, GameAction.ZoomIn, GameAction.ZoomOut),
        });
        // Same pattern as the camera step: both rotate actions must show up in keysSeen during
        // this step.
        steps.Add(new Step {
            Title = "Rotate the camera",
            Tasks = () => new[] {
                T(KeyName(GameAction.RotateLeft) + " rotate left", () => keysSeen.Contains(GameAction.RotateLeft)),
                T(KeyName(GameAction.RotateRight) + " rotate right", () => keysSeen.Contains(GameAction.RotateRight)),
            },
            NoClicks = true,
            Body = "You can turn the camera to look from another side. Press " + Key(GameAction.RotateLeft) + " to rotate it one way and " + Key(GameAction.RotateRight) + " to rotate it the other.",
            Done = () => KeysSeen(GameAction.RotateLeft, GameAction.RotateRight),
        });
        // ClickJumps counts camera jumps from minimap clicks. It is compared with the value at
        // step begin, so one new jump passes the step.
        steps.Add(new Step {
            Title = "The minimap",
            Body = "The minimap in the bottom left corner shows the whole battlefield. Click anywhere on it and the camera snaps to that spot.",
            Done = () => MinimapController.ClickJumps > minimapBase,
            Status = () => "Click the lit-up minimap.",
            Spotlight = () => Lit(UiRect("MinimapPanel")),
        });
        // OnBegin glides the camera toward the objective at zoom 1.4, away from the build area, so
        // pressing the recenter key shows a visible jump back.
        steps.Add(new Step {
            Title = "Back to your build area",
            Tasks = () => new[] { T("Press " + KeyName(GameAction.RecenterBase) + " to go back", () => keysSeen.Contains(GameAction.RecenterBase)) },
            NoClicks = true,
            Body = "Lost? Press " + Key(GameAction.RecenterBase) + " and the camera snaps straight back to your build area. You will use this all the time.\nWe have moved the camera away so you can see it work.",
            Done = () => KeysSeen(GameAction.RecenterBase),
            OnBegin = () => GlideToObjective(1.4f),
        });
        // The first chip also ticks when the unit is already in hand, since the Tier 1 list may
        // have closed by then. Done needs only the unit in hand.
        steps.Add(new Step {
            Title = "Pick a unit",
            Tasks = () => new[] {
                T("Click Tier\u00A01", () => TutorialGate.MenuState == 1 || TutorialGate.UnitInHand == RiotTrooper),
                T("Click " + RiotTrooper, () => TutorialGate.UnitInHand == RiotTrooper),
            },
            Body = "Everything you place is chosen from the Command Panel in the lower right.\n1. Click Tier 1.\n2. Click the " + RiotTrooper + ". The other units are switched off for now.\nNothing is placed yet: this just puts the " + RiotTrooper + " in your hand.",
            Done = () => TutorialGate.UnitInHand == RiotTrooper,
            Status = PickStatus,
            OnBegin = () => {
                // BeginStep calls ClearLimits before OnBegin, so these limits hold for this step
                // only; each step that needs them sets them again.
                TutorialGate.OnlyTier = 1;
                TutorialGate.OnlyUnit = RiotTrooper;
                CentreOnZone(Zone.Build);
                StartFit(Zone.Build);
            },
            Spotlight = PickSpotlight,
        });
        // Chips and Done count PlaceMarker commands sent since step begin, so earlier placements
        // do not count. Done needs PlaceTarget (3). AllowPlace keeps placing possible while the
        // spotlight locks other clicks.
        steps.Add(new Step {
            Title = "Build here",
            Tasks = () => new[] {
                T("Unit 1", () => Since(CommandType.PlaceMarker) >= 1),
                T("Unit 2", () => Since(CommandType.PlaceMarker) >= 2),
                T("Unit 3", () => Since(CommandType.PlaceMarker) >= 3),
            },
            AllowPlace = true,
            Body =
                "Now this is your build area, colored for your team. The arrow under it marks the front: the edge that faces the enemy.\n" +
                "Click a square in the lit-up area, the bottom third of the grid, to place your " + RiotTrooper + ". Place three. Hold Shift while you click to keep the " + RiotTrooper + " in hand, so you do not have to pick it again each time.\n" +
                "Your placed units appear at the front each wave in the same formation you built: a unit placed to the left of another on your grid spawns to the left of it.",
            Done = () => Since(CommandType.PlaceMarker) >= PlaceTarget,
            Status = PlaceStatus,
            OnBegin = () => {
                // PlaceBudget caps placements at PlaceTarget, and PlaceBottomThird matches the
                // area BottomThirdRect lights.
                TutorialGate.OnlyTier = 1;
                TutorialGate.OnlyUnit = RiotTrooper;
                TutorialGate.PlaceBudget = PlaceTarget;
                TutorialGate.PlaceBottomThird = true;
                CentreOnZone(Zone.Build);
                StartFit(Zone.Build);
            },
            Spotlight = BuildSpotlight,
        });
        // ShowIf skips this step unless the unit is still in hand. Status returns null once it is
        // dropped, and Tick shows that as an empty line.
        steps.Add(new Step {
            Title = "Put the unit away",
            NoClicks = true,
            Body =
                "You still have the " + RiotTrooper + " in your hand, so every click on your build area would place another one.\n" +
                "Press [Esc] to drop it from your hand.",
            ShowIf = () => TutorialGate.UnitInHand == RiotTrooper,
            Done = () => TutorialGate.UnitInHand != RiotTrooper,
            Status = () => TutorialGate.UnitInHand == RiotTrooper ? "Press [Esc] to put the " + RiotTrooper + " away." : null,
            OnBegin = () => {
                TutorialGate.OnlyTier = 1;
                TutorialGate.OnlyUnit = RiotTrooper;
            },
        });
        // This step sits at index 10, the value of WatchStep, where Tick makes the camera follow
        // the new wave. RunsTime lets the match run. Once ClashDone records the spawn,
        // waveSpawnedAt is 0 or more and Lit() with no arguments returns null, which clears the
        // spotlight.
        steps.Add(new Step {
            Title = "Watch them spawn and clash",
            NoClicks = true,
            RunsTime = true,
            Body =
                "Your placed units spawn in the shared spawn area every 15 seconds. The YOUR SPAWN counter at the top of the screen counts down to your next spawn, and the bar under it fills toward the next wave. Then they march to the middle and clash.\n" +
                "In 2v2 and 3v3 games the players on a team take turns: each wave's spawn goes to the next player in rotation.\n" +
                "Watch.",
            Done = ClashDone,
            Status = WaveStatus,
            OnBegin = () => {
                // Centres first at the current zoom, then StartFit adjusts the zoom over the next
                // five seconds.
                CentreOnZone(Zone.Spawn);
                StartFit(Zone.Spawn);
            },
            Spotlight = () => waveSpawnedAt >= 0
                ? Lit()
                : Lit(ZoneScreenRect(Zone.Spawn, false), UiClassRect("status-timer")),
        });
        // FocusOnOwnUnit picks the newest own unit when the step begins and glides to it. The
        // spotlight follows that unit every frame, and Done passes once any battle unit is
        // selected.
        steps.Add(new Step {
            Title = "Look at a unit",
            Body =
                "The armies have met. The match is paused while you look around.\n" +
                "Click the lit-up unit to select it. It might be hidden behind your base: you can still click it there and it will select.\n" +
                "Next we read its card, part by part.",
            OnBegin = FocusOnOwnUnit,
            Done = () => TutorialGate.SelectedBattleUnits > 0,
            Spotlight = () => Lit(FocusedUnitRect()),
        });
        // Info step: Done never passes, and the spotlight walks the player from Tier 1 to the unit
        // button while HoverCardStatus reports progress.
        steps.Add(new Step {
            Title = "Hover for a unit's card",
            Info = true,
            Done = () => false,
            Body =
                "Every unit has a card. To see one, hover over (do not click) a unit button in the Command Panel, the panel in the bottom right that you used to pick your units, with Tier 1, 2 and 3 in it.\n" +
                "Hover over the lit-up Riot Trooper and watch the card pop up next to the Command Panel.\n" +
                "Take a look. We will go over it piece by piece in the next step. Click Next when you are ready.",
            OnBegin = () => {
                TutorialGate.OnlyTier = 1;
                TutorialGate.OnlyUnit = RiotTrooper;
            },
            Spotlight = HoverCardSpotlight,
            Status = HoverCardStatus,
        });
        // Demo shows the sample card. DemoLit returns null until the card parts are laid out, so
        // the spotlight appears a frame or more after the step starts.
        steps.Add(new Step {
            Title = "Unit cards: the whole card",
            Info = true,
            Done = () => false,
            Body =
                "That was the Riot Trooper's card. The one lit up on the left is the same kind of card, but it belongs to a made-up unit, Grumples, built to have a bit of everything. A card holds everything about its unit.\n" +
                "We go through it one part at a time, then line by line.\n" +
                "See the Encyclopedia for more.",
            Demo = true,
            Spotlight = () => DemoLit(TutorialDemoCard.Part.Whole),
        });
        steps.Add(new Step {
            Title = "The top of the card",
            Info = true,
            Done = () => false,
            Demo = true,
            Body =
                "Name on the left, cost in bits on the right. The line under it gives the race and tier. The small symbols at the right end of that line are the unit's special features.\n" +
                "These are sample symbols; there are more to learn.\n" +
                "See the Encyclopedia for more.",
            Spotlight = () => DemoLit(TutorialDemoCard.Part.Header, TutorialDemoCard.Part.TypeLine),
            Extras = BuildHeaderRows,
        });
        steps.Add(new Step {
            Title = "Health and shields",
            Info = true,
            Done = () => false,
            Demo = true,
            Body =
                "The first line. The heart is health, the blue shield is shields, and shields soak damage first. Read each one left to right: the number, how fast it regenerates, then the wait.\n" +
                "Every hit on the unit starts that wait again.\n" +
                "See the Encyclopedia for more.",
            Spotlight = () => DemoLit(TutorialDemoCard.Part.Health),
            Extras = BuildHealthRows,
        });
        steps.Add(new Step {
            Title = "Armor, speed and tags",
            Info = true,
            Done = () => false,
            Demo = true,
            Body =
                "The next line. Armor takes a flat amount off every hit the unit receives: armor 2 takes 2 off each hit. Burning, poison and derez ignore armor. The boot is move speed: the bigger the number, the faster it walks.\n" +
                "Tags say what the unit is (Light, Heavy, Biological, Mechanical, Melee, Ranged...). Some weapons do bonus damage against a tag.\n" +
                "See the Encyclopedia for more.",
            Spotlight = () => DemoLit(TutorialDemoCard.Part.ArmorSpeed, TutorialDemoCard.Part.Tags, TutorialDemoCard.Part.AttackBonus),
            Extras = BuildArmorRows,
        });
        // BeginStep builds the callout from CalloutMarkup and CalloutText because this step has
        // Demo set, and PlaceCallout keeps it level with AttackRow. The worked numbers: 2 hits of
        // 5 each second give 10; adding the +4 bonus to each hit gives (5 + 4) x 2 = 18.
        steps.Add(new Step {
            Title = "The attack table",
            Info = true,
            Done = () => false,
            Demo = true,
            Body =
                "Each row is one weapon. The green target is a ground attack, the lavender target an air attack.\n" +
                "An ATTACK is one go of the weapon, and it comes round every so often. Some weapons land more than one HIT in each attack, like a double shot. Every hit does the full damage.\n" +
                "The ground weapon here: each attack lands 2 hits of 5, which is 10, and it attacks once every 1 second, so 10 a second. DPS is the BEST case, so it adds the +4 Light bonus to every hit: (5 + 4) x 2 = 18 a second. Amber means a bonus is in the number.\n" +
                "See the Encyclopedia for more.",
            CalloutPart = TutorialDemoCard.Part.AttackRow,
            CalloutMarkup = "5{dm} x 2{hi} every 1{sw} = 10{dps}/s",
            CalloutText = "With the +4 Light bonus: (5 + 4) x 2 = 18 a second. That is the amber DPS on the card.",
            Spotlight = () => DemoLit(TutorialDemoCard.Part.AttackTable),
            Extras = BuildAttackRows,
        });
        steps.Add(new Step {
            Title = "How an attack flies",
            Info = true,
            Done = () => false,
            Demo = true,
            Body =
                "Under each weapon is its attack flow: a row of chips you read left to right, like a sentence, joined by arrows.\n" +
                "Green: how the shot TRAVELS. Blue: WHAT IT HITS when it lands. Red (only some weapons): what happens to the unit AFTER, for example it dies when it attacks.\n" +
                "This flame lance travels lobbed (it arcs over things and lands where it was aimed) and hits as a splash of radius 2: everything inside a circle.\n" +
                "Falloff belongs to splashes only: how the damage changes from the centre to the edge. This one fades toward the edge. The three kinds are listed below.\n" +
                "The amber chip under the flow is bonus damage against a tag.\n" +
                "These are sample chips; there is more to learn in the Encyclopedia.",
            Spotlight = () => DemoLit(TutorialDemoCard.Part.AttackFlow, TutorialDemoCard.Part.AttackBonus),
            Extras = BuildFlowRows,
        });
        steps.Add(new Step {
            Title = "What a hit applies",
            Info = true,
            Done = () => false,
            Demo = true,
            Body =
                "Right under a weapon, a tagged line shows what its hits do on top of the damage. Grumples' flame lance burns: 0.5 a second for 3 seconds, and every hit adds more, so it stacks.\n" +
                "The three symbols below are the damage-over-time effects. Reminder: all three ignore armor.\n" +
                "Burning is the general one: it does equal damage to health and shields. Poison and derez each favor one of them.\n" +
                "See the Encyclopedia for more.",
            Spotlight = () => DemoLit(TutorialDemoCard.Part.AttackRow, TutorialDemoCard.Part.HitLine),
            Extras = BuildHitRows,
        });
        steps.Add(new Step {
            Title = "Aura and ability",
            Info = true,
            Done = () => false,
            Demo = true,
            Body =
                "The Special area at the bottom lists any special abilities the unit always has. The AURA line: allies within 3 get +0.5 armor while they stay near Grumples. The ABILITY line: it can dig in, rooted with +3 armor for 5 seconds, then 12 seconds to recharge.\n" +
                "The cloak and detector lines carry their own symbols, the same ones as at the top of the card.\n" +
                "See the Encyclopedia for more.",
            Spotlight = () => DemoLit(TutorialDemoCard.Part.Aura, TutorialDemoCard.Part.Ability),
            Extras = BuildAuraRows,
        });
        // NoMarkerSelect keeps clicks on the player's own build grid from selecting, so the lesson
        // stays on battlefield units. BattleUnitsLit lights up to eight on-screen units.
        steps.Add(new Step {
            Title = "The selected unit card",
            Info = true,
            OnBegin = () => {
                FocusOnOwnUnit();
                TutorialGate.NoMarkerSelect = true;
            },
            Done = () => false,
            Body =
                "The selected unit card sits at the bottom middle of the screen. It is the same card as the preview, but live: the numbers are the unit's real ones right now, with its upgrades and any effects on it.\n" +
                "Now click any other unit on the play field to read its card. The units you can click are lit up. If you cannot see any, use W, A, S and D, or click the minimap, to find some.\n" +
                "See the Encyclopedia for more.",
            Spotlight = BattleUnitsLit,
            Status = LiveCardStatus,
        });
        // LiveStatsAndAttackLit lights two boxes, the bar rows and the attack table, and falls
        // back to the whole selection panel when neither can be found.
        steps.Add(new Step {
            Title = "Bars and rows, live",
            Info = true,
            Done = () => false,
            Body =
                "<b><color=#FFD84A>This panel is different from the card in the last steps.</color></b> That one was general knowledge about a kind of unit. This one is only for the unit you selected, and its values change in real time as the fight goes on.\n" +
                "The left lit area is the health row (red bar) and the shield row (blue bar). The first number is the unit's current amount and the second is its maximum. In the brackets: what upgrades and effects add (green for a bonus, red for a penalty), then the unit's own base. After them comes regeneration and its wait.\n" +
                "The right lit area is the attack table, explained below the examples.\n" +
                "See the Encyclopedia for more.",
            Spotlight = LiveStatsAndAttackLit,
            Status = LiveCardStatus,
            Extras = BuildLiveReadRows,
        });
        steps.Add(new Step {
            Title = "The effects box",
            Info = true,
            Done = () => false,
            Body =
                "Look at the lit-up box to the right of the unit's card: that is the effects box. It is always there, even when nothing is on the unit.\n" +
                "It lists every effect on the selected unit right now. Press Next and we will put an example over it.\n" +
                "See the Encyclopedia for more.",
            Spotlight = () => LiveLit("unit-effects"),
            Status = LiveCardStatus,
        });
        // FakeEffects shows the sample box, and PlaceFakeEffects lays it exactly over the real
        // effects box each frame.
        steps.Add(new Step {
            Title = "An example effects box",
            Info = true,
            Done = () => false,
            FakeEffects = true,
            Body =
                "This is a fake effects box, drawn over the real one as an example. Your real box shows only what is on your unit. Each row is one effect: its name, how strong it is, and how long it has left. Red rows hurt the unit, yellow rows control it, green rows help it.\n" +
                "The last column is the time left. When the time runs out, the effect row disappears.\n" +
                "A unit with nothing on it shows \"No active effects\".\n" +
                "See the Encyclopedia for more.",
            Spotlight = FakeEffectsLit,
            Extras = BuildEffectColourRows,
        });
        // Without SymbolKinds, BeginStep fills the symbol row with Root, Disarmed, Grounded and
        // Seed. OnBegin refocuses on the newest own unit, because the row floats over focusUnit.
        steps.Add(new Step {
            Title = "Effects out on the battlefield",
            Info = true,
            Done = () => false,
            UnitSymbols = true,
            OnBegin = FocusOnOwnUnit,
            Body =
                "The same effects also float over the unit itself, as symbols, so you can read a fight at a glance. The symbols over the lit-up unit are an example: this unit is not really affected.\n" +
                "These are the symbols.\n" +
                "See the Encyclopedia for more.",
            Spotlight = UnitSymbolsLit,
            Extras = BuildEffectRows,
        });
        // SymbolKinds replaces the default set, so only the Mark symbol floats over the unit.
        steps.Add(new Step {
            Title = "Eldarian Mark and Detonate",
            Info = true,
            Done = () => false,
            UnitSymbols = true,
            SymbolKinds = new[] { CardStatusIcon.Kind.Mark },
            OnBegin = FocusOnOwnUnit,
            Body =
                "Two Eldarian Pho abilities work together. A unit with the Mark ability places a mark on the enemy it hits: the pink diamond floating over the lit-up unit is an example.\n" +
                "A unit with the Detonate ability sets the mark off: when it hits a marked enemy the mark's damage lands at once, bypassing armor, and the mark is removed. A mark nobody detonates runs out on its own and deals a smaller amount.\n" +
                "See the Encyclopedia for more.",
            Spotlight = UnitSymbolsLit,
            Extras = BuildMarkRows,
        });
        // OnBegin limits the panel to Tier 1. FeaturesSpotlight lights Tier 1 until it is open,
        // then the two example unit buttons.
        steps.Add(new Step {
            Title = "Unit buttons: grey or colour",
            Info = true,
            Done = () => false,
            Body =
                "Some units have special abilities. Small symbols in the top right corner of a unit's button in the Command Panel show them. The cloak and reveal symbols also float over cloaked units and detectors out on the battlefield.\n" +
                "Two symbols sit in other corners: the Air First / Ground First preference symbol is in the bottom left corner of the button, and the Eldarian Mark and Detonate symbols are in the top left.\n" +
                "Click Tier 1, then look at the Sniper and the M.C.L.A.V.\n" +
                "These are sample symbols; there are more to learn. See the Encyclopedia for more.",
            OnBegin = () => TutorialGate.OnlyTier = 1,
            Spotlight = FeaturesSpotlight,
            Status = FeaturesStatus,
            Extras = BuildFeatureRows,
        });
        // Zoom shows the magnified copies and the connecting lines. A step without Zoom gives the
        // borrowed icons back through TutorialReleaseIcons.
        steps.Add(new Step {
            Title = "Symbols up close",
            Info = true,
            Done = () => false,
            Zoom = true,
            OnBegin = () => TutorialGate.OnlyTier = 1,
            Body =
                "Here are real unit buttons, magnified, so all three kinds of symbol show at once. The lines point at the real Sniper and M.C.L.A.V. buttons in your Command Panel.\n" +
                "Top right: flying, cloaked or reveal. Grey means an upgrade can give the unit that ability; colour means it has it now.\n" +
                "Top left: Eldarian Mark and Detonate.\n" +
                "Bottom left: Air First or Ground First, the kind of target the unit shoots first when both are in range.\n" +
                "See the Encyclopedia for more.",
            Spotlight = FeaturesSpotlight,
            Status = FeaturesStatus,
        });
        // OnBegin writes zero into the first economy entry's calibration ticks, so the next step's
        // purchase is not blocked by the wait. Spotlight prefers the first economy cell and falls
        // back to the whole zone.
        steps.Add(new Step {
            Title = "Earning more bits",
            Info = true,
            Done = () => false,
            Body =
                "Bit Generators earn you more bits every wave. The Bit Generator panel on the left shows what the next one costs and what it adds.\n" +
                "Normally the first one can not be bought until 1:30 into the match, because it has to calibrate first. For this tutorial we have removed that wait. Press Next.",
            OnBegin = () => {
                CentreOnZone(Zone.Economy);
                StartFit(Zone.Economy);
                RemoveCalibration();
            },
            Spotlight = () => Lit(ZoneScreenRect(Zone.Economy, true) ?? ZoneScreenRect(Zone.Economy, false), UiClassRect("status-bits")),
            Status = BitGenStatus,
        });
        // Two baselines are in use here. AlreadyDone compares with econAtStart, taken when the
        // tutorial began, to catch an earlier purchase; Done compares with econBase, taken when
        // this step began. This step is also econStep, so economy is unblocked from here on.
        steps.Add(new Step {
            Title = "Buy a Bit Generator",
            AllowEconomy = true,
            Body = "Click the lit-up square in your Bit Generator zone to buy one.",
            OfferWait = true,
            AlreadyDone = () => ReadEconomy(out int g0, out int t0) && g0 > econAtStart,
            AlreadyTitle = "Already bought one?",
            AlreadyBody =
                "Well, look at you: a Bit Generator before anyone said a word. Very clever. Very eager. We will try to keep up.\n" +
                "Your income is already climbing, so there is nothing left to teach here. Press Next.",
            Done = () => ReadEconomy(out int g0, out int t0) && g0 > econBase,
            Status = BitGenStatus,
            OnBegin = () => {
                CentreOnZone(Zone.Economy);
                StartFit(Zone.Economy);
            },
            Spotlight = () => Lit(ZoneScreenRect(Zone.Economy, true) ?? ZoneScreenRect(Zone.Economy, false), UiClassRect("status-bits")),
        });
        // GlideToLane looks down the middle of the spawn strip's row. The bank sample is shown and
        // BankSampleRect places it under the zones counter.
        steps.Add(new Step {
            Title = "Alternative income methods",
            Info = true,
            Done = () => false,
            BankSample = true,
            OnBegin = () => GlideToLane(2f),
            Body =
                "Bit Generators are not the only way to earn. The battlefield is split into 10 zones by the lines on the ground, and each team starts out owning its own half. Every zone you own past the halfway point pays you a bonus every wave: the first one two fifths of what a Bit Generator pays, each one after it a fifth. The label under the wave timer shows how many zones you hold.\n" +
                "To take a zone, get one of your units into the next zone past your front while none of the enemy's units are in it. It switches to you at once, and the bit pump at the top of that zone changes to your color. A standing mini-base holds the zone it stands in until it is destroyed.\n" +
                "Reclaiming a zone works the same way, and it pays. While the enemy holds a zone that earns for them, a Bit Bank builds up on a card floating over its pump. When you take that zone back, your whole team collects the bank, a catch-up payment for being pushed. A sample card is under the zone window; its parts are listed below.\n" +
                "There is one more way to earn: destroying an enemy mini-base (explained later) gives a one-time boost of bits to every member of your team.",
            Spotlight = () => Lit(UiClassRect("status-zones"), BankSampleRect()),
            Extras = BuildBankRows,
        });
        // Mirrors the Bit Generator step: AlreadyDone uses tierAtStart, Done uses tierBase. Being
        // tierStep, it also lifts the tier block for this and every later step.
        steps.Add(new Step {
            Title = "Unlock a tier",
            AllowTier = true,
            Body = "Higher tiers give you stronger units. Click the lit-up square in your Tier zone to unlock the next tier. The panel on the left shows what it costs.",
            OfferWait = true,
            AlreadyDone = () => ReadEconomy(out int g0, out int t0) && t0 > tierAtStart,
            AlreadyTitle = "Already unlocked a tier?",
            AlreadyBody =
                "Racing ahead of the tutorial again, are we? Clever. That lit-up square was exactly how you do it, so you have just taught yourself this step.\n" +
                "The next tier is open, so there is nothing left to teach here. Press Next.",
            Done = () => ReadEconomy(out int g0, out int t0) && t0 > tierBase,
            Status = BitsStatus,
            OnBegin = () => {
                CentreOnZone(Zone.Tier);
                StartFit(Zone.Tier);
            },
            Spotlight = () => Lit(ZoneScreenRect(Zone.Tier, true), UiClassRect("status-tier")),
        });
        // MenuState 2 is the upgrade menu shown after selecting a placed unit, and the first chip
        // waits for it. BlockFlavors keeps the two flavor buttons from counting as this purchase;
        // the flavor step after this teaches those.
        steps.Add(new Step {
            Title = "Buy an upgrade",
            Tasks = () => new[] {
                T("Select your unit", () => TutorialGate.MenuState == 2),
                T("Buy an upgrade", () => Since(CommandType.BuyUnitUpgrade) >= 1),
            },
            AllowUpgrade = true,
            Body =
                "Upgrades make one kind of unit better for the rest of the match.\n" +
                "Every unit has 3 unique upgrades: the first three buttons in the Command Panel. The next four buttons are the same for every unit, and raise its Armor, Attack, Shields and Health (units with no shields have no Shields button).\n" +
                "1. Click the lit-up unit on your build grid to select it.\n" +
                "2. In the Command Panel, click any upgrade EXCEPT the last two, the ones with colored borders. We explain those next.\n" +
                "Tip: hover over any upgrade button to read what it does before you buy it.",
            OfferWait = true,
            Done = () => Since(CommandType.BuyUnitUpgrade) >= 1,
            Status = UpgradeStatus,
            OnBegin = () => {
                TutorialGate.BlockFlavors = true;
                GlideToFirstMarker(0.35f);
            },
            Spotlight = () => UpgradeSpotlight(false),
        });
        // buyBase is the client's upgrade-purchase count at step begin, and
        // TutorialBoughtFlavorSince checks that a flavor was bought after that point.
        steps.Add(new Step {
            Title = "Pick a flavor",
            Tasks = () => new[] {
                T("Select your unit", () => TutorialGate.MenuState == 2),
                T("Buy a flavor", () => client.TutorialBoughtFlavorSince(buyBase)),
            },
            AllowUpgrade = true,
            Body =
                "Each unit also has a pair of Flavor upgrades in its last two slots. They are color coded, and hovering over one explains it.\n" +
                "You can buy both, but each unit of that type only has one flavor active at a time, and the active one is marked with a pip over the unit's head. Once bought, you can flip back and forth freely, on a per unit level: each placed unit uses whichever flavor you pick for it. New units automatically use the last flavor you purchased, and keep following it until you pick one for that unit yourself.\n" +
                "1. Click the lit-up unit on your build grid.\n" +
                "2. In the Command Panel, click one of the two lit-up flavor buttons.",
            OfferWait = true,
            Done = () => client.TutorialBoughtFlavorSince(buyBase),
            Status = FlavorStatus,
            OnBegin = () => GlideToFirstMarker(0.35f),
            Spotlight = () => UpgradeSpotlight(true),
        });
        // Both counters must rise since step begin. With no spotlight and no Info flag, Tick
        // leaves clicks unlocked here, so right-click pings reach the field.
        steps.Add(new Step {
            Title = "Talk to your team",
            Tasks = () => new[] {
                T("Send a ping", () => client.TutorialPings > pingBase),
                T("Send a chat", () => client.TutorialChats > chatBase),
            },
            Body =
                "Ping and chat tell your teammates what you are doing.\n" +
                "Ping: right-click and HOLD anywhere on the play field and a two-ring dartboard opens. Move onto a symbol and release: that symbol appears right there on the field, for your whole team to see.\n" +
                "The INNER ring is for talking to your teammates.\n" +
                "The OUTER ring gives orders to computer teammates. That is an advanced tactic, covered in detail in the Encyclopedia.\n" +
                "Chat: press " + ch + " on the keyboard to start typing, type a short message, then press " + ch + " again to send it and close the box.\n" +
                "In this tutorial your message only shows on your own screen.",
            Done = () => client.TutorialPings > pingBase && client.TutorialChats > chatBase,
        });
        steps.Add(new Step {
            Title = "Your teammates' side of the field",
            Info = true,
            Done = () => false,
            Body =
                "In 2v2 and 3v3 you see your teammates' build squares on the ground in dark grey (yours keep your team colour). Their Bit Miners and tier chips stand on the field and light up like yours.\n" +
                "When a teammate buys a miner or a tier, a line appears in the chat log, like \"Rex - Bit Miner 1 Booted\".\n" +
                "There are no teammates in this tutorial, so just read it and press Next.",
        });
        // The first chip reads the live selection count, so it can untick visually only if the
        // chip has not yet ticked; once ticked, chips stay ticked.
        steps.Add(new Step {
            Title = "Move a unit",
            Tasks = () => new[] {
                T("Select a unit", () => TutorialGate.SelectedMarkers > 0),
                T("Drag it to a new square", () => Since(CommandType.MoveMarker) >= 1),
            },
            Body =
                "You can rearrange your build grid whenever you like. Units spawn in whatever arrangement the grid has when the wave arrives.\n" +
                "1. Click one of your units on the grid to select it.\n" +
                "2. Press on that selected unit, drag it to another square and release.",
            Done = () => Since(CommandType.MoveMarker) >= 1,
            Status = MoveOneStatus,
            OnBegin = () => {
                CentreOnZone(Zone.Build);
                StartFit(Zone.Build);
            },
            Spotlight = () => Lit(ZoneScreenRect(Zone.Build, false)),
        });
        // OnBegin zeroes the client's largest drag batch first, so a group dragged before this
        // step cannot pass it. Done needs a single drag of at least two units.
        steps.Add(new Step {
            Title = "Move several at once",
            Tasks = () => new[] {
                T("Select 2 or more", () => TutorialGate.SelectedMarkers >= 2),
                T("Drag the group", () => client.TutorialMoveBatchMax >= 2),
            },
            Body =
                "To move a group, select several units first. Then drag one of them and the whole group moves together, keeping its shape. Two ways to select a group:\n" +
                "- Box: press on empty ground, drag a box around your units and release.\n" +
                "- Double-click: double-click a unit to select every unit of its type on your grid.\n" +
                "Then press on one of the selected units and drag it toward empty squares.",
            Done = () => client.TutorialMoveBatchMax >= 2,
            Status = MoveGroupStatus,
            OnBegin = () => {
                client.TutorialMoveBatchMax = 0;
                CentreOnZone(Zone.Build);
                StartFit(Zone.Build);
            },
            Spotlight = () => Lit(ZoneScreenRect(Zone.Build, false)),
        });
        // Info step; FormationSpotlight lights the two army buttons, or Back while the upgrade
        // menu hides them.
        steps.Add(new Step {
            Title = "Formation and Digital Wipe",
            Info = true,
            Done = () => false,
            Body =
                "Two buttons on the Command Panel work on your whole army.\n" +
                "Hold Formation: when it is ON, each wave's units march at the pace of the slowest unit, so your army arrives together instead of the fast ones running ahead. It takes effect from your next spawn.\n" +
                "Digital Wipe: destroys every enemy unit on the battlefield. You only get ONE per match, so pick your moment. It asks you to click twice to confirm. Do not press it now.\n" +
                "Press Next when you are ready.",
            Spotlight = FormationSpotlight,
            Status = () => TutorialGate.MenuState == 2 ? "Click Back (lit up) to see those two buttons." : null,
        });
        // GlideToObjective centres the camera on the current team A objective at zoom 0.5, and the
        // spotlight draws a 4.4-unit square around it.
        steps.Add(new Step {
            Title = "The enemy mini-base",
            Info = true,
            Done = () => false,
            OnBegin = () => GlideToObjective(0.5f),
            Body =
                "You win by destroying the enemy's mini-base, then their main base. This is the mini-base. Your units go for it when no enemy units are near.\n" +
                "It defends itself with a beam on one target at a time. The beam starts weak and climbs over a few seconds to a ceiling, where it holds, and it keeps its build-up when it switches targets. So do not trickle units in one at a time: the beam is already at full strength by the time the next one arrives.\n" +
                "The mini-base has both shields and health. Shields regenerate if the base has not been damaged for a time, but any health damage is permanent. So hit it hard enough to break the shields and keep going: the damage you do to its health stays.\n" +
                "Once a unit starts firing at a base it stays on that base until it falls, so passing enemy units do not pull it off.\n" +
                "Destroying it also pays: every member of your team gets a one-time boost of bits.\n" +
                "Click the mini-base to read its card. Its attack row shows the beam in numbers.",
            Spotlight = () => Lit(ObjectiveRect()),
            Extras = BuildBaseRows,
        });
        // RunsTime lets the match run while the player places. PlaceBudget 1 allows one more
        // placement, and Done counts one PlaceMarker since step begin.
        steps.Add(new Step {
            Title = "Send in your units",
            AllowPlace = true,
            RunsTime = true,
            Body =
                "Now pick and choose which units to deploy to destroy it.\n" +
                "1. If the upgrade menu is still open in the Command Panel, click Back.\n" +
                "2. Click Tier\u00A01 (or a higher tier you have unlocked), then a unit.\n" +
                "3. Click a square on your build grid to place it.",
            Done = () => Since(CommandType.PlaceMarker) >= 1,
            Status = SendInStatus,
            OnBegin = () => {
                TutorialGate.PlaceBudget = 1;
                CentreOnZone(Zone.Build);
                StartFit(Zone.Build);
            },
            Spotlight = SendInSpotlight,
        });
        // Clicks are free here: no spotlight and no Info flag. Done passes when the objective
        // entity changes from the one recorded at step begin; Advance then runs past the end, and
        // BeginStep shows the closing card.
        steps.Add(new Step {
            Title = "Keep the loop going",
            Body =
                "That is the whole game: build, upgrade, spawn, repeat. Keep placing units, buying upgrades and sending waves until the mini-base is destroyed. Take your time; the match is running now.\n" +
                "Camera controls:\n" +
                "W, A, S, D move the camera.\n" +
                Key(GameAction.RecenterBase) + " returns to your build area, " + Key(GameAction.SnapWave) + " shows where your newest wave spawned and " + Key(GameAction.SnapAction) + " jumps to the fight.\n" +
                "Q and E rotate the camera.\n" +
                "Click the minimap to snap the camera to that spot.\n" +
                "Want to know more? The Encyclopedia explains every unit, stat, upgrade and effect, Sandbox and Replay lets you practise on your own, and Versus AI is a solo match against the computer.",
            RunsTime = true,
            Done = () => ReadObjective() != objectiveBase,
            Status = BitsStatus,
        });
        // TutorialPlan keeps its own step count, so the built list and that number must agree; a
        // mismatch only logs a warning.
        if (steps.Count != TutorialPlan.StepCount) {
            Debug.LogWarning("[Tutorial] the plan says " + TutorialPlan.StepCount + " steps but " + steps.Count + " are built: fix TutorialPlan.");
        }
    }

    // Lights the named parts of the sample card; null while none of them is
    // laid out yet.
    private List<Rect> DemoLit(params TutorialDemoCard.Part[] parts) {
        // Collects the laid-out rectangles of the requested demo parts in order and drops the ones
        // that have none yet. An empty result becomes null, which the spotlight and the click lock
        // treat as nothing lit.
        var live = new List<Rect>();
        foreach (TutorialDemoCard.Part part in parts) {
            Rect? bits = TutorialDemoCard.RectOf(demoCard, part);
            if (bits != null) {
                live.Add(bits.Value);
            }
        }
        return live.Count > 0 ? live : null;
    }
    // Lights the live selection panel's own fields, by class: every visible
    // match of a class is merged into one box. Falls back to the whole panel
    // when nothing matching is visible.
    private List<Rect> LiveLit(params string[] classes) {
        // For each class, every visible match inside the selection panel is merged into one
        // bounding box, padded 4 sideways and 3 vertically. Matches narrower than 2 are skipped as
        // not laid out. When no class yields a box, the whole panel is lit instead.
        VisualElement panel = root.Q<VisualElement>("SelectionPanel");
        var lit = new List<Rect>();
        if (panel != null && panel.resolvedStyle.display != DisplayStyle.None) {
            foreach (string cls in classes) {
                Rect? mixed = null;
                foreach (VisualElement match in panel.Query<VisualElement>(null, cls).ToList()) {
                    if (match.resolvedStyle.display == DisplayStyle.None || match.worldBound.width < 2f) {
                        continue;
                    }
                    Rect r = match.worldBound;
                    mixed = mixed == null ? r : Rect.MinMaxRect(Mathf.Min(mixed.Value.xMin, r.xMin), Mathf.Min(mixed.Value.yMin, r.yMin),
                        Mathf.Max(mixed.Value.xMax, r.xMax), Mathf.Max(mixed.Value.yMax, r.yMax));
                }
                if (mixed != null) {
                    lit.Add(new Rect(mixed.Value.xMin - 4f, mixed.Value.yMin - 3f, mixed.Value.width + 8f, mixed.Value.height + 6f));
                }
            }
        }
        return lit.Count == 0 ? Lit(UiRect("SelectionPanel")) : lit;
    }
    // The bar rows and the attack table of the live panel, which only the
    // live panel has.
    private List<Rect> LiveStatsAndAttackLit() {
        // Bar rows are found through the parent of each "unit-bar" element, so each lit box spans
        // the whole row, not only the bar.
        VisualElement panel = root.Q<VisualElement>("SelectionPanel");
        if (panel == null || panel.resolvedStyle.display == DisplayStyle.None) {
            return Lit(UiRect("SelectionPanel"));
        }
        Rect? bars = null;
        foreach (VisualElement bar in panel.Query<VisualElement>(null, "unit-bar").ToList()) {
            VisualElement row = bar.parent;
            if (row == null || row.resolvedStyle.display == DisplayStyle.None || row.worldBound.width < 2f) {
                continue;
            }
            bars = Merge(bars, row.worldBound);
        }
        // The attack table has no container of its own here, so it is taken as the "Attack"
        // heading plus the siblings after it up to the next heading.
        Label heading = null;
        foreach (Label label in panel.Query<Label>(null, "unit-card-heading").ToList()) {
            if (label.text == "Attack") {
                heading = label;
                break;
            }
        }
        Rect? table = null;
        if (heading != null && heading.parent != null) {
            VisualElement host = heading.parent;
            for (int i = host.IndexOf(heading); i < host.childCount; i++) {
                VisualElement child = host[i];
                // Stops at the next heading label after the Attack heading; the heading itself is
                // index == IndexOf(heading) and is included.
                if (i > host.IndexOf(heading) && child is Label again && again.ClassListContains("unit-card-heading")) {
                    break;
                }
                if (child.resolvedStyle.display == DisplayStyle.None || child.worldBound.width < 2f) {
                    continue;
                }
                table = Merge(table, child.worldBound);
            }
        }
        var lit = new List<Rect>();
        if (bars != null) {
            Rect r = bars.Value;
            lit.Add(new Rect(r.xMin - 4f, r.yMin - 3f, r.width + 8f, r.height + 6f));
        }
        if (table != null) {
            Rect r = table.Value;
            lit.Add(new Rect(r.xMin - 4f, r.yMin - 3f, r.width + 8f, r.height + 6f));
        }
        return lit.Count == 0 ? Lit(UiRect("SelectionPanel")) : lit;
    }
    /// <summary>
    /// Grows an optional rectangle to cover r; a null accumulator simply becomes r. For example,
    /// merging (0,0,10,5) with (8,2,6,6) gives the box from (0,0) to (14,8).
    /// </summary>
    private static Rect? Merge(Rect? acc, Rect r) {
        return acc == null ? r : Rect.MinMaxRect(Mathf.Min(acc.Value.xMin, r.xMin), Mathf.Min(acc.Value.yMin, r.yMin),
            Mathf.Max(acc.Value.xMax, r.xMax), Mathf.Max(acc.Value.yMax, r.yMax));
    }

    // Teaches the selected unit card's own shape: the bar rows then the attack
    // table, both reading the unit's CURRENT stats.
    private static void BuildLiveReadRows(VisualElement box) {
        // In "(+2 + 38)" the upgrade and effect part and the base add up to the maximum: 2 + 38 =
        // 40.
        AddExample(box, "{hp}40 / 40  (+2 + 38)", "Health: 40 now, out of a maximum of 40. In the brackets, first what upgrades and effects add, then the unit's own base.");
        AddExample(box, "{hr}0.4/s {dl}5", "Regeneration: 0.4 a second, but only after 5 seconds without being hit.");
        AddNote(box, "The attack table is the same as on the preview card. DPS follows the unit's live upgrades and effects.");
        AddExample(box, "{gr}  4{dm}  1{hi}  1.3{sw}  2.75{rg}  3.08{dps}/s",
            "A ground attack row: the target, damage, hits, seconds between attacks, range, damage per second.");
    }

    /// <summary>
    /// Returns null when a battle unit is selected, which Tick shows as an empty status line.
    /// </summary>
    private string LiveCardStatus() {
        return TutorialGate.SelectedBattleUnits > 0 ? null : "No unit is selected. Click a unit on the battlefield to see its card.";
    }

    /// <summary>
    /// Markup containing {tokens} is rendered by CardStatusIcon.Inline on the card background
    /// colour. Any markup longer than 38 characters is forced to wrap, whatever the caller passed.
    /// </summary>
    private static void AddExample(VisualElement box, string markup, string reading, bool wrap = false) {
        var row = new VisualElement { pickingMode = PickingMode.Ignore };
        row.style.marginBottom = 8;
        // A long line is wrapped too, so no symbols are cut off.
        wrap = wrap || markup.Length > 38;
        VisualElement line = CardStatusIcon.Inline(markup, "", 16f, CardBack, wrap, new Color(0.95f, 0.97f, 1f), 15f);
        line.style.marginBottom = 2f;
        var readingLabel = new Label(reading);
        readingLabel.style.whiteSpace = WhiteSpace.Normal;
        readingLabel.style.fontSize = 13;
        readingLabel.style.color = new Color(0.85f, 0.90f, 0.95f);
        readingLabel.pickingMode = PickingMode.Ignore;
        row.Add(line);
        row.Add(readingLabel);
        box.Add(row);
    }

    /// <summary>
    /// Plain explanatory text for a step's extras box; it ignores picking like every other extras
    /// element.
    /// </summary>
    private static void AddNote(VisualElement box, string text) {
        var l = new Label(text);
        l.style.whiteSpace = WhiteSpace.Normal;
        l.style.fontSize = 13;
        l.style.color = new Color(0.85f, 0.90f, 0.95f);
        l.style.marginBottom = 4;
        l.pickingMode = PickingMode.Ignore;
        box.Add(l);
    }

    // Walks the card's header line in order: the feature symbols (Cloaked,
    // Reveal, Air First, Ground First, Flying), then a note on grey and
    // colour. Built from CardStatusIcon so a sample draws as the card does.
    private static void BuildHeaderRows(VisualElement box) {
        // The same icon kinds the card header uses, each drawn active, followed by a note on what
        // grey means.
        AddFeatureRow(box, CardStatusIcon.Kind.Cloaked, true, "Cloaked", "enemies cannot target it unless a detector reveals it.");
        AddFeatureRow(box, CardStatusIcon.Kind.Detector, true, "Reveal", "it sees cloaked enemies for your whole army.");
        AddFeatureRow(box, CardStatusIcon.Kind.AirFirst, true, "Air First", "if an enemy aircraft is in range it shoots that first; otherwise it targets as normal.");
        AddFeatureRow(box, CardStatusIcon.Kind.GroundFirst, true, "Ground First", "the same for ground units.");
        AddFeatureRow(box, CardStatusIcon.Kind.Flying, true, "Flying", "only anti-air weapons can hit it.");
        AddNote(box, "A symbol in color means the unit has it now. A grey one means an upgrade can give it.");
    }

    private static void BuildHealthRows(VisualElement box) {
        // Each example is rendered as inline markup, so the tokens draw the real card symbols next
        // to the numbers they describe.
        AddExample(box, "{hp}50  {hr}0.5/s {dl}5", "50 health. It heals 0.5 a second, but only after 5 seconds without being hit.");
        AddExample(box, "{sh}30  {sr}1/s {dl}3", "30 shields. They come back 1 a second after 3 seconds without being hit.");
        AddNote(box, "The stopwatch is always a wait in seconds. A hollow shield means the unit starts with its shields empty.");
    }

    private static void BuildArmorRows(VisualElement box) {
        AddExample(box, "{ar}2   {mv}4.8", "Armor 2: two points off every hit. Speed 4.8: a steady walk.");
        // The bonus chip on its own, with what it means.
        var chipRow = new VisualElement { pickingMode = PickingMode.Ignore };
        chipRow.style.flexDirection = FlexDirection.Row;
        chipRow.style.alignItems = Align.Center;
        chipRow.style.marginTop = 4;
        chipRow.style.marginBottom = 6;
        chipRow.Add(HoverCard.MakeChip(new HoverCard.ChipInfo {
            Text = "+4 Light",
            Kind = "bonus",
            Tip = "Extra damage per hit against units with this tag, added before armor.",
        }));
        var chipLabel = new Label("The amber chip under a weapon: +4 damage per hit against units tagged Light. It only helps against units whose Tags row says Light.");
        chipLabel.style.whiteSpace = WhiteSpace.Normal;
        chipLabel.style.flexShrink = 1f;
        chipLabel.style.marginLeft = 8;
        chipLabel.style.fontSize = 13;
        chipLabel.style.color = new Color(0.85f, 0.90f, 0.95f);
        chipLabel.pickingMode = PickingMode.Ignore;
        chipRow.Add(chipLabel);
        box.Add(chipRow);
        AddNote(box, "Look at the lit-up chip on the card: it is this unit's own +4 Light bonus.");
    }

    // Each stat symbol on its own line: Damage, Hits, Time, Range and DPS,
    // then one combined row.
    private static void BuildAttackRows(VisualElement box) {
        AddFeatureRow(box, CardStatusIcon.Kind.StatDamage, true, "Damage", "what ONE hit does.");
        AddFeatureRow(box, CardStatusIcon.Kind.StatHits, true, "Hits", "how many hits each attack lands. Most weapons land 1; a double shot or a burst lands more.");
        AddFeatureRow(box, CardStatusIcon.Kind.Stopwatch, true, "Time", "seconds between attacks.");
        AddFeatureRow(box, CardStatusIcon.Kind.StatRange, true, "Range", "how far it reaches.");
        AddFeatureRow(box, CardStatusIcon.Kind.StatDps, true, "DPS", "damage per second, at its best.");
        // The worked DPS from the attack step: (5 + 4) x 2 hits once a second is 18, and the row
        // shows the 18 that includes the bonus.
        AddExample(box, "5{dm}  2{hi}  1{sw}  8{rg}  18{dps}/s", "Each attack: 2 hits of 5. One attack a second, out to range 8: 18 damage a second at best.");
        AddNote(box, "Ground attack and air attack are separate rows. Grumples' air weapon, Skyburst, is 4 damage once a second.");
    }

    // The attack flow in chip order: the green travel chips, the blue hit
    // chips and their falloff (splash only), the red after chip, then the
    // amber bonus chip.
    private static void BuildFlowRows(VisualElement box) {
        // Numbered notes split the rows into the three chip colours, in the order a flow row
        // reads.
        AddNote(box, "1. Travels (green):");
        AddFeatureRow(box, CardStatusIcon.Kind.Instant, true, "Instant", "lands the moment it fires: rifles, flames, beams.");
        AddFeatureRow(box, CardStatusIcon.Kind.Lobbed, true, "Lobbed", "arcs over things and lands where it was aimed. This is Grumples' flame lance.");
        AddFeatureRow(box, CardStatusIcon.Kind.Homing, true, "Homing", "a guided shot that follows its target.");
        AddNote(box, "2. Hits (blue):");
        AddFeatureRow(box, CardStatusIcon.Kind.Single, true, "Single target", "the one unit it is aimed at.");
        AddFeatureRow(box, CardStatusIcon.Kind.Splash, true, "Splash", "everything inside a circle; the number is its radius.");
        AddNote(box, "Falloff, splash only (a single-target hit has none):");
        AddFeatureRow(box, CardStatusIcon.Kind.FalloffFull, true, "Full circle", "the same damage everywhere inside the splash.");
        AddFeatureRow(box, CardStatusIcon.Kind.FalloffDiminishing, true, "Slope", "the damage fades from the centre to the edge. This is Grumples' flame lance.");
        AddFeatureRow(box, CardStatusIcon.Kind.FalloffStep, true, "Steps", "the damage drops in bands as you move out from the centre.");
        AddNote(box, "3. After (red, only some units):");
        AddFeatureRow(box, CardStatusIcon.Kind.Skull, true, "Dies attacking", "the unit is spent when it attacks, like a Pustule's burst.");
        AddNote(box, "Amber chip: +4 Light is 4 extra damage per hit against Light units.");
    }

    private static void BuildHitRows(VisualElement box) {
        // The on-hit line as the card prints it: 0.5 a second for 3 seconds, stacking per hit.
        AddExample(box, "ON HIT  0.5{bn}/s 3{du}",
            "Every hit burns the target for 0.5 damage a second for 3 seconds. Hit it again and the burn grows.");
        AddFeatureRow(box, CardStatusIcon.Kind.Burn, true, "Burning", "the general one: damage every second for a few seconds, equal on health and shields.");
        AddFeatureRow(box, CardStatusIcon.Kind.Poison, true, "Poison", "the health-eater: full strength on health, weak on shields.");
        AddFeatureRow(box, CardStatusIcon.Kind.Derez, true, "Derez", "the shield-eater: full strength on shields, weak on health.");
    }

    // Aura and ability, as the card shows them.
    private static void BuildAuraRows(VisualElement box) {
        AddNote(box, "An AURA helps the allies near the unit, all the time:");
        AddExample(box, "AURA (green: allies)  {rg}3 +0.5{ar}", "Allies within range 3 get +0.5 armor while they stay near it. A red AURA chip means it hits the enemy instead.");
        AddNote(box, "An ABILITY is something the unit does, then waits to do again:");
        AddExample(box, "{rt}, +3{ar} 5{du}   {cd}12", "It roots in place with +3 armor for 5 seconds, then waits 12 seconds to recharge.");
    }

    // Each effect colour's meaning on the effects box.
    private static void BuildEffectColourRows(VisualElement box) {
        AddNote(box, "Red: it hurts the unit (burning, poison, derez, armor shred, marked).");
        AddNote(box, "Yellow: it controls the unit (rooted, disarmed, slowed).");
        AddNote(box, "Green: it helps the unit (mending, regeneration, haste).");
        AddNote(box, "The last column is the time left. When the time runs out, the effect row disappears.");
    }

    private static void BuildBaseRows(VisualElement box) {
        AddNote(box, "On a base's card, the attack row reads:");
        // The two base beam lines: a start-to-ceiling range for the mini-base, and a start plus
        // per-second growth for the main base.
        AddExample(box, "0.7 to 5.4 /s   steady", "A mini-base's beam: damage per second at the start, then the ceiling it climbs to. Steady means it fires constantly.");
        AddExample(box, "0.5 /s  +1.2 each second", "A main base's beam has no ceiling: it keeps gaining damage every second it stays on a target.");
        AddNote(box, "The triangle symbol means the damage ramps up while it stays on a target. The Encyclopedia explains Ramp.");
    }

    // The mark and Detonate, as the card shows them.
    private static void BuildMarkRows(VisualElement box) {
        AddFeatureRow(box, CardStatusIcon.Kind.Mark, true, "Mark", "Eldarian units with this place a mark on the enemy they hit.");
        AddFeatureRow(box, CardStatusIcon.Kind.Pop, true, "Detonate", "Eldarian units with this set a mark off, for the mark's damage, which bypasses armor.");
    }

    // The symbols that float over an affected unit on the battlefield.
    private static void BuildEffectRows(VisualElement box) {
        AddFeatureRow(box, CardStatusIcon.Kind.Root, true, "Rooted", "it cannot walk, but it can still fight.");
        AddFeatureRow(box, CardStatusIcon.Kind.Disarmed, true, "Disarmed", "it cannot attack or use abilities, but it can walk.");
        AddFeatureRow(box, CardStatusIcon.Kind.Grounded, true, "Grounded", "air units can be hit as if they were ground units while it lasts.");
        AddFeatureRow(box, CardStatusIcon.Kind.Seed, true, "Seeded", "if it dies, Seedlings sprout for the seeder's team.");
        AddNote(box, "The Eldarian mark has its own step next.");
    }

    // Status while the send-in step waits for the player's placed unit.
    private string SendInStatus() {
        // While the upgrade menu is open the player cannot reach units, so Back is named first;
        // otherwise it reports the current bits, or nothing when the economy cannot be read.
        if (TutorialGate.MenuState == 2) {
            return "You are still in the upgrade menu. Click Back (lit up) to get to your units.";
        }
        return TryReadCurrency(out float b) ? "You have " + Mathf.FloorToInt(b) + " bits." : null;
    }

    /// <summary>
    /// Lights Back alone while the upgrade menu is open. Otherwise it lights the unit grid and the
    /// build zone together, so both stay clickable.
    /// </summary>
    private List<Rect> SendInSpotlight() {
        if (TutorialGate.MenuState == 2) {
            return Lit(UiRect("BackButton"));
        }
        return Lit(UiRect("CardGrid"), ZoneScreenRect(Zone.Build, false));
    }

    // The key a lesson names, per the current bindings.
    private static string Key(GameAction action) {
        return "[" + KeyBindings.Label(KeyBindings.Get(action)) + "]";
    }

    // Which of the player's keys have been seen since the step began: the
    // camera controls must be pressed, because just reading the lesson
    // teaches nothing.
    private readonly HashSet<GameAction> keysSeen = new HashSet<GameAction>();

    /// <summary>
    /// Skipped while a chat message is being typed, so typed letters do not count as camera keys.
    /// The loop walks every action value from CameraUp to RecenterBase, so it relies on the enum
    /// keeping those actions in one contiguous run. A held key and a fresh press both count.
    /// </summary>
    private void PollKeys() {
        if (ChatBox.IsTyping) {
            return; // typing a chat message must not pan the camera
        }
        for (GameAction a = GameAction.CameraUp; a <= GameAction.RecenterBase; a++) {
            if (KeyBindings.IsPressed(a) || KeyBindings.WasPressedThisFrame(a)) {
                keysSeen.Add(a);
            }
        }
        // Zoom: each physical key counts. The scroll wheel is a zoom too.
        if (KeyBindings.IsPressed(GameAction.ZoomIn)) {
            keysSeen.Add(GameAction.ZoomIn);
        }
        if (KeyBindings.IsPressed(GameAction.ZoomOut)) {
            keysSeen.Add(GameAction.ZoomOut);
        }
        Mouse mouse = Mouse.current;
        if (mouse != null) {
            // Any wheel movement beyond 0.01 counts as the matching zoom direction: a positive y
            // for in, a negative y for out.
            float scroll = mouse.scroll.ReadValue().y;
            if (scroll > 0.01f) {
                keysSeen.Add(GameAction.ZoomIn);
            } else if (scroll < -0.01f) {
                keysSeen.Add(GameAction.ZoomOut);
            }
        }
    }

    /// <summary>
    /// True only when every listed action was seen; an empty list returns true.
    /// </summary>
    private bool KeysSeen(params GameAction[] actions) {
        foreach (GameAction a in actions) {
            if (!keysSeen.Contains(a)) {
                return false;
            }
        }
        return true;
    }

    private string KeyStatus(params GameAction[] actions) {
        var parts = new List<string>();
        foreach (GameAction a in actions) {
            parts.Add(Key(a) + (keysSeen.Contains(a) ? " done" : " not yet"));
        }
        return string.Join("   ", parts);
    }

    // The first child of a named HUD container, lit with a little margin.
    private Rect? FirstChildRect(string elementName) {
        // Null when the container is missing or empty, or its first child is hidden or not laid
        // out yet, so the spotlight waits for the race cards to appear.
        VisualElement container = root.Q<VisualElement>(elementName);
        if (container == null || container.childCount == 0) {
            return null;
        }
        VisualElement child = container[0];
        if (child.resolvedStyle.display == DisplayStyle.None || child.worldBound.width < 2f) {
            return null;
        }
        Rect r = child.worldBound;
        return new Rect(r.xMin - 4f, r.yMin - 4f, r.width + 8f, r.height + 8f);
    }

    /// <summary>
    /// Three states in order: unit in hand, Tier 1 list open (MenuState 1), or neither, where
    /// TierOneText says how to reach Tier 1.
    /// </summary>
    private string PickStatus() {
        if (TutorialGate.UnitInHand == RiotTrooper) {
            return RiotTrooper + " in hand.";
        }
        return TutorialGate.MenuState == 1 ? "Now click the " + RiotTrooper + "." : TierOneText();
    }

    /// <summary>
    /// Done is never tested here; this only reports whether the Riot Trooper is hovered and guides
    /// the player there.
    /// </summary>
    private string HoverCardStatus() {
        if (TutorialGate.HoveredUnit == RiotTrooper) {
            return "That is the card. Click Next when you are ready.";
        }
        return TutorialGate.MenuState == 1 ? "Hover (do not click) the " + RiotTrooper + "." : TierOneText() + " Then hover the " + RiotTrooper + ".";
    }

    /// <summary>
    /// With the Tier 1 list open, lights the Riot Trooper's slot, found by name in the current
    /// grid. Otherwise it lights whatever leads back to Tier 1. Returns null while no command input
    /// exists.
    /// </summary>
    private List<Rect> HoverCardSpotlight() {
        PlayerCommandInput pci = PlayerCommandInput.Instance;
        if (pci == null) {
            return null;
        }
        if (TutorialGate.MenuState == 1) {
            int slot = pci.TutorialUnitSlot(RiotTrooper);
            Rect? target = pci.TutorialGridSlotRect(slot);
            return Lit(target);
        }
        return Lit(TierOneRect(pci));
    }

    /// <summary>
    /// From the upgrade menu (MenuState 2) the way to Tier 1 is Back; otherwise it is grid slot 0.
    /// </summary>
    private Rect? TierOneRect(PlayerCommandInput pci) {
        return TutorialGate.MenuState == 2 ? UiRect("BackButton") : pci.TutorialGridSlotRect(0); // 0: Tier 1
    }

    private static string TierOneText() {
        return TutorialGate.MenuState == 2
            ? "Click Back (lit up) first, then Tier\u00A01 in the Command Panel (lower right)."
            : "Click Tier\u00A01 in the Command Panel (lower right).";
    }

    private List<Rect> PickSpotlight() {
        PlayerCommandInput pci = PlayerCommandInput.Instance;
        if (pci == null) {
            return null;
        }
        if (TutorialGate.MenuState == 1) {
            int slot = pci.TutorialUnitSlot(RiotTrooper);
            Rect? target = pci.TutorialGridSlotRect(slot);
            return Lit(target);
        }
        return Lit(TierOneRect(pci));
    }

    /// <summary>
    /// Lights the rows nearest the zone's minimum world z, rounded up to a third. For example, a
    /// zone 9 tall with 1.5 cells has 6 rows, and (6 + 2) / 3 = 2 rows are shown; 7 rows show 3.
    /// Max(1, ...) keeps at least one row. Falls back to the whole zone when the sizes cannot be
    /// read.
    /// </summary>
    private Rect? BottomThirdRect() {
        if (!ZoneWorld(Zone.Build, false, out Rect whole) || !ZoneWorld(Zone.Build, true, out Rect cell) || cell.height < 0.01f) {
            return ZoneScreenRect(Zone.Build, false);
        }
        int rows = Mathf.RoundToInt(whole.height / cell.height);
        int show = Mathf.Max(1, (rows + 2) / 3);
        return ProjectRect(new Rect(whole.x, whole.y, whole.width, cell.height * show));
    }

    /// <summary>
    /// Once the unit is in hand, only the placing area is lit. Before that the area is lit together
    /// with the next menu target, so the player can both pick and see where to place.
    /// </summary>
    private List<Rect> BuildSpotlight() {
        PlayerCommandInput pci = PlayerCommandInput.Instance;
        Rect? area = BottomThirdRect();
        if (pci == null || TutorialGate.UnitInHand == RiotTrooper) {
            return Lit(area);
        }
        Rect? target = TutorialGate.MenuState == 1 ? pci.TutorialGridSlotRect(pci.TutorialUnitSlot(RiotTrooper)) : TierOneRect(pci);
        return Lit(area, target);
    }

    private string PlaceStatus() {
        string n = "  Placed " + Since(CommandType.PlaceMarker) + " of 3.";
        if (TutorialGate.UnitInHand == RiotTrooper) {
            return "Now click a square in the lit-up area. Hold Shift to keep placing." + n;
        }
        return TutorialGate.MenuState == 1 ? "Now click the " + RiotTrooper + "." + n : TierOneText() + n;
    }

    private List<Rect> PlaceSpotlight() {
        PlayerCommandInput pci = PlayerCommandInput.Instance;
        if (pci == null || TutorialGate.UnitInHand == RiotTrooper) {
            return Lit(ZoneScreenRect(Zone.Build, false));
        }
        return TutorialGate.MenuState == 1 ? Lit(pci.TutorialGridSlotRect(pci.TutorialUnitSlot(RiotTrooper))) : Lit(TierOneRect(pci));
    }

    /// <summary>
    /// Appends the current bits when they can be read; the menu state decides whether to point at
    /// the grid unit or the upgrade buttons.
    /// </summary>
    private string UpgradeStatus() {
        string b = TryReadCurrency(out float cur) ? "  You have " + Mathf.FloorToInt(cur) + " bits." : "";
        return (TutorialGate.MenuState == 2 ? "Now click any lit-up upgrade. Not the last two." : "Click the lit-up unit on your build grid.") + b;
    }

    private string FlavorStatus() {
        string b = TryReadCurrency(out float cur) ? "  You have " + Mathf.FloorToInt(cur) + " bits." : "";
        return (TutorialGate.MenuState == 2 ? "Now click one of the two lit-up flavor buttons." : "Click the lit-up unit on your build grid.") + b;
    }

    /// <summary>
    /// In the upgrade menu, lights the slots the command input reports for normal upgrades or
    /// flavors, falling back to the whole command panel when none are reported. Otherwise it lights
    /// the leftmost front unit on the build grid, the one MarkerRect finds.
    /// </summary>
    private List<Rect> UpgradeSpotlight(bool flavors) {
        PlayerCommandInput pci = PlayerCommandInput.Instance;
        if (pci != null && TutorialGate.MenuState == 2) {
            List<Rect> slots = pci.TutorialUpgradeRects(flavors);
            return slots.Count > 0 ? slots : Lit(UiRect("CommandCard"));
        }
        return Lit(MarkerRect());
    }

    private string FeaturesStatus() {
        return TutorialGate.MenuState == 1 ? null : TierOneText() + " Then the unit buttons show.";
    }

    /// <summary>
    /// Lights the two example units' slots once the Tier 1 list is open, or the way back to Tier 1
    /// before that.
    /// </summary>
    private List<Rect> FeaturesSpotlight() {
        PlayerCommandInput pci = PlayerCommandInput.Instance;
        if (pci == null) {
            return null;
        }
        if (TutorialGate.MenuState != 1) {
            return Lit(TierOneRect(pci));
        }
        int cloak = pci.TutorialUnitSlot(CloakExample);
        int reveal = pci.TutorialUnitSlot(RevealExample);
        return Lit(pci.TutorialGridSlotRect(cloak), pci.TutorialGridSlotRect(reveal));
    }

    // The symbols on a unit button, and what grey and colour mean.
    private static void BuildFeatureRows(VisualElement box) {
        AddFeatureRow(box, CardStatusIcon.Kind.Flying, true, "1. Flying", "this unit flies over the ground. Only units with an anti-air attack can hit it.");
        AddFeatureRow(box, CardStatusIcon.Kind.Cloaked, true, "2. Cloaked", "enemies cannot see or target this unit unless a detector reveals it.");
        AddFeatureRow(box, CardStatusIcon.Kind.Detector, true, "3. Reveal", "this unit can see cloaked units, which lets your whole army shoot them.");
        AddFeatureRow(box, CardStatusIcon.Kind.AirFirst, true, "Air First / Ground First", "it shoots that kind of target first when one is in range (lavender: air, green: ground).");
        AddFeatureRow(box, CardStatusIcon.Kind.Mark, true, "Mark and Detonate", "Eldarian units mark enemies (a pink diamond) and detonate marks for bonus damage. The previous step explains them.");
        AddFeatureRow(box, CardStatusIcon.Kind.Cloaked, false, "Grey symbol", "an upgrade can give the unit this ability, but you have not bought it yet. The Sniper can learn to cloak and the M.C.L.A.V. can learn to reveal, so both show a grey symbol for now.");
        var end = new Label("A symbol in color means the unit has that ability right now.");
        end.style.whiteSpace = WhiteSpace.Normal;
        end.style.fontSize = 13;
        end.style.color = new Color(0.85f, 0.90f, 0.95f);
        end.pickingMode = PickingMode.Ignore;
        box.Add(end);
    }

    /// <summary>
    /// active false draws the grey version, used by the "Grey symbol" row. flexShrink on the label
    /// lets long meanings wrap beside the fixed 20-pixel icon.
    /// </summary>
    private static void AddFeatureRow(VisualElement box, CardStatusIcon.Kind kind, bool active, string name, string meaning) {
        var row = new VisualElement { pickingMode = PickingMode.Ignore };
        row.style.flexDirection = FlexDirection.Row;
        row.style.alignItems = Align.FlexStart;
        row.style.marginBottom = 6;
        var icon = new CardStatusIcon(kind, active, 20f, new Color(0.04f, 0.08f, 0.13f, 0.96f));
        icon.style.marginRight = 8f;
        icon.style.marginTop = 1f;
        var label = new Label(name + ": " + meaning);
        label.style.whiteSpace = WhiteSpace.Normal;
        label.style.flexShrink = 1f;
        label.style.fontSize = 13;
        label.style.color = new Color(0.85f, 0.90f, 0.95f);
        label.pickingMode = PickingMode.Ignore;
        row.Add(icon);
        row.Add(label);
        box.Add(row);
    }

    /// <summary>
    /// If the command input reports no Formation or Wipe rectangles, as while the upgrade menu
    /// hides them, Back is lit instead.
    /// </summary>
    private List<Rect> FormationSpotlight() {
        PlayerCommandInput pci = PlayerCommandInput.Instance;
        if (pci == null) {
            return null;
        }
        // The Formation and Wipe buttons; Back while the upgrade menu hides them.
        List<Rect> slots = pci.TutorialFormationRects();
        return slots.Count > 0 ? slots : Lit(UiRect("BackButton"));
    }

    private string MoveOneStatus() {
        return TutorialGate.SelectedMarkers <= 0 ? "Click one of your units on the grid first." : "Selected. Now drag it to another square.";
    }

    /// <summary>
    /// Three messages by selection count: two or more, exactly one, or none.
    /// </summary>
    private string MoveGroupStatus() {
        if (TutorialGate.SelectedMarkers >= 2) {
            return TutorialGate.SelectedMarkers + " units selected. Now drag one of them to a new place.";
        }
        return TutorialGate.SelectedMarkers == 1 ? "Only one unit is selected. Box several, or double-click a unit." : "Select several units with a box or a double-click.";
    }

    // ---- helpers ----

    private RtsCameraController Rig {
        // Searches the scene only while no controller has been found, so a missing camera is
        // retried on each access.
        get {
            if (cameraRig == null) {
                cameraRig = UnityEngine.Object.FindAnyObjectByType<RtsCameraController>();
            }
            return cameraRig;
        }
    }

    /// <summary>
    /// Drops null entries and returns null when nothing remains. Every spotlight function returns
    /// through it, so "nothing to light" is always null, never an empty list.
    /// </summary>
    private static List<Rect> Lit(params Rect?[] rects) {
        var live = new List<Rect>();
        foreach (Rect? r in rects) {
            if (r != null) {
                live.Add(r.Value);
            }
        }
        return live.Count > 0 ? live : null;
    }

    // A HUD element by its CSS class, padded so the box sits proud of the
    // thing it names. Null while that element is not shown at all, so a
    // spotlight leaves the list the instant its element is hidden.
    private Rect? UiClassRect(string className) {
        // Q returns the first element with the class. The rectangle is padded 6 on every side, and
        // it is null while the element is hidden or narrower than 2, so its spotlight box drops
        // out as soon as the element hides.
        VisualElement el = root.Q<VisualElement>(null, className);
        if (el == null || el.resolvedStyle.display == DisplayStyle.None || el.worldBound.width < 2f) {
            return null;
        }
        Rect p = el.worldBound;
        return new Rect(p.xMin - 6f, p.yMin - 6f, p.width + 12f, p.height + 12f);
    }

    /// <summary>
    /// Same as UiClassRect, but finds the element by name.
    /// </summary>
    private Rect? UiRect(string elementName) {
        VisualElement el = root.Q<VisualElement>(elementName);
        if (el == null || el.resolvedStyle.display == DisplayStyle.None || el.worldBound.width < 2f) {
            return null;
        }
        Rect p = el.worldBound;
        return new Rect(p.xMin - 6f, p.yMin - 6f, p.width + 12f, p.height + 12f);
    }

    /// <summary>
    /// One query per zone kind, created on first use and kept for the controller's lifetime.
    /// </summary>
    private readonly Dictionary<Zone, EntityQuery> zoneQueries = new Dictionary<Zone, EntityQuery>();

    /// <summary>
    /// Reads the zone of team A, player slot 0, or team A's spawn strip, as a Rect in world x and
    /// z: Rect.y holds world z. With firstCellOnly the size is divided by the grid, so a 12 by 6
    /// zone on a 6 by 3 grid gives a 2 by 2 cell; max(1, ...) guards a zero grid size. Returns
    /// false when there is no world, no entity or no matching team.
    /// </summary>
    private bool ZoneWorld(Zone zone, bool firstCellOnly, out Rect world) {
        world = default;
        World ecs = World.DefaultGameObjectInjectionWorld;
        if (ecs == null) {
            return false;
        }
        EntityManager em = ecs.EntityManager;
        if (!zoneQueries.TryGetValue(zone, out EntityQuery q)) {
            switch (zone) {
                case Zone.Build: q = em.CreateEntityQuery(typeof(PlacementZone)); break;
                case Zone.Spawn: q = em.CreateEntityQuery(typeof(SpawnStrip)); break;
                case Zone.Economy: q = em.CreateEntityQuery(typeof(EconomyZone)); break;
                default: q = em.CreateEntityQuery(typeof(TierZone)); break;
            }
            zoneQueries[zone] = q;
        }
        if (q.IsEmptyIgnoreFilter) {
            return false;
        }
        float2 origin = default, size = default;
        int2 grid = new int2(1, 1);
        bool found = false;
        if (zone == Zone.Spawn) {
            foreach (SpawnStrip s in q.ToComponentDataArray<SpawnStrip>(Allocator.Temp)) {
                if (s.Team == TeamID.A) {
                    origin = s.Origin.ToFloat2(); size = s.Size.ToFloat2(); found = true; break;
                }
            }
        } else if (zone == Zone.Build) {
            foreach (PlacementZone z in q.ToComponentDataArray<PlacementZone>(Allocator.Temp)) {
                if (z.Team == TeamID.A && z.PlayerSlot == 0) {
                    origin = z.Origin; size = z.Size; grid = z.GridSize; found = true; break;
                }
            }
        } else if (zone == Zone.Economy) {
            foreach (EconomyZone z in q.ToComponentDataArray<EconomyZone>(Allocator.Temp)) {
                if (z.Team == TeamID.A && z.PlayerSlot == 0) {
                    origin = z.Origin; size = z.Size; grid = z.GridSize; found = true; break;
                }
            }
        } else {
            foreach (TierZone z in q.ToComponentDataArray<TierZone>(Allocator.Temp)) {
                if (z.Team == TeamID.A && z.PlayerSlot == 0) {
                    origin = z.Origin; size = z.Size; grid = z.GridSize; found = true; break;
                }
            }
        }
        if (!found) {
            return false;
        }
        if (firstCellOnly) {
            size /= new float2(math.max(1, grid.x), math.max(1, grid.y));
        }
        world = new Rect(origin.x, origin.y, size.x, size.y);
        return true;
    }

    // Four world corners projected through the camera and the panel into
    // panel coordinates.
    private Rect? ProjectRect(Rect world) {
        // Projects the four corners of the world rectangle, on the y = 0 ground plane, and returns
        // their padded panel-space bounding box. Null when any corner is behind the camera.
        Camera cam = Camera.main;
        if (cam == null || root.panel == null) {
            return null;
        }
        var corners = new Vector3[] {
            new Vector3(world.xMin, 0f, world.yMin), new Vector3(world.xMax, 0f, world.yMin),
            new Vector3(world.xMax, 0f, world.yMax), new Vector3(world.xMin, 0f, world.yMax),
        };
        var min = new Vector2(float.MaxValue, float.MaxValue);
        var max = new Vector2(float.MinValue, float.MinValue);
        foreach (Vector3 c in corners) {
            Vector3 sp = cam.WorldToScreenPoint(c);
            if (sp.z <= 0f) {
                return null;
            }
            // Screen y grows upward and panel y grows downward, hence Screen.height - sp.y before
            // converting.
            Vector2 p = RuntimePanelUtils.ScreenToPanel(root.panel, new Vector2(sp.x, Screen.height - sp.y));
            min = Vector2.Min(min, p);
            max = Vector2.Max(max, p);
        }
        return new Rect(min.x - 6f, min.y - 6f, max.x - min.x + 12f, max.y - min.y + 12f);
    }

    /// <summary>
    /// The projected zone, or null when the zone cannot be read or does not project.
    /// </summary>
    private Rect? ZoneScreenRect(Zone zone, bool firstCellOnly) {
        return ZoneWorld(zone, firstCellOnly, out Rect world) ? ProjectRect(world) : null;
    }

    /// <summary>
    /// fitting names the zone UpdateFit is framing and fitUntil ends that framing. FitFill is the
    /// share of the panel the zone should fill, FollowZoom the close zoom used on single units, and
    /// waveSpawnedAt the relative tick of the first wave seen in the watch step, -1 before it.
    /// </summary>
    private Zone? fitting;
    private float fitUntil;
    private const float FitFill = 0.85f;
    private const float FollowZoom = 0.3f;
    private int waveSpawnedAt = -1;

    /// <summary>
    /// Frames the zone for at most five seconds of unscaled time; BeginStep clears fitting at every
    /// step.
    /// </summary>
    private void StartFit(Zone zone) {
        fitting = zone;
        fitUntil = Time.unscaledTime + 5f;
    }

    // Glides the camera until the zone fills about FitFill of the panel,
    // re-checked every frame. The fit ends after five seconds or as soon as
    // the player moves the camera.
    private void UpdateFit() {
        // The fit stops once its time runs out or the player interrupts a glide. frac is the
        // larger of the zone's width and height shares of the panel, and nothing changes within
        // 0.03 of FitFill. Otherwise the zoom is scaled by frac / FitFill and clamped to 0.12..2.
        // For example, a zone filling 0.425 at zoom 1 asks for 0.5.
        if (!fitting.HasValue || Rig == null) {
            return;
        }
        if (Time.unscaledTime > fitUntil || Rig.GlideInterrupted) {
            fitting = null;
            return;
        }
        Rect? sr = ZoneScreenRect(fitting.Value, false);
        if (sr == null || !ZoneWorld(fitting.Value, false, out Rect world) || root.worldBound.width < 2f) {
            return;
        }
        float frac = Mathf.Max(sr.Value.width / root.worldBound.width, sr.Value.height / root.worldBound.height);
        if (frac <= 0.01f) {
            return;
        }
        if (Mathf.Abs(frac - FitFill) < 0.03f) {
            return;
        }
        Rig.GlideTo(new Vector3(world.center.x, 0f, world.center.y),
            Mathf.Clamp(Rig.ZoomScale * frac / FitFill, 0.12f, 2f));
    }

    /// <summary>
    /// Moves to the zone's centre but keeps the current zoom; StartFit handles the zoom.
    /// </summary>
    private void CentreOnZone(Zone zone) {
        if (Rig != null && ZoneWorld(zone, false, out Rect world)) {
            Rig.GlideTo(new Vector3(world.center.x, 0f, world.center.y), Rig.ZoomScale);
        }
    }

    private void GlideToZone(Zone zone, float zoom) {
        if (Rig != null && ZoneWorld(zone, false, out Rect world)) {
            Rig.GlideTo(new Vector3(world.center.x, 0f, world.center.y), zoom);
        }
    }

    /// <summary>
    /// Picks the marker with the smallest z, breaking near-ties within 0.01 by the smaller x. For
    /// example, (2, 0, 1) loses to (1, 0, 1.005). Returns false without command input or markers.
    /// </summary>
    private bool FirstMarker(out Vector3 position) {
        position = default;
        PlayerCommandInput pci = PlayerCommandInput.Instance;
        if (pci == null) {
            return false;
        }
        List<Vector3> all = pci.TutorialMarkerPositions();
        if (all.Count == 0) {
            return false;
        }
        position = all[0];
        foreach (Vector3 p in all) {
            if (p.z < position.z - 0.01f || (Mathf.Abs(p.z - position.z) <= 0.01f && p.x < position.x)) {
                position = p;
            }
        }
        return true;
    }

    private void GlideToFirstMarker(float zoom) {
        if (Rig != null && FirstMarker(out Vector3 p)) {
            Rig.GlideTo(new Vector3(p.x, 0f, p.z), zoom);
        }
    }

    /// <summary>
    /// A one-cell box centred on that marker, sized from the build zone's first cell, so it matches
    /// one grid square.
    /// </summary>
    private Rect? MarkerRect() {
        return FirstMarker(out Vector3 p) && ZoneWorld(Zone.Build, true, out Rect cell)
            ? ProjectRect(new Rect(p.x - cell.width * 0.5f, p.z - cell.height * 0.5f, cell.width, cell.height))
            : null;
    }

    // The unit-reading steps watch the player's newest own unit on the
    // battlefield.
    private Entity focusUnit = Entity.Null;
    /// <summary>
    /// Highest unit count seen since the wave spawned; ClashDone reads and raises it.
    /// </summary>
    private int peakUnits;
    private EntityQuery unitQuery;

    /// <summary>
    /// Chooses the newest own unit and glides to it at FollowZoom. When no unit exists, focusUnit
    /// stays Entity.Null and the later lookups return null.
    /// </summary>
    private void FocusOnOwnUnit() {
        World ecs = World.DefaultGameObjectInjectionWorld;
        focusUnit = FindNewestOwnUnit();
        if (ecs != null && Rig != null && focusUnit != Entity.Null) {
            Rig.GlideTo(ecs.EntityManager.GetComponentData<LocalTransform>(focusUnit).Position, FollowZoom);
        }
    }

    /// <summary>
    /// A 1.8-unit square around the unit on the ground, projected to the panel.
    /// </summary>
    private Rect? FocusedUnitRect() {
        World ecs = World.DefaultGameObjectInjectionWorld;
        if (ecs == null || focusUnit == Entity.Null || !ecs.EntityManager.Exists(focusUnit) || !ecs.EntityManager.HasComponent<LocalTransform>(focusUnit)) {
            return null;
        }
        float3 p = ecs.EntityManager.GetComponentData<LocalTransform>(focusUnit).Position;
        return ProjectRect(new Rect(p.x - 0.9f, p.z - 0.9f, 1.8f, 1.8f));
    }

    // Units are clickable here, so every on-screen unit is lit, nearest to
    // the screen centre first, up to eight.
    private List<Rect> BattleUnitsLit() {
        // Every unit entity whose 1.8-unit box projects onto the HUD is ranked by squared distance
        // from the panel centre, and the nearest eight are kept. CountUnits is called first only
        // to create unitQuery. Once a battle unit is selected, the selection panel is added so the
        // player can read it.
        var lit = new List<Rect>();
        World world = World.DefaultGameObjectInjectionWorld;
        if (world != null && root.panel != null) {
            if (unitQuery == default) {
                CountUnits();
            }
            var boxes = new List<KeyValuePair<float, Rect>>();
            var camera = new Vector2(root.worldBound.width * 0.5f, root.worldBound.height * 0.5f);
            var entities = unitQuery.ToEntityArray(Allocator.Temp);
            foreach (Entity e in entities) {
                if (!world.EntityManager.HasComponent<LocalTransform>(e)) {
                    continue;
                }
                float3 position = world.EntityManager.GetComponentData<LocalTransform>(e).Position;
                Rect? box = ProjectRect(new Rect(position.x - 0.9f, position.z - 0.9f, 1.8f, 1.8f));
                if (box == null || !root.worldBound.Overlaps(box.Value)) {
                    continue;
                }
                boxes.Add(new KeyValuePair<float, Rect>((box.Value.center - camera).sqrMagnitude, box.Value));
            }
            entities.Dispose();
            boxes.Sort((a, b) => a.Key.CompareTo(b.Key));
            for (int i = 0; i < boxes.Count && i < 8; i++) {
                lit.Add(boxes[i].Value);
            }
        }
        // Once a unit is selected, its card is lit too.
        if (TutorialGate.SelectedBattleUnits > 0) {
            Rect? panel = UiRect("SelectionPanel");
            if (panel != null) {
                lit.Add(panel.Value);
            }
        }
        return lit.Count <= 0 ? null : lit;
    }

    // A few big copies of real unit buttons, showing all three corner
    // symbols, with a legend under them.
    private void BuildZoomBox() {
        // Clears the box and rebuilds it from fresh button copies. Units the command input cannot
        // copy are left out, and without command input only the legend appears.
        zoomBox.Clear();
        PlayerCommandInput pci = PlayerCommandInput.Instance;
        var row = new VisualElement { pickingMode = PickingMode.Ignore };
        row.style.flexDirection = FlexDirection.Row;
        if (pci != null) {
            AddZoomed(row, pci, CloakExample, 0);
            AddZoomed(row, pci, RevealExample, 1);
            AddZoomed(row, pci, "Blade Master", 2);
            AddZoomed(row, pci, "Dark Elf", 3);
            AddZoomed(row, pci, "Flak Rig", 4);
        }
        zoomBox.Add(row);
        var note = new Label("<color=#9DB0C4>Top right</color>: flying, cloak, reveal (grey = an upgrade can give it)\n" +
            "<color=#FF7AC8>Top left</color>: Eldarian Mark and Detonate\n" +
            "<color=#7BD88F>Bottom left</color>: Ground First or Air First");
        note.style.whiteSpace = WhiteSpace.Normal;
        note.style.fontSize = 12;
        note.style.color = new Color(0.85f, 0.90f, 0.95f);
        note.style.marginTop = 6;
        note.pickingMode = PickingMode.Ignore;
        zoomBox.Add(note);
    }

    private static void AddZoomed(VisualElement row, PlayerCommandInput pci, string unitName, int iconSlot) {
        VisualElement button = pci.TutorialUnitButtonCopy(unitName, iconSlot);
        if (button == null) {
            return;
        }
        // big works out to 86.4, the same as 48 x 1.8, the scale applied below. Scaling does not
        // change layout size, so the fixed holder reserves the scaled space and the top-left
        // origin keeps the button inside it.
        const float big = 48f * 0.9f * 2; // 86.4
        // A fixed cell sized to the scaled button, so the row's flex sizing
        // does not squeeze it.
        var cell = new VisualElement { pickingMode = PickingMode.Ignore };
        cell.style.width = big + 4f;
        cell.style.marginRight = 8f;
        var holder = new VisualElement { pickingMode = PickingMode.Ignore };
        holder.style.width = big;
        holder.style.height = big;
        button.style.transformOrigin = new TransformOrigin(0f, 0f);
        button.style.scale = new Scale(new Vector3(1.8f, 1.8f, 1f));
        holder.Add(button);
        cell.Add(holder);
        var lbl = new Label(unitName) { pickingMode = PickingMode.Ignore };
        lbl.style.fontSize = 11;
        lbl.style.color = new Color(0.85f, 0.90f, 0.95f);
        lbl.style.marginTop = 3f;
        lbl.style.whiteSpace = WhiteSpace.Normal;
        cell.Add(lbl);
        row.Add(cell);
    }

    // Lines from the zoom box to the real Sniper and M.C.L.A.V. buttons in
    // the Command Panel, drawn as Bezier strokes.
    private readonly List<Rect> zoomTargets = new List<Rect>();
    /// <summary>
    /// Targets are rebuilt every frame, and only while the Tier 1 list is open; otherwise the list
    /// stays empty and DrawZoomLines draws nothing.
    /// </summary>
    private void UpdateZoomLines() {
        zoomTargets.Clear();
        PlayerCommandInput pci = PlayerCommandInput.Instance;
        if (pci != null && TutorialGate.MenuState == 1) {
            foreach (string unit in new[] { CloakExample, RevealExample }) {
                Rect? target = pci.TutorialGridSlotRect(pci.TutorialUnitSlot(unit));
                if (target != null) {
                    zoomTargets.Add(target.Value);
                }
            }
        }
        zoomLine.MarkDirtyRepaint();
    }

    /// <summary>
    /// Draws nothing while there are no targets, the box is hidden or not laid out. Each line
    /// leaves 40 left of the box's bottom-right corner and ends at the top centre of a target slot;
    /// the control points make it bow down from the box and drop onto the button.
    /// </summary>
    private void DrawZoomLines(MeshGenerationContext mgc) {
        if (zoomTargets.Count == 0 || zoomBox.resolvedStyle.display == DisplayStyle.None) {
            return;
        }
        Rect b = zoomBox.worldBound;
        if (b.width < 2f) {
            return;
        }
        Painter2D pe = mgc.painter2D;
        pe.lineWidth = 3f;
        pe.strokeColor = new Color(0.29f, 0.44f, 0.88f, 0.95f);
        pe.lineCap = LineCap.Round;
        foreach (Rect t in zoomTargets) {
            // From near the right end of the zoom box's bottom edge to the
            // top of the target button.
            Vector2 from = new Vector2(b.xMax - 40f, b.yMax);
            Vector2 to = new Vector2(t.center.x, t.yMin);
            pe.BeginPath();
            pe.MoveTo(from);
            pe.BezierCurveTo(from + new Vector2(30f, 90f), to + new Vector2(-70f, -110f), to);
            pe.Stroke();
        }
    }

    // The player's own unit with the highest spawn sequence.
    private Entity FindNewestOwnUnit() {
        // Among entities with team, spawn sequence and transform, and without Objective, keeps the
        // team Id 0 entity with the largest SpawnSequence. The query is created and disposed on
        // each call, and the result is Entity.Null when none matches.
        World ecs = World.DefaultGameObjectInjectionWorld;
        if (ecs == null) {
            return Entity.Null;
        }
        EntityManager em = ecs.EntityManager;
        Entity newest = Entity.Null;
        int best = -1;
        EntityQuery q = em.CreateEntityQuery(new EntityQueryDesc {
            All = new[] { ComponentType.ReadOnly<UnitTeam>(), ComponentType.ReadOnly<SpawnSequence>(), ComponentType.ReadOnly<LocalTransform>() },
            None = new[] { ComponentType.ReadOnly<Objective>() },
        });
        NativeArray<Entity> all = q.ToEntityArray(Allocator.Temp);
        foreach (Entity e in all) {
            if (em.GetComponentData<UnitTeam>(e).Id == 0) {
                int seq = em.GetComponentData<SpawnSequence>(e).Value;
                if (seq > best) {
                    best = seq;
                    newest = e;
                }
            }
        }
        all.Dispose();
        q.Dispose();
        return newest;
    }

    /// <summary>
    /// A 4.4-unit square around the current objective; null when there is none or it has no
    /// transform.
    /// </summary>
    private Rect? ObjectiveRect() {
        Entity objective = ReadObjective();
        World ecs = World.DefaultGameObjectInjectionWorld;
        if (objective == Entity.Null || ecs == null || !ecs.EntityManager.Exists(objective) || !ecs.EntityManager.HasComponent<LocalTransform>(objective)) {
            return null;
        }
        float3 p = ecs.EntityManager.GetComponentData<LocalTransform>(objective).Position;
        return ProjectRect(new Rect(p.x - 2.2f, p.z - 2.2f, 4.4f, 4.4f));
    }

    /// <summary>
    /// Keeps world x at 0 and moves to the spawn strip's z centre, so the view runs along the
    /// middle of the field.
    /// </summary>
    private void GlideToLane(float zoom) {
        if (Rig != null && ZoneWorld(Zone.Spawn, false, out Rect world)) {
            Rig.GlideTo(new Vector3(0f, 0f, world.center.y), zoom);
        }
    }

    /// <summary>
    /// Glides only when the objective exists and has a transform; otherwise the camera stays put.
    /// </summary>
    private void GlideToObjective(float zoom) {
        Entity objective = ReadObjective();
        World ecs = World.DefaultGameObjectInjectionWorld;
        if (Rig != null && objective != Entity.Null && ecs != null
            && ecs.EntityManager.Exists(objective) && ecs.EntityManager.HasComponent<LocalTransform>(objective)) {
            Rig.GlideTo(ecs.EntityManager.GetComponentData<LocalTransform>(objective).Position, zoom);
        }
    }

    // Lets the first Bit Generator be bought at once.
    private void RemoveCalibration() {
        // Writes through a writable buffer lookup and stores the modified copy back, since the
        // element is a struct. Only the first economy entry changes, the same one ReadEconomy
        // treats as the player's.
        if (!MakeQueries() || economyQuery.IsEmptyIgnoreFilter) {
            return;
        }
        DynamicBuffer<PlayerEconomy> economy = World.DefaultGameObjectInjectionWorld.EntityManager.GetBuffer<PlayerEconomy>(economyQuery.GetSingletonEntity(), false);
        if (economy.Length == 0) {
            return;
        }
        PlayerEconomy own = economy[0];
        own.IncomeCalibrateTicks = 0;
        economy[0] = own;
    }

    /// <summary>
    /// Reports the bits the player has next to the generator price in the text; null when the
    /// economy cannot be read.
    /// </summary>
    private string BitGenStatus() {
        return TryReadCurrency(out float b) ? "A Bit Generator costs 180 bits. You have " + Mathf.FloorToInt(b) + "." : null;
    }

    // During the wave-watching step the camera follows the newest own unit.
    private void FollowSpawnedUnit() {
        // Stops following once the player interrupts a glide. When the tracked unit is gone, the
        // newest own unit replaces it. The first call also ends any zone fit and zooms in to
        // FollowZoom, and later calls only follow.
        World ecs = World.DefaultGameObjectInjectionWorld;
        if (ecs == null || Rig == null || Rig.GlideInterrupted) {
            return;
        }
        EntityManager em = ecs.EntityManager;
        if (followed == Entity.Null || !em.Exists(followed) || !em.HasComponent<LocalTransform>(followed)) {
            followed = FindNewestOwnUnit();
            if (followed == Entity.Null) {
                return;
            }
        }
        Rig.Follow(em.GetComponentData<LocalTransform>(followed).Position);
        if (!following) {
            following = true;
            fitting = null;
            Rig.GlideTo(em.GetComponentData<LocalTransform>(followed).Position, FollowZoom);
        }
    }

    /// <summary>
    /// The query counts non-objective entities with health and team, of every team; it is created
    /// once and reused by BattleUnitsLit.
    /// </summary>
    private int CountUnits() {
        World ecs = World.DefaultGameObjectInjectionWorld;
        if (ecs == null) {
            return 0;
        }
        if (unitQuery == default) {
            unitQuery = ecs.EntityManager.CreateEntityQuery(new EntityQueryDesc {
                All = new[] { ComponentType.ReadOnly<UnitHealth>(), ComponentType.ReadOnly<UnitTeam>() },
                None = new[] { ComponentType.ReadOnly<Objective>() },
            });
        }
        return unitQuery.CalculateEntityCount();
    }

    // Done once a wave has spawned and the unit count has started to drop,
    // or a while after the spawn in any case.
    private bool ClashDone() {
        // Waits until the wave index passes its step-begin value. The first call after that
        // records the tick and the unit count and returns false. Later calls raise the peak, and
        // the step is done when the count drops below it or more than 1500 ticks have passed. For
        // example, 12 units, then 14, then 13 finishes the step.
        if (ReadWave() <= waveBase) {
            return false;
        }
        int units = CountUnits();
        if (waveSpawnedAt < 0) {
            waveSpawnedAt = client.TutorialRelTick;
            peakUnits = units;
            return false;
        }
        if (units > peakUnits) {
            peakUnits = units;
        }
        return units < peakUnits || client.TutorialRelTick - waveSpawnedAt > 1500;
    }

    /// <summary>
    /// Before the wave, shows the remaining time rounded up and floored at 0, so 4.2 seconds left
    /// reads "5 s".
    /// </summary>
    private string WaveStatus() {
        if (ReadWave() <= waveBase) {
            if (!MakeQueries() || waveQuery.IsEmptyIgnoreFilter) {
                return null;
            }
            WaveTimer timer = waveQuery.GetSingleton<WaveTimer>();
            return "Next wave in " + Mathf.Max(0, Mathf.CeilToInt((timer.Interval - timer.Elapsed).ToFloat())) + " s.";
        }
        return "The wave is out. Watching them march to the middle...";
    }

    /// <summary>
    /// Commands of type t sent since the current step began.
    /// </summary>
    private int Since(CommandType t) {
        return client.TutorialSent(t) - sentBase[(int)t & 31];
    }

    /// <summary>
    /// Reads the selection from the first race card's "selected" class.
    /// </summary>
    private bool EarthlingsCardSelected() {
        VisualElement cards = root.Q<VisualElement>("RaceCards");
        return cards != null && cards.childCount > 0 && cards[0].ClassListContains("selected");
    }

    /// <summary>
    /// Reads the first entry of the PlayerRace buffer. Race 0 is the race the race steps restrict
    /// the choice to.
    /// </summary>
    private string RaceStatus() {
        World ecs = World.DefaultGameObjectInjectionWorld;
        if (ecs == null) {
            return null;
        }
        EntityQuery q = ecs.EntityManager.CreateEntityQuery(typeof(PlayerRace));
        if (q.IsEmptyIgnoreFilter) {
            return null;
        }
        DynamicBuffer<PlayerRace> races = ecs.EntityManager.GetBuffer<PlayerRace>(q.GetSingletonEntity(), true);
        if (races.Length == 0 || !races[0].Chosen) {
            return "Press the lit-up Lock In button.";
        }
        if (races[0].Race != 0) {
            return "You locked in a different race. You can carry on, but the examples here use the Earthlings.";
        }
        return "Earthlings locked in. Waiting for the match to start.";
    }

    private string BitsStatus() {
        return TryReadCurrency(out float b) ? "You have " + Mathf.FloorToInt(b) + " bits." : null;
    }

    /// <summary>
    /// Returns false only while there is no world; once the queries exist, later calls return true
    /// at once.
    /// </summary>
    private bool MakeQueries() {
        if (queriesMade) {
            return true;
        }
        World ecs = World.DefaultGameObjectInjectionWorld;
        if (ecs == null) {
            return false;
        }
        EntityManager em = ecs.EntityManager;
        waveQuery = em.CreateEntityQuery(typeof(WaveTimer));
        economyQuery = em.CreateEntityQuery(typeof(PlayerEconomy));
        objectiveQuery = em.CreateEntityQuery(typeof(ObjectiveProgress));
        queriesMade = true;
        return true;
    }

    /// <summary>
    /// 0 when the wave timer cannot be read, so a missing timer is never mistaken for a new wave.
    /// </summary>
    private int ReadWave() {
        if (!MakeQueries() || waveQuery.IsEmptyIgnoreFilter) {
            return 0;
        }
        return waveQuery.GetSingleton<WaveTimer>().WaveIndex;
    }

    /// <summary>
    /// Both outputs come from economy entry 0. On failure they stay 0 and the result is false, and
    /// the economy Done tests check that result before comparing.
    /// </summary>
    private bool ReadEconomy(out int bitGenerators, out int highestTier) {
        bitGenerators = 0;
        highestTier = 0;
        if (!MakeQueries() || economyQuery.IsEmptyIgnoreFilter) {
            return false;
        }
        DynamicBuffer<PlayerEconomy> economy = World.DefaultGameObjectInjectionWorld.EntityManager.GetBuffer<PlayerEconomy>(economyQuery.GetSingletonEntity(), true);
        if (economy.Length == 0) {
            return false;
        }
        bitGenerators = economy[0].IncomeUpgradesPurchased;
        highestTier = economy[0].HighestTierUnlocked;
        return true;
    }

    /// <summary>
    /// Bits from economy entry 0, converted from the economy's stored number type with ToFloat.
    /// </summary>
    private bool TryReadCurrency(out float bits) {
        bits = 0f;
        if (!MakeQueries() || economyQuery.IsEmptyIgnoreFilter) {
            return false;
        }
        DynamicBuffer<PlayerEconomy> economy = World.DefaultGameObjectInjectionWorld.EntityManager.GetBuffer<PlayerEconomy>(economyQuery.GetSingletonEntity(), true);
        if (economy.Length == 0) {
            return false;
        }
        PlayerEconomy own = economy[0];
        bits = own.Currency.ToFloat();
        return true;
    }

    /// <summary>
    /// Entity.Null when no ObjectiveProgress exists. The last step's Done compares this entity with
    /// objectiveBase.
    /// </summary>
    private Entity ReadObjective() {
        if (!MakeQueries() || objectiveQuery.IsEmptyIgnoreFilter) {
            return Entity.Null;
        }
        return objectiveQuery.GetSingleton<ObjectiveProgress>().CurrentForTeamA;
    }

    // Keeps the card clear of the Command Panel below it.
    private void FitCard() {
        // The card starts 70 below the top, so 70 is taken off the space above the command panel.
        // For example, a command panel starting at 760 gives a limit of 748 and a maximum height
        // of 678. A panel starting at 150 or higher up is ignored, and 180 is the floor.
        float limit = root.worldBound.height - 24f;
        Rect? commands = UiRect("CommandCard");
        if (commands != null && commands.Value.yMin > 150f) {
            limit = commands.Value.yMin - 12f;
        }
        card.style.maxHeight = Mathf.Max(180f, limit - 70f);
    }

    /// <summary>
    /// Order matters: card fitting and pointer tracking run even after the lesson ends. Everything
    /// else waits for set-up to finish. While a completed step waits out its second, the status,
    /// overlays and gates are not refreshed.
    /// </summary>
    public void Tick() {
        FitCard();
        UpdatePointerOverCard();
        if (finished) {
            return;
        }
        if (client.TutorialSettingUp) {
            // The set-up message has no status, no wait button and no skip button, so nothing can
            // advance during set-up.
            Show("Setting up your match", "A recorded game is playing out to the point where you take over. This only takes a moment.", null, false, false, "");
            stepLabel.text = "";
            return;
        }
        if (!started) {
            started = true;
            // The start-of-tutorial snapshot for the AlreadyDone tests is taken before the first
            // step begins, because BeginStep evaluates AlreadyDone at once.
            ReadEconomy(out int generators, out tierAtStart);
            econAtStart = generators;
            BeginStep(TutorialPlan.ChosenFirstStep);
        }
        if (stepIndex < 0 || stepIndex >= steps.Count) {
            return;
        }
        PollKeys();
        if (zoomLine.style.display == DisplayStyle.Flex) {
            UpdateZoomLines();
        }
        Step step = steps[stepIndex];
        if (doneAt >= 0f) {
            if (Time.unscaledTime >= doneAt) {
                Advance();
            }
            return;
        }
        // A null Status function, a teasing step, or a null result all show as an empty line.
        statusLabel.text = step.Status == null || teasing ? "" : step.Status() ?? "";
        UpdateTasks();
        UpdateFit();
        PlaceCallout(step);
        PlaceFakeEffects();
        PlaceSymbolRow();
        PlaceBankSample();
        List<Rect> lit = step.Spotlight?.Invoke();
        // Clicks are locked on NoClicks and info steps, on teasing steps, and on any step with
        // something lit. Under a lock each purchase gate opens only when the step allows it. A
        // step with no spotlight, such as the chat step, leaves every gate open. Wipe is never
        // allowed under a lock.
        bool locked = step.NoClicks || step.Info || teasing || (lit != null && lit.Count > 0);
        // While the upgrade menu is open, Back stays clickable too.
        if (locked && !step.NoClicks && step.Spotlight != null && TutorialGate.MenuState == 2) {
            Rect? back = UiRect("BackButton");
            if (back != null) {
                // Copied before adding Back, so a list returned by a spotlight function is not
                // changed.
                lit = lit != null ? new List<Rect>(lit) : new List<Rect>();
                lit.Add(back.Value);
            }
        }
        TutorialGate.ClickLock = locked;
        TutorialGate.AllowPlace = !locked || step.AllowPlace;
        TutorialGate.AllowUpgrade = !locked || step.AllowUpgrade;
        TutorialGate.AllowEconomy = !locked || step.AllowEconomy;
        TutorialGate.AllowTier = !locked || step.AllowTier;
        TutorialGate.AllowWipe = !locked;
        // NoClicks steps pass no lit rectangles, so no click gets through, even though the
        // spotlight may still be drawn.
        TutorialGate.LitRects = step.NoClicks ? null : lit;
        spotlight.Show(lit);
        // Follows only at WatchStep, and only after ClashDone has recorded the spawn.
        if (stepIndex == WatchStep && waveSpawnedAt >= 0) {
            FollowSpawnedUnit();
        }
        // Completion pauses the match and hides the spotlight. The next frames return early
        // through doneAt until Advance runs one second later.
        if (!teasing && step.Done()) {
            doneAt = Time.unscaledTime + 1f;
            spotlight.Show(null);
            titleLabel.text = "Nice!  " + step.Title;
            client.TutorialPaused = true;
        }
    }

    // The fake effects box sits over the real one, or top-left while the
    // real one is not shown.
    private void PlaceFakeEffects() {
        // When the real effects box is visible, the sample takes its left, top and width, relative
        // to the HUD root. Otherwise it falls back to a fixed spot at 24, 90, 250 wide.
        if (fakeEffects.style.display == DisplayStyle.None) {
            return;
        }
        VisualElement panel = root.Q<VisualElement>("SelectionPanel");
        VisualElement effects = panel != null ? panel.Q<VisualElement>(null, "unit-effects") : null;
        if (effects != null && effects.resolvedStyle.display != DisplayStyle.None && effects.worldBound.width >= 2f) {
            Rect r = effects.worldBound;
            fakeEffects.style.left = r.xMin - root.worldBound.xMin;
            fakeEffects.style.top = r.yMin - root.worldBound.yMin;
            fakeEffects.style.width = r.width;
            return;
        }
        fakeEffects.style.left = 24f;
        fakeEffects.style.top = 90f;
        fakeEffects.style.width = 250f;
    }

    // The sample symbols float over the focused unit's head.
    private void PlaceSymbolRow() {
        // Projects a point 2.3 units above the unit and centres the row on it. Before layout the
        // width and height read NaN or tiny, so 190 by 42 is assumed. The row is not moved when
        // the unit is gone or behind the camera.
        if (symbolRow.style.display == DisplayStyle.None) {
            return;
        }
        World ecs = World.DefaultGameObjectInjectionWorld;
        Camera cam = Camera.main;
        if (ecs == null || cam == null || root.panel == null || focusUnit == Entity.Null
            || !ecs.EntityManager.Exists(focusUnit) || !ecs.EntityManager.HasComponent<LocalTransform>(focusUnit)) {
            return;
        }
        float3 p = ecs.EntityManager.GetComponentData<LocalTransform>(focusUnit).Position;
        Vector3 sp = cam.WorldToScreenPoint(new Vector3(p.x, p.y + 2.3f, p.z));
        if (sp.z <= 0f) {
            return;
        }
        Vector2 panelPos = RuntimePanelUtils.ScreenToPanel(root.panel, new Vector2(sp.x, Screen.height - sp.y));
        float w = symbolRow.resolvedStyle.width;
        if (float.IsNaN(w) || w < 10f) {
            w = 190f;
        }
        float h = symbolRow.resolvedStyle.height;
        if (float.IsNaN(h) || h < 10f) {
            h = 42f;
        }
        symbolRow.style.left = panelPos.x - w * 0.5f - root.worldBound.xMin;
        symbolRow.style.top = panelPos.y - h * 0.5f - root.worldBound.yMin;
    }

    // The sample Bit Bank card, under the zone count.
    private Rect? BankSampleRect() {
        // Centred under the zones counter and 10 below it, sized to the sample scaled 1.7. Null
        // while the sample is hidden or the counter is not shown.
        if (bankSample.style.display == DisplayStyle.None) {
            return null;
        }
        Rect? zones = UiClassRect("status-zones");
        if (zones == null) {
            return null;
        }
        const float scale = 1.7f;
        float w = ZoneBankLabels.SampleWidth * scale;
        float h = ZoneBankLabels.SampleHeight * scale;
        return new Rect(zones.Value.center.x - w * 0.5f, zones.Value.yMax + 10f, w, h);
    }

    private void PlaceBankSample() {
        Rect? r = BankSampleRect();
        if (r == null) {
            return;
        }
        // The sample is positioned at its unscaled width. Scaling about its top centre then grows
        // it evenly to both sides, so it ends up filling the rectangle BankSampleRect computes.
        bankSample.style.left = r.Value.center.x - ZoneBankLabels.SampleWidth * 0.5f - root.worldBound.xMin;
        bankSample.style.top = r.Value.yMin - root.worldBound.yMin;
    }

    private static void BuildBankRows(VisualElement box) {
        // One example per part of the bank card, top to bottom.
        AddExample(box, "BIT BANK", "The card's name. It floats over the bit pump of a zone the enemy holds.");
        AddExample(box, "0000 0000 0001 0110", "The bank in binary, like a card number. The dim zeros in front are padding.");
        AddExample(box, "BITS 22", "The same bank in plain numbers: what each player on your team is paid when the zone is taken back.");
        AddExample(box, "HOLD TO CLAIM", "Take the zone back to collect it. The card takes the colour of the team holding the zone.");
    }

    // The focused unit and the sample symbols over it.
    private List<Rect> UnitSymbolsLit() {
        // The focused unit's box plus the symbol row padded 4 sideways and 3 vertically; either
        // drops out when missing.
        Rect? zoomed = FocusedUnitRect();
        Rect? copies = symbolRow.style.display == DisplayStyle.None || symbolRow.worldBound.width < 2f
            ? (Rect?)null
            : symbolRow.worldBound is Rect w ? new Rect(w.xMin - 4f, w.yMin - 3f, w.width + 8f, w.height + 6f) : (Rect?)null;
        return Lit(zoomed, copies);
    }

    // The fake effects box, padded.
    private List<Rect> FakeEffectsLit() {
        // The sample effects box padded 4 sideways and 3 vertically, or null while hidden or not
        // laid out.
        if (fakeEffects.style.display == DisplayStyle.None || fakeEffects.worldBound.width < 2f) {
            return null;
        }
        Rect b = fakeEffects.worldBound;
        var lit = new List<Rect>();
        lit.Add(new Rect(b.xMin - 4f, b.yMin - 3f, b.width + 8f, b.height + 6f));
        return lit;
    }

    // The callout sits to the right of the demo card, level with the part it
    // explains, and is re-placed every frame.
    private void PlaceCallout(Step step) {
        // The left edge sits 14 right of the whole demo card. The top follows the explained part
        // but is held 12 clear of the bottom and 8 clear of the top. For example, a part at 900
        // with an 80-tall callout in a 1000-tall root stays at 900; a 150-tall callout moves up to
        // 838.
        if (calloutBox.style.display == DisplayStyle.None) {
            return;
        }
        Rect? bit = TutorialDemoCard.RectOf(demoCard, step.CalloutPart);
        Rect? whole = TutorialDemoCard.RectOf(demoCard, TutorialDemoCard.Part.Whole);
        if (bit == null || whole == null) {
            return;
        }
        float h = calloutBox.resolvedStyle.height;
        if (float.IsNaN(h)) {
            h = 80f;
        }
        float top = Mathf.Min(bit.Value.yMin, root.worldBound.height - h - 12f);
        calloutBox.style.left = whole.Value.xMax + 14f;
        calloutBox.style.top = Mathf.Max(8f, top);
    }

    private void UpdatePointerOverCard() {
        var mouse = Mouse.current;
        // Reset to false every frame, then set only when the mouse position, converted to panel
        // space with y flipped, lies inside the card.
        TutorialGate.PointerOverCard = false;
        if (mouse == null || root.panel == null || card.resolvedStyle.display == DisplayStyle.None) {
            return;
        }
        Vector2 p = mouse.position.ReadValue();
        Vector2 panelPos = RuntimePanelUtils.ScreenToPanel(root.panel, new Vector2(p.x, Screen.height - p.y));
        TutorialGate.PointerOverCard = card.worldBound.Contains(panelPos);
    }

    /// <summary>
    /// Clears any pending completion and begins the next step; hidden steps are skipped inside
    /// BeginStep.
    /// </summary>
    void Advance() {
        doneAt = -1f;
        BeginStep(stepIndex + 1);
    }

    /// <summary>
    /// Skips steps whose ShowIf is false. Past the end it closes the lesson; otherwise it snapshots
    /// every counter the tests compare against. The gates are cleared, the economy and tier blocks
    /// set, AlreadyDone checked, and only then OnBegin runs, so a step's own limits survive. The
    /// card text is filled last.
    /// </summary>
    void BeginStep(int index) {
        while (index < steps.Count && steps[index].ShowIf != null && !steps[index].ShowIf()) {
            index++;
        }
        // Cleared on both paths, so a previous step's extras never stay on the closing card.
        extrasBox.Clear();
        if (index >= steps.Count) {
            // The plan is over: release every gate so the match is an
            // ordinary one from here on.
            finished = true;
            TutorialGate.ClearLimits();
            demoCard.style.display = DisplayStyle.None;
            fakeEffects.style.display = DisplayStyle.None;
            symbolRow.style.display = DisplayStyle.None;
            calloutBox.style.display = DisplayStyle.None;
            spotlight.Show(null);
            Show("Mini-base destroyed!",
                "You have been through the whole loop: pick, build, upgrade, spawn, repeat.\n" +
                "Next comes the main base. It has two beams that never stop climbing and two missile launchers whose missiles burst into seven blasts, hitting ground and air. Click it to read its card. It is much tougher than the mini-base, so you will need a large army, sent in together, to destroy it.\n" +
                "Keep playing this match if you want to try, or press Quit tutorial to go back to the menu.",
                null, false, false, "");
            stepLabel.text = "";
            // Unpauses the match and ends the lesson; Tick stops step processing from here on.
            client.TutorialPaused = false;
            return;
        }
        stepIndex = index;
        // Each step starts with its body scrolled to the top.
        bodyScroll.scrollOffset = Vector2.zero;
        // Fills all 32 slots, one per command type value from 0 to 31, for Since.
        for (int i = 0; i < sentBase.Length; i++) {
            sentBase[i] = client.TutorialSent((CommandType)i);
        }
        pingBase = client.TutorialPings;
        chatBase = client.TutorialChats;
        buyBase = client.TutorialUpgradeBuyCount;
        keysSeen.Clear();
        minimapBase = MinimapController.ClickJumps;
        waveBase = ReadWave();
        waveSpawnedAt = -1;
        peakUnits = 0;
        ReadEconomy(out econBase, out tierBase);
        objectiveBase = ReadObjective();
        Step s = steps[index];
        demoCard.style.display = s.Demo ? DisplayStyle.Flex : DisplayStyle.None;
        fakeEffects.style.display = s.FakeEffects ? DisplayStyle.Flex : DisplayStyle.None;
        symbolRow.style.display = s.UnitSymbols ? DisplayStyle.Flex : DisplayStyle.None;
        bankSample.style.display = s.BankSample ? DisplayStyle.Flex : DisplayStyle.None;
        // The box and its lines share one display setting, so they show and hide together.
        zoomBox.style.display = zoomLine.style.display = s.Zoom ? DisplayStyle.Flex : DisplayStyle.None;
        if (s.Zoom) {
            BuildZoomBox();
        } else {
            PlayerCommandInput.Instance?.TutorialReleaseIcons();
        }
        if (s.UnitSymbols) {
            symbolRow.Clear();
            CardStatusIcon.Kind[] shown = s.SymbolKinds ?? new[] {
                CardStatusIcon.Kind.Root, CardStatusIcon.Kind.Disarmed, CardStatusIcon.Kind.Grounded, CardStatusIcon.Kind.Seed,
            };
            foreach (CardStatusIcon.Kind kind in shown) {
                CardStatusIcon ic = new CardStatusIcon(kind, true, 30f, new Color(0f, 0f, 0f, 0f));
                ic.style.marginLeft = ic.style.marginRight = 3f;
                symbolRow.Add(ic);
            }
        }
        calloutBox.Clear();
        calloutBox.style.display = DisplayStyle.None;
        if (s.Demo && !string.IsNullOrEmpty(s.CalloutMarkup)) {
            calloutBox.Add(CardStatusIcon.Inline(s.CalloutMarkup, "", 16f, CardBack, false, new Color(1f, 0.90f, 0.60f), 15f));
            var text = new Label(s.CalloutText ?? "");
            text.style.whiteSpace = WhiteSpace.Normal;
            text.style.fontSize = 13;
            text.style.color = new Color(0.85f, 0.90f, 0.95f);
            text.style.marginTop = 4f;
            text.pickingMode = PickingMode.Ignore;
            calloutBox.Add(text);
            calloutBox.style.display = DisplayStyle.Flex;
        }
        // Steps without RunsTime pause the match until they are done or skipped.
        client.TutorialPaused = !s.RunsTime;
        following = false;
        followed = Entity.Null;
        fitting = null;
        // Every step starts from cleared gates. Economy and tier purchases stay blocked before
        // their own steps, and the ones after keep them open.
        TutorialGate.ClearLimits();
        TutorialGate.BlockEconomy = index < econStep;
        TutorialGate.BlockTier = index < tierStep;
        // Checked before OnBegin, so OnBegin sees the final value.
        teasing = s.AlreadyDone != null && s.AlreadyDone();
        s.OnBegin?.Invoke();
        s.Extras?.Invoke(extrasBox);
        // The step's task checklist (hidden when it has none, or when the
        // outcome was already reached).
        BuildTasks(teasing ? null : s.Tasks);
        // An information step, or one already done, only needs Next.
        bool layDown = s.Info || teasing;
        // Teasing swaps in the already-done title and body, drops status and the wait button, and
        // the footer explains whether the match is paused or running.
        Show(teasing ? s.AlreadyTitle : s.Title, teasing ? s.AlreadyBody : s.Body, teasing ? null : s.Status, s.OfferWait && !teasing, true,
            layDown ? "The match is paused."
                : s.RunsTime ? "The match is running while you watch." : "The match is paused until you do this.");
        titleLabel.style.color = s.Friendly ? new Color(0.37f, 0.89f, 0.50f) : Color.white;
        titleLabel.style.fontSize = s.Friendly ? 30 : 18;
        titleLabel.style.unityFontStyleAndWeight = s.Friendly ? FontStyle.Bold : FontStyle.Normal;
        skipButton.text = layDown ? "Next" : "Skip step";
        // The counter uses the list position, so skipped steps still use up numbers.
        stepLabel.text = "Step " + (index + 1) + " of " + steps.Count;
    }

    // Fills the card's texts and shows the buttons a step needs.
    void Show(string title, string body, Func<string> status, bool offerWait, bool canSkip, string paused) {
        // Status is evaluated once here; Tick refreshes it every frame afterwards.
        titleLabel.text = title;
        bodyLabel.text = body;
        statusLabel.text = status != null ? status() ?? "" : "";
        pausedLabel.text = paused;
        waitButton.style.display = offerWait ? DisplayStyle.Flex : DisplayStyle.None;
        skipButton.style.display = canSkip ? DisplayStyle.Flex : DisplayStyle.None;
    }

    /// <summary>
    /// The dark card colour used as the background for inline icon markup.
    /// </summary>
    private static readonly Color CardBack = new Color(0.04f, 0.08f, 0.13f, 0.96f);

    // The ticked-task list. Each task polls its own test every frame and
    // ticks itself once it comes true; the step's own test may demand
    // several at once, so this is the live progress readout.
    private readonly List<TaskRow> taskRows = new List<TaskRow>();

    /// <summary>
    /// One checklist chip and its test. Ticked is sticky: once the test has passed, the chip stays
    /// ticked even if the test later turns false.
    /// </summary>
    private sealed class TaskRow {
        public VisualElement Row;
        public TaskBox Box;
        public Label Text;
        public Func<bool> Test;
        public bool Ticked;
    }

    /// <summary>
    /// Builds chips from the step's Tasks function, or hides the list when there are none. The
    /// basis gives three or more tasks 30% each, two 46% and one 96%, and flexGrow fills the rest.
    /// With wrapping, six tasks make two rows of three. UpdateTasks runs at once so chips already
    /// true show ticked.
    /// </summary>
    private void BuildTasks(Func<TutorialController.TaskItem[]> make) {
        taskRows.Clear();
        tasksBox.Clear();
        TutorialController.TaskItem[] items = make?.Invoke();
        bool any = items != null && items.Length > 0;
        tasksBox.style.display = tasksProgress.style.display = any ? DisplayStyle.Flex : DisplayStyle.None;
        if (!any) {
            return;
        }
        // Tasks share a row: three or more take a third each, two a half.
        float basis = items.Length >= 3 ? 30f : items.Length == 2 ? 46f : 96f;
        foreach (TutorialController.TaskItem item in items) {
            var row = new VisualElement { pickingMode = PickingMode.Ignore };
            row.style.flexDirection = FlexDirection.Row;
            row.style.alignItems = Align.Center;
            row.style.flexBasis = Length.Percent(basis);
            row.style.flexGrow = 1f;
            row.style.marginRight = row.style.marginBottom = 4f;
            row.style.paddingLeft = row.style.paddingRight = 7f;
            row.style.paddingTop = row.style.paddingBottom = 5f;
            row.style.borderBottomWidth = row.style.borderLeftWidth = row.style.borderRightWidth = row.style.borderTopWidth = 1f;
            row.style.borderBottomLeftRadius = row.style.borderBottomRightRadius = row.style.borderTopLeftRadius = row.style.borderTopRightRadius = 6f;
            var box = new TaskBox();
            var text = new Label(item.Label) { pickingMode = PickingMode.Ignore };
            text.style.fontSize = 12;
            text.style.whiteSpace = WhiteSpace.Normal;
            text.style.flexShrink = 1f;
            row.Add(box);
            row.Add(text);
            tasksBox.Add(row);
            taskRows.Add(new TaskRow { Row = row, Box = box, Text = text, Test = item.Done });
        }
        UpdateTasks();
    }

    /// <summary>
    /// Polls the tests of unticked chips, counts ticked ones for the "n of m done" line, and
    /// repaints a tick box only when its state changes.
    /// </summary>
    private void UpdateTasks() {
        if (taskRows.Count == 0) {
            return;
        }
        int done = 0;
        foreach (TaskRow r in taskRows) {
            if (!r.Ticked && r.Test != null && r.Test()) {
                r.Ticked = true;
            }
            if (r.Ticked) {
                done++;
            }
            if (r.Box.Done != r.Ticked) {
                r.Box.MarkDirtyRepaint();
            }
            r.Box.Done = r.Ticked;
            Color border = r.Ticked ? new Color(0.18f, 0.49f, 0.31f) : new Color(0.17f, 0.25f, 0.33f);
            r.Row.style.borderBottomColor = r.Row.style.borderLeftColor = r.Row.style.borderRightColor = r.Row.style.borderTopColor = border;
            r.Row.style.backgroundColor = r.Ticked ? new Color(0.07f, 0.19f, 0.12f) : new Color(0.07f, 0.13f, 0.20f);
            r.Text.style.color = r.Ticked ? new Color(0.79f, 0.96f, 0.85f) : new Color(0.86f, 0.90f, 0.94f);
        }
        tasksProgress.text = done + " of " + taskRows.Count + " done";
    }

    // The drawn tick box: a square, filled green with a dark tick once its
    // task is done (a Painter2D path, so no font has to carry a checkmark
    // glyph).
    private sealed class TaskBox : VisualElement {
        /// <summary>
        /// Set by UpdateTasks; Draw reads it, so it must be followed by MarkDirtyRepaint to show.
        /// </summary>
        public bool Done;

        public TaskBox() {
            pickingMode = PickingMode.Ignore;
            style.width = 16f;
            style.height = 16f;
            style.flexShrink = 0f;
            style.marginRight = 7f;
            generateVisualContent += Draw;
        }

        /// <summary>
        /// Outlines the square 1 pixel inside the content box, filling it green when done, then
        /// draws the tick through three points at fixed fractions of the box. Nothing is drawn
        /// before layout, when the width is still under 2.
        /// </summary>
        private void Draw(MeshGenerationContext mgc) {
            Painter2D pe = mgc.painter2D;
            float w = contentRect.width, h = contentRect.height;
            if (w < 2f) {
                return; // first frame: no layout yet
            }
            pe.lineWidth = 1.5f;
            pe.strokeColor = Done ? new Color(0.22f, 0.76f, 0.42f) : new Color(0.44f, 0.52f, 0.60f);
            pe.fillColor = new Color(0.22f, 0.76f, 0.42f);
            pe.BeginPath();
            pe.MoveTo(new Vector2(1f, 1f));
            pe.LineTo(new Vector2(w - 1f, 1f));
            pe.LineTo(new Vector2(w - 1f, h - 1f));
            pe.LineTo(new Vector2(1f, h - 1f));
            pe.ClosePath();
            if (Done) {
                pe.Fill();
            }
            pe.Stroke();
            if (!Done) {
                return;
            }
            // The tick, left to right along the middle.
            pe.lineWidth = 2f;
            pe.strokeColor = new Color(0.02f, 0.13f, 0.06f);
            pe.lineJoin = LineJoin.Round;
            pe.BeginPath();
            pe.MoveTo(new Vector2(w * 0.24f, h * 0.52f));
            pe.LineTo(new Vector2(w * 0.43f, h * 0.72f));
            pe.LineTo(new Vector2(w * 0.77f, h * 0.30f));
            pe.Stroke();
        }
    }

    /// <summary>
    /// Data for one lesson step; BuildSteps sets only the fields a step needs. BeginStep reads the
    /// display, gate and baseline fields, and Tick polls Done, Status and Spotlight every frame.
    /// </summary>
    private class Step {
        public string Title;
        public string Body;
        /// <summary>
        /// Polled every frame unless the step is teasing; steps that set it to always false can
        /// only be left with Next.
        /// </summary>
        public Func<bool> Done;
        public bool RunsTime;
        public bool OfferWait;
        public bool Zoom;
        public bool Friendly;
        public bool AllowPlace;
        public bool AllowUpgrade;
        public bool AllowEconomy;
        public bool AllowTier;
        /// <summary>
        /// Built anew at each step begin by BuildTasks; the chips are progress only, and Done alone
        /// ends the step.
        /// </summary>
        public Func<TaskItem[]> Tasks;
        /// <summary>
        /// Locks every click and passes no lit rectangles to the gate, so only keys and the wheel
        /// work.
        /// </summary>
        public bool NoClicks;
        /// <summary>
        /// Locks clicks, relabels Skip as Next and tells the player the match is paused.
        /// </summary>
        public bool Info;
        public Func<string> Status;
        /// <summary>
        /// Returns padded panel-space rectangles, or null for nothing lit; any non-empty result
        /// also locks clicks outside the lit areas.
        /// </summary>
        public Func<List<Rect>> Spotlight;
        public Action OnBegin;
        public Action<VisualElement> Extras;
        public bool Demo;
        /// <summary>
        /// Tested once at step begin; true turns the step into a teasing step with the Already
        /// texts.
        /// </summary>
        public Func<bool> AlreadyDone;
        public string AlreadyTitle;
        public string AlreadyBody;
        public bool BankSample;
        /// <summary>
        /// A false result makes BeginStep skip the step entirely.
        /// </summary>
        public Func<bool> ShowIf;
        public string CalloutMarkup;
        public string CalloutText;
        public TutorialDemoCard.Part CalloutPart;
        public CardStatusIcon.Kind[] SymbolKinds;
        public bool UnitSymbols;
        public bool FakeEffects;
    }

    /// <summary>
    /// One checklist entry: the chip text and its polled test.
    /// </summary>
    public struct TaskItem {
        public string Label;
        public Func<bool> Done;
    }

    /// <summary>
    /// The zone kinds ZoneWorld can read, each backed by its own component query.
    /// </summary>
    private enum Zone {
        Build,
        Spawn,
        Economy,
        Tier,
    }
}
