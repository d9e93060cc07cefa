/*
 * Declares inspector-editable motion tuning for a body: a BodyMotionStyle choice plus squish,
 * tip-back, hover, weave, roll, lean, walk and breathing values, many with defaults. It carries
 * data only and defines no methods.
 */
using Unity.Entities;
using Unity.Transforms;
using UnityEngine;

public class BodyMotionAuthoring : MonoBehaviour
{
    public BodyMotionStyle style;
    public float squish;
    public float tipBackDegrees;
    public float squishSlug;

    public float hoverAmplitude = 0.22f;
    public float hoverHz = 0.6f;
    public float weaveAmplitude = 0.06f;
    public float rollDegrees = 3f;
    public float leanDegrees = 12f;
    public float leanReferenceSpeed = 6f;
    public float pivotHeight = 0.3f;
    public float walkBounce = 0.07f;
    public float stepLength = 1.2f;
    public float walkSwayDegrees = 2.5f;
    public float idleBreath = 0.012f;
    public float squishHz = 1f;
    public float tipPivotZ = 0.35f;
    public float tipHold = 0.3f;
}
