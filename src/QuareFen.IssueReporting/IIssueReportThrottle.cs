namespace QuareFen.IssueReporting;

/// <summary>
/// The guard in front of sending: this machine may only send so many reports.
/// </summary>
public interface IIssueReportThrottle
{
    /// <summary>Whether sending is still allowed.</summary>
    bool AllowsSending { get; }

    /// <summary>
    /// Count one sent report against this machine.
    /// </summary>
    void RecordSent();
}
