/*
 * Unit tests for upload settings and helpers: the shipped upload settings file, a service upload
 * configuration parsed from bytes, file and property hashes, generated file names, additional-data
 * identifiers, the open-file dialog builder and the registration form's validation. Each case
 * builds its input inline or reads it from the test output folder and checks the result with xUnit
 * asserts.
 */
using System;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using DentalShareServiceInterface;
using RenriNex.Model;
using RenriNex.Services;
using RenriNex.Utils;
using RenriNex.ViewModels;
using Xunit;

namespace RenriNex.Tests;

public class SettingsAndHelperTests : TempDirTest
{
    [Fact]
    public void ShippedUploadSettingsGiveDomainAndCopyRules()
    {
        // Reads the settings file copied into the test output folder, so the file as shipped is
        // checked.
        var settings = DentalshareUploadSettings.LoadFromFile(Path.Combine(AppContext.BaseDirectory, "Config", "DentalshareUploadSettings.xml"));

        Assert.Equal(("demogroup", false), (settings.Domain, settings.UseFTPCredentialsForDentalShare));
        Assert.Equal(new[] { "STL", "PDF" }, settings.CopyRules.Select(r => r.Keyword));
        Assert.Equal((true, "*.stl"), (settings.CopyRules[0].IsPreselected, settings.CopyRules[0].FilterDefinitions.Single()));
    }

    [Fact]
    public void ServiceUploadConfigurationGivesTheServicesFilterGroupsWithTheirPreselection()
    {
        // CrownBridge lists STL with Preselected false, pdf in lower case, and XYZ, which no
        // filter group defines; both groups are preselected and PDF has no filters.
        var config = ServiceUploadConfiguration.Create(Encoding.UTF8.GetBytes(
            "<ServiceUploadConfiguration><Services><Service Id=\"CrownBridge\"><AttachFilesCaption Preselected=\"false\">STL</AttachFilesCaption>" +
            "<AttachFilesCaption>pdf</AttachFilesCaption><AttachFilesCaption>XYZ</AttachFilesCaption></Service></Services><FilterGroups>" +
            "<FilterGroup Keyword=\"STL\" IsPreselected=\"true\"><FilterDefinitions><Filter>*.stl</Filter></FilterDefinitions></FilterGroup>" +
            "<FilterGroup Keyword=\"PDF\" IsPreselected=\"true\" /></FilterGroups></ServiceUploadConfiguration>"));

        // The id is given in lower case, so service ids must match regardless of case.
        var groups = config.GetFiltersForService("crownbridge").ToList();

        // Captions match groups regardless of case, XYZ is dropped, and the caption's Preselected
        // false overrides the STL group's true for this service only.
        Assert.Equal(new[] { ("STL", false), ("PDF", true) }, groups.Select(g => (g.Keyword, g.IsPreselected)));
        Assert.Equal("*.stl", groups[0].FilterDefinitions.Single());
        // The shared STL group stays preselected; an unknown service gives null, not an empty
        // list.
        Assert.True(config.FilterGroups[0].IsPreselected);
        Assert.Null(config.GetFiltersForService("Milling"));
    }

    [Fact]
    public void FileInfoNeedsARootedPathAndCarriesNameAndSha256()
    {
        string file = Write("crown.stl", "solid crown");

        var info = DSFileInfo.Create(file);

        Assert.Equal("crown.stl", info.Name);
        // The hash is hex SHA-256 of the content, compared ignoring case; a relative path throws
        // ArgumentException.
        Assert.Equal(Convert.ToHexString(SHA256.HashData(File.ReadAllBytes(file))), info.Hash, ignoreCase: true);
        Assert.Throws<ArgumentException>(() => DSFileInfo.Create("crown.stl"));
    }

    [Fact]
    public void HexHashOfAPropertyBecomesBase64()
    {
        byte[] hash = SHA256.HashData(Encoding.UTF8.GetBytes("work params"));

        // Hex text becomes the same bytes in base64: hex ff00 is bytes 255 and 0, written /wA=.
        Assert.Equal(Convert.ToBase64String(hash), new PropertyInfo { Hash = Convert.ToHexStringLower(hash) }.GetBase64Hash());
    }

    [Fact]
    public void FileNameCarriesProjectOptionalPartAndLowerCaseParties()
    {
        // Parts are joined by dashes, parties and extension lower-cased with one dot whether or
        // not one was given; an empty optional part adds no dash, and a null sender throws.
        Assert.Equal("P1-X-from(abc)-to(lab).pdf", FileNameHelper.GenerateDentalShareFileName("P1", "ABC", "Lab", "PDF", "X"));
        Assert.Equal("P1-from(abc)-to(lab).pdf", FileNameHelper.GenerateDentalShareFileName("P1", "ABC", "Lab", ".pdf", ""));
        Assert.Throws<ArgumentNullException>(() => FileNameHelper.GenerateDentalShareFileName("P1", null, "Lab", "pdf"));
    }

    [Fact]
    public void AdditionalDataIdentifiersCompareByTypeAndIdAndCopiesStandApart()
    {
        var id = AdditionalDataIdentifier.Create("K1", AdditionalDataType.DentalShareAddress);
        var container = AdditionalDataContainer<string>.Create(id, "Lab");
        container.AdditionalValue = "Street 1";

        var copy = AdditionalDataContainer<string>.Copy(container);
        copy.Value = "Other";

        // Equality needs the same id and type, given as the enum or as 2; equal identifiers share
        // a hash code, and ids compare case-sensitively.
        Assert.Equal(id, AdditionalDataIdentifier.Create("K1", 2));
        Assert.Equal(id.GetHashCode(), AdditionalDataIdentifier.Create("K1", 2).GetHashCode());
        Assert.NotEqual(id, AdditionalDataIdentifier.Create("k1", 2));
        Assert.NotEqual(id, AdditionalDataIdentifier.Create("K1", AdditionalDataType.LocalAddress));
        // The copy keeps id and AdditionalValue, and changing its Value leaves the original at
        // Lab.
        Assert.Equal((id, "Street 1", "Lab"), (copy.Id, copy.AdditionalValue, container.Value));
    }

    [Fact]
    public void OpenFileDialogMessageIsEitherSingleOrMultiSelection()
    {
        var single = new OpenFileDialogMessageBuilder().WithSingleFileSelection(f => { }).RestrictExtensions("*.stl").OpenIn(Dir);

        var message = single.Build();

        Assert.Equal((false, "*.stl", Dir), (message.AllowMultipleFileSelection, message.Filters, message.InitialDirectory));
        Assert.True(new OpenFileDialogMessageBuilder().WithMultipleFileSelection(f => { }).Build().AllowMultipleFileSelection);
        // Once single selection is chosen, switching to multiple selection throws.
        Assert.Throws<InvalidOperationException>(() => single.WithMultipleFileSelection(f => { }));
    }

    [Theory]
    [InlineData(null, null, true)]
    [InlineData("Username", "lab two", false)]
    [InlineData("Name", " ", false)]
    [InlineData("Homepage", "no host", false)]
    [InlineData("Homepage", "https://lab.example.com", true)]
    [InlineData("Email", "a@b", false)]
    [InlineData("EmailConfirmation", "c@b.com", false)]
    [InlineData("Description", " ", false)]
    [InlineData("PasswordConfirmation", "P", false)]
    public void RegistrationNeedsEveryFieldValid(string field, string value, bool ok)
    {
        // Every field is valid here, including a dotted user name, a homepage without scheme and a
        // confirmation differing only in case.
        var vm = new RegistrationViewModel
        {
            Username = "lab.two", Name = "Lab", Homepage = "lab.example.com", Description = "Crowns",
            Email = "a@b.com", EmailConfirmation = "A@B.COM", Password = "p", PasswordConfirmation = "p",
        };
        // The null row keeps this valid baseline; each other row changes one field, so a space in
        // the user name, blank name or description, a homepage without host, a@b, another
        // confirmation address and a password confirmation differing in case each fail alone.
        if (field != null)
        {
            // Reflection finds the property by name, so each field string must match a public
            // property exactly.
            typeof(RegistrationViewModel).GetProperty(field).SetValue(vm, value);
        }

        Assert.Equal(ok, vm.RegisterCommand.CanExecute(null));
    }
}
