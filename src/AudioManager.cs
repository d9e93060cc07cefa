using System;
using System.Collections.Generic;
using UnityEngine;
using Unity.Collections;
using Unity.Entities;

/// <summary>
/// Every sound in the menus: a hidden object holding a pool of sources, the music
/// playlists, and the sound registry (SoundDefs) saying which sound has which clips,
/// volume, cooldown and priority. Nothing here is saved in the scene; the Boot method
/// below creates it before the first scene loads. Call through Sfx.Play.
///
/// Menu music: every clip in Resources/Audio/Music/Menu, plus the intro tune. Match
/// music uses its own playlist from Resources/Audio/Music/Match.
/// </summary>
public class AudioManager : MonoBehaviour
{
    /// <summary>
    /// Sixteen voices are shared by every menu sound; the splash source is extra and not counted in
    /// them.
    /// </summary>
    const int PoolSize = 16;

    const string MenuMusicFolder = "Audio/Music/Menu";
    const string MenuMusic = "Audio/Music/mirrorshade_1"; // the tune the game opened on
    const string MatchMusicFolder = "Audio/Music/Match";

    // How loud each music is, and how long a change takes to cross over.
    const float MenuLevel = 0.7f;
    const float MatchLevel = 0.55f;
    const float MenuCrossfade = 4f;
    const float MatchCrossfade = 8f;
    const float FadeSeconds = 1.5f;   // cross-fade between the clips of one playlist
    const float MatchFadeSeconds = 3f;
    // The bundled splash jingle.
    const string SplashSound = "Audio/Music/Splash/splash_soft_fly_away";

    /// <summary>
    /// This is set only by Boot, so every static entry point does nothing in batch mode, where Boot
    /// returns before creating it.
    /// </summary>
    static AudioManager instance;

    AudioSource[] voices;
    float[] voiceStarted;   // Time.unscaledTime each voice last began
    int[] voicePriority;    // the priority of the sound the voice is playing
    float[] lastPlayed;     // per sound: when it last started, for the cooldown
    int[] lastClip;         // per sound: the variation played last, so they never repeat
    /// <summary>
    /// One slot per SoundId, filled on first use. A sound whose clips were all missing caches an
    /// empty array and stays silent without logging again.
    /// </summary>
    readonly AudioClip[][] clipCache = new AudioClip[SoundDefs.Count][];

    AudioSource splashSource;

    /// Starts the sound system for the whole session, before any scene loads.
    [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.BeforeSceneLoad)]
    static void Boot()
    {
        if (Application.isBatchMode) return; // batch mode plays nothing
        var go = new GameObject("AudioManager");
        go.hideFlags = HideFlags.HideAndDontSave; // never lands in a saved scene
        DontDestroyOnLoad(go);
        instance = go.AddComponent<AudioManager>();
    }

    void Awake()
    {
        voices = new AudioSource[PoolSize];
        voiceStarted = new float[PoolSize];
        voicePriority = new int[PoolSize];
        for (int i = 0; i < PoolSize; i++)
        {
            voices[i] = gameObject.AddComponent<AudioSource>();
            voices[i].playOnAwake = false;
            voices[i].spatialBlend = 0f; // 2D: menu sounds have no place in the world
        }
        lastPlayed = new float[SoundDefs.Count];
        lastClip = new int[SoundDefs.Count];
        for (int i = 0; i < lastPlayed.Length; i++)
        {
            // Starting at -100 seconds puts every sound outside any cooldown under 100 seconds, so
            // the first play is never dropped even at time zero.
            lastPlayed[i] = -100f;
            // -1 matches no index, so the first pick of a sound is never shifted.
            lastClip[i] = -1;
        }

        splashSource = gameObject.AddComponent<AudioSource>();
        splashSource.playOnAwake = false;
        splashSource.spatialBlend = 0f;

        // Both playlists live on this one object and are told every frame whether they are wanted;
        // they are not switched elsewhere.
        menuMusic = new MusicPlaylist(gameObject, LoadMenuTracks, MenuLevel, MenuCrossfade, FadeSeconds);
        matchMusic = new MusicPlaylist(gameObject, LoadMatchTracks, MatchLevel, MatchCrossfade, MatchFadeSeconds);

        // A failure here is logged and the game simply stays silent in combat.
        try { combat = new CombatAudioPlayer(gameObject); }
        catch (Exception e) { Debug.LogError("[Audio] the combat sounds could not start: " + e); }
    }

    /// Plays a sound at whatever volume it was set to; volumeScale multiplies it
    /// for this call only.
    public static void Play(SoundId id, float volumeScale = 1f)
    {
        if (instance != null) instance.PlayInternal(id, volumeScale);
    }

    /// Plays one weapon shot. The unit's own clips for the weapon are used when the
    /// sound library has them; otherwise the clips of the shot's attack kind
    /// (CombatSoundDefs). Shots of another team than the local one play softer.
    public static void PlayAttack(in AttackFiredEvent evt, int race, int unitIndex, string unitName)
    {
        if (instance == null) return;
        // Without a match client every shot counts as the player's own.
        if (instance.matchClient == null)
            instance.matchClient = UnityEngine.Object.FindAnyObjectByType<LockstepClient>();
        // When no LockstepClient is found, ownTeam is true and no shot is softened.
        bool ownTeam = instance.matchClient == null || (byte)instance.matchClient.LocalTeam == evt.Team;
        if (instance.combat != null)
            instance.combat.Play(in evt, race, unitIndex, unitName, ownTeam);
    }

    /// The unit's own move-activated ability, in its own layer.
    public static void PlayAbility(Vector3 worldPos, byte team, int race, string unitName)
    {
        if (instance == null || instance.combat == null) return;
        if (instance.matchClient == null)
            instance.matchClient = UnityEngine.Object.FindAnyObjectByType<LockstepClient>();
        bool ownTeam = instance.matchClient == null || (byte)instance.matchClient.LocalTeam == team;
        instance.combat.PlayAbility(worldPos, race, unitName, ownTeam);
    }

    /// Plays the intro jingle, or nothing when it wasn't bundled. The splash keeps a
    /// voice of its own, so the menu's sounds neither cut it off nor get lost behind it.
    public static void PlaySplash()
    {
        if (instance == null) return;
        var clip = Resources.Load<AudioClip>(SplashSound);
        if (clip == null)
        {
            Debug.LogWarning($"[Audio] intro sound Resources/{SplashSound} not found");
            return;
        }
        instance.splashSource.clip = clip;
        instance.splashSource.volume = Mathf.Clamp01(0.9f * SoundSettings.EffectsGain);
        instance.splashSource.Play();
    }

    /// Cuts the intro jingle short.
    public static void StopSplash()
    {
        if (instance != null && instance.splashSource.isPlaying) instance.splashSource.Stop();
    }

    // ----- Internals -----

    void PlayInternal(SoundId id, float scale)
    {
        var def = SoundDefs.Get(id);
        float now = Time.unscaledTime;
        // The cooldown is checked before clips are looked up, and lastPlayed moves only after a
        // clip exists, so a sound with no clips never starts its cooldown.
        if (now - lastPlayed[(int)id] < def.Cooldown) return;   // rate-limited: drop it

        var clips = def.Assets != null ? SoundLibrary.Playable(def.Assets) : ClipsFor(id, def.Clips);
        if (clips.Length == 0) return;
        // The cooldown starts even when FreeVoice later finds no voice, so a dropped sound still
        // blocks repeats until its cooldown ends.
        lastPlayed[(int)id] = now;

        // Variations never repeat back to back.
        int chosen = clips.Length == 1 ? 0 : UnityEngine.Random.Range(0, clips.Length);
        // Stepping to the next index instead of rolling again keeps this to one draw. With 3 clips
        // and 2 played last, a roll of 2 becomes (2+1)%3 = 0.
        if (clips.Length > 1 && chosen == lastClip[(int)id]) chosen = (chosen + 1) % clips.Length;
        lastClip[(int)id] = chosen;

        int v = FreeVoice(def.Priority);
        if (v < 0) return; // every voice is holding an equally or more important sound
        var src = voices[v];
        src.clip = clips[chosen];
        src.pitch = UnityEngine.Random.Range(def.PitchMin, def.PitchMax);
        src.volume = Mathf.Clamp01(def.Volume * scale * SoundSettings.EffectsGain);
        src.Play();
        voiceStarted[v] = now;
        voicePriority[v] = def.Priority;
    }

    /// The voice to use: a free one, else the lower-priority voice that has been
    /// playing longest, else (-1) nothing.
    int FreeVoice(int priority)
    {
        int found = -1;
        for (int i = 0; i < voices.Length; i++)
        {
            if (!voices[i].isPlaying) return i;
            // Equal priority never steals a voice, so a busy pool of priority-5 sounds drops a new
            // priority-5 sound instead of cutting one off.
            if (voicePriority[i] >= priority) continue;
            // Among the stealable voices, the one with the earliest start time is reused.
            if (found < 0 || voiceStarted[i] < voiceStarted[found]) found = i;
        }
        return found;
    }

    AudioClip[] ClipsFor(SoundId id, string[] names)
    {
        // Cached per sound id.
        var cached = clipCache[(int)id];
        if (cached != null) return cached;

        var found = new List<AudioClip>();
        foreach (var name in names)
        {
            var clip = Resources.Load<AudioClip>(name);
            if (clip != null) found.Add(clip);
            else Debug.LogWarning($"[Audio] clip Resources/{name} not found (used by {SoundDefs.Name(id)})");
        }
        // The assignment caches the array and returns it in one step.
        return clipCache[(int)id] = found.ToArray();
    }

    // ----- Music -----

    MusicPlaylist menuMusic, matchMusic;
    CombatAudioPlayer combat;
    OnlineLobbyController lobby;
    float nextLobbyLookup;
    LockstepClient matchClient;              // searched for until found, then kept
    EntityQuery matchStateQuery;             // rebuilt only when the world turns over
    World matchStateWorld;
    float nextMatchCheck;                    // rate-limits the match-over poll
    bool matchDecided;                       // reset once the menus are back

    /// The menu playlist plays while the lobby's menus are up, the match playlist
    /// once they are gone and until the match is over; neither plays while the
    /// splash screen is up. Checked every frame.
    void Update()
    {
        if (menuMusic == null || matchMusic == null) return;

        // The search runs at most once a second until a lobby is found. Until then no playlist is
        // wanted at all.
        if (lobby == null && Time.unscaledTime >= nextLobbyLookup)
        {
            nextLobbyLookup = Time.unscaledTime + 1f; // the lobby controller appears later
            lobby = UnityEngine.Object.FindAnyObjectByType<OnlineLobbyController>();
        }
        bool menusUp = lobby != null && lobby.MenusAreVisible;
        bool splashUp = SplashScreen.Active;

        // The match music ends with the match.
        if (menusUp) matchDecided = false;
        else if (Time.unscaledTime >= nextMatchCheck)
        {
            nextMatchCheck = Time.unscaledTime + 0.5f;
            if (MatchIsDecided()) matchDecided = true;
        }

        bool menuWanted = menusUp && !splashUp;
        // Match music also needs a lobby. This keeps it silent before the lobby controller exists.
        bool matchWanted = lobby != null && !menusUp && !splashUp && !matchDecided;
        menuMusic.Update(menuWanted, Time.unscaledDeltaTime);
        matchMusic.Update(matchWanted, Time.unscaledDeltaTime);
    }

    /// True once the connection is lost or the match state says the match is over.
    /// Only polled while the menus are hidden.
    bool MatchIsDecided()
    {
        if (matchClient == null) matchClient = UnityEngine.Object.FindAnyObjectByType<LockstepClient>();
        if (matchClient != null && matchClient.ConnectionLost) return true;

        var world = World.DefaultGameObjectInjectionWorld;
        if (world == null || !world.IsCreated) return false;
        // The query belongs to the world that created it, so it is rebuilt when the default world
        // is replaced.
        if (matchStateWorld != world)
        {
            matchStateQuery = world.EntityManager.CreateEntityQuery(typeof(MatchState));
            matchStateWorld = world;
        }
        // When no MatchState entity exists the match counts as running, and GetSingleton is never
        // called on an empty query.
        return !matchStateQuery.IsEmptyIgnoreFilter
               && matchStateQuery.GetSingleton<MatchState>().MatchOver;
    }

    /// The menu playlist: every clip in Resources/Audio/Music/Menu, plus the intro
    /// tune (mirrorshade_1) the game opened on.
    static AudioClip[] LoadMenuTracks()
    {
        var list = new List<AudioClip>(Resources.LoadAll<AudioClip>(MenuMusicFolder));
        var intro = Resources.Load<AudioClip>(MenuMusic); // beside the folder, not in it
        if (intro != null) list.Add(intro);
        if (list.Count == 0) Debug.LogWarning("[Audio] no menu music found in Resources/" + MenuMusicFolder);
        return list.ToArray();
    }

    /// The match playlist: every clip in Resources/Audio/Music/Match.
    static AudioClip[] LoadMatchTracks()
    {
        var tracks = Resources.LoadAll<AudioClip>(MatchMusicFolder);
        if (tracks.Length == 0) Debug.LogWarning("[Audio] no match music found in Resources/" + MatchMusicFolder);
        return tracks;
    }

    /// The tune that is meant to be on right now, for the Settings screen.
    public static string NowPlaying => instance == null ? ""
        : (instance.matchMusic.Silent ? instance.menuMusic.NowPlaying : instance.matchMusic.NowPlaying);

    /// Skips the tune that is playing right now, whichever playlist has it.
    public static void SkipTrack()
    {
        if (instance == null) return;
        if (!instance.matchMusic.Silent) instance.matchMusic.Skip();
        else instance.menuMusic.Skip();
    }
}
