namespace QuareFen.IssueReporting;

/// <summary>
/// Carries every phase onto the same scale as a single report, so a
/// host's progress bar keeps advancing across the phase boundary rather
/// than starting again at zero for the upload.
///
/// Weights, not durations: building and uploading take wildly different
/// times for the same archive, so giving each an equal half would stall
/// a fast upload at the half mark and race through a slow one.
/// </summary>
internal sealed class PhaseProgress(
    IProgress<IssueReportProgress>? progress,
    IssueReportProgressWeights weights)
{
    private readonly IProgress<IssueReportProgress>? progress = progress;
    private readonly IssueReportProgressWeights weights =
        weights ?? throw new ArgumentNullException(nameof(weights));
    /// <summary>
    /// The highest overall fraction reported so far; Advance never lets it go down, so the bar only
    /// moves forward.
    /// </summary>
    private double reported;

    public IProgress<IssueReportPhaseProgress> For(IssueReportPhase phase) =>
        new PhaseReporter(this, phase);

    /// <summary>
    /// Reports the phase's end point. For example, a phase starting at 0.25 and weighing 0.75
    /// completes at exactly 1.0, even if its last step reported less.
    /// </summary>
    public void Complete(IssueReportPhase phase) =>
        Advance(weights.StartOf(phase) + weights[phase], phase, LastStepOf(phase));

    private void Report(IssueReportPhase phase, IssueReportPhaseProgress step)
    {
        // Clamped so an out-of-range fraction cannot reach into the next phase's share or fall
        // back into the previous one.
        double within = Math.Clamp(step.Fraction, 0, 1);
        Advance(weights.StartOf(phase) + within * weights[phase], phase, step.Step);
    }

    private void Advance(double fraction, IssueReportPhase phase, IssueReportStep step)
    {
        // Monotonic by construction. A caller may settle a file's account
        // a moment after its bytes have left, or report the end of a phase
        // ahead of the step that follows it.
        if (fraction < reported)
        {
            fraction = reported;
        }

        reported = fraction;
        progress?.Report(new IssueReportProgress(fraction, phase, step));
    }

    /// <summary>
    /// A Collecting phase ends on device-info collection; every other phase ends on Uploading.
    /// </summary>
    private static IssueReportStep LastStepOf(IssueReportPhase phase) => phase switch
    {
        IssueReportPhase.Collecting => IssueReportStep.CollectingDeviceInfo,
        _ => IssueReportStep.Uploading,
    };

    /// <summary>
    /// Binds the phase, so a phase's own code reports only a 0-to-1 fraction within it.
    /// </summary>
    private sealed class PhaseReporter(PhaseProgress bar, IssueReportPhase phase)
        : IProgress<IssueReportPhaseProgress>
    {
        public void Report(IssueReportPhaseProgress value) => bar.Report(phase, value);
    }
}
