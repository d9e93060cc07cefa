/*
 * Every spawnInterval seconds, creates a unitPrefab copy facing facingDirection and gives it
 * teamID as both its physics layer and its Team id.
 */
using Unity.Entities;
using Unity.Transforms;
using UnityEngine;

public class Spawner : MonoBehaviour
{
    [SerializeField] private GameObject unitPrefab;
    [SerializeField] private float spawnInterval = 2f;
    [SerializeField] private TeamID teamID;
    [SerializeField] private Vector3 facingDirection = Vector3.forward;

    private float timer;

    private void Update()
    {
        timer += Time.deltaTime;

        if (timer >= spawnInterval)
        {
            // Subtracting keeps the leftover time: with an interval of 2 and a frame ending at
            // 2.3, the next spawn comes 1.7 s later.
            timer -= spawnInterval;
            Spawn();
        }
    }

    private void Spawn()
    {
        GameObject unit = Instantiate(unitPrefab, transform.position, Quaternion.LookRotation(facingDirection));

        unit.layer = LayerMask.NameToLayer(teamID == TeamID.A ? "TeamA" : "TeamB");
        unit.GetComponent<Team>().Id = teamID;
    }
}
