namespace FpsBase;

// first-person prone: push-up, barrel low, legs trailing, gun two-handed
public static class ProneTune
{
    public static float ProneTilt = 0.18f; // rigid torso tilt, head down toward feet, radians
    public static float ProneHead = 1.04f; // head down to the ground (eyes forward)
    public static float KneelHip = 0.47f;
    public static float KneelLean = 1.15f; // head front to back of the base, metres
    public static float KneelBack = 0.3f; // upper sits back on the heels so the arms are straight
}
