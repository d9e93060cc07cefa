using System.Collections.Generic;
using Unity.Collections;
using UnityEngine;

/// <summary>
/// One weapon-attack sound: clips per kind, chosen at random, and how those shots are
/// told apart and shared out. The SoundLibrary's entry is used when one is assigned,
/// else the table of base values in CombatSoundDefs.
/// </summary>
public struct CombatSoundDef
{
    public string Name;       // for the console, when a clip is missing
    public string[] Clips;    // Resources/Audio/Combat/*
    public float Volume;      // 0..1, per shot
    public float PitchMin;    // small per-shot spread, so a swarm does not sound mechanical
    public float PitchMax;
    /// <summary>
    /// Seconds. With 0.05, a kind plays at most 20 shots a second.
    /// </summary>
    public float MinInterval; // one shot every this many seconds per kind; 0 = every projectile
    public int MaxVoices;     // simultaneous shots of this kind: the rest are dropped

    /// The library's clips for this entry; null uses Clips instead.
    public AudioClip[] Assets;

    /// <summary>
    /// Assets starts as null, so the Clips paths are used until CombatSoundDefs.Get fills Assets
    /// from the library.
    /// </summary>
    public CombatSoundDef(string name, string[] clips, float volume, float pitchMin, float pitchMax, float minInterval, int maxVoices)
    {
        Name = name; Clips = clips; Volume = volume;
        PitchMin = pitchMin; PitchMax = pitchMax; MinInterval = minInterval; MaxVoices = maxVoices;
        Assets = null;
    }
}

/// <summary>
/// One attack kind per weapon style, plus a pitch and volume flavour per race.
/// </summary>
public static class CombatSoundDefs
{
    public struct RaceFlavour
    {
        public float Pitch;   // multiplies the per-shot pitch roll
        public float Volume;  // multiplies the shot's volume
        public RaceFlavour(float pitch, float volume) { Pitch = pitch; Volume = volume; }
    }
    const string P = "Audio/Combat/";
    static string[] C(params string[] names)
    {
        var paths = new string[names.Length];
        for (int i = 0; i < names.Length; i++) paths[i] = P + names[i];
        return paths;
    }
    static readonly string[] None = System.Array.Empty<string>();

    public static int Count => Table.Length;

    /// The entry for a weapon style: the library's slot for it when a library is
    /// assigned and has one, otherwise the table's entry. Styles out of range use
    /// the first entry.
    public static CombatSoundDef Get(int style)
    {
        // Negative or too-large styles fall back to entry 0, "laser".
        int i = style >= 0 && style < Table.Length ? style : 0;
        var def = Table[i];
        var lib = SoundLibrary.Instance;
        if (lib == null || i >= lib.combat.Count || lib.combat[i] == null) return def;
        var slot = lib.combat[i];
        def.Assets = slot.clips;
        def.Volume = slot.volume;
        def.PitchMin = slot.pitchMin;
        // If the library slot has its pitch bounds swapped, PitchMax is raised to PitchMin, so the
        // roll has a single value.
        def.PitchMax = Mathf.Max(slot.pitchMin, slot.pitchMax);
        def.MinInterval = slot.cooldown;
        // A limit of 0 or less would silence the kind, so at least one voice is always allowed.
        def.MaxVoices = Mathf.Max(1, slot.limit);
        return def;
    }

    /// The hardcoded entry, ignoring the library.
    public static CombatSoundDef Default(int style) => Table[style];

    /// Race pitch and volume from the library when one is assigned, else the table below.
    public static RaceFlavour RaceOf(int race)
    {
        var lib = SoundLibrary.Instance;
        if (lib != null && race >= 0 && race < lib.races.Count && lib.races[race] != null)
            return new RaceFlavour(lib.races[race].pitch, lib.races[race].volume);
        // Races outside both the library and the table play unflavoured (1, 1).
        return race >= 0 && race < Races.Length ? Races[race] : new RaceFlavour(1f, 1f);
    }

    static readonly RaceFlavour[] Races =
    {
        new RaceFlavour(1.00f, 1.00f),
        new RaceFlavour(1.00f, 1.00f),
        new RaceFlavour(1.00f, 1.00f),
        new RaceFlavour(1.00f, 1.00f),
        new RaceFlavour(1.00f, 1.00f),
        new RaceFlavour(1.00f, 1.00f),
        new RaceFlavour(1.00f, 1.00f),
        new RaceFlavour(1.00f, 1.00f),
    };

    static readonly CombatSoundDef[] Table =
    {
        //                         volume  pitch    interval  voices
        new CombatSoundDef("laser",    C("cb_gun_shot_high_tonal_01", "cb_gun_shot_high_tonal_02",
                                          "cb_gun_shot_high_tonal_03", "cb_gun_shot_high_tonal_04"),
                                                   0.50f, 0.96f, 1.04f, 0.05f, 6),
        new CombatSoundDef("bullet",   C("cb_gun_shock_wave_short_01", "cb_gun_shock_wave_short_02",
                                          "cb_gun_shock_wave_short_03", "cb_gun_shock_wave_short_04"),
                                                   0.50f, 0.95f, 1.05f, 0.05f, 6),
        new CombatSoundDef("missile",  None,       0.60f, 0.97f, 1.03f, 0.10f, 4),
        new CombatSoundDef("flame",    None,       0.45f, 0.97f, 1.03f, 0.25f, 3),
        new CombatSoundDef("bolt",     None,       0.55f, 0.96f, 1.04f, 0.08f, 4),
        new CombatSoundDef("rock",     None,       0.60f, 0.95f, 1.05f, 0.12f, 4),
        new CombatSoundDef("glob",     None,       0.50f, 0.95f, 1.05f, 0.10f, 4),
        new CombatSoundDef("flak",     None,       0.55f, 0.96f, 1.04f, 0.10f, 4),
        new CombatSoundDef("pulses",   None,       0.45f, 0.96f, 1.04f, 0.05f, 6),
        new CombatSoundDef("needle",   None,       0.40f, 0.94f, 1.06f, 0.04f, 6),
        new CombatSoundDef("orb",      None,       0.50f, 0.96f, 1.04f, 0.08f, 4),
        new CombatSoundDef("shell",    None,       0.65f, 0.96f, 1.04f, 0.12f, 4),
        new CombatSoundDef("seed",     None,       0.45f, 0.95f, 1.05f, 0.06f, 5),
    };
}

/// <summary>
/// Weapon-attack and ability sounds: one entry per weapon style, or the unit's own
/// clips from the sound library. Rate-limited per kind: a burst of shots is one clap,
/// not fifty.
/// </summary>
public class CombatAudioPlayer
{
    const int PoolSize = 24;
    const float EnemyVolume = 0.8f;   // other teams' shots play softer
    /// Rate-limit keys: styles use their index, unit slots and ability slots are
    /// offset so the ranges never meet.
    const int UnitKeyBase = 1_000;
    /// <summary>
    /// Unit keys are 1000 plus the slot index, so more than 1000 unit slots would run into the
    /// ability keys.
    /// </summary>
    const int AbilityKeyBase = 2_000;

    readonly AudioSource[] voices = new AudioSource[PoolSize];
    readonly int[] voiceKey = new int[PoolSize];       // which sound the voice is playing, or -1
    readonly AudioClip[][] cache = new AudioClip[CombatSoundDefs.Count][];
    readonly Dictionary<int, float> lastPlayed = new Dictionary<int, float>();
    readonly Dictionary<int, int> lastClip = new Dictionary<int, int>();

    // Per unit, weapon and air/ground: the unit's own slot for that weapon, or no slot
    // (-1). Reset when the library's slot count changes, since indices are positional.
    readonly Dictionary<int, int> attackSlots = new Dictionary<int, int>();
    /// <summary>
    /// -1 never equals a list count, so the first ResolveAttack clears the dictionary.
    /// </summary>
    int attackSlotsFor = -1;

    public CombatAudioPlayer(GameObject host)
    {
        for (int i = 0; i < PoolSize; i++)
        {
            voices[i] = host.AddComponent<AudioSource>();
            voices[i].playOnAwake = false;
            voices[i].spatialBlend = 0f;
            voiceKey[i] = -1;
        }
    }

    public void Play(in AttackFiredEvent evt, int race, int unitIndex, string unitName, bool ownTeam)
    {
        if (!evt.Shot) return; // only shots make a sound here

        // Negative styles pass this check and fall back to entry 0 inside CombatSoundDefs.Get, but
        // ClipsFor would index cache with them.
        int style = evt.Style < CombatSoundDefs.Count ? evt.Style : 0;

        // The unit's own clips for this weapon when the library has them, else the
        // style's entry.
        UnityEngine.AudioClip[] clips = null;
        float volume = 0f, pitchMin = 1f, pitchMax = 1f, cooldown = 0f;
        int voiceLimit = 1;
        int rateKey = style;
        var lib = SoundLibrary.Instance; // optional
        int attackSlot = lib != null && unitIndex >= 0
            ? ResolveAttack(lib, unitIndex, unitName, evt.Air, evt.Weapon) : -1;
        if (attackSlot >= 0)
        {
            var slot = lib.units[attackSlot];
            var assets = SoundLibrary.Playable(slot.clips);
            if (assets.Length > 0)
            {
                clips = assets;
                volume = slot.volume; pitchMin = slot.pitchMin;
                pitchMax = Mathf.Max(slot.pitchMin, slot.pitchMax);
                cooldown = slot.cooldown; voiceLimit = Mathf.Max(1, slot.limit);
                rateKey = UnitKeyBase + attackSlot;
            }
        }
        if (clips == null)
        {
            var def = CombatSoundDefs.Get(style);
            // Kinds with no clips, such as "missile", return here before any loading or logging.
            if (def.Assets == null ? def.Clips.Length == 0 : def.Assets.Length == 0) return;
            clips = def.Assets != null ? SoundLibrary.Playable(def.Assets) : ClipsFor(style, def.Clips);
            if (clips.Length == 0) return;
            volume = def.Volume; pitchMin = def.PitchMin; pitchMax = def.PitchMax;
            cooldown = def.MinInterval; voiceLimit = def.MaxVoices;
        }

        Emit(rateKey, clips, volume, pitchMin, pitchMax, cooldown, voiceLimit,
             new Vector3(evt.WorldPos.x, evt.WorldPos.y, evt.WorldPos.z), race, ownTeam);
    }

    /// A unit's own move-activated ability, pitched and shared out like the weapon
    /// sounds. No generic fallback exists: abilities are the unit's.
    public void PlayAbility(Vector3 worldPos, int race, string unitName, bool ownTeam)
    {
        var lib = SoundLibrary.Instance;
        int slot = lib != null ? lib.FindAbility(unitName) : -1;
        if (slot < 0) return;
        var s = lib.abilities[slot];
        var clips = SoundLibrary.Playable(s.clips);
        if (clips.Length == 0) return;
        Emit(AbilityKeyBase + slot, clips, s.volume, s.pitchMin, Mathf.Max(s.pitchMin, s.pitchMax),
             s.cooldown, Mathf.Max(1, s.limit), worldPos, race, ownTeam);
    }

    /// The shared playback half: screen filter, rate limit, voice cap, variation,
    /// race flavour, gain. Unit and ability sounds both end here.
    void Emit(int key, AudioClip[] clips, float volume, float pitchMin, float pitchMax,
              float gap, int voiceLimit, Vector3 worldPos, int race, bool ownTeam)
    {
        float now = Time.unscaledTime;
        if (lastPlayed.TryGetValue(key, out float last) && now - last < gap) return; // not this often

        // Only what is on or near the screen is heard. The same measure gives it a
        // place in the stereo field and a falloff towards the edge.
        var cam = Camera.main;
        if (cam == null) return;
        var vp = cam.WorldToViewportPoint(worldPos);
        // A negative z means the point is behind the camera, where viewport x and y are mirrored.
        if (vp.z < 0f) return;
        // The distance to the nearest screen edge in viewport units: 0.5 at the centre, 0 on the
        // edge, negative outside.
        float edge = Mathf.Min(Mathf.Min(vp.x, 1f - vp.x), Mathf.Min(vp.y, 1f - vp.y));
        if (edge < -ScreenMargin) return;            // off screen: nobody hears it
        // The gain rises from 0 at 0.08 outside the edge to full at 0.15 inside it. A point on the
        // edge gets 0.08/0.23 ≈ 0.35.
        float edgeGain = Mathf.Clamp01((edge + ScreenMargin) / 0.23f);

        int sharing = 0;
        int free = -1;
        for (int i = 0; i < PoolSize; i++)
        {
            if (voices[i].isPlaying) { if (voiceKey[i] == key) sharing++; }
            else if (free < 0) free = i;
        }
        // A full pool drops the shot and takes no voice from another sound. The cooldown is not
        // started on a drop.
        if (free < 0 || sharing >= voiceLimit) return;

        lastPlayed[key] = now;
        int chosen = clips.Length == 1 ? 0 : Random.Range(0, clips.Length);
        if (clips.Length > 1 && lastClip.TryGetValue(key, out int last2) && chosen == last2)
            chosen = (chosen + 1) % clips.Length;
        lastClip[key] = chosen;

        var flavour = CombatSoundDefs.RaceOf(race);
        var src = voices[free];
        src.clip = clips[chosen];
        src.pitch = Random.Range(pitchMin, pitchMax) * flavour.Pitch;
        // Centre is 0. The screen edge, x = 1, gives 0.6, and the pan is capped at ±0.7 for points
        // past the edge.
        src.panStereo = Mathf.Clamp((vp.x - 0.5f) * 1.2f, -0.7f, 0.7f);
        src.volume = Mathf.Clamp01(volume * flavour.Volume * edgeGain
                                   * (ownTeam ? 1f : EnemyVolume) * SoundSettings.EffectsGain);
        src.Play();
        voiceKey[free] = key;
    }

    /// How far past the screen edge, in viewport units, a shot is still heard at all.
    const float ScreenMargin = 0.08f;

    int ResolveAttack(SoundLibrary lib, int unitIndex, string unitName, bool air, in FixedString32Bytes weapon)
    {
        // Slots are found by position, so any change in the unit count clears every cached lookup.
        if (attackSlotsFor != lib.units.Count) { attackSlots.Clear(); attackSlotsFor = lib.units.Count; }
        // Cached per unit, weapon and air/ground; a hash collision between two keys would share
        // one cached slot.
        int key = System.HashCode.Combine(unitIndex, air, weapon.GetHashCode());
        if (!attackSlots.TryGetValue(key, out int slot))
            attackSlots[key] = slot = lib.FindAttack(unitName, air, weapon.ToString(), false);
        return slot;
    }

    AudioClip[] ClipsFor(int style, string[] names)
    {
        var cached = cache[style];
        if (cached != null) return cached;

        var found = new List<AudioClip>();
        foreach (var path in names)
        {
            var clip = Resources.Load<AudioClip>(path);
            if (clip != null) found.Add(clip);
            else Debug.LogWarning($"[Audio] combat clip Resources/{path} not found ({CombatSoundDefs.Get(style).Name})");
        }
        return cache[style] = found.ToArray();
    }
}
