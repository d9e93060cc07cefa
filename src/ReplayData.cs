using System.Collections.Generic;

/// <summary>
/// A whole replay in memory: its header and every confirmed tick of the match in order, as read
/// by ReplayFile.TryRead (or built by hand before ReplayFile.Write).
/// </summary>
public class ReplayData
{
    public ReplayHeader Header = new ReplayHeader();
    /// <summary>The file it was read from; null for one never read from disk. The AI thoughts file sits beside it.</summary>
    public string SourcePath;
    public List<ReplayTick> Ticks = new List<ReplayTick>();
}
