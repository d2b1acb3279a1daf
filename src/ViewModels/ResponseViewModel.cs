using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading;
using System.Windows.Input;
using RenriNex.Model;
using RenriNex.Utils;
using DentalConfig.FileFilters;
using GalaSoft.MvvmLight;
using GalaSoft.MvvmLight.CommandWpf;
using GalaSoft.MvvmLight.Messaging;
using log4net;

namespace RenriNex.ViewModels
{
    /// <summary>
    /// Reply view model behind the conversation details view: holds the notes, the attached files
    /// and the file filter selection, and sends them with the status updates as a reply.
    /// </summary>
    public abstract class ResponseViewModel : ViewModelBase
    {
        private static readonly ILog _logger = LogManager.GetLogger(typeof(ResponseViewModel));

        private string _notes;
        private FilterInfoModel _filters;
        private string _sendActionRequiredHint;
        private bool _isFileProcessingInProgress;

        protected ResponseViewModel(Conversation conversation)
        {
            Conversation = conversation;
            FileAttachments = new ObservableCollection<string>();
            SubmitMessageCommand = new RelayCommand(SubmitMessage, CanSubmitMessage);
            AddFileAttachmentsCommand = new RelayCommand(ExecuteAddFileAttachments);
        }

        /// <summary>
        /// The reply view model for the given conversation.
        /// </summary>
        public static ResponseViewModel Create(Conversation conversation)
        {
            return new RecipientResponseViewModel(conversation);
        }

        public Conversation Conversation { get; private set; }

        public string Notes
        {
            get { return _notes; }
            set { Set(() => Notes, ref _notes, value); }
        }

        public ObservableCollection<string> FileAttachments { get; private set; }

        /// <summary>
        /// The file filters offered for the conversation's folder; null when there are none.
        /// </summary>
        public FilterInfoModel Filters
        {
            get { return _filters; }
            private set { Set(() => Filters, ref _filters, value); }
        }

        public virtual bool SendStatusUpdate { get; set; }

        /// <summary>
        /// Tells the user what is still missing before the reply can be sent; null when nothing is.
        /// </summary>
        public string SendActionRequiredHint
        {
            get { return _sendActionRequiredHint; }
            set { Set(() => SendActionRequiredHint, ref _sendActionRequiredHint, value); }
        }

        public bool IsFileProcessingInProgress
        {
            get { return _isFileProcessingInProgress; }
            set { Set(() => IsFileProcessingInProgress, ref _isFileProcessingInProgress, value); }
        }

        public bool IsCancelationRequested { get; set; }

        public bool IsLongRunningTaskWhichShouldBeFinishedOrCanceledRunning
        {
            get { return IsFileProcessingInProgress; }
        }

        public ICommand SubmitMessageCommand { get; private set; }

        public ICommand AddFileAttachmentsCommand { get; private set; }

        public void CancelLongRunningTasks()
        {
            IsCancelationRequested = true;
            if (Filters != null)
            {
                Filters.CancelSelectedFilesRetrieval();
            }
        }

        protected abstract bool CanSubmitMessage();

        protected abstract void SubmitMessage();

        /// <summary>
        /// Offers the given filter groups for the conversation's folder; null removes the filters.
        /// </summary>
        protected async void SetFilters(List<FilterGroup> filterGroups)
        {
            if (filterGroups == null)
            {
                Filters = null;
                return;
            }
            Filters = await FilterInfoModel.CreateAsync(filterGroups, null, Conversation.Dir, Conversation.ProjectId, false, null, CancellationToken.None);
        }

        /// <summary>
        /// Sends the notes, a status indicator for each given status and the files (the given ones,
        /// the attachments and the files chosen for a status) as a reply to the conversation.
        /// </summary>
        protected bool SubmitMessageCore(List<StatusViewModel> stati, List<string> files)
        {
            var files2Attach = new List<string>(files ?? new List<string>());
            files2Attach.AddRange(FileAttachments);
            var statusIndicators = new List<StatusIndicator>();
            foreach (var status in stati)
            {
                var value = status.CurrentValue;
                string userContent = null;
                switch (value.OnStatusClickInfoOption)
                {
                    case StatusClickInfoOption.ShowNotes:
                        userContent = Notes;
                        break;
                    case StatusClickInfoOption.HTTPLink:
                        userContent = status.Link;
                        break;
                    case StatusClickInfoOption.File:
                        userContent = status.SelectedFile;
                        if (!string.IsNullOrEmpty(userContent))
                        {
                            files2Attach.Add(userContent);
                        }
                        break;
                }
                // Indicators without user content carry no click action.
                var option = string.IsNullOrWhiteSpace(userContent) ? StatusClickInfoOption.None : value.OnStatusClickInfoOption;
                statusIndicators.Add(new StatusIndicator(value, userContent, value.ColorKeyword, option));
            }

            try
            {
                if (!DentalShareHelper.Instance.SendMessage(Conversation, Notes, statusIndicators, files2Attach.Distinct(StringComparer.InvariantCultureIgnoreCase).ToList()))
                {
                    return false;
                }
            }
            catch (Exception ex)
            {
                _logger.Error("An error occurred while sending a reply", ex);
                DentalGUIHelper.ExoNotification.Show(ex.Message, true);
                return false;
            }

            Notes = null;
            FileAttachments.Clear();
            return true;
        }

        private void ExecuteAddFileAttachments()
        {
            Messenger.Default.Send(new OpenFileDialogMessageBuilder()
                .WithMultipleFileSelection(files => files.Where(f => !FileAttachments.Contains(f)).ToList().ForEach(FileAttachments.Add))
                .RestrictExtensions(Helper.GetFileDialogFilter(true))
                .OpenIn(Conversation.Dir)
                .Build(), Tokens.OpenFileDialogToken);
        }
    }
}
