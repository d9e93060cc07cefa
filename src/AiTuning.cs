/*
 * Builds the bot's strategy settings by overlaying JSON text assets from the Resources folder
 * "AI/" onto the defaults set in this class, or by reading a JSON file from disk. ForMatch reads
 * the race's styles list, keeps the styles made for the enemy race or else those made for any
 * race, and picks one at random with weights from win rate. ForStyle looks up a style by name
 * instead. Both fall back to ForRace, which overlays the race's own tuning file. Every loader
 * starts from a new instance, so JSON keys that are absent keep their defaults.
 */
using System;
using System.Collections.Generic;
using System.IO;
using UnityEngine;

// The official bot's strategy constants, in one place so tuning files can
// change them without touching code.
[Serializable]
public class AiTuning
{
    /// <summary>
    /// Fields in this block have no initializer, so each stays 0 unless a tuning file sets it.
    /// </summary>
    public float upgradeDiminish;
    public float wipeMainGap;
    public float wipeArmyRatio;
    public float laneStepTank;
    public float laneStepSupport;
    public float featureScore;
    public float roleLean;
    public float investState;
    public float investAhead;
    public float holdRule;
    public float wantFlying;
    public float wantAntiAir;
    public float wantCloak;
    public float wantFast;
    public float wantPiercing;
    public float styleSelector;
    public float investGapSeconds;
    public float suicideTiming;
    public float suicideBase;
    public float volleyBonus;
    public float teamMix;
    public float subRoleSpread;
    public float roleTable;
    public float moveReviewSeconds;
    public float formation;
    public float formationLanes;
    public float digitalWipe;

    // Picks one of the race's styles at random, weighted by win rate, preferring
    // styles made for the enemy race and then those made for any race.
    public static AiTuning ForMatch(string raceId, int enemyRace, System.Random rng, out string styleName)
    {
        // Both early fallbacks return with styleName still empty, so an empty name means no style
        // was rolled.
        styleName = "";
        // An empty raceId skips loading, and ForRace then returns plain defaults.
        var asset = string.IsNullOrEmpty(raceId) ? null : Resources.Load<TextAsset>("AI/styles_" + raceId);
        var styles = asset != null ? JsonUtility.FromJson<StylesJson>(asset.text) : null;
        if (styles == null || styles.styles == null || styles.styles.Length == 0) return ForRace(raceId);

        // This pass keeps only styles made for this enemy race. A negative enemyRace matches
        // nothing here.
        var candidates = new List<StyleJson>();
        foreach (var style in styles.styles)
            if (enemyRace >= 0 && style.enemy == enemyRace) candidates.Add(style);
        // Styles for any race (enemy < 0) are used only when no enemy-specific style exists, so
        // the two kinds are never mixed in one draw.
        if (candidates.Count == 0)
        {
            foreach (var style in styles.styles)
                if (style.enemy < 0) candidates.Add(style);
        }
        if (candidates.Count == 0) return ForRace(raceId);

        int n = candidates.Count;
        var weights = new float[n];
        float total = 0f;
        for (int i = 0; i < n; i++)
        {
            // The weight is max(0.001, winRate) raised to the power max(0.1, power). For example,
            // with power 2, win rates 0.6 and 0.4 give 0.36 and 0.16, for a total of 0.52. The
            // 0.001 floor keeps styles with a zero win rate drawable and keeps total above zero.
            weights[i] = Mathf.Pow(Mathf.Max(0.001f, candidates[i].winRate), Mathf.Max(0.1f, styles.power));
            total += weights[i];
        }
        // The floor is capped at 1/n, so it never lifts a style above an even share. With three
        // styles, a floor of 0.5 becomes 0.333.
        float floor = Mathf.Clamp(styles.floor, 0f, 1f / n);
        float sum = 0f;
        for (int i = 0; i < n; i++)
        {
            // Shares are divided by total and then raised to the floor. Raising a share can push
            // the sum above 1, so sum is recomputed and used as the roll range. In the example
            // above, the shares are 0.692 and 0.308, and a floor of 0.05 leaves both unchanged.
            weights[i] = Mathf.Max(weights[i] / total, floor);
            sum += weights[i];
        }
        // The roll is uniform in [0, sum). It is drawn from the caller's rng, so a seeded rng
        // repeats the same pick.
        float roll = (float)rng.NextDouble() * sum;
        // Starting at the last index covers float rounding that leaves roll slightly above zero
        // after the final subtraction.
        int pick = n - 1;
        for (int i = 0; i < n; i++)
        {
            // The loop walks the cumulative shares. A roll of 0.5 against shares 0.692 and 0.308
            // goes negative at index 0, so index 0 is picked.
            roll -= weights[i];
            if (roll <= 0f) { pick = i; break; }
        }

        var chosen = candidates[pick];
        var tuning = new AiTuning();
        // chosen.tuning names an asset under "AI/". If that asset is absent, the result keeps the
        // class defaults rather than the race tuning, while styleName is still filled in.
        var text = Resources.Load<TextAsset>("AI/" + chosen.tuning);
        if (text != null) JsonUtility.FromJsonOverwrite(text.text, tuning);
        // A style named "Rush" with enemy 2 yields "Rush vs 2". A style for any race yields just
        // its name.
        styleName = chosen.name + (chosen.enemy >= 0 ? " vs " + chosen.enemy : "");
        return tuning;
    }

    // The named style's tuning, or the race's own when the style is unknown.
    public static AiTuning ForStyle(string raceId, string style, out bool found)
    {
        // found stays false on every fallback path and becomes true only after a style asset has
        // been applied.
        found = false;
        // An empty race or style, or "Balanced" in any letter case, goes straight to the race's
        // own tuning.
        if (string.IsNullOrEmpty(raceId) || string.IsNullOrEmpty(style) || string.Equals(style, "Balanced", StringComparison.OrdinalIgnoreCase))
            return ForRace(raceId);

        string tuningName = null;
        var asset = Resources.Load<TextAsset>("AI/styles_" + raceId);
        var styles = asset != null ? JsonUtility.FromJson<StylesJson>(asset.text) : null;
        if (styles != null && styles.styles != null)
        {
            // The first entry with a matching name sets tuningName. Later matches replace it only
            // if they are for any race (enemy < 0), so an entry for any race wins over
            // enemy-specific ones. Among several such entries, the last one wins.
            foreach (var entry in styles.styles)
                if (string.Equals(entry.name, style, StringComparison.OrdinalIgnoreCase) && (tuningName == null || entry.enemy < 0))
                    tuningName = entry.tuning;
        }
        // When the styles list has no such name, a naming convention is used instead: race "x"
        // with style "Rush" looks for "AI/tuning_x_rush".
        if (tuningName == null) tuningName = "tuning_" + raceId + "_" + style.ToLowerInvariant();

        var text = Resources.Load<TextAsset>("AI/" + tuningName);
        // A missing asset falls back to the race tuning, and found stays false.
        if (text == null) return ForRace(raceId);
        var tuning = new AiTuning();
        JsonUtility.FromJsonOverwrite(text.text, tuning);
        found = true;
        return tuning;
    }

    public static AiTuning ForRace(string raceId)
    {
        var tuning = new AiTuning();
        // This loads "AI/tuning_" + raceId. An empty or missing race leaves every field at its
        // default.
        var asset = string.IsNullOrEmpty(raceId) ? null : Resources.Load<TextAsset>("AI/tuning_" + raceId);
        if (asset != null) JsonUtility.FromJsonOverwrite(asset.text, tuning);
        return tuning;
    }

    public static AiTuning FromFile(string path)
    {
        var tuning = new AiTuning();
        // An empty path or "-" means no file, and the defaults are returned.
        if (string.IsNullOrEmpty(path) || path == "-") return tuning;
        try
        {
            // FromJsonOverwrite assigns only the keys present in the file, so unlisted fields keep
            // their defaults.
            JsonUtility.FromJsonOverwrite(File.ReadAllText(path), tuning);
        }
        catch (Exception e)
        {
            // A read or parse error is logged, not thrown, and the tuning is returned as it
            // stands.
            Debug.LogError("[VersusAI] could not read the tuning file " + path + ": " + e.Message);
        }
        return tuning;
    }

    /// <summary>
    /// The initializers from here down are the baseline that every loader starts from. A tuning
    /// JSON overrides a field only if it names that field.
    /// </summary>
    public float reserve = -1f;
    public float thinkSeconds = 3f;
    public float buysPerLook = 6f;
    public float baseArmy = 1f;
    public float baseOther = 0.5f;
    public float airBonus = 3f;
    public float airFull = 0.5f;
    public float airCoverDecay = 0.5f;
    public float airMin = 0.1f;
    public float noAntiAirBonus = 2f;
    public float lowAntiAirBonus = 0.8f;
    public float noAntiAirBelow = 0.1f;
    public float lowAntiAirBelow = 0.3f;
    public float splashBonus = 1.5f;
    public float armorBonus = 1.5f;
    public float armorDamage = 6f;
    public float tagBonus = 0.5f;
    public float tagBonusCap = 2f;
    public float meleeRangeBonus = 1f;
    public float rangedCounterBonus = 0.8f;
    public float healerBonus = 3f;
    public float spawnBonus = 0.3f;
    public float dottedNeeded = 3f;
    public float cloakBonus = 1.5f;
    public float variety = 0.12f;
    public float scorePower = 2f;
    public float memory = 0.85f;
    public float fullEvidence = 300f;
    public float minerWave1 = 3f;
    public float minerWave2 = 9f;
    public float minerWave3 = 18f;
    public float maxMiners = 3f;
    public float upgradeGapSeconds = 20f;
    public float upgradeMinUnits = 4f;
    public float maxUpgradeLevel = 3f;
    public float flavorMinUnits = 3f;
    public float flavorBankMargin = 150f;
    public float flavorGapSeconds = 60f;
    public float spawnLeadSeconds = 1.5f;
    public float dropDownRatio = 0.75f;

    public float raceKnowledge = 0.3f;
    public float raceKnowledgeFade = 0.9f;

    public float placeRole = 1f;
    public float suicideBias = 1f;
    public float suicideLag = 12f;
    public float volleyMinutes = 6f;
    public float volleyShare = 0.6f;
    public string[] rowNames = new string[0];
    public float[] rowValues = new float[0];
    public float rowSpan = 0.25f;
    public float rowSpanVsRanged = -1f;
    public float rowSpanVsMelee = -1f;
    public float moveMaxPerReview = 6f;

    public float laneStep = 1f;
    public float saveUpInvestBits = 150f;
    public float tierPush = 1f;
    public float minerScore = 3f;
    public float minerRepeatScale = 0.35f;
    public float minerTerritoryGain = 0.3f;
    public float minerHorizonSeconds = 300f;
    public float upgradeScore = 1f;
    public float upgradeShareMax = 1f;
    public float wipeNeedShield = 1f;
    public float wipeMainBelow = 0.999f;
    public float detectSpendShare = 0.3f;
    /// <summary>
    /// There are sixteen separate per-index fields, unitBias0 to unitBias15, each 1 by default.
    /// Each one is set by its own JSON key.
    /// </summary>
    public float unitBias0 = 1f;
    public float unitBias1 = 1f;
    public float unitBias2 = 1f;
    public float unitBias3 = 1f;
    public float unitBias4 = 1f;
    public float unitBias5 = 1f;
    public float unitBias6 = 1f;
    public float unitBias7 = 1f;
    public float unitBias8 = 1f;
    public float unitBias9 = 1f;
    public float unitBias10 = 1f;
    public float unitBias11 = 1f;
    public float unitBias12 = 1f;
    public float unitBias13 = 1f;
    public float unitBias14 = 1f;
    public float unitBias15 = 1f;
    /// <summary>
    /// Likewise, upgBias0 to upgBias15 are sixteen per-index fields defaulting to 1.
    /// </summary>
    public float upgBias0 = 1f;
    public float upgBias1 = 1f;
    public float upgBias2 = 1f;
    public float upgBias3 = 1f;
    public float upgBias4 = 1f;
    public float upgBias5 = 1f;
    public float upgBias6 = 1f;
    public float upgBias7 = 1f;
    public float upgBias8 = 1f;
    public float upgBias9 = 1f;
    public float upgBias10 = 1f;
    public float upgBias11 = 1f;
    public float upgBias12 = 1f;
    public float upgBias13 = 1f;
    public float upgBias14 = 1f;
    public float upgBias15 = 1f;
    public float featureMinUnits = 3f;
    public float featureGapSeconds = 15f;
    public float featureFlavors = 1f;
    public float featDamageW = 1f;
    public float featDefenseW = 1f;
    public float featUtilW = 1f;
    public float tierScore = 3f;
    public float tierArmyRatio = 2f;
    public float tierUnitBonus = 0.5f;
    public float tierMinersPerTier = 1f;
    public float minerForTierBonus = 3f;
    public float tierTerritoryShare = 1f;
    public float tierMaxWaitSeconds = 75f;
    public float tierFreezeMaxSeconds = 90f;
    public float tierStaggerSeconds = 240f;
    public float investMini = 0.6f;
    public float investCover = 0.8f;
    public float investHoldBack = 0.15f;
    public float investAllInAhead = 0.5f;
    public float holdBase = 25f;
    public float holdSlope = 1.5f;
    public float holdMomentumW = 3f;
    public float holdMargin = 1f;
    public float holdSpeedMix = 0.6f;
    public float holdSlimeW = 1f;
    public float soakBonus = 1f;
    public float tierReleaseBehind = -0.3f;
    public float tierMax = 3f;
    public float flavorScore = 1.2f;
    public float healthBias = 1f;
    public float shieldBias = 1f;
    public float attackBias = 1f;
    public float armorBias = 1f;
    public float flavorUsualBias = 1f;
    public float flavorOtherBias = 0.5f;
    public float flavorSecondScale = 0.5f;
    public float flavorReactionBonus = 1.5f;
    public float saveUpBits = 400f;
    public float markPopBonus = 1.5f;
    public float roleBonus = 4f;
    public float targetTank = 0.3f;
    public float targetDamage = 0.5f;
    public float targetSupport = 0.1f;
    public float consumableCap = 0.25f;
    public float sustainBonus = 2f;
    public float targetControl = 0.1f;
    public float traitBonus = 4f;

    public float selectorMargin = 0.25f;
    public float selectorHoldSeconds = 60f;

    /// <summary>
    /// Both arrays default to empty and stay empty unless a tuning file supplies them.
    /// </summary>
    public AiStyleOverlay[] overlays = new AiStyleOverlay[0];
    public float[] selectorW = new float[0];

    public float sitBehind = -0.25f;
    public float sitAhead = 0.3f;
    public float behindTankBonus = 1f;
    public float finishBelow = 0.4f;
    public float finishDamageBonus = 1f;
    public float pressureReserveScale = 0.3f;
    public float aheadMinerEarlier = 3f;

    /// <summary>
    /// One entry in a race's styles file. An enemy of -1 marks a style for any race, as ForMatch
    /// and ForStyle test with enemy &lt; 0. winRate feeds the draw weight in ForMatch.
    /// </summary>
    [Serializable]
    public class StyleJson
    {
        public string name = "";
        public string tuning = "";
        public int enemy = -1;
        public float winRate = 0.5f;
    }

    /// <summary>
    /// The root of "AI/styles_&lt;race&gt;". power sharpens the win-rate weighting and floor sets a
    /// minimum share, both as applied in ForMatch.
    /// </summary>
    [Serializable]
    public class StylesJson
    {
        public StyleJson[] styles = new StyleJson[0];
        public float power = 2f;
        public float floor = 0.05f;
    }
}

/// <summary>
/// Pairs a name with raw JSON text held as a string.
/// </summary>
[Serializable]
public class AiStyleOverlay
{
    public string name = "";
    public string json = "";
}

/// <summary>
/// A unit and upgrade pair. The playbook's detector and cloak fields both use this shape.
/// </summary>
[Serializable]
public class AiDetectorJson
{
    public string unit = "";
    public string upgrade = "";
}

// Per-race frontline/backline policy.
[Serializable]
public class AiUnitRoleJson
{
    public bool front;
    public bool back;
    public string name = "";
    public string role = "";
    public string sub = "";
}

/// <summary>
/// Wraps the role list under a "units" key, because JsonUtility cannot read a bare top-level array.
/// </summary>
[Serializable]
public class AiUnitRolesJson
{
    public AiUnitRoleJson[] units = new AiUnitRoleJson[0];
}

/// <summary>
/// A unit, an upgrade and a "when" string, each empty by default.
/// </summary>
[Serializable]
public class AiFlavorJson
{
    public string unit = "";
    public string upgrade = "";
    public string when = "";
}
