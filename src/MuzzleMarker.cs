using UnityEngine;

/// <summary>Marks a unit's weapon barrel tip.</summary>
public class MuzzleMarker : MonoBehaviour
{
}
