/// <summary>The tutorial's table of contents: eight ready-made runs, each replayable
/// on its own and coming with its own demo board.</summary>
public static class TutorialPlan
{
    public struct Option
    {
        public string Title;
        public string Text;           // the row's subtitle: which steps and what runs behind them
        public string GhostId;        // the demo board
        /// <summary>
        /// Zero-based, so the text's step number is one more; "Steps 4 to 7" starts at index 3.
        /// </summary>
        public int FirstStep;         // first step index in the main Tutorial's step list
        /// <summary>
        /// Zero starts at once; later chapters wait long enough for the board to reach the state
        /// they teach.
        /// </summary>
        public int TakeoverSeconds;   // game seconds the demo board waits before handing itself over
        public bool RacePicked;       // jump to Choose Your Race instead of playing the welcome's race pick
    }

    /// <summary>
    /// Must match the step count in the main Tutorial; the option texts count steps 1 to 43.
    /// </summary>
    public const int StepCount = 43;
    public static int ChosenFirstStep;

    /// <summary>Every entry in the tutorial list, in list order.</summary>
    public static readonly TutorialPlan.Option[] Options = new[]
    {
        new TutorialPlan.Option
        {
            Title = "From the very beginning",
            Text = "Steps 1 to 43. A welcome, pick your race, then everything in order.",
            FirstStep = 0, TakeoverSeconds = 0, RacePicked = false,
            GhostId = "squishies_tutorial",
        },
        new TutorialPlan.Option
        {
            Title = "Camera controls",
            Text = "Steps 4 to 7. Move and zoom, rotate, the minimap, and snap back to your build area.",
            FirstStep = 3, TakeoverSeconds = 0, RacePicked = true,
            GhostId = "squishies_tutorial",
        },
        new TutorialPlan.Option
        {
            Title = "Building and your first wave",
            Text = "Steps 8 to 11. Pick the Riot Trooper, place three on your build area, then watch them spawn and clash.",
            FirstStep = 7, TakeoverSeconds = 0, RacePicked = true,
            GhostId = "squishies_tutorial",
        },
        new TutorialPlan.Option
        {
            Title = "Reading unit cards",
            Text = "Steps 12 to 29. Select a unit, hover a button for its card, then every part of the preview card and the selected-unit card, line by line, the effects box, the Eldarian mark, and the symbols on the unit buttons.",
            FirstStep = 11, TakeoverSeconds = 75, RacePicked = true,
            GhostId = "squishies_tutorial",
        },
        new TutorialPlan.Option
        {
            Title = "Income and tiers",
            Text = "Steps 30 to 33. A few minutes in: bit generators, the zones, then unlock the next tier.",
            FirstStep = 29, TakeoverSeconds = 195, RacePicked = true,
            GhostId = "squishies_swarm",
        },
        new TutorialPlan.Option
        {
            Title = "Upgrades and flavors",
            Text = "Steps 34 to 35. Nine minutes in: buy an upgrade, then pick a flavor.",
            FirstStep = 33, TakeoverSeconds = 540, RacePicked = true,
            GhostId = "squishies_swarm",
        },
        new TutorialPlan.Option
        {
            Title = "Team play and army buttons",
            Text = "Steps 36 to 40. Ping and chat, your teammates' side of the field, moving units, then Hold Formation and Digital Wipe.",
            FirstStep = 35, TakeoverSeconds = 540, RacePicked = true,
            GhostId = "squishies_swarm",
        },
        new TutorialPlan.Option
        {
            Title = "The mini-base",
            Text = "Steps 41 to 43. Study the enemy mini-base, then destroy it.",
            FirstStep = 40, TakeoverSeconds = 540, RacePicked = true,
            GhostId = "squishies_swarm",
        },
    };
}
