using System.Collections.Generic;
using UnityEngine;

public class FlowFieldManager : MonoBehaviour
{
    public static FlowFieldManager Instance { get; private set; }

    /// <summary>
    /// Grid origin on the ground plane: x maps to world X and y to world Z.
    /// </summary>
    [SerializeField] private Vector2 originWorldPos = new Vector2(15f, 15f);

    [SerializeField] private int gridWidth = 10;
    [SerializeField] private int gridHeight = 10;
    [SerializeField] private float cellSize = 1f;
    [SerializeField] private LayerMask obstacleLayer;
    [SerializeField] private Transform baseATransform;
    [SerializeField] private Transform baseBTransform;

    private byte[,] costField;
    private Vector2[,] flowFieldTowardA; // Per cell, the direction toward base A
    private Vector2[,] flowFieldTowardB; // Per cell, the direction toward base B

    void Awake() { Instance = this; }

    /// <summary>
    /// The fields are baked once; obstacles that move later are not seen.
    /// </summary>
    void Start()
    {
        BuildCostField();
        flowFieldTowardA = BuildFlowField(WorldToCell(baseATransform.position));
        flowFieldTowardB = BuildFlowField(WorldToCell(baseBTransform.position));
    }

    private void BuildCostField()
    {
        costField = new byte[gridWidth, gridHeight];

        for (int x = 0; x < gridWidth; x++)
        {
            for (int z = 0; z < gridHeight; z++)
            {
                Vector3 worldPos = CellToWorld(new Vector2Int(x, z));
                // A cell is impassable if any collider on the obstacle layer overlaps its box,
                // centred at height 1.
                bool blocked = Physics.CheckBox(worldPos, Vector3.one * (cellSize * 0.5f), Quaternion.identity, obstacleLayer);
                costField[x, z] = blocked ? (byte)255 : (byte)1;
            }
        }
    }

    // Returns, for every cell, the direction an agent heading to this goal should move.
    // Called once per goal in Start().
    private Vector2[,] BuildFlowField(Vector2Int goalCell)
    {
        int[,] integration = BuildIntegrationField(goalCell);
        var flow = new Vector2[gridWidth, gridHeight];

        for (int x = 0; x < gridWidth; x++)
            for (int z = 0; z < gridHeight; z++)
                flow[x, z] = SteepestDescentDirection(integration, x, z);

        return flow;
    }

    private Vector2 SteepestDescentDirection(int[,] integration, int x, int z)
    {
        Vector2Int bestCell = new Vector2Int(x, z);
        int bestCost = integration[x, z];

        foreach (Vector2Int neighbor in GetNeighbors(new Vector2Int(x, z), includeDiagonals: true))
        {
            // Unreached cells stay at int.MaxValue, so they are never chosen, and a cell with no
            // cheaper neighbour returns zero.
            // A diagonal step is skipped when either side cell it passes is blocked.
            if (neighbor.x != x && neighbor.y != z &&
                (costField[neighbor.x, z] == 255 || costField[x, neighbor.y] == 255)) continue;
            int cost = integration[neighbor.x, neighbor.y];
            if (cost < bestCost) { bestCost = cost; bestCell = neighbor; }
        }

        // Already at the goal (or lowest reachable): no direction.
        if (bestCell.x == x && bestCell.y == z) return Vector2.zero;
        return new Vector2(bestCell.x - x, bestCell.y - z).normalized;
    }

    // Breadth-first outward from the goal cell over orthogonal neighbors, accumulating walk cost.
    private int[,] BuildIntegrationField(Vector2Int goalCell)
    {
        int[,] cost = new int[gridWidth, gridHeight];
        for (int x = 0; x < gridWidth; x++)
            for (int z = 0; z < gridHeight; z++)
                cost[x, z] = int.MaxValue;

        var openList = new Queue<Vector2Int>();
        cost[goalCell.x, goalCell.y] = 0;
        openList.Enqueue(goalCell);

        while (openList.Count > 0)
        {
            Vector2Int current = openList.Dequeue();
            int currentCost = cost[current.x, current.y];

            foreach (Vector2Int neighbor in GetNeighbors(current))
            {
                byte neighborCost = costField[neighbor.x, neighbor.y];
                // Cost 255 is the blocked marker; these cells are never entered and stay at
                // int.MaxValue.
                if (neighborCost == 255) continue; // impassable
                
                int totalCost = currentCost + neighborCost;
                // A cell is re-queued whenever a cheaper total is found, so mixed costs still
                // settle correctly.
                if (totalCost >= cost[neighbor.x, neighbor.y]) continue;
                
                cost[neighbor.x, neighbor.y] = totalCost;
                openList.Enqueue(neighbor);
            }
        }

        return cost;
    }

    private IEnumerable<Vector2Int> GetNeighbors(Vector2Int cell, bool includeDiagonals = false)
    {
        // dx/dz pairs, orthogonal first then diagonal
        int[] dx = includeDiagonals ? new[] { 1, -1, 0, 0, 1, 1, -1, -1 } : new[] { 1, -1, 0, 0 };
        int[] dz = includeDiagonals ? new[] { 0, 0, 1, -1, 1, -1, 1, -1 } : new[] { 0, 0, 1, -1 };

        for (int i = 0; i < dx.Length; i++)
        {
            int nx = cell.x + dx[i];
            int nz = cell.y + dz[i];
            if (nx < 0 || nx >= gridWidth || nz < 0 || nz >= gridHeight) continue;
            yield return new Vector2Int(nx, nz);
        }
    }

    private Vector2Int WorldToCell(Vector3 worldPos)
    {
        // Positions off the grid clamp to the nearest edge cell.
        int x = Mathf.Clamp(Mathf.FloorToInt((worldPos.x - originWorldPos.x) / cellSize), 0, gridWidth - 1);
        int z = Mathf.Clamp(Mathf.FloorToInt((worldPos.z - originWorldPos.y) / cellSize), 0, gridHeight - 1);
        return new Vector2Int(x, z);
    }

    private Vector3 CellToWorld(Vector2Int cell)
    {
        return new Vector3(
            originWorldPos.x + cell.x * cellSize + cellSize * 0.5f,
            1f,
            originWorldPos.y + cell.y * cellSize + cellSize * 0.5f
        );
    }

    // The direction a unit of this team should move: toward the enemy base.
    public Vector3 SampleDirection(TeamID team, Vector3 worldPos)
    {
        Vector2Int cell = WorldToCell(worldPos);
        // Each team reads the field that leads to the opposing base.
        Vector2[,] flow = team == TeamID.A ? flowFieldTowardB : flowFieldTowardA;
        Vector2 dir = flow[cell.x, cell.y];
        return new Vector3(dir.x, 0, dir.y);
    }
}
