/*
 * Holds a unit's attack range, damage and cooldown as Inspector-set values, exposed through
 * read-only properties.
 */
using UnityEngine;

[DisallowMultipleComponent]
public class AttackStats : MonoBehaviour
{
    [SerializeField] private float range = 1.5f;
    [SerializeField] private float damage = 2f;
    [SerializeField] private float cooldown = 1f;

    public float Range => range;
    public float Damage => damage;
    public float Cooldown => cooldown;

    void Start() { }
    void Update() { }
}
