using System.Collections.Generic;

namespace QuareFen.IssueReporting.Collection;

/// <summary>What the diagnostic archive amounted to: where, how big, and what was left out.</summary>
/// <param name="Path">Location of the diagnostic copy.</param>
/// <param name="SizeInBytes">The archive's size in bytes.</param>
/// <param name="Skipped">One line per source left out.</param>
public sealed record LogArchiveResult(string Path, long SizeInBytes,
    IReadOnlyList<string> Skipped);
