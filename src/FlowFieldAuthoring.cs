/*
 * Bakes a grid of per-cell steering directions toward two bases into a blob asset that is attached
 * to a singleton entity. The baker probes the physics scene once to mark each cell open or
 * blocked. For each base it then runs a breadth-first distance pass outward from that base's grid
 * column and turns the distances into unit vectors by steepest descent. Both vector grids share
 * the one cost field and go into the blob together with the grid's width, height, origin and cell
 * size, which a reader needs to map a world position to an index.
 */
using System.Collections.Generic;
using Unity.Collections;
using Unity.Entities;
using Unity.Mathematics;
using UnityEngine;

public class FlowFieldAuthoring : MonoBehaviour
{
    /// <summary>
    /// Physics layers whose colliders make a cell impassable during baking.
    /// </summary>
    public LayerMask obstacleLayer;
    /// <summary>
    /// Both must be assigned, because their positions pick the goal column of each direction grid.
    /// </summary>
    public Transform baseATransform, baseBTransform;
    
    /// <summary>
    /// X is the world X and Y is the world Z of the grid's lower-left corner, not a height.
    /// </summary>
    public Vector2 originWorldPos = new Vector2(0, 15);
    
    /// <summary>
    /// Cell counts along world X and world Z; their product is the length of each flattened array
    /// in the blob.
    /// </summary>
    public int gridWidth = 45;

    public int gridHeight = 10;

    /// <summary>
    /// World units per cell edge, also used as the side of the overlap box that tests each cell.
    /// </summary>
    public float cellSize = 1f;

    class Baker : Baker<FlowFieldAuthoring>
    {
        public override void Bake(FlowFieldAuthoring authoring)
        {
            // Rebakes when either base moves, since the goal columns come from their positions.
            DependsOn(authoring.baseATransform);
            DependsOn(authoring.baseBTransform);

            // Computed once and shared by both flow fields.
            var costField = BuildCostField(authoring);
            var flowA = BuildFlowField(authoring, costField, WorldToCell(authoring, authoring.baseATransform.position));
            var flowB = BuildFlowField(authoring, costField, WorldToCell(authoring, authoring.baseBTransform.position));

            var blobBuilder = new BlobBuilder(Allocator.Temp);
            ref var root = ref blobBuilder.ConstructRoot<FlowFieldBlob>();

            int cellCount = authoring.gridHeight * authoring.gridWidth;

            var flowA_array = blobBuilder.Allocate(ref root.FlowTowardA, cellCount);
            var flowB_array = blobBuilder.Allocate(ref root.FlowTowardB, cellCount);

            for (int x = 0; x < authoring.gridWidth; x++)
            {
                for (int z = 0; z < authoring.gridHeight; z++)
                {
                    // Flattened row by row along z: with width 45, cell (3, 2) lands at 3 + 2*45 =
                    // 93, so readers must use the same formula.
                    int i = x + z * authoring.gridWidth;
                    flowA_array[i] = flowA[x, z];
                    flowB_array[i] = flowB[x, z];
                }
            }

            root.GridWidth = authoring.gridWidth;
            root.GridHeight = authoring.gridHeight;
            // Holds world X and Z; together with CellSize it lets a reader turn a position into a
            // cell.
            root.Origin = new float2(authoring.originWorldPos.x, authoring.originWorldPos.y);
            root.CellSize = authoring.cellSize;

            // Once the persistent blob exists, the builder's temporary memory is no longer needed.
            var blobRef = blobBuilder.CreateBlobAssetReference<FlowFieldBlob>(Allocator.Persistent);
            blobBuilder.Dispose();

            var entity = GetEntity(TransformUsageFlags.None);
            // Hands the blob to the baker, which takes over its lifetime; because blobRef is
            // passed by ref it may be swapped for an identical blob already registered, so the
            // component is added only after this call.
            AddBlobAsset(ref blobRef, out var _);
            AddComponent(entity, new FlowFieldSingleton { Blob = blobRef });
        }
        /// <summary>
        /// Marks a cell 255 when any collider on obstacleLayer overlaps a cube of the cell's size
        /// centred one unit up, and 1 otherwise; 255 is the value the later passes skip.
        /// </summary>
        byte[,] BuildCostField(FlowFieldAuthoring a)
        {
            var field = new byte[a.gridWidth, a.gridHeight];
            for (int x = 0; x < a.gridWidth; x++)
            {
                for (int z = 0; z < a.gridHeight; z++)
                {
                    var center = CellToWorld(a, new Vector2Int(x, z));
                    bool blocked = Physics.CheckBox(center,
                        Vector3.one * (a.cellSize * 0.5f),
                        Quaternion.identity, a.obstacleLayer);
                    field[x, z] = blocked ? (byte)255 : (byte)1;
                }
            }
        return field;
        }

        /// <summary>
        /// Turns the integration distances into one unit vector per cell; a cell with no strictly
        /// lower neighbour gets zero.
        /// </summary>
        float2[,] BuildFlowField(
            FlowFieldAuthoring a, byte[,] costField, Vector2Int goalCell)
        {
            // Step 1: compute integration field (Dijkstra from goal)
            var integration = BuildIntegrationField(a, costField, goalCell);

            // Step 2: steepest descent — each cell points toward its 
            // lowest-integration neighbor
            var flowField = new float2[a.gridWidth, a.gridHeight];
            for (int x = 0; x < a.gridWidth; x++)
                for (int z = 0; z < a.gridHeight; z++)
                    flowField[x, z] = SteepestDescent(a, costField, integration, x, z);

            return flowField;
        }

        /// <summary>
        /// Gives each cell its step count to the nearest open cell in goalCell's column; only
        /// goalCell.x is used. Open cells cost 1 and blocked ones are never entered, so this is a
        /// plain breadth-first search. With the goal column at x=44, an open cell at x=40 in a
        /// clear row gets 4. Blocked cells and cells cut off from the column keep int.MaxValue.
        /// </summary>
        int[,] BuildIntegrationField(
            FlowFieldAuthoring a, byte[,] costField, Vector2Int goalCell)
        {
            var integration = new int[a.gridWidth, a.gridHeight];
            for (int x = 0; x < a.gridWidth; x++)
                for (int z = 0; z < a.gridHeight; z++)
                    integration[x, z] = int.MaxValue;

            var queue = new Queue<Vector2Int>();

            // Seed along the whole goal wall, not a single cell.
            for (int z = 0; z < a.gridHeight; z++)
            {
                if (costField[goalCell.x, z] != 255)  // skip blocked cells on the wall
                {
                    integration[goalCell.x, z] = 0;
                    queue.Enqueue(new Vector2Int(goalCell.x, z));
                }
            }

            while (queue.Count > 0)
            {
                var cell = queue.Dequeue();
                // Only cells that already hold a finite value are queued, so current + cost cannot
                // overflow.
                int current = integration[cell.x, cell.y];

                foreach (var neighbor in GetNeighbors(a, cell, includeDiagonals: false))
                {
                    byte cost = costField[neighbor.x, neighbor.y];
                    if (cost == 255) continue;  // blocked

                    int newCost = current + cost;
                    // A neighbour is requeued only when strictly improved, which bounds the work
                    // and leaves equal values alone.
                    if (newCost < integration[neighbor.x, neighbor.y])
                    {
                        integration[neighbor.x, neighbor.y] = newCost;
                        queue.Enqueue(neighbor);
                    }
                }
            }
            return integration;
        }

        /// <summary>
        /// Picks the 8-neighbour with the strictly lowest integration value; on ties the earlier
        /// neighbour in GetNeighbors order wins, so straight moves beat diagonals. A blocked cell
        /// holds int.MaxValue, so any reachable neighbour beats it and it points outward.
        /// </summary>
        float2 SteepestDescent(FlowFieldAuthoring a, byte[,] costField, int[,] integration, int x, int z)
        {
            var best = new Vector2Int(x, z);
            int bestCost = integration[x, z];

            foreach (var neighbor in GetNeighbors(a, new Vector2Int(x, z), includeDiagonals: true))
            {
                // A diagonal step is skipped when either side cell it passes is blocked.
                if (neighbor.x != x && neighbor.y != z &&
                    (costField[neighbor.x, z] == 255 || costField[x, neighbor.y] == 255)) continue;
                int cost = integration[neighbor.x, neighbor.y];
                if (cost < bestCost) { bestCost = cost; best = neighbor; }
            }

            if (best.x == x && best.y == z)          // we ARE the best — no movement
                return float2.zero;

            // A diagonal offset normalizes to about (0.707, 0.707); the first component maps to
            // world X and the second to world Z.
            return math.normalize(new float2(best.x - x, best.y - z));
        }

        /// <summary>
        /// Lazily yields in-bounds neighbours in a fixed order: +x, -x, +z, -z, then, when asked,
        /// the four diagonals; edge cells simply yield fewer.
        /// </summary>
        IEnumerable<Vector2Int> GetNeighbors(FlowFieldAuthoring a, Vector2Int cell, bool includeDiagonals)
        {
            if (includeDiagonals)
            {
                int[] dx = { 1, -1,  0, 0, 1, 1, -1, -1 };
                int[] dz = { 0,  0,  1, -1, 1, -1,  1, -1 };

                for (int i = 0; i < dx.Length; i++)
                {
                    int nx = cell.x + dx[i];
                    int nz = cell.y + dz[i];
                    if (nx < 0 || nx >= a.gridWidth || nz < 0 || nz >= a.gridHeight)
                        continue;

                    yield return new Vector2Int(nx, nz);
                }
            }
            else
            {
                int[] dx = { 1, -1, 0,  0 };
                int[] dz = { 0,  0, 1, -1 };

                for (int i = 0; i < dx.Length; i++)
                {
                    int nx = cell.x + dx[i];
                    int nz = cell.y + dz[i];
                    if (nx >= 0 && nx < a.gridWidth && nz >= 0 && nz < a.gridHeight)
                        yield return new Vector2Int(nx, nz);
                }
            }
        }

        /// <summary>
        /// Floors the offset from the origin by cell size and clamps it into the grid, so a base
        /// outside the grid maps to the nearest edge cell. With origin (0, 15) and size 1, a base
        /// at x=44.3, z=20 gives cell (44, 5).
        /// </summary>
        Vector2Int WorldToCell(FlowFieldAuthoring a, Vector3 worldPos)
        {
            int x = Mathf.Clamp(
                Mathf.FloorToInt((worldPos.x - a.originWorldPos.x) / a.cellSize),
                0, a.gridWidth - 1);
            int z = Mathf.Clamp(
                Mathf.FloorToInt((worldPos.z - a.originWorldPos.y) / a.cellSize),
                0, a.gridHeight - 1);
            return new Vector2Int(x, z);
        }

        /// <summary>
        /// Returns a cell's centre one unit up: cell (0, 0) with origin (0, 15) and size 1 maps to
        /// (0.5, 1, 15.5).
        /// </summary>
        Vector3 CellToWorld(FlowFieldAuthoring a, Vector2Int cell) => new Vector3(a.originWorldPos.x + cell.x * a.cellSize + a.cellSize * 0.5f,
                             1f,  // Y is up
                             a.originWorldPos.y + cell.y * a.cellSize + a.cellSize * 0.5f);
    }
}
