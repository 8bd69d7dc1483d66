// Tests of collecting a report: the package folder, its log archive's rules and its document.
using System.IO.Compression;
using System.Security.Cryptography;
using QuareFen.IssueReporting.Collection;

namespace QuareFen.IssueReporting.Tests;

public sealed class CollectionTests : IDisposable
{
    private readonly Scratch scratch = new();

    public void Dispose() => scratch.Dispose();

    [Fact]
    public async Task CollectPacksTheLogsTheDocumentAndTheMetadata()
    {
        scratch.Log("app.log", "started"u8.ToArray());
        scratch.Log("sub/render.log", "rendered"u8.ToArray());

        IssueReportPackage package = await scratch.Collector().CollectAsync(scratch.Report(), null!, CancellationToken.None);

        // The package folder is named after its reference id, directly under the staging folder.
        Assert.Equal(Path.Combine(scratch.Staging, package.ReferenceId), package.Folder);
        using (ZipArchive logs = ZipFile.OpenRead(Path.Combine(package.Folder, "logs.zip")))
        {
            // Entries sit under the source's name, keep their subfolders and use forward slashes.
            Assert.Equal(["App/app.log", "App/sub/render.log"], logs.Entries.Select(entry => entry.FullName).Order());
        }

        Assert.Equal("the document", File.ReadAllText(Path.Combine(package.Folder, "drawing.qfd")));
        string metadata = File.ReadAllText(Path.Combine(package.Folder, "metadata.txt"));
        Assert.Contains("report-kind: bug", metadata);
        Assert.Contains("reference-id: " + package.ReferenceId, metadata);
        Assert.Contains("support-case: CS-1234", metadata);
        Assert.Contains("entry-point: help-menu", metadata);
        Assert.Contains("application: Quare Fen", metadata);
        Assert.Contains("document: drawing.qfd", metadata);
        Assert.Contains("logs-collected: App", metadata);
        // Collection only marks the notice as pending; a send replaces the line once the event is
        // recorded.
        Assert.Contains("sentry-notified: pending", metadata);
        Assert.StartsWith("QuareFen_logs_CS-1234_", package.Name);
    }

    [Fact]
    public async Task CancelledCollectionRemovesItsFolder()
    {
        using CancellationTokenSource cancel = new();
        IssueReport report = scratch.Report() with
        {
            CopyDocument = (folder, token) =>
            {
                // Cancelling inside the copy delegate stops collection after its folder already
                // exists, so the cleanup path is what gets tested.
                cancel.Cancel();
                token.ThrowIfCancellationRequested();
                return Task.FromResult(folder);
            },
        };

        await Assert.ThrowsAnyAsync<OperationCanceledException>(() => scratch.Collector().CollectAsync(report, null!, cancel.Token));

        // Staging must still exist, or this enumeration would throw; only the package folder
        // inside it is removed.
        Assert.Empty(Directory.EnumerateFileSystemEntries(scratch.Staging));
    }

    [Fact]
    public async Task DocumentThatFailsIsLeftOutAndOneNamedLikeThePackagesFilesIsRenamed()
    {
        // A document that cannot be copied does not fail the collection: the package then holds
        // only the logs and the metadata.
        IssueReport failing = scratch.Report() with { CopyDocument = (_, _) => throw new IOException("locked") };
        IssueReportPackage without = await scratch.Collector().CollectAsync(failing, null!, CancellationToken.None);

        Assert.Equal(["logs.zip", "metadata.txt"], Directory.EnumerateFileSystemEntries(without.Folder).Select(Path.GetFileName).Order());
        Assert.DoesNotContain("document:", File.ReadAllText(Path.Combine(without.Folder, "metadata.txt")));

        // A document named like one of the package's own files gets a "document-" prefix, so it
        // cannot overwrite that file.
        IssueReportPackage renamed = await scratch.Collector().CollectAsync(scratch.Report(document: "logs.zip"), null!, CancellationToken.None);

        Assert.Equal("the document", File.ReadAllText(Path.Combine(renamed.Folder, "document-logs.zip")));
    }

    [Fact]
    public void ArchiveKeepsTheNewestWithinItsBudgetCutsTheNextToItsTailAndLeavesOutTheRest()
    {
        // Random bytes barely compress, so compressed sizes stay close to the raw ones the budget
        // is reckoned against.
        byte[] middle = RandomNumberGenerator.GetBytes(16 * 1024);
        scratch.Log("newest.log", RandomNumberGenerator.GetBytes(8 * 1024), TimeSpan.FromMinutes(1));
        scratch.Log("middle.log", middle, TimeSpan.FromMinutes(2));
        scratch.Log("oldest.log", RandomNumberGenerator.GetBytes(1024), TimeSpan.FromMinutes(3));
        string path = Path.Combine(scratch.Root, "logs.zip");

        // The budget is 20 KB. Newest (8 KB) fits whole, which leaves about 12 KB. Middle (16 KB)
        // does not fit, so only its tail goes in. Oldest is left out although 1 KB would fit.
        LogArchiveResult result = new LogArchive(20 * 1024).Write(scratch.Enumerate(), path, null, CancellationToken.None);

        using ZipArchive archive = ZipFile.OpenRead(path);
        // Not sorted: entries are written newest first, by last write time.
        Assert.Equal(["App/newest.log", "App/middle.log"], archive.Entries.Select(entry => entry.FullName));
        using MemoryStream tail = new();
        using (Stream entry = archive.GetEntry("App/middle.log")!.Open())
        {
            entry.CopyTo(tail);
        }

        // The tail must be at least 4 KB and shorter than the whole file.
        Assert.InRange(tail.Length, 4 * 1024, middle.Length - 1);
        Assert.Equal(middle[^(int)tail.Length..], tail.ToArray());
        Assert.Equal(new FileInfo(path).Length, result.SizeInBytes);
        Assert.Collection(
            result.Skipped,
            line => Assert.StartsWith(Path.Combine("App", "middle.log") + " (only its last ", line),
            line => Assert.Equal(Path.Combine("App", "oldest.log") + " (over the 20 KB limit)", line));
    }

    [Fact]
    public void ArchiveLeavesOutMailProtocolFoldersAndNotesThem()
    {
        scratch.Log("app.log", "kept"u8.ToArray());
        // Imap and Smtp folders are left out at any depth, and both together yield one line for
        // the source.
        scratch.Log("Imap/session.log", "left out"u8.ToArray());
        scratch.Log("sync/Smtp/send.log", "left out"u8.ToArray());
        string path = Path.Combine(scratch.Root, "logs.zip");

        LogArchiveResult result = new LogArchive(1024 * 1024).Write(scratch.Enumerate(), path, null, CancellationToken.None);

        using ZipArchive archive = ZipFile.OpenRead(path);
        Assert.Equal("App/app.log", Assert.Single(archive.Entries).FullName);
        Assert.Equal("App: mail protocol logs (excluded by policy)", Assert.Single(result.Skipped));
    }
}
