/*
 * Wraps a list of status indicators in item view models for a dialog and exposes OK and Cancel
 * commands that only raise events for the owner to handle. Each item gets this object as its
 * filename validator, so its filename is checked against the other items. OK can execute only
 * while every item reports itself valid.
 */
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using RenriNex.Model;
using GalaSoft.MvvmLight;
using GalaSoft.MvvmLight.CommandWpf;
using System;
using System.Windows.Controls;
using System.Windows.Input;
using System.IO;

namespace RenriNex.ViewModels
{
    public class StatusIndicatorCompletionViewModel : ViewModelBase, IFileNameValidator
    {
        public ObservableCollection<StatusIndicatorViewModel> Items { get; private set; }

        public ICommand OkCommand { get; private set; }
        public event Action OnOkButtonClicked;
        public ICommand CancelCommand { get; private set; }
        public event Action OnCancelButtonClicked;


        /// <summary>
        /// Every indicator is wrapped and given this instance as its validator. An empty list
        /// yields no items, and OK is then always enabled.
        /// </summary>
        public StatusIndicatorCompletionViewModel(List<StatusIndicator> indicatorList)
        {
            Items = new ObservableCollection<StatusIndicatorViewModel>();
            foreach (var item in indicatorList)
            {
                var viewModel = new StatusIndicatorViewModel(item);
                viewModel.FilenameValidator = this;
                Items.Add(viewModel);
            }

            OkCommand = new RelayCommand(ExecuteOkCommand, CanExecuteOkCommand);
            CancelCommand = new RelayCommand(ExecuteCancelCommand);
        }

        private void ExecuteOkCommand()
        {
            OnOkButtonClicked?.Invoke();
        }
        /// <summary>
        /// All returns true on an empty collection, so no items means the OK command can run.
        /// </summary>
        private bool CanExecuteOkCommand()
        {
            return Items.All(si => si.IsValid);
        }

        private void ExecuteCancelCommand()
        {
            OnCancelButtonClicked?.Invoke();
        }

        /// <summary>
        /// This is an explicit interface implementation, so it is reachable only through
        /// IFileNameValidator. A model outside Items, or a null filename, is accepted without
        /// checks.
        /// </summary>
        bool IFileNameValidator.IsFilenameValid(StatusIndicatorViewModel model, string filename)
        {
            if (!Items.Contains(model)) { return true; }
            if (filename == null) { return true; }

            // Returns false when some other entry opens a file whose full path differs from
            // filename but whose file name is the same, both compared case-insensitively. For
            // example, C:\a\x.png against D:\b\X.PNG collides, while an identical path does not.
            return !Items.Except(new[] { model }).Any(item => 
            { 
                // Only other entries set to open a file and having content are compared.
                return item.OpenOnStatusClick == StatusClickInfoOption.File
                     && item.Content != null
                     && !string.Equals(filename, item.Content, System.StringComparison.InvariantCultureIgnoreCase)
                     && string.Equals(Path.GetFileName(filename), Path.GetFileName(item.Content), StringComparison.InvariantCultureIgnoreCase);
            });
        }
    }
}
