/*
 * Holds one built-in SoundDef row per game sound in a static table, looked up by the integer value
 * of a SoundId. Get copies the row and, when the loaded SoundLibrary has a slot of the same name,
 * overwrites its clips, volume, pitch range, cooldown and priority with the slot's values. Default
 * and Name read the table directly and never consult the library.
 */
using UnityEngine;

// One row per sound the game can be asked to play. The Name is the key of the matching
// slot in the SoundLibrary asset (Resources/Audio/SoundLibrary.asset). When that asset
// has the slot, its values replace the ones below; otherwise these apply.
public struct SoundDef
{
    /// <summary>
    /// Get passes this to FindSound, which looks it up in a dictionary keyed by slot name, so it
    /// must match the slot's name exactly, including case.
    /// </summary>
    public string Name;          // the slot name in the sound library
    /// <summary>
    /// Built by C, so each entry is a full Resources path such as "Audio/UI/click_pip".
    /// </summary>
    public string[] Clips;       // pool of Resources paths
    public float Volume;
    public float PitchMin;
    public float PitchMax;
    public float Cooldown;       // seconds per sound
    /// <summary>
    /// When a library slot overrides the row, this value comes from the slot's limit field.
    /// </summary>
    public int Priority;
    /// <summary>
    /// May hold null entries when it comes from a slot, since the slot's pool keeps its empty
    /// entries.
    /// </summary>
    public AudioClip[] Assets;   // filled in from the sound library when it has the slot

    /// <summary>
    /// Assets starts as null, so a table row only carries clip assets after Get fills them in.
    /// </summary>
    public SoundDef(string name, string[] clips, float volume, float pitchMin, float pitchMax,
                    float cooldown, int priority)
    {
        Name = name;
        Clips = clips;
        Volume = volume;
        PitchMin = pitchMin;
        PitchMax = pitchMax;
        Cooldown = cooldown;
        Priority = priority;
        Assets = null;
    }
}

public static class SoundDefs
{
    private const string P = "Audio/UI/";

    /// <summary>
    /// Prefixes each name with P, so C("click_pip", "click_nik") returns {"Audio/UI/click_pip",
    /// "Audio/UI/click_nik"}.
    /// </summary>
    private static string[] C(params string[] names)
    {
        string[] result = new string[names.Length];
        for (int i = 0; i < names.Length; i++)
            result[i] = P + names[i];
        return result;
    }

    /// <summary>
    /// Counts only the table's rows; slots that exist only in the library are not counted.
    /// </summary>
    public static int Count => Table.Length;

    // A library slot with the row's name decides pool, volume, pitch spread, rate limit
    // and priority. Without such a slot the table below answers, values and all.
    public static SoundDef Get(SoundId id)
    {
        // SoundDef is a struct, so def is a copy, and the overrides below never change the stored
        // table row.
        SoundDef def = Table[(int)id];
        SoundLibrary library = SoundLibrary.Instance;
        // Instance is null when no library asset has loaded, and then the row is returned
        // unchanged.
        SoundLibrary.Slot slot = library != null ? library.FindSound(def.Name) : null;
        if (slot == null)
            return def;
        // The pool is taken from the slot as a whole, while the table's Clips paths stay on the
        // returned copy.
        def.Assets = slot.clips;
        def.Volume = slot.volume;
        def.PitchMin = slot.pitchMin;
        // Raises the top of the range to at least the bottom, so a slot with pitchMin 1.1 and
        // pitchMax 0.9 gives a fixed pitch of 1.1.
        def.PitchMax = Mathf.Max(slot.pitchMin, slot.pitchMax);
        def.Cooldown = slot.cooldown;
        // The slot's limit is used as the priority.
        def.Priority = slot.limit;
        return def;
    }

    /// <summary>
    /// Indexes the table directly, so an index outside 0 to Count - 1 throws, and library overrides
    /// are ignored.
    /// </summary>
    public static SoundDef Default(int index) => Table[index];

    // The library key of a sound, without consulting the library.
    public static string Name(SoundId id) => Table[(int)id].Name;

    /// <summary>
    /// A row's position is the integer value Get and Name use for a SoundId, so inserting or
    /// reordering rows changes which sound each id plays. The race card hover reuses the interface
    /// hover pool at a higher pitch range of 1.05 to 1.12.
    /// </summary>
    private static readonly SoundDef[] Table =
    {
        // UI
        new SoundDef("Interface: hover", C("click_pip", "click_nik", "click_bit", "click_pik", "click_tik"), 0.30f, 0.97f, 1.03f, 0.05f, 1),
        new SoundDef("Interface: click", C("click_dink", "click_tink", "click_blok", "click_tap", "click_tak", "click_blip"), 0.55f, 0.98f, 1.02f, 0.03f, 2),
        new SoundDef("Interface: back / close", C("select_touch_back", "click_clunk", "click_clok", "click_zunk"), 0.55f, 0.98f, 1.02f, 0.05f, 2),
        new SoundDef("Interface: tab / choice", C("select_quark_touch", "select_donk", "select_byte_mark", "select_snap", "select_blippy", "select_pickit"), 0.55f, 0.98f, 1.02f, 0.05f, 2),
        new SoundDef("Interface: toggle", C("button_boop", "button_blop", "button_bitty", "button_trok"), 0.60f, 0.98f, 1.02f, 0.05f, 2),
        new SoundDef("Interface: slider step", C("input_commodore", "input_dot", "input_klink", "input_dax"), 0.35f, 0.92f, 1.08f, 0.07f, 1),
        new SoundDef("Interface: error / refused", C("error_smol", "error_anom", "error_missing", "error_dense", "error_deny", "error_blocked"), 0.60f, 1.00f, 1.00f, 0.20f, 4),
        new SoundDef("Interface: confirm / apply", C("sequence_affirmative", "sequence_lock", "access_granted_code_greenlight", "access_granted_matrix_entry"), 0.65f, 1.00f, 1.00f, 0.10f, 3),
        new SoundDef("Interface: window opens", C("power_on_volt_surge", "power_on_ion_wake", "power_on_nexus_wake"), 0.50f, 1.00f, 1.00f, 0.10f, 2),
        new SoundDef("Interface: window closes", C("power_off_viz_down", "power_off_tear_down"), 0.50f, 1.00f, 1.00f, 0.10f, 2),
        // MESSAGES
        new SoundDef("Notice: chat message", C("cb_click_digital_small_beep_01"), 0.45f, 0.97f, 1.03f, 0.25f, 2),
        new SoundDef("Notice: whisper", C("cb_click_digital_small_beep_02"), 0.60f, 1.00f, 1.00f, 0.40f, 3),
        new SoundDef("Notice: party invite", C("cb_click_digital_small_beep_echo_01"), 0.75f, 1.00f, 1.00f, 0.50f, 4),
        new SoundDef("Notice: friend request", C("cb_click_digital_small_popup"), 0.65f, 1.00f, 1.00f, 0.50f, 3),
        new SoundDef("Notice: ranked search begins", C("cb_screen_appear_message_01"), 0.60f, 1.00f, 1.00f, 0.30f, 3),
        new SoundDef("Notice: MATCH FOUND", C("cb_ui_click_choose_character_01"), 1.00f, 1.00f, 1.00f, 1.00f, 5),
        // RACE SCREEN
        new SoundDef("Race: card hover", C("click_pip", "click_nik", "click_bit", "click_pik", "click_tik"), 0.30f, 1.05f, 1.12f, 0.05f, 1),
        new SoundDef("Race: card picked", C("select_pulse_pick", "select_vector_pick", "select_arc_pick", "select_direct_hit"), 0.65f, 0.98f, 1.02f, 0.05f, 2),
        new SoundDef("Race: lock in", C("x_boom_dark_dungeon_door"), 0.80f, 1.00f, 1.00f, 0.10f, 3),
        new SoundDef("Race: everyone locked in", C("sequence_configuration", "sequence_unlock"), 0.80f, 1.00f, 1.00f, 0.50f, 4),
        // MATCH
        new SoundDef("Match: countdown tick", C("x_riser_short_merge"), 0.70f, 1.00f, 1.00f, 0.30f, 4),
        new SoundDef("Match: GO", C("cb_texture_musical_swell_short_reverse_01"), 0.90f, 1.00f, 1.00f, 1.00f, 5),
        new SoundDef("Match: a wave arrives", C("n_bass_soft_sub_impact_fs"), 0.55f, 1.00f, 1.00f, 2.00f, 3),
        // ECONOMY
        new SoundDef("Economy: bit generator bought", C("m_glitch_data_transfer"), 0.70f, 1.00f, 1.00f, 0.30f, 3),
        new SoundDef("Economy: tier unlocked", C("m_glitch_scifi_impact"), 0.85f, 1.00f, 1.00f, 0.50f, 4),
        // PLACING UNITS
        new SoundDef("Placing: unit placed", C("select_node_tap", "select_tapis"), 0.60f, 0.96f, 1.04f, 0.04f, 2),
        new SoundDef("Placing: upgrade bought", C("select_bright_node", "access_granted_pulse_key"), 0.65f, 0.98f, 1.02f, 0.08f, 3),
        // DIGITAL WIPE
        new SoundDef("Calls: ping sent", C("cb_notification_popup_02"), 0.55f, 0.98f, 1.02f, 0.15f, 2),
        new SoundDef("Calls: Digital Wipe armed", C("alarm_stasis_warning", "alarm_lockdown_signal"), 0.70f, 1.00f, 1.00f, 0.50f, 4),
        new SoundDef("Calls: Digital Wipe fired", C("alarm_omega_flash", "alarm_critical_fail"), 1.00f, 1.00f, 1.00f, 1.00f, 5),
        // RESULT
        new SoundDef("Result: victory", C("sequence_prism_spectrum", "power_on_starlight_power"), 1.00f, 1.00f, 1.00f, 2.00f, 5),
        new SoundDef("Result: defeat", C("power_off_collapsus", "power_off_dark_shift"), 1.00f, 1.00f, 1.00f, 2.00f, 5),
        new SoundDef("Connection: lost", C("alarm_system_breach", "alarm_data_leak"), 0.80f, 1.00f, 1.00f, 2.00f, 5),
    };
}
