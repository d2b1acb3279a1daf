/*
 * Reads and writes the XML metadata file that travels with a dentalshare transfer, and rebuilds
 * from the file name the fields the XML does not hold. The factories start a new thread or add a
 * response to an existing one, each stamped with a distinct UTC creation time. Save builds the
 * file name from project id, sender, recipient and that time, and Load parses the name back into
 * Sender, Recipient, ProjectId and CreationDateUtc. The XmlIgnore properties therefore live only
 * in the file name, and the Specified and ShouldSerialize members decide which optional elements
 * get written.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading;
using System.Windows;
using System.Windows.Markup;
using System.Xml.Serialization;
using Alphaleonis.Win32.Filesystem;
using RenriNex.Converters;
using RenriNex.Utils;
using DentalConfig;
using log4net;
using Path = Alphaleonis.Win32.Filesystem.Path;



namespace RenriNex.Model
{
    public class DentalshareTransferMetadata
    {
        public const string Extension = ".transfermetadata";
        private static readonly ILog _log = LogManager.GetLogger(typeof(DentalshareTransferMetadata));
        
        /// <summary>
        /// Backing field for RequestedService; while it is null, the getter falls back to
        /// RequestedAction.
        /// </summary>
        private ServiceInfo _requestedService;

        /// <summary>
        /// Matches a hyphen, then a 14-digit yyyyMMddHHmmss stamp (year starting 2-9, other fields
        /// range-limited), optionally followed by 3 millisecond digits, then an optional hyphen.
        /// The named group date captures the digits, and the text before the first match is taken
        /// as the project id.
        /// </summary>
        private const string dateRegexStr = "-(?<date>([2-9][0-9]{3})((0[1-9])|(1[0-2]))((0[1-9])|([1-3][0-9]))((0[0-9])|(1[0-9])|(2[0-3]))([0-5][0-9])([0-5][0-9])([0-9][0-9][0-9])?)(-)?";
        
        /// <summary>
        /// Starts as an empty list rather than null, so files can be added at once.
        /// FileListSpecified keeps the element out of the XML while the list is empty.
        /// </summary>
        [XmlArrayItem("File")]
        public List<DSFileInfo> FileList = new List<DSFileInfo>();

        [XmlAttribute]
        public Guid ThreadGUID { get; set; }

        [XmlAttribute]
        public Guid TransferGUID { get; set; }

        [XmlAttribute]
        public bool IsResponse { get; set; }
        /// <summary>
        /// Returns false when there are no files and null otherwise, so the element is written, as
        /// false, only for a transfer without files. The empty setter lets XmlSerializer process
        /// the property while discarding any value read back from XML.
        /// </summary>
        public bool? SendEmailNotification
        {
            get { return (FileList == null || FileList.Count == 0) ? (false) : ((bool?)null); }
            set { /* ignore */ }
        }

        /// <summary>
        /// Instances built through this constructor keep CreationDateUtc at its default until Load
        /// fills it in from the file name.
        /// </summary>
        private DentalshareTransferMetadata()
        {
        }

        private DentalshareTransferMetadata(Guid? projectGUID)
        {
            ProjectGUID = projectGUID;
        }

        /// <summary>
        /// Returns the explicitly set service, or RequestedAction when none was set, so metadata
        /// that carries only RequestedAction still reports a service.
        /// </summary>
        public ServiceInfo RequestedService
        {
            get
            {
                if (_requestedService == null)
                {
                    return RequestedAction;
                }
                return _requestedService;
            }
            set { _requestedService = value; }
        }

        public ServiceInfo RequestedAction { get; set; }

        /// <summary>
        /// Starts a new thread: both ids are fresh GUIDs and IsResponse is false. Sender and
        /// Recipient are not set here.
        /// </summary>
        public static DentalshareTransferMetadata CreateConversation(Guid? projectGUID, ServiceInfo requestedService)
        {
            return new DentalshareTransferMetadata(projectGUID)
                {
                    TransferGUID = Guid.NewGuid(),
                    ThreadGUID = Guid.NewGuid(),
                    IsResponse = false,
                    RequestedService = requestedService,
                    CreationDateUtc = GetDateTimeUtc()
                };
        }

        /// <summary>
        /// Adds a transfer to the existing thread threadGuid under a new transfer id. The sender
        /// and recipient set here reach disk only through the file name that Save builds.
        /// </summary>
        public static DentalshareTransferMetadata CreateResponse(Guid? projectGUID, Guid threadGuid, string sender, string recipient)
        {
            return new DentalshareTransferMetadata(projectGUID)
            {
                TransferGUID = Guid.NewGuid(),
                ThreadGUID = threadGuid,
                IsResponse = true,
                Sender = sender,
                Recipient = recipient,
                CreationDateUtc = GetDateTimeUtc()
            };
        }

        public List<StatusIndicator> StatusUpdate { get; set; }

        public List<ProcessStep> ProcessSteps { get; set; }

        public Guid? ProjectGUID { get; set; }

        public string Notes { get; set; }

        /// <summary>
        /// Set by the factories, or by Load from the file-name stamp. Save embeds it in the file
        /// name, so it needs a real value before saving.
        /// </summary>
        [XmlIgnore]
        public DateTime CreationDateUtc { get; protected set; }

        [XmlIgnore]
        public string Recipient { get; internal set; }

        [XmlIgnore]
        public string Sender { get; internal set; }

        [XmlIgnore]
        public string FullFileName { get; internal set; }

        [XmlIgnore]
        public string ProjectId { get; internal set; }

        /// <summary>
        /// True only when sender, recipient and both GUIDs are all present. It is not simply the
        /// negation of IsUnidirectionalLegacyFormat: a file with exactly one GUID set is neither.
        /// </summary>
        [XmlIgnore]
        public bool IsSentUsingBidirectionalFormat
        {
            get
            {
                return
                    (string.IsNullOrWhiteSpace(Sender) == false) &&
                    (string.IsNullOrWhiteSpace(Recipient) == false) &&
                    (ThreadGUID != Guid.Empty) &&
                    (TransferGUID != Guid.Empty);
            }
        }

        [XmlIgnore]
        public bool IsUnidirectionalLegacyFormat
        {
            get { return ThreadGUID == Guid.Empty && TransferGUID == Guid.Empty; }
        }

        private static string ExtractSenderName(string fileName)
        {
            if (string.IsNullOrEmpty(fileName) == true)
            {
                return null;
            }
            return ExtractUsernameFromMakro(fileName, "from");
        }

        private static string ExtractRecipientName(string fileName)
        {
            if (string.IsNullOrEmpty(fileName) == true)
            {
                return null;
            }
            return ExtractUsernameFromMakro(fileName, "to");
        }

        private static object _dateTimeLockObject = new object();
        private static readonly Regex _dateRegex = new Regex(dateRegexStr, RegexOptions.Compiled);

        private static DateTime GetDateTimeUtc()
        {
            var dateTimeUtc = DateTime.MinValue;

            // ATTENTION - THIS METHOD IS USED TO ENSURE THAT TWO FILES HAVE DIFFERENT TIMESTAMPS
            lock (_dateTimeLockObject)
            {
                // The sleep runs inside the lock, so concurrent callers queue up and each waits
                // the full configured interval before reading UtcNow. Consecutive timestamps, and
                // so the file names built from them, therefore differ by at least that interval.
                Thread.Sleep(Config.ApplicationSettings.WaitUntilNewTimeStampIsGenerated);
                dateTimeUtc = DateTime.UtcNow;
            }

            return dateTimeUtc;
        }

        private static string ExtractCreationDateString(string fileName)
        {
            if (string.IsNullOrEmpty(fileName) == true)
            {
                return null;
            }

            if (_dateRegex.IsMatch(fileName) == false)
            {
                return null;
            }

            var res = _dateRegex.Match(fileName);
            return res.Groups["date"].Value;
        }

        /// <summary>
        /// Project id is everything before the first stamp match. For example, 'P7-' followed by a
        /// stamp gives 'P7'. Returns null when the name has no stamp.
        /// </summary>
        private static string ExtractProjectId(string fileName)
        {
            if (string.IsNullOrEmpty(fileName) == true)
            {
                return null;
            }
            
            if (_dateRegex.IsMatch(fileName) == false)
            {
                return null;
            }

            var indexOfDate = _dateRegex.Match(fileName).Index;
            if(indexOfDate < 0)
            {
                throw new ArgumentException("ExtractProjectId:" + fileName);
            }
            
            return fileName.Substring(0, indexOfDate);
        }

        /// <summary>
        /// The format is chosen by length: a 14-character stamp is parsed with second precision,
        /// any other length with milliseconds. The result is parsed and returned as UTC. Returns
        /// false when no stamp exists or the digits do not form a valid date.
        /// </summary>
        private static bool TryExtractCreationDate(string fileName, out DateTime creationDate)
        {
            creationDate = DateTime.MinValue;
            var stringValue = ExtractCreationDateString(fileName);
            if (string.IsNullOrEmpty(stringValue) == true)
            {
                return false;
            }
            var currentHeadFormat = stringValue.Length == "yyyyMMddHHmmss".Length ? "yyyyMMddHHmmss" : "yyyyMMddHHmmssfff";
            
            return
                DateTime.TryParseExact(
                    stringValue,
                    currentHeadFormat,
                    CultureInfo.InvariantCulture,
                    DateTimeStyles.AssumeUniversal | DateTimeStyles.AdjustToUniversal,
                    out creationDate);
        }

        /// <summary>
        /// Deserializes the file at a rooted path, then overwrites the XmlIgnore fields from its
        /// file name. Returns null if all five read attempts fail. When the name has no parsable
        /// stamp, CreationDateUtc becomes the time of loading.
        /// </summary>
        public static DentalshareTransferMetadata Load(string fullFileName)
        {
            if (Path.IsPathRooted(fullFileName) == false)
            {
                throw new ArgumentException("fileName must be rooted");
            }

            var serializer = new XmlSerializer(typeof(DentalshareTransferMetadata));

            DentalshareTransferMetadata file = null;
            bool fileLoaded = false;
            int fileLoadTryCounter = 0;
            var fileLoadExceptions = new List<Exception>();

            // Up to five attempts, 200 ms apart, so a transient failure such as a locked file is
            // retried. Every exception is kept for the log.
            while (fileLoaded == false && fileLoadTryCounter < 5)
            {
                try
                {
                    using (var fileStream = Alphaleonis.Win32.Filesystem.File.OpenRead(fullFileName))
                    {
                        file = (DentalshareTransferMetadata)serializer.Deserialize(fileStream);
                        fileLoaded = true;
                    }
                }
                catch (Exception ex)
                {
                    fileLoadExceptions.Add(ex);
                    fileLoadTryCounter++;
                    Thread.Sleep(200);
                }
            }

            // The exceptions are logged only when error logging is enabled; the caller gets null
            // either way.
            if (fileLoadTryCounter == 5 && fileLoaded == false)
            {
                if (_log.IsErrorEnabled)
                {
                    _log.ErrorFormat("DentalshareTransferMetadata.Load: Number of tries exceeded. File {0} ", fullFileName);
                    fileLoadExceptions.ForEach(e => _log.Error(e));
                }

                return null;
            }

            var fileName = Path.GetFileName(fullFileName);

            var creationDate = DateTime.MinValue;
            if (TryExtractCreationDate(fileName, out creationDate) == false)
            {
                creationDate = DateTime.UtcNow;
            }

            // These properties are XmlIgnore, so the file name is their only source. Sender and
            // Recipient stay null when the from(...) or to(...) markers are absent.
            file.CreationDateUtc = creationDate;
            file.Recipient = ExtractRecipientName(fileName);
            file.Sender = ExtractSenderName(fileName);
            file.FullFileName = fullFileName;
            file.ProjectId = ExtractProjectId(fileName);

            return file;
        }

        /// <summary>
        /// Tries to extract infos from the filename
        /// Returns true if all infos could be extracted, else false.
        /// outputs infos as out parameter
        /// </summary>
        /// <param name="fullFileName">The fullfilename to extract infos from.</param>
        /// <param name="infos">The infos extracted or null.</param>
        /// <returns>True on success. false, if expected information is not contained in the file name.</returns>
        /// allowMissingSenderName is used to extract sender info for "older" files that where send without senderinformation
        /// used for example in older crm version: the fileformat was: projectId-recipientName-DateTimeStr.Extension.transfermetadata
        public static bool TryExtractInfosFromFilename(string fullFileName, out DentalshareTransferMetadataFileNameInfo infos, bool allowMissingSenderName = false)
        {
            // Parses the same fields as Load without opening the file. Success needs a recipient,
            // a parsable stamp, and a sender unless allowMissingSenderName is set. On failure,
            // infos stays null.
            infos = null;
            if (string.IsNullOrWhiteSpace(fullFileName))
            {
                return false;
            }

            var fileName = Path.GetFileName(fullFileName);

            var recipient = ExtractRecipientName(fileName);
            var sender = ExtractSenderName(fileName);
            var creationDateString = ExtractCreationDateString(fileName);
            var projectId = ExtractProjectId(fileName);

            DateTime creationDate;
            var success = TryExtractCreationDate(fileName, out creationDate);
            
            if ((allowMissingSenderName || string.IsNullOrEmpty(sender) == false) &&
                string.IsNullOrEmpty(recipient) == false &&
                success)
            {
                infos = new DentalshareTransferMetadataFileNameInfo(projectId, sender, recipient, creationDateString, creationDate);
                return true;
            }
            return false;
        }

        /// <summary>
        /// Serializes this object to XML in targetDir, under a name generated from projectId,
        /// Sender, Recipient and CreationDateUtc, and returns the full path. Failures come back as
        /// an error result wrapping the exception instead of being thrown.
        /// </summary>
        public OpResult<string> Save(string targetDir, string projectId)
        {
            // A default CreationDateUtc means the object was built outside the factories and Load.
            // With a debugger attached, execution stops here; otherwise saving continues with that
            // value in the name.
            if (DateTime.Equals(CreationDateUtc, default(DateTime)))
            {
                if(Debugger.IsAttached)
                {
                    Debugger.Break();
                }
            }
            var result = new OpResult<string>();
            string fileName = null;
            try
            {
                // ReSharper disable once PossibleInvalidOperationException
                fileName = FileNameHelper.GenerateDentalShareFileName(projectId, this.Sender, this.Recipient, Extension, this.CreationDateUtc);

                var fullFilename = Path.Combine(targetDir, fileName);

                var serializer = new XmlSerializer(typeof(DentalshareTransferMetadata));
                using (var stream = Alphaleonis.Win32.Filesystem.File.Create(fullFilename))
                {
                    serializer.Serialize(stream, this);
                }
                // Set only after serialization has succeeded, so a failed save leaves the previous
                // path untouched.
                this.FullFileName = fullFilename;

                result = OpResult.FromSuccess(fullFilename);
            }
            catch (Exception ex)
            {
                return OpResult.FromError<string>(new Exception(
                    string.Format("An error occurred why storing transfermetadata to file {0}", fileName), ex));
            }

            return result;
        }

        /// <summary>
        /// The members below follow XmlSerializer's Specified and ShouldSerialize conventions: each
        /// one decides whether its property is written, so null or empty values produce no element.
        /// </summary>
        [Browsable(false)]
        [EditorBrowsable(EditorBrowsableState.Never)]
        public bool SendEmailNotificationSpecified
        {
            get { return SendEmailNotification.HasValue; }
        }

        [Browsable(false)]
        [EditorBrowsable(EditorBrowsableState.Never)]
        public bool RequestedServiceSpecified
        {
            // Reads through the RequestedService getter, so when only RequestedAction is set the
            // RequestedService element is written with that value.
            get { return RequestedService != null; }
        }

        [Browsable(false)]
        [EditorBrowsable(EditorBrowsableState.Never)]
        public bool StatusUpdateSpecified
        {
            get { return StatusUpdate != null && StatusUpdate.Any(); }
        }

        [Browsable(false)]
        [EditorBrowsable(EditorBrowsableState.Never)]
        public bool FileListSpecified
        {
            get { return FileList != null && FileList.Any(); }
        }

        [Browsable(false)]
        [EditorBrowsable(EditorBrowsableState.Never)]
        public bool ShouldSerializeProjectGUID()
        {
            return ProjectGUID.HasValue;
        }

        [Browsable(false)]
        [EditorBrowsable(EditorBrowsableState.Never)]
        public bool ShouldSerializeProcessSteps()
        {
            return (this.ProcessSteps != null && this.ProcessSteps.Any() == true);
        }

        /// <summary>
        /// Returns the text between 'name(' and the next ')', matched ordinally at the first
        /// occurrence. For example, 'to' on 'from(ab)to(cd)' finds 'to(' at 8 and ')' at 13, giving
        /// 'cd'. Returns null when either marker is missing.
        /// </summary>
        private static string ExtractUsernameFromMakro(string string2ExtractFrom, string makroName)
        {
            var work = makroName + "(";
            var indexOf = string2ExtractFrom.IndexOf(work, StringComparison.Ordinal);
            if (indexOf == -1)
            {
                return null;
            }

            var endOfUsername = string2ExtractFrom.IndexOf(")", indexOf, StringComparison.Ordinal);
            if (endOfUsername == -1)
            {
                return null;
            }

            return string2ExtractFrom.Substring(indexOf + work.Length, endOfUsername - (indexOf + work.Length));

        }
    }
}
