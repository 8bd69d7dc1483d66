// Tests of the service's save and discard jobs and of the progress it reports over both phases.
using System.IO.Compression;

namespace QuareFen.IssueReporting.Tests;

public sealed class ServiceTests : IDisposable
{
    private readonly Scratch scratch = new();

    public void Dispose() => scratch.Dispose();

    [Fact]
    public async Task SaveWritesOneZipWithTheLogEntriesAndTheDocumentReplacingAnEarlierOne()
    {
        scratch.Log("app.log", "started"u8.ToArray());
        string destination = Path.Combine(scratch.Root, "saved", "report.zip");
        Directory.CreateDirectory(Path.GetDirectoryName(destination)!);
        // A stale file sits at the destination, and the save must replace it.
        File.WriteAllText(destination, "an earlier attempt");
        RecordedProgress progress = new();

        IssueReportRun run = await scratch.Service().SaveAsync(scratch.Report(), destination, null, progress, CancellationToken.None);

        // The save succeeds with the package's reference id, and its location is the destination
        // path.
        Assert.Equal(new IssueReportResult(IssueReportOutcome.Succeeded, run.Package!.ReferenceId, destination), run.Result);
        using ZipArchive archive = ZipFile.OpenRead(destination);
        // Log entries sit under their source's label App and the document at the root, and Order()
        // makes the check independent of entry order.
        Assert.Equal(["App/app.log", "drawing.qfd"], archive.Entries.Select(entry => entry.FullName).Order());

        // Progress goes only upward across both phases and ends at 1, collecting worth 0.3 of it.
        Assert.Equal(progress.Reports.Select(report => report.Fraction).Order(), progress.Reports.Select(report => report.Fraction));
        // The maximum collecting fraction is compared to six decimal places.
        Assert.Equal(0.3, progress.Reports.Where(report => report.Phase == IssueReportPhase.Collecting).Max(report => report.Fraction), 6);
        Assert.Equal(new IssueReportProgress(1, IssueReportPhase.Sending, IssueReportStep.Uploading), progress.Reports[^1]);
    }

    [Fact]
    public async Task DiscardRemovesThePackagesFolder()
    {
        // A separate collector gathers the package, so Discard is shown removing a folder that
        // this service did not collect.
        IssueReportPackage package = await scratch.Collector().CollectAsync(scratch.Report(), null!, CancellationToken.None);

        scratch.Service().Discard(package);

        Assert.False(Directory.Exists(package.Folder));
    }

    [Fact]
    public void WeightsThatAreNegativeOrDoNotAddUpToOneAreRefused()
    {
        // A negative weight is out of range even though -0.2 and 1.2 sum to one.
        Assert.Throws<ArgumentOutOfRangeException>(() => new IssueReportProgressWeights(-0.2, 1.2));
        // Non-negative weights summing to 1.1 are refused. Assert.Throws wants the exact type, so
        // this is the base ArgumentException, not the out-of-range one.
        Assert.Throws<ArgumentException>(() => new IssueReportProgressWeights(0.5, 0.6));
    }
}
