using System;
using System.IO;
using RenriNex.Model;

namespace RenriNex.Tests;

/// <summary>
/// Gives each test a fresh folder, deleted afterwards, and writes the files that other stations
/// would have sent.
/// </summary>
public abstract class TempDirTest : IDisposable
{
    protected readonly string Dir = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "RenriNex.Tests", Guid.NewGuid().ToString("N"))).FullName;

    /// <summary>The shipped Config/statusconfiguration.xml, found where a host points ConfigDir.</summary>
    protected static StatusConfiguration Stati
    {
        get
        {
            DentalDB.Config.ApplicationSettings.ConfigDir = Path.Combine(AppContext.BaseDirectory, "Config");
            return StatusConfiguration.Default;
        }
    }

    protected string Write(string name, string text)
    {
        string path = Path.Combine(Dir, name);
        Directory.CreateDirectory(Path.GetDirectoryName(path));
        File.WriteAllText(path, text);
        return path;
    }

    /// <summary>
    /// A transfer metadata file of project P1 as sent by <paramref name="from"/> at
    /// <paramref name="date"/> (yyyyMMddHHmmssfff), loaded as the program loads it.
    /// </summary>
    protected DentalshareTransferMetadata Received(string date, string from, string to, Guid thread, string inner, bool response = true)
    {
        return DentalshareTransferMetadata.Load(Write($"P1-{date}-from({from})-to({to}).transfermetadata",
            $"<DentalshareTransferMetadata ThreadGUID=\"{thread}\" TransferGUID=\"{Guid.NewGuid()}\" IsResponse=\"{(response ? "true" : "false")}\">{inner}</DentalshareTransferMetadata>"));
    }

    public void Dispose()
    {
        Directory.Delete(Dir, true);
    }
}
