namespace QuareFen.IssueReporting;

/// <summary>
/// What came out of one run of the whole submission, and the package it used.
/// </summary>
/// <param name="Result">What the service said about the report.</param>
/// <param name="Package">The package that was collected or handed in.</param>
public sealed record IssueReportRun(IssueReportResult Result, IssueReportPackage? Package);
