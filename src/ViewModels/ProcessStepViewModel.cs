/*
 * Wraps one step of a process display for binding: an identifier, a state, a position and display
 * properties that notify the view when they change. Description is computed rather than stored. It
 * prefers an explicit value text, then a translated status text keyed by the Id, then the Id
 * itself for a head position, and finally the status text. Setting StatusDescription or
 * ValueDescription re-announces it. Clicks arrive through ClickCommand and run whatever
 * ClickAction is assigned at that moment.
 */
using System;
using System.Windows.Input;
using System.Windows.Media.Imaging;

using DentalConfig;
using GalaSoft.MvvmLight;
using GalaSoft.MvvmLight.Command;

namespace RenriNex.ViewModels
{
    public class ProcessStepViewModel : ViewModelBase
    {
        private ProcessStepState _state;
        private string _statusDescription;
        private string _valueDescription;
        private string _colorKeyword;
        private Action _clickAction;
        private BitmapSource _clickIcon;
        private string _uploadStatusDetails;

        public string Id
        {
            get;
            private set;
        }

        public ProcessStepState State
        {
            get { return _state; }
            set { Set(() => State, ref _state, value); }
        }

        public string Description
        {
            // Example: with no value text and Id "Sent", the key "Dentalshare.Status.Sent" is
            // tried first. If it has no translation and the step is not at the head, the status
            // text is shown, or "???" when that is empty too.
            get
            {
                string statusKey = "", translated = "";

                if (!string.IsNullOrEmpty(_valueDescription)) {
                    return _valueDescription;
                }

                statusKey = string.Format("Dentalshare.Status.{0}", Id);
                if (ConfigBase.Translation.TryTranslate(statusKey, ref translated)) {
                    return translated;
                }

                // At the head position the Id is shown as a name, with a translated placeholder
                // when the Id is null or empty.
                if (Position == Position.Head) {
                    string senderName = this.Id;
                    if (string.IsNullOrEmpty(Id)) {
                        senderName = ConfigBase.Translation["Dentalshare.UnknownSenderOrRecipient"];
                    }
                    return senderName;
                }

                return string.IsNullOrEmpty(_statusDescription) ? "???" : _statusDescription;
            }
            // Assignments are ignored; the displayed text changes only through the two internal
            // text properties below.
            set
            { }
        }

        internal string StatusDescription
        {
            get { return _statusDescription; }
            set { 
                _statusDescription = value;

                // Description has no backing field, so its change is announced here for the
                // binding to re-read the getter.
                RaisePropertyChanged(() => Description);
            }
        }

        internal string ValueDescription
        {
            get { return _valueDescription; }
            set { 
                _valueDescription = value;

                RaisePropertyChanged(() => Description);
            }
        }

        public string ColorKeyword
        {
            get { return _colorKeyword; }
            set { Set(() => ColorKeyword, ref _colorKeyword, value); }
        }

        public Action ClickAction
        {
            get { return _clickAction; }
            internal set { Set(() => ClickAction, ref _clickAction, value); }
        }

        public ICommand ClickCommand
        {
            get;
            private set;
        }

        public BitmapSource ClickIcon
        {
            get { return _clickIcon; }
            set { Set(() => ClickIcon, ref _clickIcon, value); }
        }

        public string UploadStatusDetails
        {
            get { return _uploadStatusDetails; }
            set { Set(() => UploadStatusDetails, ref _uploadStatusDetails, value); }
        }

        public Position Position
        {
            get; internal set;
        }

        public ProcessStepViewModel(string id)
            : this(id, ProcessStepState.Default)
        { }

        public ProcessStepViewModel(string id, Position position)
            : this(id, ProcessStepState.Default, position)
        { }

        public ProcessStepViewModel(string id, ProcessStepState state)
            : this(id, state, Position.Default)
        { }

        /// <summary>
        /// The three shorter constructors all end here, with Default for the missing state or
        /// position.
        /// </summary>
        public ProcessStepViewModel(string id, ProcessStepState state, Position position)
        {
            Id = id;
            State = state;
            Position = position;

            // The command is always executable and only forwards to ItemClicked, so ClickAction
            // can be set or replaced after construction.
            ClickCommand = new RelayCommand(ItemClicked, false);
        }

        private void ItemClicked()
        {
            // Does nothing while no action is assigned.
            ClickAction?.Invoke();
        }
    }
}
