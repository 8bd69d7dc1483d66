namespace QuareFen.IssueReporting;

/// <summary>
/// How much of the whole each phase is worth, as a share: the two add up to
/// one.
/// </summary>
public sealed record IssueReportProgressWeights
{
    /// <summary>
    /// Collecting is worth 30% and sending 70%.
    /// </summary>
    public static readonly IssueReportProgressWeights Default = new(collecting: 0.3, sending: 0.7);

    public IssueReportProgressWeights(double collecting, double sending)
    {
        if (collecting < 0 || sending < 0)
        {
            throw new ArgumentOutOfRangeException(nameof(collecting), "A phase cannot be worth less than nothing.");
        }

        // Compared with a tolerance because doubles rarely sum to exactly 1; 0.1 + 0.2 comes out
        // as 0.30000000000000004.
        if (Math.Abs(collecting + sending - 1.0) > 0.0001)
        {
            throw new ArgumentException($"The phase weights must add up to 1, and {collecting} + {sending} does not.", nameof(collecting));
        }

        Collecting = collecting;
        Sending = sending;
    }

    public double Collecting { get; }

    public double Sending { get; }

    public double this[IssueReportPhase phase] => phase == IssueReportPhase.Collecting ? Collecting : Sending;

    /// <summary>
    /// Sending starts where collecting ends: with the defaults it runs from 0.3 to 1.0 of the
    /// whole.
    /// </summary>
    public double StartOf(IssueReportPhase phase) => phase == IssueReportPhase.Collecting ? 0 : Collecting;
}
