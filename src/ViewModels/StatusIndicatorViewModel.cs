using RenriNex.Model;
using GalaSoft.MvvmLight;

namespace RenriNex.ViewModels
{
    /// <summary>
    /// One entry of the quick response completion dialog: the text, link or file that the user
    /// completes for a status indicator, written back into the indicator.
    /// </summary>
    public class StatusIndicatorViewModel : ViewModelBase
    {
        public StatusIndicatorViewModel(StatusIndicator statusIndicator)
        {
            StatusIndicator = statusIndicator;
        }

        public StatusIndicator StatusIndicator { get; private set; }

        public StatusClickInfoOption OpenOnStatusClick
        {
            get { return StatusIndicator.OpenOnStatusClick; }
        }

        public string Content
        {
            get { return StatusIndicator.UserContent; }
            set
            {
                StatusIndicator.UserContent = value;
                RaisePropertyChanged(() => Content);
                RaisePropertyChanged(() => IsValid);
            }
        }

        internal IFileNameValidator FilenameValidator { get; set; }

        /// <summary>
        /// Blank content is valid unless the value makes it mandatory; a file must not share its
        /// name with another entry's different file, which the validator answers with false.
        /// </summary>
        public bool IsValid
        {
            get
            {
                if (string.IsNullOrWhiteSpace(Content))
                {
                    return !StatusIndicator.StatusClickInfoOptionMandatory;
                }
                return OpenOnStatusClick != StatusClickInfoOption.File || FilenameValidator == null || FilenameValidator.IsFilenameValid(this, Content);
            }
        }
    }
}
