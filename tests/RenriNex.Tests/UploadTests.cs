/*
 * Checks how the upload status container decides which project files still need sending to one
 * recipient, using the job list the connection keeps in its service folder. Also round-trips the
 * per-transfer job info file. Service must run before any upload so that folder lies inside the
 * test's own directory.
 */
using System;
using System.IO;
using DentalShareConnector;
using RenriNex.Model;
using Xunit;

namespace RenriNex.Tests;

/// <summary>
/// The upload job's bookkeeping. The service stand-in reads RENRINEX_SERVICE_DIR, a process-wide
/// variable, so only this class sets it and its tests run one after another.
/// </summary>
public class UploadTests : TempDirTest
{
    private const string Lab = "lab@demogroup";

    private DentalShareConn Service()
    {
        // Set before the connection is built so that its job list, jobs.xml, lives under this
        // test's folder.
        Environment.SetEnvironmentVariable("RENRINEX_SERVICE_DIR", Path.Combine(Dir, "service"));
        return new DentalShareConn();
    }

    private string Upload(DentalShareConn conn, string name, string recipient)
    {
        // Each file sits in the P1 subfolder and contains its own name.
        string file = Write(Path.Combine("P1", name), name);
        conn.UploadFile("practice", "demogroup", "practice1", recipient, file, "P1");
        return file;
    }

    [Fact]
    public void FilesAlreadyUploadedToTheRecipientAreLeftOutUnlessReuploaded()
    {
        var conn = Service();
        string a = Upload(conn, "a.stl", Lab), b = Upload(conn, "b.stl", Lab);
        string c = Upload(conn, "c.stl", "milling@demogroup");

        // Only c went to another recipient, so by default it alone is offered for upload to Lab.
        // Passing true lists every file again.
        var status = FileUploadStatusInfoContainer.Create(conn, "P1", new[] { a, b, c }, Lab);

        Assert.True(status.HasJobsInProgress);
        Assert.Empty(status.GetQueued());
        Assert.Equal(new[] { c }, status.GetFilesForUpload());
        Assert.Equal(new[] { a, b, c }, status.GetFilesForUpload(true));
    }

    [Fact]
    public void FileChangedAfterItsUploadCountsAsNotUploaded()
    {
        var conn = Service();
        string a = Upload(conn, "a.stl", Lab);
        // Moving the write time an hour past the upload makes the file newer than its job, so it
        // needs uploading and no job counts as in progress.
        File.SetLastWriteTimeUtc(a, DateTime.UtcNow.AddHours(1));

        var status = FileUploadStatusInfoContainer.Create(conn, "P1", new[] { a }, Lab);

        Assert.False(status.HasJobsInProgress);
        Assert.Equal(new[] { a }, status.GetFilesForUpload());
    }

    [Fact]
    public void UnreadableJobListIsReportedAsRenriNexException()
    {
        var conn = Service();
        Write(Path.Combine("service", "jobs.xml"), "<Jobs");

        // A malformed jobs.xml surfaces as RenriNexException.
        Assert.Throws<RenriNexException>(() => FileUploadStatusInfoContainer.Create(conn, "P1", new[] { Path.Combine(Dir, "a.stl") }, Lab));
    }

    [Fact]
    public void RunningJobsAreQueuedAndDeselectedFilesNotSent()
    {
        string a = Path.Combine(Dir, "a.stl"), b = Path.Combine(Dir, "b.stl");
        // Entries are keyed by full path. With status false, both files are queued. b is
        // deselected, so it is left out of the upload list even though it is queued.
        var status = new FileUploadStatusInfoContainer("P1", Lab)
        {
            { a, new FileUploadStatusInfo { Project = "P1", Filename = "a.stl", FullPath = a, status = false } },
            { b, new FileUploadStatusInfo { Project = "P1", Filename = "b.stl", status = false, selected = false } },
        };

        Assert.Equal(new[] { a, b }, status.GetQueued());
        Assert.Equal(new[] { a }, status.GetFilesForUpload());
    }

    [Fact]
    public void JobInfoKeepsFilesWithPathHintsAcrossSaveAndLoad()
    {
        var info = new TransferMetadataJobInfo { ThreadId = Guid.NewGuid() };
        info.AddFile("a.stl", "job1");
        // The three-argument form records a subfolder hint before the upload id.
        info.AddFile("b.stl", "sub", "job2");
        string file = Path.Combine(Dir, "x.transfermetadata" + TransferMetadataJobInfo.Ext);
        info.Save(file);

        var loaded = TransferMetadataJobInfo.Load(file);

        Assert.Equal(info.ThreadId, loaded.ThreadId);
        // Lookup by file name ignores case.
        Assert.Equal("job2", loaded.FindByFileName("B.STL").UploadFileId);
        Assert.Equal(Path.Combine(Dir, "a.stl"), loaded.FindByFileName("a.stl").GetAbsoluteFileName(Dir));
        // With a hint, the result is the relative sub/b.stl rather than a path under Dir.
        Assert.Equal(Path.Combine("sub", "b.stl"), loaded.FindByFileName("b.stl").GetAbsoluteFileName(Dir));
        Assert.Null(loaded.FindByFileName("c.stl"));
    }
}
