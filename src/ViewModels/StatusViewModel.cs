/*
 * Presents one Status for editing in a conversation. It lists the status's values, compares the
 * chosen value with the one the conversation last had, and holds a file or link the user attaches.
 * The constructor reads the starting value from the conversation and makes it both baseline and
 * current. For a File-type value, AddInfoCommand sends an open-file message through the default
 * Messenger and writes the chosen path to SelectedFile. HTTPLink values make the link field
 * visible instead. UpdateDefaultValue moves the baseline without raising change notices.
 */
using System;
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows.Input;
using RenriNex.Model;
using GalaSoft.MvvmLight;
using GalaSoft.MvvmLight.Command;
using GalaSoft.MvvmLight.Messaging;

namespace RenriNex.ViewModels;

public class StatusViewModel: ViewModelBase
{
    private ObservableCollection<StatusValue> _statusValues;
    private StatusValue _currentValue;
    private string _selectedFile;
    private string _link;
    private StatusValue _defaultValue;
    private readonly Status _status;
    private readonly Conversation _conversation;

    public string Description
    {
        get { return _status.Description; }
    }

    public string Keyword
    {
        get { return _status.Keyword; }
    }
		
    public ObservableCollection<StatusValue> StatusValues
    {
        get { return _statusValues; }
    }

    public StatusValue CurrentValue
    {
        get { return _currentValue; }
        set
        {
            // Set notifies only when the value changes, but the two derived flags are raised on
            // every assignment.
            Set(() => this.CurrentValue, ref _currentValue, value);
            RaisePropertyChanged(() => this.IsStatusClickInfoAvail);
            RaisePropertyChanged(() => this.IsLinkFieldVisible);
        }
    }

    public bool IsDifferentFromDefault
    {
        // StatusValue doesn't override Equals, so this compares references; a null current value
        // never counts as different.
        get { return !Equals(_defaultValue, _currentValue) && _currentValue != null; }
    }

    public bool HasValueChangedFromLastUpdate
    {
        get
        {
            // Applies only when the current value is still the baseline, isn't null, is of
            // HTTPLink type and a baseline exists. In every other case it returns false.
            if (!(IsDifferentFromDefault || CurrentValue == null || this.CurrentValue.OnStatusClickInfoOption != StatusClickInfoOption.HTTPLink || _defaultValue == null))
            {
                string currentValueInDb = "";
                // When this call returns false, any non-empty link counts as a change.
                if (!this._conversation.GetLastSentValueForStatusAndStatusValue(_defaultValue, ref currentValueInDb))
                {
                    return !string.IsNullOrEmpty(Link);
                }
                else 
                {
                    if (string.IsNullOrEmpty(Link)) { return false; }
                    // Example: a stored "abc" and a typed "ABC" count as unchanged, because the
                    // comparison ignores case; an empty link is never a change.
                    return !string.Equals(currentValueInDb, Link, StringComparison.InvariantCultureIgnoreCase);
                }
            }
            return false;
        }
    }

    /// <summary>
    /// OpenInfoDialog holds only File, so link and notes values don't enable this.
    /// </summary>
    public bool IsStatusClickInfoAvail =>
        _currentValue != null && StatusClickInfoOptionCollection.OpenInfoDialog.Contains(_currentValue.OnStatusClickInfoOption);

    public bool IsLinkFieldVisible =>
        _currentValue != null && _currentValue.OnStatusClickInfoOption == StatusClickInfoOption.HTTPLink;

    public ICommand AddInfoCommand { get; private set; }

    public void UpdateDefaultValue(StatusValue sv)
    {
        _defaultValue = sv;
    }

    public string SelectedFile {
        get { return _selectedFile; }
        set { this.Set(() => this.SelectedFile, ref _selectedFile, value); }
    }

    public ICommand RemoveFileCommand { get; private set; }

    public string Link
    {
        get { return _link; }
        set { this.Set(() => this.Link, ref _link, value); }
    }

    public StatusViewModel(Conversation conversation, Status status)
    {
        if (conversation == null)
        {
            throw new ArgumentNullException("conversation");
        }

        // The values are copied into a new ObservableCollection, so later changes to the status's
        // own list don't show here.
        if (status.StatusValues == null)
        {
            throw new ArgumentException("defaultValue is not a status value");
        }
        _conversation = conversation;
        _status = status;
        _statusValues = new ObservableCollection<StatusValue>(status.StatusValues);
        _defaultValue = conversation.GetLastValueOrDefault(status);
        // Assigned through the property so the derived flags raise their notices.
        this.CurrentValue = _defaultValue;
        AddInfoCommand = new RelayCommand(this.ExecuteAddInfo);
        RemoveFileCommand = new RelayCommand(this.ExecuteRemoveFile);
    }

    private void ExecuteAddInfo()
    {
        // Only File-type values open a dialog; the command does nothing for other options.
        if (this.CurrentValue == null) return;
        if (this.CurrentValue.OnStatusClickInfoOption == StatusClickInfoOption.File)
            Messenger.Default.Send(new OpenFileDialogMessageBuilder()
                .WithSingleFileSelection(this.OnOpenFileDialog)
                .Build(), Tokens.OpenFileDialogToken);
    }

    private void ExecuteRemoveFile()
    {
        // Clearing goes through the setter so bound views see the empty value.
        this.SelectedFile = null;
    }

    private void OnOpenFileDialog(string file)
    {
        this.SelectedFile = file;
    }
}
