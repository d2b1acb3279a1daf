/*
 * Checks how actions map to status lists, both through the Stati property, which reads the Config
 * folder next to the test binaries, and through a configuration loaded from a file written into
 * the test folder.
 */
using System.IO;
using System.Linq;
using RenriNex.Model;
using Xunit;

namespace RenriNex.Tests;

public class StatusConfigurationTests : TempDirTest
{
    [Fact]
    public void ShippedConfigurationGivesTheStatiOfAnAction()
    {
        var stati = Stati.GetStatiForAction("crownbridge");

        Assert.Equal(new[] { "Order", "Production" }, stati.Select(s => s.Keyword));
        // A value found by id carries the keyword of the status it belongs to.
        Assert.Equal("Order", stati[0].FindById("Rejected").StatusKeyword);
        Assert.Equal(StatusClickInfoOption.ShowNotes, stati[0].FindById("Rejected").OnStatusClickInfoOption);
        // The legacy service yields an empty list, while an unknown action throws.
        Assert.Empty(Stati.GetStatiForAction(ServiceInfo.LegacyService.Keyword));
    }

    [Fact]
    public void UnknownActionIncompleteMappingAndBrokenFileAreRefused()
    {
        // The mapping names a status "Missing" that AvailableStati lacks; Load still succeeds, and
        // the error only appears when the action's stati are resolved.
        var cfg = StatusConfiguration.Load(Write("incomplete.xml",
            "<DentalshareActionAndStatusConfiguration><ActionStatusMappings><ActionStatusMapping Action=\"Model\"><StatusMappings>" +
            "<StatusMapping Keyword=\"Order\" /><StatusMapping Keyword=\"Missing\" /></StatusMappings></ActionStatusMapping></ActionStatusMappings>" +
            "<AvailableStati><Status Keyword=\"Order\" /></AvailableStati></DentalshareActionAndStatusConfiguration>"));

        Assert.Throws<InvalidDataException>(() => cfg.GetStatiForAction("Model"));
        Assert.Throws<InvalidDataException>(() => Stati.GetStatiForAction("Unknown"));
        // A root element that is never closed makes Load return null instead of throwing.
        Assert.Null(StatusConfiguration.Load(Write("broken.xml", "<DentalshareActionAndStatusConfiguration>")));
    }
}
