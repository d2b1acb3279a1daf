/*
 * Presents one conversation to the view as a row of process steps, a translated status text and,
 * for non-owners, quick-response buttons that send a status update. The constructor builds a head
 * step for the recipient and adds the model's process steps after it. The steps then stay current
 * through the conversation's property changes, its history collection and, for non-owners, a
 * watcher from ConversationManager. The two last-keyword fields are written by the watcher
 * handler, the response-list builder and the send path, and they feed StatusDescription. Cleanup
 * detaches these handlers and stops the watcher.
 */
using RenriNex.Model;
using RenriNex.View;
using DentalConfig;
using DentalConfig.FileFilters;
using DentalConfig.Utils;
using DentalGUIHelper;
using DentalShareServiceInterface;
using GalaSoft.MvvmLight;
using GalaSoft.MvvmLight.Command;
using log4net;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media.Imaging;

namespace RenriNex.ViewModels
{
  public class ConversationViewModel : ViewModelBase
  {
    private static readonly ILog _logger = LogManager.GetLogger(typeof(ConversationViewModel));

    public Conversation Model
    {
      get;
      private set;
    }

    public ObservableCollection<QuickResponse> ResponseOptions
    {
      get;
      private set;
    }

    public ObservableCollection<ProcessStepViewModel> ProcessSteps
    {
      get;
      private set;
    }

    private StatusConfiguration _statusConfiguration;
    /// <summary>
    /// Value and status keywords of the latest known status update; StatusDescription reads the
    /// status one.
    /// </summary>
    private string _lastValueKeyword;
    private string _lastStatusKeyword;
    /// <summary>
    /// Status sequence for the requested service; set only for non-owners and read by
    /// UpdateQuickResponseList.
    /// </summary>
    private List<Status> _statiForAction;
    private ConversationWatcher _watcher;

    public bool HasResponseOptions
    {
      get
      {
        return Enumerable.Any(ResponseOptions);
      }
    }

    public ICommand ResponseCommand
    {
      get;
      private set;
    }

    public string StatusDescription
    {
      get
      {
        string keyword = _lastStatusKeyword;
        if (string.IsNullOrEmpty(keyword))
        {
          return string.Empty;
        }
        // For example, keyword "Done" looks up "QuickResponse.Status.Done".
        return ConfigBase.Translation[string.Format("QuickResponse.Status.{0}", keyword)];
      }
    }

    public string ServiceDescription
    {
      get
      {
        string description = Model.RequestedService.Description;
        // A missing number counts as 1, so no suffix appears; "Crown" with number 3 becomes "Crown
        // (3)".
        int conversationNumber = Model.ConversationNumber.GetValueOrDefault(1);
        if (conversationNumber > 1)
        {
          description = string.Format("{0} ({1})", description, conversationNumber);
        }
        return description;
      }
    }

    public ConversationViewModel(Conversation conversation)
    {
      if (conversation == null)
      {
        throw new ArgumentNullException("conversation");
      }
      Model = conversation;
      _statusConfiguration = StatusConfiguration.Default;
      ResponseOptions = new ObservableCollection<QuickResponse>();

      conversation.PropertyChanged += OnConversationPropertyChanged;

      // If the stati for the service cannot be resolved, the error is logged and rethrown, so
      // construction fails.
      if (!Model.IsOwner)
      {
        try
        {
          _statiForAction = _statusConfiguration.GetStatiForAction(Model.RequestedService.Keyword);
        }
        catch (Exception innerEx)
        {
          _logger.ErrorFormat("Could not resolve stati for actions {0}. {1}", Model.RequestedService.Keyword, ExceptionHelper.GetExceptionMessageIncludingInnerExceptions(innerEx));
          throw;
        }
      }

      // Only non-owners get a watcher, a ResponseCommand and quick responses; for owners
      // ResponseCommand stays null.
      if (!conversation.IsOwner)
      {
        _watcher = ConversationManager.Instance.GetWatcherForConversation(conversation);
        if (_watcher != null)
        {
          _watcher.ConversationStatusCanBeChanged += OnConversationStatusCouldHaveChanged;
          _watcher.Start();
        }

        // ObservableCollection does not notify for HasResponseOptions itself, so every add or
        // clear re-raises it here.
        ResponseOptions.CollectionChanged += delegate
        {
          RaisePropertyChanged(() => HasResponseOptions);
        };
        ResponseCommand = new RelayCommand<QuickResponse>(SendQuickResponse);
        UpdateQuickResponseList();
      }

      ProcessSteps = new ObservableCollection<ProcessStepViewModel>();

      // Index 0 is always this head step; UpdateProcessSteps skips it and UpdateUploadStatus
      // writes only to it.
      var head = new ProcessStepViewModel(Model.Recipient, ProcessStepState.Good, Position.Head);
      ProcessSteps.Add(head);
      if (Model.IsLegacy)
      {
        // Legacy conversations show a fixed colour and never take the upload-status details.
        ProcessSteps[0].ColorKeyword = "UploadStatus.Legacy";
      }
      else
      {
        UpdateUploadStatus();
      }

      ExtractProcessStepsIfRequired();
      UpdateProcessSteps();

      // Observe when the steps change and adapt the display
      Model.History.CollectionChanged += OnHistoryChanged;
    }

    private void OnHistoryChanged(object sender, System.Collections.Specialized.NotifyCollectionChangedEventArgs e)
    {
      // Order matters here. Steps are added first if none exist yet, so that all of them are
      // updated from the new history, then the quick responses are rebuilt from it.
      ExtractProcessStepsIfRequired();
      UpdateProcessSteps();
      UpdateQuickResponseList();
    }

    private void OnConversationPropertyChanged(object sender, PropertyChangedEventArgs e)
    {
      if (sender != Model)
        return;

      // Upload status is tracked only for owners; for a non-owner this event matches none of the
      // branches.
      if (Model.IsOwner && e.PropertyName == "UploadStatus")
      {
        UpdateUploadStatus();
      }
      else if (e.PropertyName == "ProcessSteps")
      {
        ExtractProcessStepsIfRequired();
      }
      else if (e.PropertyName == "ConversationNumber")
      {
        RaisePropertyChanged(() => ServiceDescription);
      }
    }

    private void UpdateUploadStatus()
    {
      ProcessStepViewModel head = ProcessSteps[0];
      // For example, a failed upload with reason "Timeout" sets the colour to
      // "UploadStatus.Failed" and the details key to
      // "DentalShare.UploadStatus.Failed.Reason.Timeout"; a failed upload without a reason clears
      // the details.
      head.ColorKeyword = string.Format("UploadStatus.{0}", Model.UploadStatus);
      if (Model.UploadStatus == UploadStatus.Failed && !string.IsNullOrWhiteSpace(Model.UploadFailReason))
      {
        head.UploadStatusDetails = DentalConfig.ConfigBase.Translation["DentalShare.UploadStatus.Failed.Reason." + Model.UploadFailReason];
      }
      else if (Model.UploadStatus == UploadStatus.Unknown)
      {
        head.UploadStatusDetails = DentalConfig.ConfigBase.Translation["DentalShare.UploadStatus.Unknown"];
      }
      else
      {
        head.UploadStatusDetails = null;
      }
    }

    private void ExtractProcessStepsIfRequired()
    {
      // Steps are extracted once, only while the head is the sole entry, so repeated calls never
      // duplicate steps.
      if (ProcessSteps.Count == 1)
      {
        foreach (ProcessStep step in Model.ProcessSteps)
        {
          var vm = new ProcessStepViewModel(step.Id);
          vm.StatusDescription = step.Description;
          ProcessSteps.Add(vm);
        }

        // The last extracted step is marked as the tail; with no model steps the head stays alone.
        if (ProcessSteps.Count > 1)
        {
          ProcessSteps.Last().Position = Position.Tail;
        }
      }
    }

    private void UpdateProcessSteps()
    {
      // Index 0 is the head, whose state comes from the upload status instead of the history.
      int start = 1;

      for (int j = start; j < ProcessSteps.Count; ++j)
      {
        ProcessStepViewModel processStep = ProcessSteps[j];
        // When the history has no value for this step, the step keeps whatever it showed before.
        StatusIndicator statusIndicator = Model.GetLastValueOrDefault(processStep.Id);

        if (statusIndicator != null)
        {
          // Click info is reset first, so a step loses its icon when the newest value has no click
          // content.
          processStep.ClickAction = null;
          processStep.ClickIcon = null;

          if (statusIndicator.ColorKeyword != null)
          {
            // The match is case-insensitive, so "ColorOK" and "colorok" both mark the step as
            // good; any other keyword gives the default state.
            switch (statusIndicator.ColorKeyword.ToLower())
            {
              case "colorok":
                processStep.State = ProcessStepState.Good;
                break;
              case "colorbad":
                processStep.State = ProcessStepState.Bad;
                break;
              default:
                processStep.State = ProcessStepState.Default;
                break;
            }

            processStep.ValueDescription = statusIndicator.Description;
            processStep.ColorKeyword = statusIndicator.ColorKeyword;
          }

          switch (statusIndicator.OpenOnStatusClick)
          {
            case StatusClickInfoOption.HTTPLink:
            case StatusClickInfoOption.File:
            case StatusClickInfoOption.ShowNotes:
              {
                if (string.IsNullOrEmpty(statusIndicator.UserContent))
                {
                  break;
                }

                // The indicator is declared inside the loop, so each step's click action keeps its
                // own value.
                processStep.ClickAction = () => ConversationManager.ShowStatusClickInfoOption(statusIndicator);

                string iconId = BuildStatusClickInfoIconId(statusIndicator.OpenOnStatusClick);
                BitmapSource icon = ConfigBase.Icon[iconId];
                // A missing option icon falls back to "Dentalshare.StatusClickOption.Default".
                if (icon == null)
                  icon = ConfigBase.Icon[BuildStatusClickInfoIconId("Default")];
                processStep.ClickIcon = icon;

                break;
              }
          }
        }
      }
    }

    private static string BuildStatusClickInfoIconId(StatusClickInfoOption option)
    {
      // For example, StatusClickInfoOption.File gives "Dentalshare.StatusClickOption.File".
      return BuildStatusClickInfoIconId(option.ToString());
    }

    private static string BuildStatusClickInfoIconId(string id)
    {
      return string.Format("Dentalshare.StatusClickOption.{0}", id);
    }

    public override void Cleanup()
    {
      base.Cleanup();

      // Unsubscribing keeps the long-lived watcher and conversation from holding this view model
      // alive after cleanup.
      Model.PropertyChanged -= OnConversationPropertyChanged;
      Model.History.CollectionChanged -= OnHistoryChanged;
      if (_watcher != null)
      {
        _watcher.ConversationStatusCanBeChanged -= OnConversationStatusCouldHaveChanged;
        _watcher.Stop();
      }
    }

    private void OnConversationStatusCouldHaveChanged(Conversation conversation, StatusValue newValue)
    {
      // A watcher signal replaces every offered response with the single response for the new
      // value.
      _lastStatusKeyword = newValue.Status.Keyword;
      _lastValueKeyword = newValue.ValueKeyword;
      ResponseOptions.Clear();
      ResponseOptions.Add(new QuickResponse(Model, newValue));
      RaisePropertyChanged(() => StatusDescription);
    }

    private void UpdateQuickResponseList()
    {
      // Don't show for owner yet until we have better rules to determine which options are shown
      if (Model.IsOwner)
        return;

      DateTime lastValueUpdate = DateTime.MinValue;
      int index = 0;
      // Not null here, because the constructor filled it for every non-owner and owners returned
      // above.
      List<Status> stati = _statiForAction;

      // Without a recorded update, the search starts at the first status; otherwise it starts just
      // after the last status that holds the recorded value.
      if (Model.GetLastUpdate(ref _lastStatusKeyword, ref _lastValueKeyword, ref lastValueUpdate))
      {
        // For example, with stati [A, B, C] and a last update on B, the index becomes 1 and then
        // 2, so only C is searched. If B's value hides the quick-response button, nothing changes
        // and the method returns.
        index = stati.FindLastIndex((Status s) => s.Keyword == _lastStatusKeyword && s.FindById(_lastValueKeyword) != null);
        if (index >= 0)
        {
          StatusValue value = stati[index].FindById(_lastValueKeyword);
          if (value != null && !value.ShowQuickResponseButton)
          {
            return;
          }
          index++;
        }
      }

      // If no status matched, index stays -1, and Skip with a negative count skips nothing, so the
      // whole list is searched.
      Status unseenStatusWithQuickResponse = stati.Skip(index).FirstOrDefault(s => !Model.IsStatusUpdateHasBeenSent(s) && s.StatusValues.Any(sv => sv.ShowQuickResponseButton));
      if (unseenStatusWithQuickResponse != null)
      {
        var withAutosetFileIfPresent = unseenStatusWithQuickResponse.StatusValues.Where(a => a.ShowQuickResponseButton && a.AutosetIfFilespecPresent.Any());
        if (withAutosetFileIfPresent.Any())
        {
          foreach (var sv in withAutosetFileIfPresent)
          {
            // Each autoset value needs a matching file in the case folder, newer than the last
            // status update. If any one is missing, no responses are offered.
            if (!FileUtil.FindFilesInDirectory(Model.Dir, sv.AutosetIfFilespecPresent, System.IO.SearchOption.TopDirectoryOnly, lastValueUpdate).Any())
            {
              ResponseOptions.Clear();
              return;
            }
          }
        }

        ResponseOptions.Clear();
        // The keywords end up as those of the last value added, which is the one StatusDescription
        // then shows.
        foreach (StatusValue statusValue in unseenStatusWithQuickResponse.StatusValues.Where(a => a.ShowQuickResponseButton))
        {
          ResponseOptions.Add(new QuickResponse(Model, statusValue));
          _lastStatusKeyword = statusValue.StatusKeyword;
          _lastValueKeyword = statusValue.ValueKeyword;
          RaisePropertyChanged(() => StatusDescription);
        }
      }
      else
      {
        ResponseOptions.Clear();
      }
    }

    private void SendQuickResponse(QuickResponse qr)
    {
      // Ignores responses that belong to another conversation.
      if (qr.Conversation != Model)
      {
        return;
      }

      const string notes = null;
      List<string> files2Attach = new List<string>();
      var manuallyAttachedFiles = new HashSet<string>(StringComparer.InvariantCultureIgnoreCase);
      var statusIndicators = new List<StatusIndicator>();
      try
      {
        StatusValue status = qr.StatusValue;
        // Values the conversation reports as not yet sent go out together with the chosen value in
        // one message.
        var statusValues = new List<StatusValue>(qr.Conversation.GetStatusValuesNotBeingSend(status));
        statusValues.Add(status);
        statusIndicators.AddRange(statusValues.Select(x => new StatusIndicator(x, null, x.ColorKeyword, x.OnStatusClickInfoOption)));

        // Select indicators that can take additional user information
        List<StatusIndicator> statusIndicatorsWithAdditionalUserInfo = statusIndicators.Where(si => si.OpenOnStatusClick != StatusClickInfoOption.None).ToList();
        if (statusIndicatorsWithAdditionalUserInfo.Any())
        {
          // Show window to append user information
          var window = new QuickResponseCompletionDialog();
          var model = new StatusIndicatorCompletionViewModel(statusIndicatorsWithAdditionalUserInfo);
          window.DataContext = model;

          model.OnOkButtonClicked += () =>
          {
            window.DialogResult = true;
            window.Close();
          };
          model.OnCancelButtonClicked += () =>
          {
            window.DialogResult = false;
            window.Close();
          };

          window.Owner = Application.Current.MainWindow;
          window.WindowStartupLocation = WindowStartupLocation.CenterOwner;
          window.Title = DentalConfig.ConfigBase.Translation["Dentalshare.CompleteQuickResponse.Title"];
          // Closing or cancelling the dialog gives false or null, which aborts the send.
          if (!window.ShowDialog().GetValueOrDefault())
            return; // User doesn't want to send anymore
        }

        // Automatic files are gathered after the dialog, so the user content it sets can be
        // checked against them for name clashes.
        files2Attach = GetFilesForAttach(statusValues);

        // In case of name collisions, determine which file to use
        foreach (StatusIndicator statusIndicator in statusIndicators)
        {
          // Indicators left empty by the user lose their click option, so no empty link is sent.
          if (string.IsNullOrWhiteSpace(statusIndicator.UserContent))
          {
            statusIndicator.OpenOnStatusClick = StatusClickInfoOption.None;
            continue;
          }

          switch (statusIndicator.OpenOnStatusClick)
          {
            case StatusClickInfoOption.File:
              string fullfilename = statusIndicator.UserContent;
              string filenameToAttach = Path.GetFileName(fullfilename);
              // File names are compared without their folders and case-insensitively, so
              // "C:\a\Scan.STL" clashes with "D:\b\scan.stl".
              string automaticallyAttachedFile = files2Attach.FirstOrDefault(f => string.Equals(Path.GetFileName(f), filenameToAttach, StringComparison.InvariantCultureIgnoreCase));
              if (automaticallyAttachedFile != null)
              {
                // Ask the user, which file we should use.
                int what = MultiMessageBox.Show(
                  ConfigBase.Translation["Dentalshare.FileNameCollisionDetected.QuickResponse.AutoVsManual.Title"],
                  ConfigBase.Translation.StringFormat(
                  "Dentalshare.FileNameCollisionDetected.QuickResponse.AutoVsManual",
                  statusIndicator.Description, fullfilename),
                  null,
                  new string[] {
                               "Dentalshare.FileNameCollisionDetected.QuickResponse.AutoVsManual.Filter",
                               "Dentalshare.FileNameCollisionDetected.QuickResponse.AutoVsManual.Manual",
                  }
                );

                // Filter out the file which the user did not accept
                if (what == 1)
                {
                  // Accept manually provided. Remove automatically attached file.
                  files2Attach.Remove(automaticallyAttachedFile);
                  manuallyAttachedFiles.Add(fullfilename);
                  statusIndicator.UserContent = Path.GetFileName(fullfilename);
                }
                else
                {
                  // Accept automatic file. Do not show file name in indicator.
                  statusIndicator.OpenOnStatusClick = StatusClickInfoOption.None;
                  statusIndicator.UserContent = null;
                }
              }
              else
              {
                manuallyAttachedFiles.Add(fullfilename);
              }
              continue;
            case StatusClickInfoOption.ShowNotes:
              statusIndicator.StoreNotesInline = true;
              continue;
          }
        }

        // Manual files go after the automatic ones; the case-insensitive set drops repeated paths.
        files2Attach.AddRange(manuallyAttachedFiles);
      }
      catch (Exception ex)
      {
        // Any failure while preparing the message is shown to the user and logged, and nothing is
        // sent.
        ExoNotification.Show(ex.Message, true);
        _logger.Error("An error occurred while sending quick response", ex);
        return;
      }

      // Runs only after a successful send, so the status text changes only once the update has
      // gone out.
      Action updateStatusModel = delegate
      {
        _lastStatusKeyword = qr.StatusValue.StatusKeyword;
        _lastValueKeyword = qr.StatusValue.ValueKeyword;
        RaisePropertyChanged(() => StatusDescription);
      };

      bool needLogin = true;

      if (DentalShareHelper.Instance.IsLoginDataPresent)
      {
        // The caller waits for the credential check to finish before it decides whether a login
        // dialog is needed.
        needLogin = !DentalShareHelper.Instance.VerifyCredentials().ConfigureAwait(true).GetAwaiter().GetResult();
      }

      if (needLogin == false)
      {
        SendMessage(Model, notes, statusIndicators, files2Attach, updateStatusModel);
      }
      else
      {
        // The send is deferred until the login dialog invokes this callback.
        DentalShareHelper.Instance.ShowLoginDialog(delegate
        {
          SendMessage(Model, notes, statusIndicators, files2Attach, updateStatusModel);
        }, ConfigBase.Translation["Dentalshare.LoginRequired.StatusUpdate"], false);
      }
    }

    private void SendMessage(Conversation conversation, string notes, IEnumerable<StatusIndicator> statusIndicators, IEnumerable<string> files2Attach, Action postproceedAction)
    {
      try
      {
        // On success, the offered responses are cleared and then rebuilt from the updated state;
        // on a false result, they stay as they were.
        if (DentalShareHelper.Instance.SendMessage(Model, notes, statusIndicators, files2Attach))
        {
          ResponseOptions.Clear();
          if (postproceedAction != null)
          {
            postproceedAction();
          }

          UpdateQuickResponseList();
        }
      }
      catch (Exception ex)
      {
        ExoNotification.Show(ex.Message, true);
      }
    }

    private List<string> GetFilesForAttach(List<StatusValue> svList)
    {
      // The captions of all values are merged without duplicates before being matched against the
      // copy rules.
      List<string> neededCaptions = svList.SelectMany((StatusValue sv) => sv.AttachFilesCaptions).Distinct().ToList();

      // Copy rules are matched by keyword, ignoring case.
      List<FilterGroup> filtergroups = DentalShareHelper.Instance.Settings.CopyRules
      .Where(s => neededCaptions.Contains(s.Keyword, StringComparer.InvariantCultureIgnoreCase))
      .ToList();

      List<string> files2Attach = new List<string>();

      foreach (FilterGroup filterGroup in filtergroups)
        files2Attach.AddRange(filterGroup.GetFiles(Model.Dir, Model.ProjectId));

      return files2Attach;
    }
  }
}
