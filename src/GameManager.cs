using UnityEngine;

/// <summary>Match logic. Today: base destroyed means the other team won.</summary>
public class GameManager : MonoBehaviour
{
    public static GameManager Instance { get; private set; }

    [SerializeField] private Spawner[] spawners;
    private bool matchOver;

    void Awake() { Instance = this; }

    public void ReportBaseDestroyed(TeamID destroyedTeam)
    {
        // Only the first base destroyed decides the match; later reports are ignored.
        if (matchOver) return;
        matchOver = true;

        TeamID winner = destroyedTeam == TeamID.A ? TeamID.B : TeamID.A;
        Debug.Log($"Team {winner} wins! Team {destroyedTeam}'s base was destroyed.");

        // Stop every spawner.
        foreach (var spawner in spawners) spawner.enabled = false;
    }
}
