/*
 * Exercises status indicators parsed from received metadata: what they store compared with what
 * they show, their id strings and how those translate, and when the completion dialog enables OK.
 * Indicators builds the StatusUpdate XML and loads it through Received, so every indicator is
 * parsed as a received file would be.
 */
using System;
using System.Collections.Generic;
using System.IO;
using RenriNex.Model;
using RenriNex.ViewModels;
using Xunit;

namespace RenriNex.Tests;

public class StatusIndicatorTests : TempDirTest
{
    private DentalshareTransferMetadata Indicators(string notes, params string[] indicators)
    {
        // Each argument supplies the attributes, the '>' that closes the opening tag, and the
        // content. For example, "StatusKeyword=\"Order\">inline" becomes <StatusIndicator
        // StatusKeyword="Order">inline</StatusIndicator>.
        string inner = $"<Notes>{notes}</Notes><StatusUpdate>{string.Concat(Array.ConvertAll(indicators, i => "<StatusIndicator " + i + "</StatusIndicator>"))}</StatusUpdate>";
        return Received("20240102100000000", "lab@demogroup", "practice@demogroup", Guid.NewGuid(), inner);
    }

    [Fact]
    public void NotesAndFilesAreStoredShortAndShownInFull()
    {
        var metadata = Indicators("see notes",
            "StatusKeyword=\"Order\" ValueKeyword=\"Rejected\" OpenOnStatusClick=\"ShowNotes\">:ShowNotes:",
            "StatusKeyword=\"Order\" ValueKeyword=\"Rejected\" OpenOnStatusClick=\"ShowNotes\">inline",
            "StatusKeyword=\"Production\" ValueKeyword=\"Done\" ValueDescription=\"Milled\" OpenOnStatusClick=\"File\">scan.stl");
        var stati = metadata.StatusUpdate;
        var entry = new ConversationEntry(metadata, ConversationEntryDirection.IncomingMessage);
        // The conversation is not kept. The full path expected below is under Dir, the folder
        // given here.
        new Conversation(Dir, "P1", false, ServiceInfo.LegacyService, new List<ConversationEntry> { entry });

        // ":ShowNotes:" is stored as NotesPlaceholder but shows the message notes, while plain
        // text is stored and shown unchanged.
        Assert.Equal((StatusIndicator.NotesPlaceholder, "see notes"), (stati[0].Content, stati[0].UserContent));
        Assert.Equal(("inline", "inline"), (stati[1].Content, stati[1].UserContent));
        // A File indicator stores the bare name and shows it joined to the conversation folder.
        Assert.Equal(("scan.stl", Path.Combine(Dir, "scan.stl")), (stati[2].Content, stati[2].UserContent));
        // Only the file name of an assigned full path is kept, so other/x.stl is stored as
        // "x.stl".
        stati[2].UserContent = Path.Combine(Dir, "other", "x.stl");
        Assert.Equal("x.stl", stati[2].Content);
        // The parts are joined with "##", and the description is added only when present.
        Assert.Equal("Order##Rejected", stati[0].GetIdAsString());
        Assert.Equal("Production##Done##Milled", stati[2].GetIdAsString());
    }

    [Fact]
    public void IdStringIsReadBackAsItsDescription()
    {
        var indicator = Indicators("", "StatusKeyword=\"Production\" ValueKeyword=\"Done\" ValueDescription=\"Milled\">").StatusUpdate[0];
        // "Production##Done##Milled" translates to "Milled" and "Order##Open" to "Open". A string
        // without "##" comes back as given.
        Assert.Equal("Milled", DentalShareHelper.GetTranslationFromStatusInfo(indicator.GetIdAsString()));
        Assert.Equal("Open", DentalShareHelper.GetTranslationFromStatusInfo("Order##Open"));
        Assert.Equal("no separator", DentalShareHelper.GetTranslationFromStatusInfo("no separator"));
    }

    /// <summary>
    /// An identical path twice is accepted. Paths that differ in folder and in the case of the name
    /// are refused. All-empty input with whitespace notes is refused.
    /// </summary>
    [Theory]
    [InlineData("/a/x.stl", "/a/y.stl", "http://lab", "no margin", true)]
    [InlineData("/a/x.stl", "/a/x.stl", " ", "no margin", true)]
    [InlineData("/a/x.stl", "/b/X.STL", "http://lab", "no margin", false)]
    [InlineData("", "", "", " ", false)]
    public void OkIsEnabledExactlyWhenEveryEntryIsValid(string file1, string file2, string link, string notes, bool ok)
    {
        var stati = Stati.GetStatiForAction("Model");
        // Indexes refer to the Model action's status list. Content is null, so every item starts
        // empty and OK begins disabled.
        StatusIndicator Indicator(int status, string value)
        {
            var sv = stati[status].FindById(value);
            return new StatusIndicator(sv, null, sv.ColorKeyword, sv.OnStatusClickInfoOption);
        }
        var vm = new StatusIndicatorCompletionViewModel(new List<StatusIndicator>
            { Indicator(1, "Done"), Indicator(1, "Done"), Indicator(1, "InProgress"), Indicator(0, "Rejected") });
        Assert.False(vm.OkCommand.CanExecute(null));

        // Items keep the order of the list passed in.
        vm.Items[0].Content = file1;
        vm.Items[1].Content = file2;
        vm.Items[2].Content = link;
        vm.Items[3].Content = notes;

        Assert.Equal(ok, vm.OkCommand.CanExecute(null));
    }
}
