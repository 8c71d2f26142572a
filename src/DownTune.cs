namespace FpsBase;

public static class DownTune
{
    public static float RollTime = 1.2f;   // how long the clumsy roll takes
    public static float RollLift = 0.12f;  // barrel lift near the top of the roll
    public static float RollKnees = 0.18f; // knees folded near the top
    public static float RollUpperLead = 1.15f; // roll leads the legs and torso

    public static float SettleTime = 1.6f; // body relaxes after rolling

    public static float HandsEnd = 0.45f; // hands reach the placed poses by here
    public static float LegsStart = 0.15f;
    public static float LegsLen = 0.55f;
    public static float BodyStart = 0.3f;
    public static float BodyLift = 0.07f; // barrel lifts as body settles

    public static float PelvisHeight = 0.3f;
    public static float NeckHeight = 0.4f;

    public static float WeakDrop = 0.1f; // head settling further forward when near death

    public static float SideRoll = 0.38f; // torso offset from lying straight
    public static float HeadLook = 0.65f; // head and arms act more like a ragdoll than the torso

    // effects on the up weapon while down (view space, scales with aim)
    public static float Shake = 0.006f;
    public static float ShakeWeak = 0.014f;
    public static float Breath = 0.022f;
    public static float BreathRate = 7f;

    // downed walk: the gun rides on the arms; each step reaches and wriggles
    // the body forward, so the scene moves under it
    public static float DragStep = 0.45f; // wriggle per completed step
    public static float Reach = 0.28f; // each hand reaches on its own step
    public static float HandLift = 0.12f;
    public static float KneeOut = 0.14f;
    public static float LegDrag = 0.85f;
}
