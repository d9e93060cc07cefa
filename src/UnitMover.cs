/*
 * Moves the unit along its team's flow field at moveSpeed units per second and turns it to face
 * that way. It stands still while in combat or when the field gives zero.
 */
using UnityEngine;

[RequireComponent(typeof(UnitCombat))]
public class UnitMover : MonoBehaviour
{
    [SerializeField] private float moveSpeed = 2f;
    private UnitCombat combat;
    private Team team;

    private void Awake()
    {
        combat = GetComponent<UnitCombat>();
        team = GetComponent<Team>();
    }

    private void Update()
    {
        if (combat.InCombat) return;

        Vector3 direction = FlowFieldManager.Instance.SampleDirection(team.Id, transform.position);

        // This check also keeps LookRotation from getting a zero vector.
        if (direction == Vector3.zero) return;

        transform.position += direction * moveSpeed * Time.deltaTime;
        transform.rotation = Quaternion.LookRotation(direction);
    }
}
