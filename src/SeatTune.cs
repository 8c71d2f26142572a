namespace FpsBase;

// first-person seated (key F), sitting with the bench between the legs, back to the wall
// base = reference point (seat level). All values are deltas in metres.
public static class SeatTune
{
    public static float SeatHip = 0.1f; // seat receded, point 2, minus value for upper, plus value for lower
}
