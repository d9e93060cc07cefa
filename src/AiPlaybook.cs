/*
 * Serializable shapes for a race's bot playbook: opening unit lists, army and healer names,
 * detector and cloak pairs, conditional flavors, and a reserve defaulting to 30.
 */
using System;

[Serializable]
public class AiOpeningJson
{
    public string[] units = new string[0];
}

[Serializable]
public class AiPlaybookJson
{
    public string race = "";
    public AiOpeningJson[] openings = new AiOpeningJson[0];
    public string[] opening = new string[0];
    public string[] army = new string[0];
    public string healer = "";
    public AiDetectorJson detector = new AiDetectorJson();
    public AiDetectorJson cloak = new AiDetectorJson();
    public AiFlavorJson[] flavors = new AiFlavorJson[0];
    public int reserve = 30;
}
