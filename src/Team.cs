/*
 * Holds the team id that Spawner sets and that combat and movement read.
 */
using UnityEngine;

[DisallowMultipleComponent]
public class Team : MonoBehaviour
{
    public TeamID Id;
}
