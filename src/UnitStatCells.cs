using Unity.Entities;

public static class UnitStatCells
{
    /// <summary>Adds ability targets to the cell of a team's unit type.</summary>
    public static void AddTargets(DynamicBuffer<UnitStatCell> cells, TeamID team, byte unitType, int n)
    {
        // Cells are laid out as 256 per team: team A at 0-255, every other team from 256.
        int index = (team == TeamID.A ? 0 : 256) + unitType;
        // Zero or negative counts and out-of-range indexes are ignored without error.
        if (n <= 0 || index >= cells.Length)
        {
            return;
        }

        UnitStatCell cell = cells[index];
        cell.AbilityTargets += n;
        cells[index] = cell;
    }
}
