/*
 * Builds the reply panel of a recipient in a conversation: one status view model for each status
 * the requested service allows, plus file filter groups and submit rules that depend on them. In
 * the constructor a status may get a value preset when files matching that value's file spec lie
 * in the conversation folder, which also switches on the status update. A change of a status's
 * current value rebuilds the attachment filter groups. A change in the conversation history resets
 * status values to the latest recorded ones. CanSubmitMessage decides whether the reply may be
 * sent and sets a hint text. SubmitMessage signs in if needed, collects the chosen statuses and
 * files and hands them to SubmitMessageCore.
 */
using static RenriNex.Config;
using RenriNex.Model;
using RenriNex.View;
using DentalConfig;
using DentalConfig.FileFilters;
using DentalConfig.Utils;
using DentalShareConnector;
using GalaSoft.MvvmLight;
using log4net;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Xml.Serialization;

namespace RenriNex.ViewModels
{
    public class RecipientResponseViewModel : ResponseViewModel
    {
        private static readonly ILog _logger = LogManager.GetLogger(typeof(RecipientResponseViewModel));

        /// <summary>
        /// Set true in the constructor when a file presets a status value, and cleared once a
        /// submit takes the changed statuses.
        /// </summary>
        private bool _sendStatusUpdate = false;
        private StatusConfiguration _statusConfiguration;
        private Conversation _conversation;

        public ObservableCollection<StatusViewModel> Stati { get; set; }

        #region Status Update
        public override bool SendStatusUpdate
        {
            get
            {
                return this._sendStatusUpdate;
            }
            set
            {
                Set(() => SendStatusUpdate, ref _sendStatusUpdate, value);
            }
        }
        #endregion

        public RecipientResponseViewModel(Conversation conversation)
            : base(conversation)
        {
            if (conversation == null) {
                throw new ArgumentNullException("conversation cannot be null");
            }

            _statusConfiguration = StatusConfiguration.Default;
            _conversation = conversation;
            var stati = new ObservableCollection<StatusViewModel>();

            List<Status> statiDef = null;
            try {
                // The allowed statuses depend on the keyword of the requested service; an
                // exception here leaves the view model with no statuses.
                statiDef = _statusConfiguration.GetStatiForAction(conversation.RequestedService.Keyword);
            } catch (Exception exc) {
                _logger.ErrorFormat("Could not init RecipientResponseViewModel because statis resolving for action {0} failed. {1}", conversation.RequestedService.Keyword, ExceptionHelper.GetExceptionMessageIncludingInnerExceptions(exc));
                // On failure Stati stays empty and no history handler is attached.
                Stati = stati;
                return;
            }
            foreach (var statusDef in statiDef) {
                var valuesSetByFileContent = statusDef.StatusValues.Where(sv => sv.AutosetIfFilespecPresent != null && sv.AutosetIfFilespecPresent.Any());
                StatusValue StatusToSetAdditionally = null;
                if (valuesSetByFileContent.Any()) {
                    // The time of this status's last value update is passed to the file search
                    // together with each value's file spec.
                    var lastUpdateTime = conversation.GetTimeOfLastValueUpdate(statusDef);
                    //go in reverse order to allow overwriting different values
                    foreach (var sv in valuesSetByFileContent.Reverse()) {
                        // Only the conversation folder itself is searched, not its subfolders; the
                        // first value with any matching file wins.
                        List<string> filesMatched = FileUtil.FindFilesInDirectory(conversation.Dir, sv.AutosetIfFilespecPresent, SearchOption.TopDirectoryOnly, lastUpdateTime);
                        if (filesMatched != null && filesMatched.Any()) {
                            StatusToSetAdditionally = sv;
                            break;
                        }
                    }
                }
                if (StatusToSetAdditionally != null) {
                    SendStatusUpdate = true;//allow status set when additional files for status values are present
                }
                // The preset value is applied before the PropertyChanged handler is attached, so
                // it raises no filter update; the single UpdateFilterGroups call after the loop
                // covers it.
                var svm = new StatusViewModel(conversation, statusDef);
                if (StatusToSetAdditionally != null)
                {
                    svm.CurrentValue = StatusToSetAdditionally;
                }
                svm.PropertyChanged += svm_PropertyChanged;
                stati.Add(svm);
            }
            Stati = stati;
            UpdateFilterGroups();

            // Subscribing only after Stati is filled lets HistoryMayHaveChanged walk all statuses.
            conversation.History.CollectionChanged += HistoryMayHaveChanged;
        }

        private void HistoryMayHaveChanged(object sender, System.Collections.Specialized.NotifyCollectionChangedEventArgs e)
        {
            foreach (var status in Stati) {
                // For each status the newest history entry carrying its keyword is used, and
                // within it the last matching status; its value becomes both default and current
                // value. Statuses never named in the history keep their values.
                var lastEntryWithThisStatus = Conversation.History.LastOrDefault(i => i.Stati != null && i.Stati.Any(s => s.StatusKeyword == status.Keyword));
                if (lastEntryWithThisStatus != null)
                {
                    var lastStatus = lastEntryWithThisStatus.Stati.LastOrDefault(s => s.StatusKeyword == status.Keyword);
                    // If the recorded value keyword matches none of the configured values, null is
                    // passed on.
                    var lastValue = status.StatusValues.FirstOrDefault(sv => sv.ValueKeyword == lastStatus.ValueKeyword);
                    status.UpdateDefaultValue(lastValue);
                    status.CurrentValue = lastValue;
                    continue;
                }
            }
        }

        private void svm_PropertyChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
            if (e.PropertyName == "CurrentValue")
            {
                UpdateFilterGroups();
            }
        }

        private void UpdateFilterGroups()
        {
            // Collects the attachment captions of every status that has a current value, without
            // duplicates. For example, "Scan" from one status and "Scan" and "Photo" from another
            // give "Scan" and "Photo".
            var attachCaptionsToUse = Stati.Where(s => s.CurrentValue != null).SelectMany(s => s.CurrentValue.AttachFilesCaptions).Distinct().ToList();
            if (attachCaptionsToUse != null)
            {
                // Copy rules are matched to the captions by keyword, ignoring case.
                var filters = DentalShareHelper.Instance.Settings.CopyRules.Where(s => attachCaptionsToUse.Contains(s.Keyword, StringComparer.InvariantCultureIgnoreCase)).ToList();
                try
                {
                    if (ApplicationSettings.DentalShareIgnoreUploadPreselectionState)
                    {
                        // The rules come from shared settings, so they are cloned before their
                        // preselection is cleared. If cloning fails the error is logged and the
                        // list is passed on as it stood.
                        filters = DeepClone(filters);
                        filters.ForEach(f => f.IsPreselected = false);
                    }
                }
                catch (Exception ex)
                {
                    _logger.Error("An error occurred while creating a copy of attach file filters", ex);
                }
                SetFilters(filters);
            }
            else
            {
                SetFilters(null);
            }
        }

        public static T DeepClone<T>(T a)
        {
            using (var stream = new MemoryStream())
            {
                // Copies by an XML serialization round trip using the runtime type, so only what
                // XmlSerializer writes survives; the type must be XML-serializable and a must not
                // be null.
                var serializer = new XmlSerializer(a.GetType());
                serializer.Serialize(stream, a);
                stream.Position = 0;
                return (T)serializer.Deserialize(stream);
            }
        }

        #region Properties
        protected override bool CanSubmitMessage()
        {
            string reason;
            var retVal = CanSubmitMessage(out reason);
            // The translated reason becomes the hint shown to the user, or null when the reply can
            // be sent.
            this.SendActionRequiredHint = CanSubmitMessage(out reason) == false ? ConfigBase.Translation[reason] : null;
            return retVal;
        }

        protected bool CanSubmitMessage(out string reason)
        {
            reason = null;
            if (this.SendStatusUpdate)
            {
                // A status counts as changed when it differs from its default or its value changed
                // since the last update; only the last changed status decides which extra input is
                // required.
                var changedStati = Stati.Where(s => s.IsDifferentFromDefault || s.HasValueChangedFromLastUpdate).ToList();
                if (changedStati.Any())
                {
                    var statusToTake = changedStati.Last();
                    var statusValueConfig = statusToTake.CurrentValue;
                    // Notes are demanded only when that value is set to show notes and marks them
                    // mandatory.
                    if (string.IsNullOrEmpty(this.Notes) && statusValueConfig.OnStatusClickInfoOption == StatusClickInfoOption.ShowNotes && statusValueConfig.StatusClickInfoOptionMandatory)
                    {
                        reason = "dentalshare.StatusUpdate.PleaseEnterNotesToContinue";
                        return false;
                    }
                    if (statusValueConfig.OnStatusClickInfoOption == StatusClickInfoOption.HTTPLink)
                    {
                        // A link, when given, must be a host with a dot and a letter-only ending
                        // of two or more letters; the scheme is optional. For example,
                        // "example.com/order" passes but "localhost" fails.
                        var link = statusToTake.Link;
                        if (statusValueConfig.StatusClickInfoOptionMandatory && string.IsNullOrEmpty(link))
                        {
                            reason = "dentalshare.StatusUpdate.PleaseEnterURLToContinue";
                            return false;
                        }
                        else if (!string.IsNullOrEmpty(link) && !Regex.IsMatch(link, @"^(https?\:\/\/)?[a-zA-Z0-9\-\.]+\.[a-zA-Z]{2,}(\/\S*)?$"))
                        {
                            reason = "dentalshare.StatusUpdate.InvalidURL";
                            return false;
                        }
                    }
                    else if (statusValueConfig.OnStatusClickInfoOption == StatusClickInfoOption.File && string.IsNullOrEmpty(statusToTake.SelectedFile) && !FileAttachments.Any())
                    {
                        // For the file option, either a file chosen on the status or any
                        // attachment is enough.
                        reason = "dentalshare.StatusUpdate.PleaseAttachFileToContinue";
                        return false;
                    }
                    // Once a changed status passes these checks, the reply may be sent even
                    // without files or notes.
                    return true;
                }
            }
            // Without a status update or changed status, any attachment, selected filter or note
            // text allows sending.
            if (FileAttachments.Any() || (Filters != null && Filters.AnySelected) || !string.IsNullOrEmpty(this.Notes))
            {
                return true;
            }
            return false;
        }
        
        protected async override void SubmitMessage()
        {
            // Without a verified sign-in nothing could be sent: the whole submit is postponed
            // until the login dialog reports success, as the quick responses do.
            if (!DentalShareHelper.Instance.IsLoginDataPresent || !await DentalShareHelper.Instance.VerifyCredentials())
            {
                // The method passes itself as the callback, so the submit restarts from the
                // beginning after signing in.
                DentalShareHelper.Instance.ShowLoginDialog(SubmitMessage, ConfigBase.Translation["Dentalshare.LoginRequired.Reply"], false);
                return;
            }

            List<StatusViewModel> StatiToSet = new List<StatusViewModel>();
            if (this.SendStatusUpdate)
            {
                // Changed statuses are captured and the flag cleared before any await, so the
                // status update is taken only once.
                StatiToSet.AddRange(Stati.Where(s => s.IsDifferentFromDefault || s.HasValueChangedFromLastUpdate));
                this.SendStatusUpdate = false;
            }

            List<string> files = null;
            if(Filters != null)
            {
                try
                {
                    // The cancel flag is reset before collecting files, so a cancellation during
                    // collection can be seen after the await.
                    IsCancelationRequested = false;
                    IsFileProcessingInProgress = true;
                    // Collecting the selected files can take time; a failure is shown and ends the
                    // submit without sending anything.
                    files = await Filters.SelectedFilesAsync;
                }
                catch(Exception ex)
                {
                    _logger.Error("An error occurred while collecting the files of a reply", ex);
                    DentalGUIHelper.ExoNotification.Show(ex.Message, true);
                    // The status update is offered again for the next submit.
                    this.SendStatusUpdate = StatiToSet.Any();
                    return;
                }
                finally
                {
                    IsFileProcessingInProgress = false;
                }
            }
            
            // A cancellation raised while files were collected ends the submit here without
            // sending anything.
            if (IsCancelationRequested)
            {
                return;
            }
            
            var messageSubmited = SubmitMessageCore(StatiToSet, files);
            if (messageSubmited)
            {
                // After a successful send, the filter groups are rebuilt from the statuses'
                // current values.
                UpdateFilterGroups();
            }
        }      
        #endregion
    }

}
