/*
 * Reads an XML file into a tree of action-to-status mappings, statuses and their values, and
 * answers which statuses apply to a given action. Load deserializes with XmlSerializer and then
 * calls Setup, which walks every Status and points each of its StatusValue entries back at it.
 * StatusKeyword, Description and ToString on a value depend on that back reference, so objects
 * built by other means need Setup too. Default loads "statusconfiguration.xml" from the
 * configuration directory and keeps it in a static field. Descriptions are looked up through the
 * translation service on each read, with the raw keyword as fallback.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml.Serialization;
using DentalConfig;
using DentalDB.Config;
using DentalDB.DentalObjects;
using log4net;
using File = Alphaleonis.Win32.Filesystem.File;

namespace RenriNex.Model;

/// <summary>
/// The file's root element must carry this name rather than the class name, or deserialization
/// fails.
/// </summary>
[XmlRoot("DentalshareActionAndStatusConfiguration")]
public class StatusConfiguration
{
    private static readonly ILog _logger = LogManager.GetLogger(typeof(StatusConfiguration));
    /// <summary>
    /// Filled by Default on first successful load; it stays null when Load returns null, so the
    /// next access tries again.
    /// </summary>
    private static StatusConfiguration _defaultInstance = null;
    private static object _lock = new object();

    public List<ActionStatusMapping> ActionStatusMappings { get; set; }

    public List<Status> AvailableStati { get; set; }

    /// <summary>
    /// Returns the statuses listed for one action, taken from AvailableStati and ordered as the
    /// action's StatusMappings list them.
    /// </summary>
    public List<Status> GetStatiForAction(string actionKeyword)
    {
        // A null keyword raises ArgumentException, not ArgumentNullException.
        if (actionKeyword == null)
        {
            throw new ArgumentException("actionKeyword");
        }

        var gathered = new List<Status>();
        // Returns an empty list, without any lookup, when either list was absent from the file or
        // the keyword is the legacy service's.
        if ((null == this.ActionStatusMappings) || (null == this.AvailableStati) || actionKeyword == ServiceInfo.LegacyService.Keyword)
        {
            return gathered;
        }
        // The action name matches ignoring case; if two mappings share an action, the first one
        // wins.
        var actionMapping =
            this.ActionStatusMappings.FirstOrDefault(
                m => actionKeyword.Equals(m.Action, StringComparison.InvariantCultureIgnoreCase));
        // An unknown action logs every known action name and then throws.
        if (actionMapping == null)
        {
            _logger.WarnFormat("Could not find status configuration for action {0}. Stati {1}\r\n", actionKeyword,
                string.Join(",", ActionStatusMappings.Select(sm => sm.Action)));
            throw new InvalidDataException("Mapping incomplete");
        }

        // Status keywords match case-sensitively here, unlike the action name. Example: mappings A
        // and B with only A available yields one result against a count of two, so the check below
        // throws; a keyword listed twice in AvailableStati also changes the count.
        var joinedMapping = actionMapping.StatusMappings.Join(AvailableStati, (m => m.Keyword), (status => status.Keyword),
            (m, status) => status);
        if (actionMapping.StatusMappings.Count != joinedMapping.Count())
        {
            throw new InvalidDataException("Mapping incomplete");
        }

        gathered.AddRange(joinedMapping);
        return gathered;
    }

    /// <summary>
    /// Deserialization or Setup errors are logged and give null instead of an exception, but
    /// File.OpenRead sits outside the try, so a missing or locked file throws to the caller.
    /// </summary>
    public static StatusConfiguration Load(string fileName)
    {
        var serializer = new XmlSerializer(typeof(StatusConfiguration));
        StatusConfiguration cfg = null;
        using (var fs = File.OpenRead(fileName))
        {
            try
            {
                cfg = (StatusConfiguration)serializer.Deserialize(fs);
                cfg.Setup();
            }
            catch (Exception ex)
            {
                _logger.ErrorFormat("An error occurred processing status configuration file {0}. Error {1}", fileName, ex);
            }

            return cfg;
        }
    }

    private void Setup()
    {
        if (AvailableStati != null)
        {
            foreach (var status in AvailableStati)
            {
                status.Setup();
            }
        }
    }

    public static StatusConfiguration Default
    {
        get
        {
            // Double-checked locking, so only one thread runs Load while the field is null.
            if (_defaultInstance == null)
            {
                lock (_lock)
                {
                    if (_defaultInstance == null)
                    {
                        _defaultInstance = Load(Path.Combine(ApplicationSettings.ConfigDir, "statusconfiguration.xml"));
                    }
                }
            }

            return _defaultInstance;
        }
    }
}

/// <summary>
/// One action's list of status keywords, stored as an Action attribute and a StatusMappings
/// element.
/// </summary>
public class ActionStatusMapping
{
    [XmlAttribute]
    public string Action { get; set; }

    public List<StatusMapping> StatusMappings { get; set; }

    // Do not remove - used by serializer.
    private ActionStatusMapping()
    {
    }

    public ActionStatusMapping(string action)
    {
        Action = action;
    }

    public override string ToString()
    {
        return Action;
    }
}

/// <summary>
/// Refers to an entry of AvailableStati by keyword; the match is exact and case-sensitive.
/// </summary>
public class StatusMapping
{
    [XmlAttribute]
    public string Keyword { get; set; }

    // Do not remove - used by serializer.
    private StatusMapping()
    {
    }

    public StatusMapping(string keyword)
    {
        Keyword = keyword;
    }

    public override string ToString()
    {
        return Keyword;
    }
}

/// <summary>
/// A status with its possible values; its StatusValue entries get their Status back reference from
/// Setup.
/// </summary>
public class Status
{
    [XmlAttribute]
    public string Keyword { get; set; }
    
    /// <summary>
    /// Looks up "Dentalshare.Status.&lt;Keyword&gt;". The variable is seeded with the keyword and
    /// passed by ref, so the keyword is returned unless TryTranslate overwrites it. A null or empty
    /// keyword is returned as it is.
    /// </summary>
    [XmlIgnore]
    public string Description
    {
        get
        {
            var keyword = Keyword;
            if (string.IsNullOrEmpty(keyword))
            {
                return keyword;
            }

            var translationKeyword = "Dentalshare.Status." + keyword;

            var translation = keyword;

            ConfigBase.Translation.TryTranslate(translationKeyword, ref translation);
            
            return translation;
        }
    }

    public List<StatusValue> StatusValues { get; set; }
    
    // do not remove - used by serializer.
    private Status()
    {
    }

    public Status(string keyword)
    {
        Keyword = keyword;
    }

    public override string ToString()
    {
        return Keyword;
    }

    /// <summary>
    /// Runs after deserialization, because StatusValue.Status is XmlIgnore and never comes from the
    /// file.
    /// </summary>
    internal void Setup()
    {
        if (StatusValues != null)
        {
            foreach (var statusValue in StatusValues)
            {
                statusValue.Status = this;
            }
        }
    }

    /// <summary>
    /// First value whose ValueKeyword equals the id exactly, case-sensitive; null for an empty id,
    /// no values or no match.
    /// </summary>
    public StatusValue FindById(string id)
    {
        var values = StatusValues;
        if (string.IsNullOrEmpty(id) || (null == values))
        {
            return null;
        }

        return values.FirstOrDefault(sv => id.Equals(sv.ValueKeyword));
    }
}

public class StatusValue
{
    /// <summary>
    /// Null until Setup links the value to its Status. Description, DescriptionStandalone and both
    /// Has* properties then throw ArgumentNullException through Translate.
    /// </summary>
    [XmlIgnore]
    public string StatusKeyword
    {
        get
        {
            return this.Status != null ? this.Status.Keyword : null;
        }
    }
    
    [XmlAttribute("Keyword")]
    public string ValueKeyword { get; set; }

    /// <summary>
    /// Falls back to the raw ValueKeyword when no translation key exists.
    /// </summary>
    [XmlIgnore]
    public string Description
    {
        get
        {
            var translation = Translate(this.StatusKeyword, this.ValueKeyword);

            return translation.Success
                ? translation.Result
                : this.ValueKeyword;
        }
    }
    
    /// <summary>
    /// Tries the indicator-specific key first, then the same key Description uses.
    /// </summary>
    [XmlIgnore]
    public string DescriptionStandalone
    {
        get
        {
            var translation = Translate(this.StatusKeyword, this.ValueKeyword, true);

            return translation.Success
                ? translation.Result
                : this.ValueKeyword;
        }
    }

    internal bool HasDescription
    {
        get
        {
            var translation = Translate(this.StatusKeyword, this.ValueKeyword);

            return translation.Success;
        }
    }

    internal bool HasDescriptionStandalone
    {
        get
        {
            var translation = Translate(this.StatusKeyword, this.ValueKeyword, true);

            return translation.Success;
        }
    }

    /// <summary>
    /// Example: status "Scan", value "Done", standalone true tries
    /// "Dentalshare.StatusIndicator.Scan.Done", then "Dentalshare.Status.Scan.Done". If neither
    /// translates, it returns an error result with an empty message.
    /// </summary>
    internal static OpResult<string> Translate(string statusKeyword, string valueKeyword, bool standalone = false)
    {
        if (statusKeyword == null || valueKeyword == null)
        {
            throw new ArgumentNullException();
        }

        string translation = null;

        if (standalone && ConfigBase.Translation.TryTranslate(
                BuildKeywordForTranslation(statusKeyword, valueKeyword, standalone),
                ref translation))
        {
            return OpResult.FromSuccess(translation);
        }

        if (ConfigBase.Translation.TryTranslate(
                BuildKeywordForTranslation(statusKeyword, valueKeyword, false),
                ref translation))
        {
            return OpResult.FromSuccess(translation);
        }

        return OpResult.FromError<string>("");
    }

    /// <summary>
    /// The standalone flag only inserts "Indicator" after "Status"; the rest of the key is the
    /// same.
    /// </summary>
    internal static string BuildKeywordForTranslation(string statusKeyword, string valueKeyword, bool standalone)
    {
        return $"Dentalshare.Status{(standalone ? "Indicator" : "")}.{statusKeyword}.{valueKeyword}";
    }

    [XmlAttribute]
    public string ColorKeyword { get; set; }

    [XmlAttribute]
    public bool IsDefault { get; set; }

    [XmlAttribute]
    public bool ShowQuickResponseButton { get; set; }

    [XmlAttribute]
    public string QuickResponseGroup { get; set; }

    [XmlAttribute]
    public StatusClickInfoOption OnStatusClickInfoOption { get; set; }

    [XmlAttribute]
    public bool StatusClickInfoOptionMandatory { get; set; }

    [XmlArrayItem("FilterGroup")]
    public List<string> AttachFilesCaptions { get; set; }

    [XmlArrayItem("Filespec")]
    public List<string> AutosetIfFilespecPresent { get; set; }

    [XmlIgnore]
    public Status Status { get; internal set; }

    // Do not remove - used by serializer.
    private StatusValue()
    {
    }

    /// <summary>
    /// These get-only properties follow XmlSerializer's "&lt;Name&gt;Specified" convention, so a
    /// serialized value writes the attribute only when it isn't false or None. They are hidden from
    /// designers and IntelliSense.
    /// </summary>
    [System.ComponentModel.Browsable(false), System.ComponentModel.EditorBrowsable(System.ComponentModel.EditorBrowsableState.Never)]
    public bool IsDefaultSpecified
    {
        get { return IsDefault; }
    }

    [System.ComponentModel.Browsable(false), System.ComponentModel.EditorBrowsable(System.ComponentModel.EditorBrowsableState.Never)]
    public bool ShowQuickResponseButtonSpecified
    {
        get { return ShowQuickResponseButton; }
    }

    [System.ComponentModel.Browsable(false), System.ComponentModel.EditorBrowsable(System.ComponentModel.EditorBrowsableState.Never)]
    public bool OnStatusClickInfoOptionSpecified
    {
        // None counts as unspecified, so it is never written.
        get { return OnStatusClickInfoOption != StatusClickInfoOption.None; }
    }

    [System.ComponentModel.Browsable(false), System.ComponentModel.EditorBrowsable(System.ComponentModel.EditorBrowsableState.Never)]
    public bool StatusClickInfoOptionMandatorySpecified
    {
        get { return StatusClickInfoOptionMandatory; }
    }

    /// <summary>
    /// Gives "Scan-Done"; before Setup the status part is empty, giving "-Done".
    /// </summary>
    public override string ToString()
    {
        return $"{this.StatusKeyword}-{this.ValueKeyword}";
    }
}

/// <summary>
/// A list of click options; the implicit conversion lets a single option be used where a collection
/// is expected.
/// </summary>
public class StatusClickInfoOptionCollection: List<StatusClickInfoOption>
{
    public static implicit operator StatusClickInfoOptionCollection(StatusClickInfoOption type)
    {
        return new StatusClickInfoOptionCollection(type);
    }
    
    public StatusClickInfoOptionCollection() {}
    
    public StatusClickInfoOptionCollection(params StatusClickInfoOption[] types)
    {
        // Duplicates passed to the constructor are dropped, and a null array gives an empty
        // collection.
        if(types != null)
            AddRange(types.Distinct());
    }
    
    /// <summary>
    /// Each read builds a new instance holding only File, so changing it affects no other caller.
    /// </summary>
    public static StatusClickInfoOptionCollection OpenInfoDialog =>
        new StatusClickInfoOptionCollection(StatusClickInfoOption.File);

    /// <summary>
    /// New instance on each read, holding the three options that come with content.
    /// </summary>
    public static StatusClickInfoOptionCollection HasContent
    {
        get => new StatusClickInfoOptionCollection(
            StatusClickInfoOption.HTTPLink, 
            StatusClickInfoOption.File,
            StatusClickInfoOption.ShowNotes
        );
    }
}
