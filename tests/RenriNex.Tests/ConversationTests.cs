/*
 * Tests Conversation on metadata built by three helpers. Start makes a practice-to-lab opening,
 * Reply answers it in the same thread from the lab, and Entry wraps each as an incoming entry. The
 * cases check that status and note come from the newest entry, that added entries are ordered by
 * date with repeats ignored, that a receipt undoes a failed upload, that a watcher tolerates a
 * service without stati, and that attachment paths are resolved from a job-info file saved beside
 * the metadata.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using RenriNex.Model;
using Xunit;

namespace RenriNex.Tests;

/// <summary>
/// Conversations built from transfer metadata entries as ConversationManager builds them.
/// </summary>
public class ConversationTests : TempDirTest
{
    private static readonly ServiceInfo Model = new ServiceInfo("Model", "");

    private static DentalshareTransferMetadata Start()
    {
        var start = DentalshareTransferMetadata.CreateConversation(null, Model);
        start.Sender = "practice@demogroup";
        start.Recipient = "lab@demogroup";
        return start;
    }

    /// <summary>
    /// Each call makes a new response in the start's thread; the ordering test expects replies to
    /// sort in the order they were created.
    /// </summary>
    private static DentalshareTransferMetadata Reply(DentalshareTransferMetadata start)
    {
        return DentalshareTransferMetadata.CreateResponse(null, start.ThreadGUID, "lab@demogroup", "practice@demogroup");
    }

    /// <summary>
    /// Every entry is marked incoming, whichever party sent it.
    /// </summary>
    private static ConversationEntry Entry(DentalshareTransferMetadata metadata)
    {
        return new ConversationEntry(metadata, ConversationEntryDirection.IncomingMessage);
    }

    [Fact]
    public void ConversationOfReceivedEntriesShowsTheLatestStatus()
    {
        var thread = Guid.NewGuid();
        // The first string is the entry time; the last-update assertion expects 20240103100000000
        // to read as 2024-01-03 10:00 UTC.
        var entries = new[]
        {
            Received("20240101100000000", "practice@demogroup", "lab@demogroup", thread, "<RequestedService>CrownBridge</RequestedService>", false),
            Received("20240102100000000", "lab@demogroup", "practice@demogroup", thread, "<Notes>no</Notes><StatusUpdate><StatusIndicator StatusKeyword=\"Order\" ValueKeyword=\"Rejected\" /></StatusUpdate>"),
            Received("20240103100000000", "lab@demogroup", "practice@demogroup", thread, "<Notes>ok</Notes><StatusUpdate><StatusIndicator StatusKeyword=\"Order\" ValueKeyword=\"Accepted\" /></StatusUpdate>"),
        }.Select(Entry).ToList();
        var stati = Stati.GetStatiForAction("CrownBridge");

        var conv = new Conversation(Dir, "P1", false, entries[0].TransferMetadata.RequestedService, entries);

        // Sender, recipient, status and note all come from the newest (accepting) entry, not from
        // the request or the earlier rejection.
        Assert.Equal(("lab@demogroup", "practice@demogroup", thread), (conv.Sender, conv.Recipient, conv.ThreadGuid));
        Assert.Equal(("Accepted", "ok"), (conv.Status.ValueKeyword, conv.LastNote));
        Assert.Equal("Accepted", conv.GetLastValueOrDefault(stati[0]).ValueKeyword);
        // stati[1] gets no update in these entries, so it keeps Waiting and has no update time.
        Assert.Equal("Waiting", conv.GetLastValueOrDefault(stati[1]).ValueKeyword);
        Assert.Equal(new DateTime(2024, 1, 3, 10, 0, 0, DateTimeKind.Utc), conv.GetTimeOfLastValueUpdate(stati[0]));
        Assert.Null(conv.GetTimeOfLastValueUpdate(stati[1]));
        Assert.Equal(UploadStatus.ReceiptRecieved, conv.UploadStatus);
    }

    [Fact]
    public void AddedEntryTakesItsPlaceByDateAndOnlyOnce()
    {
        var start = Start();
        // Tuple elements are evaluated left to right, so older, newer and latest are created in
        // that order.
        var (older, newer, latest) = (Reply(start), Reply(start), Reply(start));
        var conv = new Conversation(Dir, "P1", true, Model, new List<ConversationEntry> { Entry(start), Entry(newer) });

        // older must land between start and newer, latest goes last, and the repeated older must
        // not add a fifth entry.
        conv.AddConversationEntry(Entry(older));
        conv.AddConversationEntry(Entry(latest));
        conv.AddConversationEntry(Entry(older));

        Assert.Equal(new[] { start, older, newer, latest }, conv.History.Select(e => e.TransferMetadata));
    }

    [Fact]
    public void OwnerGetsTheReceiptWithTheProcessStepsAndLosesTheFailReason()
    {
        var start = Start();
        var conv = new Conversation(Dir, "P1", true, Model, new List<ConversationEntry> { Entry(start) });
        Assert.Equal(UploadStatus.InProgress, conv.UploadStatus);
        conv.UploadStatus = UploadStatus.Failed;
        conv.UploadFailReason = "Aborted";
        var receipt = Reply(start);
        receipt.ProcessSteps = new List<ProcessStep> { new ProcessStep("Order", "Order"), new ProcessStep("Production", "Production") };

        // The reply carrying process steps sets ReceiptRecieved, clears the fail reason and
        // supplies the steps in their given order.
        conv.AddConversationEntry(Entry(receipt));

        Assert.Equal(UploadStatus.ReceiptRecieved, conv.UploadStatus);
        Assert.Null(conv.UploadFailReason);
        Assert.Equal(new[] { "Order", "Production" }, conv.ProcessSteps.Select(p => p.Id));
    }

    [Fact]
    public void WatcherOfAServiceWithoutStatiStartsAndObservesNothing()
    {
        // The discard only makes the Stati getter run before the conversation is built.
        _ = Stati;
        var conv = new Conversation(Dir, "P1", false, new ServiceInfo("Unknown", ""), new List<ConversationEntry> { Entry(Start()) });
        using var watcher = new ConversationWatcher(conv);

        Assert.Null(Record.Exception(watcher.Start));
    }

    [Fact]
    public void AttachmentsResolveThroughThePathHintsOfTheJobInfo()
    {
        string other = Path.Combine(Dir, "other");
        var sent = Reply(Start());
        foreach (string file in new[] { Write("a.stl", "a"), Write(Path.Combine("sub", "b.stl"), "b"), Write(Path.Combine("other", "c.stl"), "c") })
        {
            sent.FileList.Add(DSFileInfo.Create(file));
        }
        string saved = sent.Save(Dir, "P1").Result;
        var jobs = new TransferMetadataJobInfo();
        // Path hints: none for a.stl, the relative sub for b.stl, the absolute other folder for
        // c.stl.
        jobs.AddFile("a.stl", null, "1");
        jobs.AddFile("b.stl", "sub", "2");
        jobs.AddFile("c.stl", other, "3");
        jobs.Save(saved + TransferMetadataJobInfo.Ext);

        var entry = Entry(DentalshareTransferMetadata.Load(saved));
        // Building the conversation is what fills entry.Files: no hint resolves to Dir, a relative
        // hint is joined to Dir, an absolute one is used as is.
        new Conversation(Dir, "P1", false, Model, new List<ConversationEntry> { entry });

        Assert.Equal(new[] { Path.Combine(Dir, "a.stl"), Path.Combine(Dir, "sub", "b.stl"), Path.Combine(other, "c.stl") }, entry.Files.Select(f => f.FullFileName));
    }
}
