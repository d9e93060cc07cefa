using Unity.Entities;

// The opening countdown before the race sides may act. `Running` is true once the races are chosen and the
// countdown has run out.
public struct MatchPhase : IComponentData, IQueryTypeParameter
{
    public bool RacesChosen;
    public int StartCountdownTicks;
    public const int CountdownSeconds = 5;
    public const int TicksPerSecond = 60;
    /// <summary>
    /// 5 seconds at 60 ticks per second gives 300 ticks.
    /// </summary>
    public const int CountdownTicks = CountdownSeconds * TicksPerSecond;

    /// <summary>
    /// Both conditions are needed: a zero countdown before races are chosen still blocks the start.
    /// </summary>
    public bool Running => RacesChosen && StartCountdownTicks <= 0;
}
