/*
 * Ties a team's base to the match: Awake logs an error on a layer/team mismatch, and destruction
 * reports that team's loss.
 */
using UnityEngine;

[RequireComponent(typeof(Team))]
public class Base : MonoBehaviour
{
    private Team team;

    void Awake()
    {
        team = GetComponent<Team>();

        int expectedLayer = LayerMask.NameToLayer(team.Id == TeamID.A ? "TeamA" : "TeamB");
        if (gameObject.layer != expectedLayer)
            Debug.LogError($"{name}: GameObject Layer doesn't match its Team.Id ({team.Id}). Fix the Layer dropdown in the Inspector.");
    }

    void OnDestroy()
    {
        // The report is skipped when no GameManager is present.
        if (GameManager.Instance != null)
            GameManager.Instance.ReportBaseDestroyed(team.Id);
    }
}
