/*
 * Backs one editable entry of additional data, with a value and, for local addresses, a second
 * value. The view enters, confirms or aborts editing on each of the two fields through commands
 * whose parameter is a DataPropertyIdentifier. Bindings write into DataContainer, while
 * _originalDataContainer keeps the values an abort falls back to. Confirming the main value saves
 * it through IAdditionalDataService, and both containers are then rebuilt from the saved result.
 * Editability changes and value changes are also reported to the parent FileSelectionControl.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using RenriNex.View;
using DentalConfig;
using DentalGUIHelper;
using RenriNex.Services;
using GalaSoft.MvvmLight;
using JetBrains.Annotations;

namespace RenriNex.ViewModels
{
    public class AdditionalDataEntryViewModel : ViewModelBase
    {
        private readonly IAdditionalDataService _additionalDataService;
        private ICommand _abortEditModeCommand;
        private ICommand _enterEditModeCommand;
        private ICommand _exitEditModeCommand;
        /// <summary>
        /// Starts as true in the constructor, so the second value can be edited without entering
        /// edit mode first.
        /// </summary>
        private bool _isAdditionalValueAlwaysEditable;
        private bool _isAdditionalValueEditable;
        private bool _isDataEditable;
        /// <summary>
        /// Snapshot of the last loaded or saved values; AbortEdit reads its restore values from
        /// here, never from DataContainer.
        /// </summary>
        private AdditionalDataContainer<string> _originalDataContainer;
        private readonly FileSelectionControl _parentView;

        /// <summary>
        /// Used as the command parameter to tell which of the two fields a command acts on.
        /// </summary>
        public enum DataPropertyIdentifier
        {
            DataIdentifier,
            AdditionalValueIdentifier
        }

        public AdditionalDataEntryViewModel(IAdditionalDataService additionalDataService, FileSelectionControl parent,
            AdditionalDataContainer<string> originalDataContainer)
        {
            _additionalDataService = additionalDataService;
            _isAdditionalValueAlwaysEditable = true;
            _parentView = parent;
            // Loads both containers and also raises CanExecuteChanged, which creates
            // EnterEditModeCommand already during construction.
            UpdateDataContainer(originalDataContainer);
        }

        public ICommand EnterEditModeCommand
        {
            get
            {
                return _enterEditModeCommand ?? (_enterEditModeCommand = new RelayCommand(OnEnterEditModeCommand,
                    CanExecuteEnterEditMode));
            }
        }

        public ICommand ExitEditModeCommand
        {
            get
            {
                return _exitEditModeCommand ?? (_exitEditModeCommand =
                           new RelayCommand(OnExitEditModeCommand, parameter => true));
            }
        }

        public ICommand AbortEditModeCommand
        {
            get
            {
                return _abortEditModeCommand ?? (_abortEditModeCommand = new RelayCommand(OnAbortEditModeCommand,
                    parameter => true));
            }
        }

        public AdditionalDataContainer<string> DataContainer { get; private set; }

        public string Value
        {
            get => DataContainer?.Value;
            set
            {
                if (DataContainer == null || DataContainer.Value == value) return;
                DataContainer.Value = value;
                RaisePropertyChanged("Value");
            }
        }

        public bool IsDataEditable
        {
            get => _isDataEditable;
            set
            {
                // Set returns false when the value is unchanged, so the dependent notifications
                // and the parent callback fire only on a real change.
                var valueChanged = Set(() => IsDataEditable, ref _isDataEditable, value);
                if (!valueChanged) return;
                RaisePropertyChanged("NeedsDataInput");
                _parentView?.RaiseAdditionalDataChanged();
            }
        }

        public string AdditionalValue
        {
            get => DataContainer?.AdditionalValue;
            set
            {
                if (DataContainer == null || DataContainer.AdditionalValue == value) return;

                DataContainer.AdditionalValue = value;

                // In always-editable mode, no edit session exists to confirm, so the snapshot
                // follows every edit; a later abort of either field then keeps this value instead
                // of reverting it.
                if (IsAdditionalValueAlwaysEditable)
                {
                    _originalDataContainer.AdditionalValue = value;
                }

                RaisePropertyChanged("AdditionalValue");
                RaisePropertyChanged("NeedsDataInput");
                _parentView?.RaiseAdditionalDataChanged();
            }
        }

        public bool IsAdditionalValueEditable
        {
            // Reads true whenever always-editable is on, whatever the flag holds; e.g.
            // always-editable true and flag false still gives true.
            get => _isAdditionalValueEditable || _isAdditionalValueAlwaysEditable;
            set
            {
                var valueChanged = Set(() => IsAdditionalValueEditable, ref _isAdditionalValueEditable, value);
                if (!valueChanged) return;
                RaisePropertyChanged("NeedsDataInput");
                _parentView?.RaiseAdditionalDataChanged();
            }
        }

        public bool IsAdditionalValueAlwaysEditable
        {
            get => _isAdditionalValueAlwaysEditable;
            set
            {
                var valueChanged = Set(() => IsAdditionalValueAlwaysEditable, ref _isAdditionalValueAlwaysEditable, value);
                if (!valueChanged) return;
                RaisePropertyChanged("NeedsDataInput");
                // IsAdditionalValueEditable is computed from this flag as well, so its binding
                // must be refreshed here too.
                RaisePropertyChanged("IsAdditionalValueEditable");

                _parentView?.RaiseAdditionalDataChanged();
            }
        }

        /// <summary>
        /// The second value applies only to entries whose Id type is LocalAddress; it drives
        /// NeedsDataInput and EditDataTextHint.
        /// </summary>
        public bool IsAdditionalValueVisible => DataContainer?.Id?.Type == AdditionalDataType.LocalAddress;

        /// <summary>
        /// Since &amp;&amp; binds tighter than ||, the second field counts as edit mode only when
        /// it is not always editable. With always-editable true, only IsDataEditable decides.
        /// </summary>
        public bool IsInEditMode => IsAdditionalValueEditable && !IsAdditionalValueAlwaysEditable || IsDataEditable;

        public bool NeedsDataInput
        {
            get
            {
                // For a local address, both values must be non-empty; otherwise only Value is
                // checked. Null and "" both count as missing.
                return IsAdditionalValueVisible
                    ? string.IsNullOrEmpty(DataContainer.Value) || string.IsNullOrEmpty(DataContainer.AdditionalValue)
                    : string.IsNullOrEmpty(DataContainer.Value);
            }
        }

        private bool CanExecuteEnterEditMode(object parameter)
        {
            // A parameter that is null or not a boxed DataPropertyIdentifier yields no value and
            // the command stays disabled.
            var id = parameter as DataPropertyIdentifier?;
            if (!id.HasValue) return false;

            switch (id.Value)
            {
                case DataPropertyIdentifier.DataIdentifier:
                    return !IsDataEditable;
                case DataPropertyIdentifier.AdditionalValueIdentifier:
                    // While always-editable is on, IsAdditionalValueEditable stays true, so this
                    // case always disables entering edit mode for the second field.
                    return !IsAdditionalValueEditable;
            }
            return false;
        }

        private async void OnExitEditModeCommand(object parameter)
        {
            var id = parameter as DataPropertyIdentifier?;
            // Awaited in an async void handler because ICommand.Execute cannot return a task.
            await ExitEditAndSave(id);
        }

        private async Task ExitEditAndSave([CanBeNull] DataPropertyIdentifier? dataPropertyIdentifier)
        {
            if (!dataPropertyIdentifier.HasValue) return;

            switch (dataPropertyIdentifier.Value)
            {
                case DataPropertyIdentifier.DataIdentifier:
                    // Cleared before the await, so the field is locked for input while the save is
                    // running.
                    IsDataEditable = false;
                    try
                    {
                        var updatedData = await _additionalDataService.AddOrUpdate(DataContainer);
                        if (updatedData == null)
                        {
                            // On a null result the edited values stay in DataContainer and the
                            // snapshot is left untouched, so a later abort still restores the
                            // previous value.
                            SolverenMessageBox.Show(Application.Current.MainWindow,
                                ConfigBase.Translation["Dentalshare.Error.Dentalshare.Error.SavingAdditionalData"],
                                ConfigBase.Translation["Dentalshare.Error.Caption"]);
                            return;
                        }

                        if (updatedData is AdditionalDataContainer<string> localAddress)
                        {
                            // A non-empty local second value wins over the one returned by the
                            // service. For example, local "B" against returned "A" gives "B",
                            // while a local empty string keeps "A".
                            if (!string.IsNullOrEmpty(DataContainer?.AdditionalValue) &&
                                DataContainer?.AdditionalValue != localAddress.AdditionalValue)
                                localAddress.AdditionalValue = DataContainer?.AdditionalValue;

                            // Rebuilds both containers from the saved result, so the snapshot now
                            // matches what was stored.
                            UpdateDataContainer(localAddress);
                        }
                    }
                    catch (Exception ex)
                    {
                        // Any failure of the service call is shown as a message; the field has
                        // already left edit mode at this point.
                        SolverenMessageBox.Show(Application.Current.MainWindow,
                            ex.Message,
                            ConfigBase.Translation["Dentalshare.Exception.Caption"]);
                    }
                    break;
                case DataPropertyIdentifier.AdditionalValueIdentifier:
                    IsAdditionalValueEditable = false;
                    // The second value is not saved here; confirming only locks the field and
                    // notifies the parent.
                    _parentView?.RaiseAdditionalValueChanged();
                    break;
            }
        }

        private void OnAbortEditModeCommand(object parameter)
        {
            var id = parameter as DataPropertyIdentifier?;
            AbortEdit(id);
        }

        private void AbortEdit([CanBeNull] DataPropertyIdentifier? dataPropertyIdentifier)
        {
            if (!dataPropertyIdentifier.HasValue) return;

            switch (dataPropertyIdentifier.Value)
            {
                case DataPropertyIdentifier.DataIdentifier:
                    IsDataEditable = false;
                    // Goes through the Value setter so the binding is refreshed; the setter
                    // returns early when the value already matches.
                    Value = _originalDataContainer.Value;
                    _parentView?.RaiseAdditionalDataChanged();
                    break;
                case DataPropertyIdentifier.AdditionalValueIdentifier:
                    IsAdditionalValueEditable = false;
                    // In always-editable mode the snapshot already holds the current value, so
                    // this assignment changes nothing.
                    AdditionalValue = _originalDataContainer.AdditionalValue;
                    _parentView?.RaiseAdditionalValueChanged();
                    break;
            }
        }

        private void OnEnterEditModeCommand(object parameter)
        {
            var id = parameter as DataPropertyIdentifier?;
            if (!id.HasValue) return;

            switch (id.Value)
            {
                case DataPropertyIdentifier.DataIdentifier:
                    IsDataEditable = true;
                    break;
                case DataPropertyIdentifier.AdditionalValueIdentifier:
                    // Setting the flag also refreshes NeedsDataInput and notifies the parent
                    // through the property setter.
                    IsAdditionalValueEditable = true;
                    break;
            }
        }

        /// <summary>
        /// Public so the owner can swap in a new entry. The snapshot and the edited container are
        /// each taken by a separate Copy call, so the view edits one container while the other
        /// stays the restore point.
        /// </summary>
        public void UpdateDataContainer(AdditionalDataContainer<string> newContainer)
        {
            _originalDataContainer = AdditionalDataContainer<string>.Copy(newContainer);
            DataContainer = AdditionalDataContainer<string>.Copy(newContainer);

            RaisePropertyChanged("Value");
            RaisePropertyChanged("AdditionalValue");

            // The hint depends on the Id type of the new container. Refreshing can-execute lets
            // bound controls re-evaluate whether edit mode can be entered.
            RaisePropertyChanged("EditDataTextHint");
            ((RelayCommand)EnterEditModeCommand).RaiseCanExecuteChanged();
        }

        /// <summary>
        /// Chooses the translation key by entry type: an address-only hint when the second value is
        /// shown, otherwise a name-and-address hint.
        /// </summary>
        public string EditDataTextHint => IsAdditionalValueVisible ? ConfigBase.Translation["Dentalshare.AdditionalData.Address"] : ConfigBase.Translation["Dentalshare.AdditionalData.NameAndAddress"];
    }
}
