using System.Collections.Generic;
using UnityEngine;

// The sound bank as a ScriptableObject, with every clip as an asset reference. It is
// loaded from Resources/Audio/SoundLibrary.asset. Until such an asset exists, the table
// in Sound.cs does the job.
public class SoundLibrary : ScriptableObject
{
    public const string ResourcePath = "Audio/SoundLibrary";
    /// <summary>
    /// Editor-side path for the same asset that ResourcePath loads at runtime.
    /// </summary>
    public const string AssetPath = "Assets/Resources/" + ResourcePath + ".asset";

    public int formatVersion;

    public List<Slot> sounds = new List<Slot>();      // looked up by name (see SoundDefs)
    public List<Slot> units = new List<Slot>();        // attacks, by unit, air flag and weapon
    public List<Slot> abilities = new List<Slot>();    // by name
    public List<Slot> combat = new List<Slot>();
    public List<RaceTouch> races = new List<RaceTouch>();

    private static SoundLibrary instance;
    private static float nextLookup;

    private Dictionary<string, Slot> byName;
    private int byNameCount = -1;
    private Dictionary<string, int> abilityByName;
    private int abilityByNameCount = -1;

    // The loaded bank, or null when no asset exists. A miss is retried at most once a
    // second so a newly saved library is picked up.
    public static SoundLibrary Instance
    {
        get
        {
            // Once an instance is found, no further lookups happen; only misses are retried.
            if (instance == null && Time.realtimeSinceStartup >= nextLookup)
            {
                nextLookup = Time.realtimeSinceStartup + 1f;
                instance = Resources.Load<SoundLibrary>(ResourcePath);
            }
            return instance;
        }
    }

    // The sound slot with this name, or null. The lookup is rebuilt whenever the number
    // of sounds changes.
    public Slot FindSound(string soundName)
    {
        // The cache is rebuilt only when the count changes. Renaming a slot without adding or
        // removing one leaves the old keys in place.
        if (byName == null || byNameCount != sounds.Count)
        {
            byName = new Dictionary<string, Slot>(sounds.Count);
            foreach (Slot slot in sounds)
                if (slot != null && !string.IsNullOrEmpty(slot.name))
                    byName[slot.name] = slot;
            byNameCount = sounds.Count;
        }
        Slot found;
        return byName.TryGetValue(soundName, out found) ? found : null;
    }

    // Index of the unit slot for this unit and air flag whose weapon matches; without
    // such a weapon, the first slot for the unit and air flag (unless exact), else -1.
    public int FindAttack(string unitName, bool air, string weaponName, bool exact = false)
    {
        if (string.IsNullOrEmpty(unitName))
            return -1;
        int fallback = -1;
        for (int i = 0; i < units.Count; i++)
        {
            Slot slot = units[i];
            if (slot == null || slot.unitName != unitName || slot.air != air)
                continue;
            // A null weapon and an empty weapon name match each other.
            if ((slot.weaponName ?? "") == (weaponName ?? ""))
                return i;
            if (fallback < 0)
                fallback = i;
        }
        return exact ? -1 : fallback;
    }

    // Index of the ability slot with this name, or -1.
    public int FindAbility(string unitName)
    {
        if (abilityByName == null || abilityByNameCount != abilities.Count)
        {
            abilityByName = new Dictionary<string, int>(abilities.Count);
            for (int i = 0; i < abilities.Count; i++)
                if (abilities[i] != null && !string.IsNullOrEmpty(abilities[i].name))
                    abilityByName[abilities[i].name] = i;
            abilityByNameCount = abilities.Count;
        }
        int index;
        if (string.IsNullOrEmpty(unitName) || !abilityByName.TryGetValue(unitName, out index))
            return -1;
        return index;
    }

    // The pool without its empty entries; the same array when none is empty.
    public static AudioClip[] Playable(AudioClip[] clips)
    {
        if (clips == null)
            return new AudioClip[0];
        int count = 0;
        for (int i = 0; i < clips.Length; i++)
            if (clips[i] != null)
                count++;
        // When nothing was filtered out, the caller gets the same array, not a copy, so it must
        // not modify the result.
        if (count == clips.Length)
            return clips;
        AudioClip[] result = new AudioClip[count];
        int next = 0;
        for (int i = 0; i < clips.Length; i++)
            if (clips[i] != null)
                result[next++] = clips[i];
        return result;
    }

    [System.Serializable]
    public class Slot
    {
        public string group;
        public string unitName;     // units and abilities
        public string weaponName;   // units
        public bool air;            // units
        public string tracer;       // units
        public bool manuallySet;
        public string description;
        public string name;         // sounds: the row's key

        public float cooldown;
        public AudioClip[] clips = new AudioClip[0]; // the pool; empty entries give no variant
        public float volume = 0.5f;
        public float pitchMin = 1f;
        public float pitchMax = 1f;
        public int limit = 1;       // sounds: used as the sound's priority
    }

    [System.Serializable]
    public class RaceTouch
    {
        public string name;
        public float pitch = 1f;
        public float volume = 1f;
    }
}
