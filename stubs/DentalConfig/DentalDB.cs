// Stand-in for the host program's DentalDB library: its static settings, the treatment record it
// hands to RenriNex with the treatment's work parameters, and the work-parameter favourites. Only
// the members RenriNex calls; plain values that a host sets. No WPF type.
using System;
using System.Collections.Generic;

namespace DentalDB.Config
{
    /// <summary>
    /// The host's settings, with the defaults a host starts from.
    /// </summary>
    public static class ApplicationSettings
    {
        /// <summary>The folder of the configuration files (statusconfiguration.xml); by default the program's folder.</summary>
        public static string ConfigDir { get; set; } = AppDomain.CurrentDomain.BaseDirectory;
        /// <summary>Stands between user name and domain: "user@domain".</summary>
        public static string DentalShareUserDomainSeparator { get; set; } = "@";
        public static bool AutoStyleTextBlock { get; set; }
        public static int DentalShareUploadWindowWidth { get; set; } = 1000;
        public static int DentalShareUploadWindowHeight { get; set; } = 700;
        public static bool DentalShareAnimateUploadWindow { get; set; } = true;
        public static bool IsInternalOrPrototypeVersion { get; set; }
        public static bool? IsDentalSharePrototypeRelease { get; set; }
        /// <summary>Work-parameter hashes that count as "nothing set".</summary>
        public static List<string> DentalshareWorkParamsHashesTreatedAsNotSet { get; set; } = new List<string>();
    }

    public static class ApplicationSettingsDB
    {
        /// <summary>Appended to window titles of internal or prototype versions.</summary>
        public static string InternalOrPrototypeVersionTagDefault { get; set; } = "Prototype";
    }
}

namespace DentalDB.DataAccess.Model
{
    /// <summary>
    /// The work parameters that come with a treatment.
    /// </summary>
    public class WorkParamsInfo
    {
        public string Hash { get; set; }
    }

    /// <summary>
    /// Work parameters fetched from a DentalShare user's "WorkParamsDB" property.
    /// </summary>
    public class WorkParamsInfoDentalShare : WorkParamsInfo
    {
        public WorkParamsInfoDentalShare(string username, string displayName, string hash, byte[] content, DateTime lastChanged)
        {
            Username = username;
            DisplayName = displayName;
            Hash = hash;
            Content = content;
            LastChanged = lastChanged;
        }

        public string Username { get; set; }
        public string DisplayName { get; set; }
        public byte[] Content { get; set; }
        public DateTime LastChanged { get; set; }
    }
}

namespace DentalDB.DataAccess.Model.Treatment
{
    /// <summary>
    /// What the host hands in about a treatment: its folder name, id, GUID and work parameters.
    /// </summary>
    public class Treatment
    {
        public Treatment(string projectOriginalDirectory, string projectId, Guid projectGuid)
        {
            ProjectOriginalDirectory = projectOriginalDirectory;
            ProjectId = projectId;
            ProjectGUID = projectGuid;
        }

        /// <summary>The treatment's folder name, which identifies the project to the service.</summary>
        public string ProjectOriginalDirectory { get; set; }
        public string ProjectId { get; set; }
        public Guid ProjectGUID { get; set; }
        public WorkParamsInfo WorkParamsInfo { get; set; }

        public string GetProjectId()
        {
            return ProjectId;
        }

        public string GetProjectOriginalDirectory()
        {
            return ProjectOriginalDirectory;
        }
    }
}

namespace DentalDB.DentalObjects.Utils
{
    /// <summary>
    /// The user's favourite work parameters, as identifiers the host has stored.
    /// </summary>
    public class WorkParamFavorites
    {
        public static WorkParamFavorites Instance { get; } = new WorkParamFavorites();

        public WorkParamFavoritesXml XMLFavorites { get; set; } = new WorkParamFavoritesXml();
    }

    public class WorkParamFavoritesXml
    {
        public List<string> FavoriteWorkParams { get; set; } = new List<string>();
    }
}
