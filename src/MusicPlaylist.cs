using System;
using System.Collections.Generic;
using UnityEngine;

// Music playback that only runs while the caller asks for it (`wanted`). When that
// stops, the music fades out and playback ends.
//
// A set plays as a _shuffled_ playlist. It moves on to the next track just before the
// current one would end and overlaps the two with a sine crossfade. Neighbours are
// preferred to be harmonically compatible (Camelot wheel). When the track names carry
// no readable key, the sequencing falls back to a plain shuffle.
public class MusicPlaylist
{
    /// <summary>
    /// Indexed by semitone from C, giving the Camelot number of that major key; for example index 9
    /// (A) gives 11.
    /// </summary>
    private static readonly int[] MajorNumber = { 8, 3, 10, 5, 12, 7, 2, 9, 4, 11, 6, 1 }; // C C# D Eb E F F# G Ab A Bb B
    /// <summary>
    /// Indexed by semitone from C for minor keys; index 9 (Am) gives 8, the same number as C major,
    /// so relative keys count as a match.
    /// </summary>
    private static readonly int[] MinorNumber = { 5, 12, 7, 2, 9, 4, 11, 6, 1, 8, 3, 10 }; // Cm C#m Dm Ebm Em Fm F#m Gm Abm Am Bbm Bm

    private readonly AudioSource[] sources = new AudioSource[2];
    private readonly AudioClip[] clipOf = new AudioClip[2];
    private readonly List<int> recent = new List<int>();
    private readonly float level;
    private readonly float crossfade;
    private readonly float fadeSeconds;
    private readonly Func<AudioClip[]> loader;
    private AudioClip[] tracks;
    private int[] camelot;
    /// <summary>
    /// -1 means nothing is playing; the other slot (1 - active) is always the one the next track
    /// starts on.
    /// </summary>
    private int active = -1;          // slot of the most recently started track
    private float fade;               // overall gate 0..1: eased in while `wanted` holds, out when it stops
    private bool nextStarted;         // the playlist already moved on to the next track
    /// <summary>
    /// For two seconds after a start, a source that is not yet playing counts as still starting,
    /// not as finished.
    /// </summary>
    private float startedAt;          // unscaled time the current track began (stuck-detection grace)

    public string NowPlaying =>
        active >= 0 && clipOf[active] != null ? clipOf[active].name : "";

    public bool Silent => fade <= 0.001f && active < 0;

    public MusicPlaylist(GameObject host, Func<AudioClip[]> loader, float level, float crossfade, float fadeSeconds)
    {
        this.loader = loader;
        this.level = level;
        this.crossfade = crossfade;
        this.fadeSeconds = fadeSeconds;
        for (int i = 0; i < 2; i++)
        {
            sources[i] = host.AddComponent<AudioSource>();
            sources[i].playOnAwake = false;
            sources[i].loop = false;       // deliberately never the clip's own loop flag — the playlist moves on
            sources[i].spatialBlend = 0f;
            sources[i].volume = 0f;
        }
    }

    // Called once per frame; owns the gate, the track switching and every volume.
    public void Update(bool wanted, float dt)
    {
        // The gate moves 1 / fadeSeconds per second, so a full fade in or out takes fadeSeconds
        // whatever the frame rate. A fadeSeconds of zero gives an infinite step, which snaps the
        // gate at once.
        fade = Mathf.MoveTowards(fade, wanted ? 1f : 0f, dt / fadeSeconds);
        if (wanted && active < 0)
            StartTrack(PickNext(-1));
        if (!wanted && fade <= 0.001f && active >= 0)
        {
            // Only after the gate has fully closed, so the fade-out is heard before both sources
            // stop.
            Stop();
            return;
        }
        if (active < 0)
            return;
        AudioSource primary = sources[active];
        AudioClip clip = clipOf[active];
        // nextStarted makes the handover fire once per track; without it, every frame inside the
        // fade window would start another track.
        if (clip != null && wanted && !nextStarted && primary.isPlaying)
        {
            float fadeLen = FadeLength(clip);
            // Example: a 90 s clip with a 6 s crossfade hands over at 84 s played.
            if (clip.length - primary.time <= fadeLen)
            {
                nextStarted = true;
                StartTrack(PickNext(IndexOf(clip)));
            }
        }
        // Safety net: if the playing source ran dry without the timed handover having
        // fired, move on instead of letting the music die.
        if (wanted && !sources[active].isPlaying && Time.unscaledTime - startedAt > 2f)
            StartTrack(PickNext(IndexOf(clipOf[active])));
        for (int i = 0; i < 2; i++)
        {
            AudioSource s = sources[i];
            if (clipOf[i] == null)
                continue;
            // The newest source is spared during its grace period; an older source that has
            // stopped is released.
            if (!s.isPlaying && !(i == active && Time.unscaledTime - startedAt <= 2f))
            {
                clipOf[i] = null; // finished — let go of the reference
                s.volume = 0f;
                continue;
            }
            float fadeLen = FadeLength(clipOf[i]);
            float played = s.time;
            float remaining = clipOf[i].length - played;
            // In and out ramps are quarter sine curves over fadeLen. Taking the minimum lets the
            // shorter ramp govern, so a clip shorter than two fade lengths never reaches full
            // volume.
            // A clip of length 0 has no ramps (0 / 0 would make the volume NaN).
            float inCos = fadeLen > 0f ? Mathf.Sin((Mathf.Clamp01(played / fadeLen)) * Mathf.PI * 0.5f) : 1f;
            float outCos = fadeLen > 0f ? Mathf.Sin((Mathf.Clamp01(remaining / fadeLen)) * Mathf.PI * 0.5f) : 1f;
            // The gate, the playlist level and the user's music gain multiply, so any one at zero
            // silences the music.
            s.volume = Mathf.Min(inCos, outCos) * fade * level * SoundSettings.MusicGain;
        }
    }

    // The "skip" button: jump the current track to its fade-out and start the next one.
    public void Skip()
    {
        if (active < 0 || clipOf[active] == null)
            return;
        AudioClip clip = clipOf[active];
        // Jumping to the start of the fade window makes the old source fade out on the normal
        // curve rather than cut off.
        sources[active].time = Mathf.Max(0f, clip.length - FadeLength(clip)); // the outgoing source now finishes its own fade-out
        nextStarted = true;
        StartTrack(PickNext(IndexOf(clip)));
    }

    /// <summary>
    /// Capped at a third of the clip so that fade-in and fade-out never overlap on short clips; a
    /// 12 s clip fades over at most 4 s.
    /// </summary>
    private float FadeLength(AudioClip clip) => Mathf.Min(crossfade, clip.length / 3f);

    private void StartTrack(int index)
    {
        if (index < 0)
            return;
        // Alternates between the two slots, so the outgoing track keeps playing on its own slot
        // while the new one fades in.
        int other = active < 0 ? 0 : 1 - active;
        // Stopping first matters when the slot still holds a track that is fading out; that track
        // is cut off.
        sources[other].Stop();
        sources[other].clip = tracks[index];
        sources[other].time = 0f;
        sources[other].volume = 0f; // the Update() crossfade ramps it in from here
        sources[other].Play();
        clipOf[other] = tracks[index];
        active = other;
        nextStarted = false;
        startedAt = Time.unscaledTime;
        recent.Add(index);
        // The recent tail is capped at half the set, never below one; with 7 tracks it holds 3, so
        // a pick always has candidates.
        if (recent.Count > Mathf.Max(1, tracks.Length / 2))
            recent.RemoveAt(0);
        Debug.Log("[Music] now playing " + tracks[index].name);
    }

    private void Stop()
    {
        for (int i = 0; i < 2; i++)
        {
            sources[i].Stop();
            sources[i].volume = 0f;
            clipOf[i] = null;
        }
        active = -1;
        nextStarted = false;
    }

    // The set is loaded on the first request and kept from then on.
    private void Load()
    {
        if (tracks != null)
            return;
        // A null from the loader counts as an empty set; the result is cached, so tracks that
        // appear later are not picked up.
        tracks = loader() ?? new AudioClip[0];
        camelot = new int[tracks.Length];
        for (int i = 0; i < tracks.Length; i++)
            camelot[i] = CamelotOf(tracks[i].name);
        if (tracks.Length == 0)
            Debug.LogWarning("[Music] no tracks found for a playlist");
    }

    // -1: the clip is not one of this playlist's tracks.
    private int IndexOf(AudioClip clip)
    {
        if (tracks == null || clip == null)
            return -1;
        for (int i = 0; i < tracks.Length; i++)
            if (tracks[i] == clip)
                return i;
        return -1;
    }

    // Prefers a track that is both key-compatible and not in the "recent" tail. If none
    // fits, any track not recently played is taken, and failing that any but the current
    // one. The recent tail holds at most half the set.
    private int PickNext(int current)
    {
        Load();
        // An empty set returns -1, and StartTrack ignores that, so with no tracks playback simply
        // stays off.
        if (tracks.Length == 0)
            return -1;
        // A single track repeats, even though it is also the current one.
        if (tracks.Length == 1)
            return 0;
        List<int> pool = new List<int>();
        for (int i = 0; i < tracks.Length; i++)
        {
            if (i == current || recent.Contains(i))
                continue;
            // With no current track (the first start), the key filter is skipped and only the
            // recent rule applies.
            if (current < 0 || KeysFit(camelot[current], camelot[i]))
                pool.Add(i);
        }
        if (pool.Count == 0) // nothing compatible and fresh — any track not just played
            for (int i = 0; i < tracks.Length; i++)
                if (i != current && !recent.Contains(i))
                    pool.Add(i);
        if (pool.Count == 0) // every other track is recent — anything but the current one
            for (int i = 0; i < tracks.Length; i++)
                if (i != current)
                    pool.Add(i);
        return pool[UnityEngine.Random.Range(0, pool.Count)];
    }

    // Same Camelot number or a neighbour on the wheel (distance 0, 1 or 11); an unknown
    // key (0) fits everything.
    private static bool KeysFit(int a, int b)
    {
        if (a == 0 || b == 0)
            return true;
        int d = Mathf.Abs(a - b);
        // Distance 11 covers the wrap from 12 to 1 on the wheel.
        return d == 0 || d == 1 || d == 11;
    }

    // "track1__Amin", "5__132_Cmaj" → Camelot number, or 0 when the part after the last
    // "_" has no readable note. A cheap name parse, no audio analysis. A trailing "min"
    // marks minor and "maj" major; a second letter 's' is sharp and 'b' is flat. Major C
    // and minor Am both map to 8, as on the wheel.
    private static int CamelotOf(string name)
    {
        // The key is the last part: "5__132_Cmaj" gives "Cmaj", "track1__Amin" gives "Amin".
        int tag = name.LastIndexOf('_');
        string note = name.Substring(tag + 1);
        bool minor = note.EndsWith("min", StringComparison.OrdinalIgnoreCase);
        if (minor || note.EndsWith("maj", StringComparison.OrdinalIgnoreCase))
            note = note.Substring(0, note.Length - 3);
        if (note.Length == 0)
            return 0;
        int semitone;
        // Only an uppercase note letter is read; a lowercase one yields 0, unknown key.
        switch (note[0])
        {
            case 'C': semitone = 0; break;
            case 'D': semitone = 2; break;
            case 'E': semitone = 4; break;
            case 'F': semitone = 5; break;
            case 'G': semitone = 7; break;
            case 'A': semitone = 9; break;
            case 'B': semitone = 11; break;
            default: return 0;
        }
        if (note.Length > 1)
            semitone += note[1] == 's' ? 1 : note[1] == 'b' ? -1 : 0;
        // Wraps flats below C into range; "Cb" gives -1, which becomes 11.
        semitone = ((semitone % 12) + 12) % 12;
        return minor ? MinorNumber[semitone] : MajorNumber[semitone];
    }
}
