namespace RoR2LatencyMod
{
    /// <summary>
    /// Why a predicted hook clone is dropped; None keeps it. PredictionMath.PredictedHookDrop
    /// decides.
    /// </summary>
    public enum PredictedHookDropReason
    {
        None,
        Handoff,
        FireHookExit,
        Timeout,
    }
}
