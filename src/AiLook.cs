using System;

/// <summary>
/// One look of a computer player, as kept in the thoughts file beside a replay: what it read of
/// the enemy and of the match, its own army's role mix, the features and scores it decided on,
/// what it bought and the decisions it wrote. VersusAiBrain.MakeLook fills it; AiThoughtsIO saves
/// it and AiThinkingPanel shows it again during the replay.
/// </summary>
[Serializable]
public class AiLook
{
    /// <summary>Ticks since the brain's base tick (the start of the movement phase).</summary>
    public int tick;
    /// <summary>The seat (0-5) that took this look.</summary>
    public int seat;
    public int wave;
    /// <summary>Enemy units cloaked right now.</summary>
    public int cloaked;
    /// <summary>Enemy detectors seen right now.</summary>
    public int detectors;
    /// <summary>Own units carrying a damage-over-time effect.</summary>
    public int dotted;

    public float bank;
    /// <summary>How much of the enemy has been seen, 0..1.</summary>
    public float conf;
    public float air;
    public float antiAir;
    public float swarm;
    public float armored;
    public float melee;
    public float ranged;
    public float shielded;

    /// <summary>Own army's value share by role.</summary>
    public float roleTank;
    public float roleDamage;
    public float roleSupport;
    public float roleControl;

    /// <summary>The smoothed army lead, -1..1, and its change since the last look.</summary>
    public float ahead;
    public float momentum;
    /// <summary>Base health fractions: the weakest mini-base and the main base of each side.</summary>
    public float myMini;
    public float enemyMini;
    public float myMain;
    public float enemyMain;

    /// <summary>The model features, in AiFeatures.Names order.</summary>
    public float[] features = new float[0];
    /// <summary>The score of every pool unit this look, in pool order (empty when not scored).</summary>
    public float[] scores = new float[0];
    /// <summary>Catalog indexes of the units placed this look.</summary>
    public int[] bought = new int[0];
    /// <summary>The notes the brain wrote during this look.</summary>
    public string[] decisions = new string[0];
}
