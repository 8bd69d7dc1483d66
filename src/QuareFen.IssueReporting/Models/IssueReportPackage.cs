namespace QuareFen.IssueReporting;

/// <summary>
/// What the collector gave back: where the package lives, how big it is, its
/// reference and its name.
/// </summary>
public sealed record IssueReportPackage(
    string Folder,
    long SizeInBytes,
    string ReferenceId,
    string Name);
