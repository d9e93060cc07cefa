/*
 * Tracks hit points, starting at the serialized maximum; each hit subtracts, and reaching zero or
 * below marks the object dead and destroys it.
 */
using UnityEngine;

public class Health : MonoBehaviour
{
    [SerializeField] private float maxHealth = 10f;
    private float currentHealth;
    private bool isDead;

    public float Max => maxHealth;
    public float Current => currentHealth;
    public bool IsDead => isDead;

    void Awake() { currentHealth = maxHealth; }

    public void TakeDamage(float amount)
    {
        // Hits after death are ignored, so Die runs only once.
        if (isDead) return;
        currentHealth -= amount;
        Debug.Log($"{name} took {amount} damage, now at {currentHealth}/{maxHealth}");
        if (currentHealth <= 0f) Die();
    }

    private void Die()
    {
        Debug.Log($"{name} destroyed.");
        isDead = true;
        Destroy(gameObject);
    }
}
