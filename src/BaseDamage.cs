using UnityEngine;

public static class BaseDamage
{
    // The damage stage of a base from its current and max health: 0 above three quarters, 3 at a quarter or less.
    public static int StageOf(float current, float max)
    {
        // A zero or negative max would divide badly, so it reads as undamaged.
        if (max <= 0f) return 0;
        float f = current / max;
        // Example: 30 of 100 gives 0.3, which is stage 2; 25 of 100 gives stage 3.
        if (f <= 0.25f) return 3;
        if (f <= 0.5f) return 2;
        if (f <= 0.75f) return 1;
        return 0;
    }
}
