namespace FpsBase;

// first-person skydive (key B): face down, head up off the ground, arms winging
// out like wings above the bars and legs trailing behind. Same three rotation
// pivots as the other stances (prone, kneeling, seated).
public static class SkydiveTune
{
    // freefall (parachute up): head up off the ground, body rises into it,
    // legs dangle below the bench edge, arms wing out above the bars
    public static float FallBody = -1.35f;  // torso pitch, rises into head lift
    public static float Flap = 0.04f;       // pelvis sway rocking, radians
    public static float FlapRate = 13f;     // rad/s, about 2 Hz
    public static float FallHead = 0.9f;   // head up, eyes to the surface

    public static float FallArmOut = 0.62f; // arms wing outward, radius in metres
    public static float FallHandY = 1.76f;  // arms above the bench, chest level

    // chute (parachute down): body a bit higher for the lift, hands up out of
    // the way of the harness
    public static float ChuteBody = -0.12f;
    public static float ChuteHandY = 1.98f;

    public static float LegSwing = 0.06f;   // legs flick in the fall
}
