using System.Threading;
using System.Threading.Tasks;

namespace QuareFen.IssueReporting;

/// <summary>
/// Puts a document into <paramref name="targetFolder"/> and returns the absolute path
/// of what it put there.
/// </summary>
public delegate Task<string> CopyIssueReportDocument(string targetFolder, CancellationToken token);
