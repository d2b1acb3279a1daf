/*
 * Models a message thread as an ordered list of entries, each wrapping one transfer metadata
 * record, and derives thread-level state from them. A Conversation is built from an initial entry
 * list and later grows through AddConversationEntry, which keeps entries sorted by creation time
 * and then refreshes the current status, last note and process steps. Thread identity, project,
 * creation date and parties are all read from the first entry, and status queries scan History
 * from the end to find the most recent indicators. Each ConversationEntry resolves its attachment
 * paths lazily against the WorkingDir the conversation assigns, optionally redirected by a sidecar
 * ".jobInfo" file. ServiceInfo names the requested service by keyword, compares by keyword and
 * looks up a translated description.
 */
using System;
using GalaSoft.MvvmLight;
using System.Collections.ObjectModel;
using RenriNex.Model;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using DentalConfig;
using DentalConfig.Utils;
using GalaSoft.MvvmLight.Command;
using System.ComponentModel;

namespace RenriNex.Model
{
    /// <summary>
    /// Most header properties (ThreadGuid, ProjectGuid, RequestDateUtc, OriginalSender,
    /// OriginalRecipient) index History[0], so they, Equals and GetHashCode need at least one entry
    /// in History.
    /// </summary>
    [DebuggerDisplay("Id = {ThreadGuid}, S={Sender}, R={Recipient}, D={RequestDateUtc}")]
    public class Conversation : ObservableObject
    {
        private StatusIndicator _status;
        private string _lastNote;
        private int? _conversationNumber;
        private UploadStatus _uploadStatus;
        private string _uploadFailReason;
        public ServiceInfo RequestedService { get; private set; }

        /// <summary>
        /// When IsOwner is false, the original sender and recipient are swapped, so Sender and
        /// Recipient follow ownership rather than the first message's own fields.
        /// </summary>
        public string Sender
        {
            get { return IsOwner ? OriginalSender : OriginalRecipient; }
        }

        public string Recipient
        {
            get { return IsOwner ? OriginalRecipient : OriginalSender; }
        }

        /// <summary>
        /// Only UpdateStatusInfos sets this, using the last indicator of the latest entry that has
        /// any.
        /// </summary>
        public StatusIndicator Status
        {
            get { return _status; }
            private set { Set(() => Status, ref _status, value); }
        }

        public bool IsLegacy
        {
            get
            {
                // ServiceInfo overrides Equals but not ==, so this compares references: only the
                // shared LegacyService instance itself counts, not another ServiceInfo with the
                // same keyword.
                return RequestedService == ServiceInfo.LegacyService;
            }
        }

        public bool IsOwner { get; private set; }

        public ObservableCollection<ConversationEntry> History { get; private set; }

        /// <summary>
        /// GetValueOrDefault turns a missing project GUID into Guid.Empty instead of throwing.
        /// </summary>
        public Guid ProjectGuid
        {
            get { return History[0].TransferMetadata.ProjectGUID.GetValueOrDefault(); }
        }

        public string ProjectId { get; private set; }

        public Guid ThreadGuid
        {
            get { return History[0].TransferMetadata.ThreadGUID; }
        }

        public string Dir { get; private set; }

        public string LastNote
        {
            get { return _lastNote; }
            private set { Set(() => LastNote, ref _lastNote, value); }
        }

        public DateTime RequestDateUtc
        {
            get { return History[0].TransferMetadata.CreationDateUtc; }
        }

        public DateTime RequestDate
        {
            get { return RequestDateUtc.ToLocalTime(); }
        }

        public int? ConversationNumber
        {
            get { return _conversationNumber; }
            // The number is not derived from the history; whoever holds the conversation assigns
            // it, and Set raises PropertyChanged only when the value changes.
            set { Set(() => ConversationNumber, ref _conversationNumber, value); }
        }

        public ObservableCollection<ProcessStep> ProcessSteps { get; private set; }

        private Conversation()
        {
        }

        /// <summary>
        /// The working directory and back-reference are assigned before the duplicate check, so an
        /// entry whose Id is already present is still attached to this conversation but not added
        /// again.
        /// </summary>
        internal void AddConversationEntry(ConversationEntry entry)
        {
            if (entry == null) throw new ArgumentNullException("entry");
            entry.WorkingDir = Dir;
            entry.Conversation = this;
            if (!History.Any(ce => ce.Id == entry.Id))
            {
                //find the entry in history first that is younger than the new entry
                var positionEntry = History.FirstOrDefault(ce => ce.CreationDateUtc > entry.CreationDateUtc);
                // Inserting before the first strictly younger entry keeps History sorted by
                // CreationDateUtc. For times 10:00, 10:05, 10:10, a new 10:07 entry finds 10:10 at
                // index 2 and is inserted there; a new 10:05 entry also lands at index 2, after
                // the existing 10:05, because equal times are not "younger".
                if (positionEntry == null)
                {
                    History.Add(entry); //append (should)...       
                }
                else
                {
                    //..or insert the entry before it, at its position (index)
                    History.Insert(History.IndexOf(positionEntry), entry);
                }
                // Runs only for newly added entries, so Status, LastNote and possibly ProcessSteps
                // reflect the merged history.
                UpdateStatusInfos(entry);
            }
        }

        /// <summary>
        /// The history list is taken in the order given: it is not sorted and duplicates are not
        /// removed, unlike entries added later through AddConversationEntry.
        /// </summary>
        internal Conversation(String conversationDir, string projectId, bool owner, ServiceInfo requestedService, IList<ConversationEntry> history)
            : this()
        {
            if (String.IsNullOrEmpty(conversationDir))
            {
                throw new ArgumentNullException(conversationDir);
            }

            RequestedService = requestedService;

            if (history != null)
            {
                //assign the conversation dir to all history entries for non aggregated access
                foreach (var entry in history)
                {
                    entry.WorkingDir = conversationDir;
                    entry.Conversation = this;
                }
            }

            // The ObservableCollection copies the list, so later changes to the caller's list do
            // not affect History.
            History = new ObservableCollection<ConversationEntry>(history);
            ProcessSteps = new ObservableCollection<ProcessStep>();
            IsOwner = owner;
            Dir = conversationDir;
            ProjectId = projectId;

            // && binds tighter than ||. An owner needs more than one entry and at least one entry
            // with process steps; a non-owner needs any entry at all.
            if (IsOwner && history.Count > 1 && history.Any(h => h.HasProcessSteps) ||
                !IsOwner && history.Count > 0)
            {
                UploadStatus = UploadStatus.ReceiptRecieved;
            }

            // Runs after UploadStatus is chosen. For an owner it may set ReceiptRecieved again if
            // it finds process steps.
            UpdateStatusInfos();
        }

        private void UpdateStatusInfos()
        {
            UpdateStatusInfos(null);
        }

        /// <summary>
        /// Status and LastNote both come from the latest entry that carries any indicator. An entry
        /// without indicators leaves them unchanged, even if it has notes of its own.
        /// </summary>
        private void UpdateStatusInfos(ConversationEntry entry)
        {
            //search the latest entry that contains status indicators
            var lastStatusUpdateEntry = History.LastOrDefault(i => i.Stati.Any());
            if (lastStatusUpdateEntry != null)
            {
                Status = lastStatusUpdateEntry.Stati.Last();
                LastNote = lastStatusUpdateEntry.Notes;
            }

            // Process steps are filled only once, while the collection is empty, and are copied
            // from the first entry that has them. Steps in later entries are ignored after that.
            if (!ProcessSteps.Any() && History != null)
            {
                //search the first entry that contains process step infos
                var entryContainingProcessStepInfo = History.FirstOrDefault(a => ContainsProcessStepInfo(a));

                //if entry is not (yet) part of the conversation but containig process info, use this
                if (entryContainingProcessStepInfo == null && entry != null && ContainsProcessStepInfo(entry))
                {
                    entryContainingProcessStepInfo = entry;
                }

                if (entryContainingProcessStepInfo != null)
                {
                    if (IsOwner)
                    {
                        UploadStatus = UploadStatus.ReceiptRecieved;
                    }

                    bool stepsNotEmpty = entryContainingProcessStepInfo.ProcessSteps.Any();

                    foreach (var p in entryContainingProcessStepInfo.ProcessSteps)
                    {
                        ProcessSteps.Add(p);
                    }

                    // Raises a property notification for ProcessSteps in addition to the
                    // collection's own change events, for listeners bound to the property rather
                    // than to the collection.
                    if (stepsNotEmpty)
                    {
                        RaisePropertyChanged("ProcessSteps");
                    }
                }
            }
        }

        private bool ContainsProcessStepInfo(ConversationEntry entry)
        {
            return (entry.ProcessSteps != null) && entry.ProcessSteps.Any();
        }

        internal string OriginalSender
        {
            get { return History[0].TransferMetadata.Sender; }
        }

        internal string OriginalRecipient
        {
            get { return History[0].TransferMetadata.Recipient; }
        }

        /// <summary>
        /// Two conversations are equal when their first entries share a ThreadGuid, whatever their
        /// directory, ownership or entry count; GetHashCode uses the same key, so the two stay
        /// consistent.
        /// </summary>
        public override bool Equals(object obj)
        {
            var conv = obj as Conversation;
            return conv != null && ThreadGuid.Equals(conv.ThreadGuid);
        }

        public override int GetHashCode()
        {
            return ThreadGuid.GetHashCode();
        }

        /// <summary>
        /// The logger is shared by all instances and used when the status configuration lookup
        /// fails.
        /// </summary>
        private static readonly log4net.ILog _logger = log4net.LogManager.GetLogger(typeof(Conversation));

        /// <summary>
        /// gets the most recent conversation entry indicating a status change for the given status topic and using any status value out of the status value collection
        /// </summary>
        /// <param name="status"></param>
        /// <returns></returns>
        public StatusValue GetLastValueOrDefault(Status status)
        {
            // Holds one slot per status value, in StatusValues order, with the History index of
            // the latest entry carrying that value, or -1 if no entry carries it.
            var lastIndexByValue = new List<int>(status.StatusValues.Count);
            for (int i = 0; i < status.StatusValues.Count; i++)
            {
                lastIndexByValue.Add(-1);
            }

            int maxPos;
            foreach (var sv in status.StatusValues)
            {
                //step 1: get last value from conversation history
                var lastStatusByValue = History.LastOrDefault(he => he.Stati != null && he.Stati.Any(si => si.StatusKeyword == status.Keyword && si.ValueKeyword == sv.ValueKeyword));

                if (lastStatusByValue != null)
                {
                    lastIndexByValue[status.StatusValues.IndexOf(sv)] = History.IndexOf(lastStatusByValue);
                }
            }
            // Example: values [A,B,C], where A is last seen at entry 1, B never and C at entry 3,
            // give [1,-1,3]. The maximum is 3, so C is returned. If A and C both last appear in
            // entry 3, IndexOf finds A first and A wins.
            maxPos = lastIndexByValue.Max();
            if (maxPos > -1)
            {
                return status.StatusValues[lastIndexByValue.IndexOf(maxPos)];
            }
            //else return first default value if any entry found in conversation history
            return status.StatusValues.FirstOrDefault(sv => sv.IsDefault);
        }

        /// <summary>
        /// gets the most recent status indicator in the conversation history for the given status keyword
        /// </summary>
        /// <param name="keyword"></param>
        /// <returns></returns>
        public StatusIndicator GetLastValueOrDefault(string keyword)
        {
            // Returns the last indicator with this keyword inside the latest entry that has one,
            // so earlier indicators in that same entry are passed over.
            var lastChange = History.LastOrDefault(he => he.Stati != null && he.Stati.Any(si => si.StatusKeyword == keyword));

            if (lastChange == null)
            {
                return null;
            }

            var lastStatus = lastChange.Stati.LastOrDefault(s => s.StatusKeyword == keyword);

            return lastStatus;
        }

        /// <summary>
        /// Throws ArgumentNullException for a null value or keyword. On false, the ref argument is
        /// left untouched; on true, it receives the UserContent of the last matching indicator in
        /// the latest matching entry.
        /// </summary>
        public bool GetLastSentValueForStatusAndStatusValue(StatusValue statusValue, ref string value)
        {
            if (statusValue==null || statusValue.StatusKeyword == null)
            {
                throw new ArgumentNullException();
            }

            //step 1: get last value from conversation history
            var lastStatusByValue = History.LastOrDefault(he => he.Stati != null && he.Stati.Any(si => si.StatusKeyword == statusValue.StatusKeyword && si.ValueKeyword == statusValue.ValueKeyword));

            if (lastStatusByValue == null)
            {
                return false;
            }

            var lastStatValue = lastStatusByValue.Stati.Last(si => si.StatusKeyword == statusValue.StatusKeyword && si.ValueKeyword == statusValue.ValueKeyword);

            value = lastStatValue.UserContent;
            return true;
        }

        /// <summary>
        /// gets the UTC time of the last update of the given Status object
        /// </summary>
        /// <param name="status"></param>
        /// <returns></returns>
        public DateTime? GetTimeOfLastValueUpdate(Status status)
        {
            // Matches any value that belongs to the given status, and returns the creation time in
            // UTC of the latest such entry, or null if none matches.
            var lastChange = History.LastOrDefault(he => he.Stati != null && he.Stati.Any(si => si.StatusKeyword == status.Keyword && status.StatusValues.Select(sv => sv.ValueKeyword).Contains(si.ValueKeyword)));

            if (lastChange != null)
            {
                return lastChange.CreationDateUtc;
            }
            else
            {
                return null;
            }
        }

        /// <summary>
        /// fetches keyword and valuekeyword of the last update entry in the conversation
        /// </summary>
        /// <param name="statusKeyword"></param>
        /// <param name="statusValueKeyword"></param>
        /// <param name="updateTimeUtc"></param>
        /// <returns></returns>
        internal bool GetLastUpdate(ref string statusKeyword, ref string statusValueKeyword, ref DateTime updateTimeUtc)
        {
            // Like the overload below, this skips trailing entries without indicators.
            var lastChange = History.LastOrDefault(he => he.Stati != null && he.Stati.Any());

            if (lastChange == null)
            {
                return false;
            }

            var lastStatus = lastChange.Stati.Last();
            statusKeyword = lastStatus.StatusKeyword;
            statusValueKeyword = lastStatus.ValueKeyword;
            updateTimeUtc = lastChange.CreationDateUtc;
            return true;
        }

        /// <summary>
        /// fetches the full statusindicator from the last update entry in the converstion history
        /// </summary>
        /// <param name="statusIndicator"></param>
        /// <param name="updateTimeUtc"></param>
        /// <returns></returns>
        internal bool GetLastUpdate(ref StatusIndicator statusIndicator, ref DateTime updateTimeUtc)
        {
            // Like the overload above, this skips trailing entries without indicators.
            var lastChange = History.LastOrDefault(he => he.Stati != null && he.Stati.Any());

            if (lastChange == null)
            {
                return false;
            }

            // Also returns false when the final element of Stati is itself null.
            var lastStatus = lastChange.Stati.LastOrDefault();
            
            if (lastStatus == null)
            {
                return false;
            }
            statusIndicator = lastStatus;
            updateTimeUtc = lastChange.CreationDateUtc;
            return true;
        }

        /// <summary>
        /// determines and returns the statustopic values that have not been send since the given status value (of a given status object) have
        /// e.g. in case of AcceptQuoteRequestQuote which has been sent, but doesnt not contain automatic sucess states like PostQuoteTreatment, 
        /// this function returns the statustopic and value for this auto success state in case it has not been send in a previous conversation entry
        /// </summary>
        /// <param name="referenceValue"></param>
        /// <returns></returns>
        internal IEnumerable<StatusValue> GetStatusValuesNotBeingSend(StatusValue referenceValue)
        {
            // Lists the values from earlier status topics that share the reference value's
            // quick-response group but were never sent in any entry. Example: topics [T1,T2,T3]
            // with the reference in T3 and group "G", where T1 has V1 in "G" and T2 has nothing in
            // "G". If no entry ever sent T1/V1, the result is [V1].
            var statusesNotBeingSend = new List<StatusValue>();
            var allAssociatedTopics = new List<Status>();
            int currentStatusTopicPosition;

            try
            {
                // Any exception thrown during this lookup is logged and turned into an empty
                // result, so callers never see it.
                allAssociatedTopics = StatusConfiguration.Default.GetStatiForAction(RequestedService.Keyword);
            }
            catch(Exception e)
            {
                _logger.ErrorFormat("could not determine status values not being sent for conversation {0} with regard to {1}-{2}. {3}", ThreadGuid, referenceValue.StatusKeyword, referenceValue.ValueKeyword, ExceptionHelper.GetExceptionMessageIncludingInnerExceptions(e));
                return statusesNotBeingSend;
            }

            // FindIndex gives -1 when the reference topic is not configured for this service, and
            // then the loop below does not run.
            currentStatusTopicPosition = allAssociatedTopics.FindIndex(s => s.Keyword == referenceValue.StatusKeyword);

            string autoSuccessGroup = referenceValue.QuickResponseGroup;

            if (string.IsNullOrWhiteSpace(autoSuccessGroup))
            {
                return statusesNotBeingSend;
            }

            //check whether the topics before are being applied with their values like they would be default
            for (int i = 0; i < currentStatusTopicPosition; i++)
            {
                // The group match ignores case. Only the first matching value of each topic is
                // considered.
                var sv2Add = allAssociatedTopics[i].StatusValues.FirstOrDefault(a => autoSuccessGroup.Equals(a.QuickResponseGroup, StringComparison.InvariantCultureIgnoreCase));

                if (sv2Add == null)
                {
                    continue;
                }

                //if there are history entries containing status updates for this quick reponse group 
                if (History.Where(e => e.HasStatusUpdate).All(e => !e.Stati.Any(s => s.StatusKeyword == allAssociatedTopics[i].Keyword && s.ValueKeyword == sv2Add.ValueKeyword))
                    //or no history entry containing any statatus update at all
                    || History.All(e => !e.HasStatusUpdate))
                {
                    statusesNotBeingSend.Add(sv2Add);
                }
            }

            return statusesNotBeingSend;
        }

        /// <summary>
        /// True if any entry sent an indicator for this status keyword, with any value.
        /// </summary>
        public bool IsStatusUpdateHasBeenSent(Status status)
        {
            return History.Where(e => e.HasStatusUpdate).Any(e => e.Stati.Any(s => s.StatusKeyword == status.Keyword));
        }

        public UploadStatus UploadStatus
        {
            get { return _uploadStatus; }
            // Any value other than Failed clears UploadFailReason, even if the status did not
            // change. Setting Failed leaves the reason alone, so a failure reason may be set
            // before or after it, but any later non-Failed status wipes it.
            set
            {
                Set(() => UploadStatus, ref _uploadStatus, value);
                
                if (value != UploadStatus.Failed)
                {
                    UploadFailReason = null;
                }
            }
        }
        public string UploadFailReason
        {
            get { return _uploadFailReason; }
            set { Set(() => UploadFailReason, ref _uploadFailReason, value); }
        }
    }

    /// <summary>
    /// Most properties read through to TransferMetadata on every access. Only the attachment list
    /// and the job info are computed once and cached.
    /// </summary>
    public class ConversationEntry : ObservableObject
    {
        private static readonly log4net.ILog _log = log4net.LogManager.GetLogger(typeof(ConversationEntry));
        /// <summary>
        /// Used only to guard the one-time build of the attachment list.
        /// </summary>
        object _lockObject = new object();
        private bool _showDetails;
        private IEnumerable<FileAttachmentInfo> _files;
        private TransferMetadataJobInfo _jobInfo;

        /// <summary>
        /// Reading this triggers the lazy attachment resolution in Files.
        /// </summary>
        public bool HasAttachment => Files.Any();

        public bool HasStatusUpdate => Stati.Any();

        public bool HasNotes => !String.IsNullOrEmpty(Notes);

        public bool ShowDetails
        {
            get { return _showDetails; }
            set
            {
                Set(() => ShowDetails, ref _showDetails, value);
            }
        }

        public System.Windows.Input.ICommand UpdateStateCommand { get; private set; }
        internal DentalshareTransferMetadata TransferMetadata { get; private set; }
        /// <summary>
        /// The transfer GUID is the key AddConversationEntry uses to drop duplicates.
        /// </summary>
        public Guid Id => TransferMetadata.TransferGUID;

        public ConversationEntryDirection Direction { get; private set; }
        public bool IsThreadStart => !TransferMetadata.IsResponse;

        public IEnumerable<ProcessStep> ProcessSteps
        {
            get
            {
                return TransferMetadata.ProcessSteps;
            }
        }

        public bool HasProcessSteps
        {
            get
            {
                var processSteps = ProcessSteps;
                return processSteps != null && processSteps.Any();
            }
        }

        public DateTime CreationDate => TransferMetadata.CreationDateUtc.ToLocalTime();

        /// <summary>
        /// Uses the current culture's long date pattern and the local calendar date.
        /// </summary>
        public string CreationDateString => CreationDate.Date.ToString("D");

        public DateTime CreationDateUtc => TransferMetadata.CreationDateUtc;

        public string Notes => TransferMetadata.Notes;

        /// <summary>
        /// Returns a new empty list when the metadata has no status update, so callers can
        /// enumerate without a null check.
        /// </summary>
        public IEnumerable<StatusIndicator> Stati => TransferMetadata.StatusUpdate ?? new List<StatusIndicator>();



        /// <summary>
        /// Keeps only indicators that open notes on click and carry non-empty user content.
        /// </summary>
        public IEnumerable<StatusIndicator> StatusRelatedComments => Stati.Where(a => a.OpenOnStatusClick == StatusClickInfoOption.ShowNotes && !string.IsNullOrEmpty(a.UserContent));

        /// <summary>
        /// Double-checked locking builds the list once. Later changes to WorkingDir or Conversation
        /// do not rebuild it, so they must be set before the first read.
        /// </summary>
        public IEnumerable<FileAttachmentInfo> Files
        {
            get
            {
                if (_files == null)
                {
                    lock (_lockObject)
                    {
                        if (_files == null)
                        {
                            UpdateFileList();
                        }
                    }
                }
                return _files;
            }
        }

        public Conversation Conversation { get; internal set; }

        /// <summary>
        /// The sidecar job info path is the metadata file's full name plus ".jobInfo", and it is
        /// loaded only if that file exists. With no file name, a debugger, if attached, breaks
        /// here.
        /// </summary>
        public ConversationEntry(DentalshareTransferMetadata tm, ConversationEntryDirection direction)
        {
            if (tm == null)
            {
                throw new ArgumentNullException("transfermetadata cannot be null");
            }
            TransferMetadata = tm;
            Direction = direction;

            var jobInfoFilePath = tm.FullFileName;

            if (!string.IsNullOrEmpty(jobInfoFilePath))
            {
                jobInfoFilePath += ".jobInfo";
                if (System.IO.File.Exists(jobInfoFilePath))
                {
                    _jobInfo = TransferMetadataJobInfo.Load(jobInfoFilePath);
                }
            }
            else if (Debugger.IsAttached)
            {
                Debugger.Break();
            }

            // Each execution of the command flips ShowDetails.
            UpdateStateCommand = new RelayCommand(() => ShowDetails = !ShowDetails, true);

            if (tm.StatusUpdate != null)
            {
                foreach (var status in tm.StatusUpdate)
                {
                    // Gives every indicator a back-reference to the entry that carries it.
                    status.SetConversationEntry(this);
                }
            }
        }

        /// <summary>
        /// Names that resolve to null are logged and skipped, so Files can hold fewer items than
        /// the metadata's FileList.
        /// </summary>
        private void UpdateFileList()
        {
            List<FileAttachmentInfo> lst = new List<FileAttachmentInfo>();
            foreach (var item in TransferMetadata.FileList)
            {
                string itemPath = GetFullFileName(item.Name);

                if (!String.IsNullOrEmpty(itemPath))
                    lst.Add(new FileAttachmentInfo(itemPath));
                else if (_log.IsErrorEnabled)
                    _log.ErrorFormat("Could not resolve file path for file {0} and conversation in {1}", item.Name, WorkingDir);
            }
            _files = lst;
        }

        internal string WorkingDir { get; set; }

        /// <summary>
        /// Returns null for an empty name. Otherwise it combines a base directory with the name:
        /// WorkingDir by default, or the job info's path hint when that file has one.
        /// </summary>
        internal string GetFullFileName(string fileName)
        {
            if (string.IsNullOrEmpty(fileName))
            {
                return null;
            }

            var workingDir = WorkingDir;

            if (_jobInfo != null)
            {
                var fileInfo = _jobInfo.FindByFileName(fileName);
                if(fileInfo!=null)
                {
                    //use working dir hint in case we received any
                    if (fileInfo.PathHintSpecified)
                    {
                        workingDir = fileInfo.PathHint;

                        // A relative hint is taken as relative to the conversation directory. For
                        // example, Dir "C:\conv" and hint "sub" give "C:\conv\sub\scan.stl".
                        // Without a Conversation the hint stays relative, and FileAttachmentInfo
                        // then rejects the result because it is not rooted.
                        if (!System.IO.Path.IsPathRooted(workingDir) && Conversation!=null)
                        {
                            //this is a relative path. Furthermore only file name (part of the relative path) has been returnded 
                            //and no full path. So combine dir with conversation directory...
                            workingDir = System.IO.Path.Combine(Conversation.Dir, workingDir);
                        }
                    }                    
                }
            }

            //..then return the full path
            return System.IO.Path.Combine(workingDir, fileName);
        }
    }

    /// <summary>
    /// Accepts only non-empty, rooted paths. FileName is the last segment of that path.
    /// </summary>
    public class FileAttachmentInfo
    {
        private string _fullFileName;

        public string FileName
        {
            get { return System.IO.Path.GetFileName(_fullFileName); }
        }

        public string FullFileName
        {
            get { return _fullFileName; }
        }

        public FileAttachmentInfo(string fullFileName)
        {
            if (String.IsNullOrEmpty(fullFileName))
            {
                throw new ArgumentNullException("fullFileName");
            }
            if (!System.IO.Path.IsPathRooted(fullFileName))
            {
                throw new ArgumentException("fullFileName");
            }
            _fullFileName = fullFileName;
        }
    }

    /// <summary>
    /// In XML, Keyword is stored as the element text and the default description as a "Description"
    /// attribute. Description itself is computed and not serialized.
    /// </summary>
    public class ServiceInfo
    {
        private string _defaultDescription;

        [System.Xml.Serialization.XmlText]
        public string Keyword { get; set; }

        [System.Xml.Serialization.XmlAttribute("Description")]
        public string DefaultDescription
        {
            get
            {
                return _defaultDescription;
            }
            set
            {
                _defaultDescription = value;
            }
        }

        [System.Xml.Serialization.XmlIgnore]
        public string Description
        {
            get
            {
                // A null default description becomes the fallback "???". An empty one leaves no
                // fallback, so the keyword shows through when there is no translation.
                return GetTranslation(Keyword, _defaultDescription ?? "???");
            }
        }

        /// <summary>
        /// Shared instance that IsLegacy compares by reference.
        /// </summary>
        public static readonly ServiceInfo LegacyService = new ServiceInfo("LegacyRequest", "");

        public ServiceInfo()
        {
        }

        public ServiceInfo(string keyword, string defaultDescription)
        {
            if (keyword == null)
            {
                throw new ArgumentNullException("keyword=null");
            }
            Keyword = keyword;
            _defaultDescription = defaultDescription;
        }

        /// <summary>
        /// A null keyword hashes to 0. Equals compares keywords with ordinal, case-sensitive string
        /// equality.
        /// </summary>
        public override int GetHashCode()
        {
            if (Keyword != null) return Keyword.GetHashCode();

            return 0;
        }

        public override bool Equals(object obj)
        {
            ServiceInfo inf = obj as ServiceInfo;
            if (inf == null) return false;
            return Keyword.Equals(inf.Keyword);
        }

        /// <summary>
        /// Returns null for a null keyword. It looks up the keyword under a fixed action-request
        /// prefix. If no translation is found and the fallback is non-empty, the fallback is
        /// returned; otherwise resultValue is returned, which starts out as the keyword.
        /// </summary>
        public static string GetTranslation(string keyword, string fallbackDescription)
        {
            if (keyword == null)
            {
                return null;
            }

            string resultValue = keyword;

            if (!DentalConfig.ConfigBase.Translation.TryTranslate("Dentalshare.ActionRequest." + keyword, ref resultValue) && !string.IsNullOrEmpty(fallbackDescription))
            {
                return fallbackDescription;
            }
            return resultValue;
        }
    }
}
