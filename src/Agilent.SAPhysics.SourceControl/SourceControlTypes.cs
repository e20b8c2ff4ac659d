namespace Agilent.SAPhysics.SourceControl
{
    /// <summary>
    /// Kind of setup a source has
    /// </summary>
    public enum SourceSetupType { Cw, StepSweep, ListSweep }

    /// <summary>
    /// What steps a sweep
    /// </summary>
    public enum SourceTriggerSource { None, Single, Bus, External }

    /// <summary>
    /// Edge of the trigger input
    /// </summary>
    public enum TriggerSlope { Positive, Negative }

    /// <summary>
    /// Polarity of the trigger output
    /// </summary>
    public enum TriggerOutPolarity { Positive, Negative }

    /// <summary>
    /// Spacing of the points of a step sweep
    /// </summary>
    public enum SourceFrequencySweepType { Linear, Logrithmic }
}
