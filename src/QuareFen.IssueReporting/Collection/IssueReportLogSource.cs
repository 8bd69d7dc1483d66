namespace QuareFen.IssueReporting.Collection;

/// <summary>
/// One of the logging folders an outgoing report may carry, along with the top-level directory it
/// takes on inside the archive.
/// </summary>
/// <param name="Directory">A directory that may or may not exist.</param>
/// <param name="ArchiveFolder">The folder its files are placed under inside the archive.</param>
public sealed record IssueReportLogSource(string Directory, string ArchiveFolder);
