/*
 * Plain serializable data holders: a ghost record with header fields and an array of timed
 * commands (tick, type, coordinates, an integer and a unit name), plus a race file that holds a
 * list of race id rows.
 */
using UnityEngine;
using System;
using System.Collections.Generic;

[Serializable]
public class GhostJson
{
    public string id;
    public string title;
    public string difficulty;
    public string race;
    public int seat;
    public int lengthTicks;
    public GhostCommandJson[] commands;
}

[Serializable]
public class GhostCommandJson
{
    public int t;
    public string type;
    public int x;
    public int y;
    public int a;
    public string unit;
}

[Serializable]
class GhostRaceRow
{
    public string id;
}
[Serializable]
class GhostRaceFile
{
    public List<GhostRaceRow> races = new List<GhostRaceRow>();
}
