/*
 * Round-trips transfer metadata through Save and Load. Checks the file-name parsing that recovers
 * project, date, sender and recipient, and loads the legacy format that has no GUIDs. Also checks
 * that saving and loading report failure through their results rather than exceptions.
 */
using System;
using System.IO;
using RenriNex.Model;
using Xunit;

namespace RenriNex.Tests;

public class TransferMetadataTests : TempDirTest
{
    [Fact]
    public void ConversationAndResponseSavedToAFolderLoadBack()
    {
        var project = Guid.NewGuid();
        var start = DentalshareTransferMetadata.CreateConversation(project, new ServiceInfo("CrownBridge", "Crown and bridge"));
        start.Sender = "practice@demogroup";
        start.Recipient = "lab@demogroup";
        start.FileList.Add(DSFileInfo.Create(Write("crown.stl", "solid")));
        var reply = DentalshareTransferMetadata.CreateResponse(project, start.ThreadGUID, "lab@demogroup", "practice@demogroup");
        reply.Notes = "accepted";

        // Save returns a result whose Result is the written path and whose Success flag turns
        // false on failure.
        string startFile = start.Save(Dir, "P1").Result;
        var loaded = DentalshareTransferMetadata.Load(startFile);
        var loadedReply = DentalshareTransferMetadata.Load(reply.Save(Dir, "P1").Result);

        // The name holds the project id, the UTC creation time to the millisecond, the sender and
        // the recipient.
        Assert.Equal($"P1-{start.CreationDateUtc:yyyyMMddHHmmssfff}-from(practice@demogroup)-to(lab@demogroup).transfermetadata", Path.GetFileName(startFile));
        Assert.Equal(("practice@demogroup", "lab@demogroup", "P1"), (loaded.Sender, loaded.Recipient, loaded.ProjectId));
        // The reloaded time is the original cut to whole milliseconds. At 10,000 ticks per
        // millisecond, a tick count ending in 12,345 loses 2,345 ticks.
        Assert.Equal(start.CreationDateUtc.AddTicks(-(start.CreationDateUtc.Ticks % TimeSpan.TicksPerMillisecond)), loaded.CreationDateUtc);
        // A conversation created with CreateConversation is not a response, and its project GUID
        // survives as a nullable value.
        Assert.Equal((start.ThreadGUID, start.TransferGUID, (Guid?)project, false), (loaded.ThreadGUID, loaded.TransferGUID, loaded.ProjectGUID, loaded.IsResponse));
        Assert.Equal("CrownBridge", loaded.RequestedService.Keyword);
        Assert.Equal(("crown.stl", start.FileList[0].Hash), (loaded.FileList[0].Name, loaded.FileList[0].Hash));
        // A file that carries thread and transfer GUIDs counts as bidirectional.
        Assert.True(loaded.IsSentUsingBidirectionalFormat);

        Assert.Equal((start.ThreadGUID, true, "accepted", "lab@demogroup"), (loadedReply.ThreadGUID, loadedReply.IsResponse, loadedReply.Notes, loadedReply.Sender));
        Assert.NotEqual(start.TransferGUID, loadedReply.TransferGUID);
        // The reply was created after the start, and the test expects a strictly later loaded
        // time.
        Assert.True(loadedReply.CreationDateUtc > loaded.CreationDateUtc);
    }

    /// <summary>
    /// The 17-digit date yields 123 ms. A 14-digit date without a sender passes only when missing
    /// senders are allowed. Day 39 and a missing date are refused. An extra ".pdf" before the
    /// extension still parses.
    /// </summary>
    [Theory]
    [InlineData("P1-20240102030405123-from(lab)-to(practice).pdf.transfermetadata", false, true, "lab", 123)]
    [InlineData("P1-20240102030405-to(practice).pdf.transfermetadata", true, true, null, 0)]
    [InlineData("P1-20240102030405-to(practice).pdf.transfermetadata", false, false, null, 0)]
    [InlineData("P1-20240139030405-from(lab)-to(practice).transfermetadata", false, false, null, 0)]
    [InlineData("P1-from(lab)-to(practice).transfermetadata", false, false, null, 0)]
    public void FileNameInfosNeedRecipientDateAndSenderUnlessAllowed(string name, bool allowMissingSender, bool ok, string sender, int ms)
    {
        Assert.Equal(ok, DentalshareTransferMetadata.TryExtractInfosFromFilename(Path.Combine(Dir, name), out var infos, allowMissingSender));
        if (ok)
        {
            Assert.Equal(("P1", sender, "practice"), (infos.ProjectId, infos.Sender, infos.Recipient));
            // Dates are read as UTC, and the 14-digit form gives zero milliseconds.
            Assert.Equal(new DateTime(2024, 1, 2, 3, 4, 5, ms, DateTimeKind.Utc), infos.CreationDate);
        }
    }

    [Fact]
    public void LegacyFileWithoutGuidsLoadsAsUnidirectional()
    {
        // Without GUID attributes, recipient, project and date come only from the file name, and
        // the sender stays null. RequestedAction supplies the service keyword.
        var legacy = DentalshareTransferMetadata.Load(Write("P1-20240102030405-to(lab).transfermetadata",
            "<DentalshareTransferMetadata><RequestedAction>Model</RequestedAction></DentalshareTransferMetadata>"));

        Assert.True(legacy.IsUnidirectionalLegacyFormat);
        Assert.False(legacy.IsSentUsingBidirectionalFormat);
        Assert.Equal((null, "lab", "P1"), (legacy.Sender, legacy.Recipient, legacy.ProjectId));
        Assert.Equal(new DateTime(2024, 1, 2, 3, 4, 5, DateTimeKind.Utc), legacy.CreationDateUtc);
        Assert.Equal("Model", legacy.RequestedService.Keyword);
    }

    [Fact]
    public void SaveAndLoadReportFailureInsteadOfThrowing()
    {
        // A response may have no project GUID.
        var response = DentalshareTransferMetadata.CreateResponse(null, Guid.NewGuid(), "lab", "practice");

        // Saving into a folder that does not exist yields an unsuccessful result, and FullFileName
        // stays unset.
        Assert.False(response.Save(Path.Combine(Dir, "missing"), "P1").Success);
        Assert.Null(response.FullFileName);
        // Truncated XML loads as null.
        Assert.Null(DentalshareTransferMetadata.Load(Write("P1-20240102030405-from(a)-to(b).transfermetadata", "<Dental")));
    }
}
