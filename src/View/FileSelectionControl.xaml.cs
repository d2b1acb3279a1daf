/*
 * Drives a WPF panel where the user picks a recipient, a service and files, then hands that choice
 * to an IUploadInfoController. Activate loads contacts and services and filters the recipient list
 * by the requested service. Choosing a recipient checks a settings hash, fetches that recipient's
 * upload configuration to build a FilterInfoModel, and asks the additional-data service which
 * values are still missing. The OK button collects the selected files, may append a generated
 * report file, and passes everything to ApplyFileSelection. Shared fields (_current,
 * _lastFilterInfoGenerationCTS, a snapshot of Recipient) let a later request discard the results
 * of an earlier one.
 */
using CommonServiceLocator;
using DentalConfig;
using DentalConfig.FileFilters;
using DentalConfig.Threading.Tasks;
using DentalConfig.Utils;
using DentalDB.Config;
using DentalGUIHelper;
using DentalShareServiceInterface;
using RenriNex.Model;
using RenriNex.Services;
using RenriNex.ViewModels;
using log4net;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Input;
using System.Windows.Media;
using FilterGroup = DentalConfig.FileFilters.FilterGroup;

namespace RenriNex.View
{
	/// <summary>
	/// Interaction logic for FileSelectionControl.xaml
	/// </summary>
	public partial class FileSelectionControl : UserControl, INotifyPropertyChanged
	{
		private static readonly ILog _logger = LogManager.GetLogger(typeof(FileSelectionControl));

		/// <summary>
		/// Set only by the public constructor; it receives the final selection and supplies
		/// BaseDir, ProjectId, WorkparamsHash and UsernamePreselection.
		/// </summary>
		private IUploadInfoController _controller;
		/// <summary>
		/// Null when no service locator provider is set; every additional-data path then returns
		/// early or skips report creation.
		/// </summary>
		private IAdditionalDataService? _additionalDataService;

		/// <summary>
		/// The constructor fills this from the "DentalShareUserTileColor" resource, or uses white
		/// when no Brush is found.
		/// </summary>
		public static readonly DependencyProperty TileColorProperty =
			DependencyProperty.Register ("TileColor", typeof (Brush), typeof (FileSelectionControl));

		public Brush TileColor
		{
			get { return (Brush)GetValue (TileColorProperty); }
			set { SetValue (TileColorProperty, value); }
		}

		/// <summary>
		/// Computed on every read, so Activate raises its change notification to make bindings pick
		/// up the current login.
		/// </summary>
		public string LoggedInUsername => $"{DentalShareHelper.Instance.Username}@{DentalShareHelper.Instance.Domain}";

		private void vom_PropertyChanged(object? sender, PropertyChangedEventArgs e)
		{
			if (e.PropertyName.Equals ("IsChecked"))
			{
			}
		}

		/// <summary>
		/// Null while no recipient is chosen, when the configuration has no filters for the
		/// service, or after generation failed; bOk_Click assumes it is set.
		/// </summary>
		public static readonly DependencyProperty FilterGroupInfoProperty =
			DependencyProperty.Register (nameof(FilterGroupInfo), typeof (FilterInfoModel), typeof(FileSelectionControl));

		public FilterInfoModel? FilterGroupInfo
		{
			get { return (FilterInfoModel?)GetValue (FilterGroupInfoProperty); }
			set { SetValue (FilterGroupInfoProperty, value); }
		}


		/// <summary>
		/// Activate replaces this with a new list each time, so the default collection view built
		/// from it is new too.
		/// </summary>
		private IEnumerable<TargetUser>? _users;

		public IEnumerable<TargetUser>? Users
		{
			get { return this._users; }
			set { this._users = value; OnPropertyChanged(); }
		}

		/// <summary>
		/// Activate clears and refills this same instance, so bound controls keep their reference.
		/// </summary>
		private ObservableCollection<ServiceInfo> _availableServices = new ObservableCollection<ServiceInfo>();

		public ObservableCollection<ServiceInfo> AvailableServices
		{
			get { return _availableServices; }
			private set { _availableServices = value; }
		}

		/// <summary>
		/// Holds one entry view model per additional-data identifier; the Recipient setter clears
		/// it, and the three flags below are derived from it.
		/// </summary>
		public ObservableCollection<AdditionalDataEntryViewModel> NeededAdditionalDataContainers { get; } = new();

		/// <summary>
		/// The change callback re-filters the user list and reloads recipient filters and
		/// additional data for the new service.
		/// </summary>
		public static readonly DependencyProperty RequestedServiceProperty =
			DependencyProperty.Register (nameof (RequestedService), typeof (ServiceInfo), typeof (FileSelectionControl), new PropertyMetadata(OnRequestedServiceChanged));

		public ServiceInfo? RequestedService
		{
			get { return (ServiceInfo?)GetValue (RequestedServiceProperty); }
			set { SetValue (RequestedServiceProperty, value); }
		}

		private TargetUser? _recipient;

		public TargetUser? Recipient
		{
			get { return this._recipient; }
			// Order matters: UpdateRecipientInfos starts the filter fetch, and clearing the
			// entries before CheckForNeededAdditionalData ensures the new recipient's address
			// entry is created fresh, without the previous recipient's entries.
			set
			{
				_recipient = value;
				OnPropertyChanged();
				UpdateRecipientInfos(value);
				NeededAdditionalDataContainers.Clear();
				CheckForNeededAdditionalData();
			}
		}

		private bool _retrievingData;

		/// <summary>
		/// True from the start of an upload-configuration fetch until its completion handler
		/// finishes; a cleared recipient also resets it.
		/// </summary>
		public bool RetrievingData
		{
			get
			{
				return _retrievingData;
			}

			set
			{
				_retrievingData = value;
				OnPropertyChanged();
			}
		}

		private ICommand? _showDigitalOrderSlipPreviewCommand;
		/// <summary>
		/// Created lazily; it is enabled only when no entry needs input, no visible value is blank,
		/// and no entry is being edited. Callers cast it to RelayCommand to re-evaluate this.
		/// </summary>
		public ICommand ShowDigitalOrderSlipPreviewCommand => _showDigitalOrderSlipPreviewCommand ??= new RelayCommand(OnShowDigitalOrderSlipPreview, _ => IsAdditionalDataPresent && IsSenderNamePresent && !IsAdditionalDataEditMode);

		/// <summary>
		/// Checks the conditions again and sends (Id, value) pairs of the completed entries to
		/// CreatePreview. A non-null result is shown in a modal window with a fixed height of 1024.
		/// </summary>
		private async void OnShowDigitalOrderSlipPreview(object? obj)
		{
			if (IsAdditionalDataPresent && _additionalDataService?.IsEnabled == true)
			{
				var entries = NeededAdditionalDataContainers.Where(nai => !nai.NeedsDataInput)
					.Select(nai => (nai.DataContainer.Id, (string?)nai.DataContainer.AdditionalValue))
					.ToList();
				var content = await _additionalDataService.CreatePreview(entries);
				if (content is not null)
				{
					var previewWindow = new DentalToolWindowBase(Application.Current.MainWindow, this, ConfigBase.Translation["Dentalshare.AdditionalData.Caption.Preview"])
									{
										SizeToContent = SizeToContent.Manual,
										Height = 1024,
										Content = content
									};
					previewWindow.ShowDialog();
				}
			}
		}
			
		/// <summary>
		/// False both when no service was resolved and when it is disabled.
		/// </summary>
		public bool IsAdditionalFieldsVisible => _additionalDataService?.IsEnabled == true;

		/// <summary>
		/// True on an empty collection, since Any then returns false; one entry with NeedsDataInput
		/// set makes it false.
		/// </summary>
		public bool IsAdditionalDataPresent
		{
			get { return !NeededAdditionalDataContainers.Any(nadi => nadi.NeedsDataInput); }
		}

		/// <summary>
		/// False as soon as any visible entry holds an empty or whitespace value, e.g. "  ".
		/// </summary>
		public bool IsSenderNamePresent
		{
			get {return !NeededAdditionalDataContainers.Any(nadi=>nadi.IsAdditionalValueVisible && string.IsNullOrWhiteSpace(nadi.AdditionalValue));}
		}

		public bool IsAdditionalDataEditMode
		{
			get { return NeededAdditionalDataContainers.Any(nadi => nadi.IsInEditMode); }
		}


		private bool _isProgressIndeterminate;

		/// <summary>
		/// The equality check avoids raising a notification when the value does not change.
		/// </summary>
		public bool IsProgressIndeterminate
		{
			get { return _isProgressIndeterminate; }
			set
			{
				if (value == _isProgressIndeterminate)
				{
					return; 
				}
				_isProgressIndeterminate = value;
				OnPropertyChanged();
			}
		}

		/// <summary>
		/// True only while bOk_Click awaits the file list and report creation.
		/// </summary>
		public bool IsFileProcessingInProgress { get; private set; }

		/// <summary>
		/// A static dependency-property callback; it forwards to the instance only when the changed
		/// object is a FileSelectionControl.
		/// </summary>
		private static void OnRequestedServiceChanged(
			DependencyObject d,
			DependencyPropertyChangedEventArgs e)
		{
			var control = d as FileSelectionControl;
			control?.UpdateRequestedServiceData();
		}

		private IFilterCustomFunctionDataSelectionHelper? _activeDataSelectionHelper;

		/// <summary>
		/// Unsubscribes from the old helper before subscribing to the new one, so only the current
		/// helper's close event can clear this property.
		/// </summary>
		public IFilterCustomFunctionDataSelectionHelper? ActiveDataSelectionHelper
		{
			get { return _activeDataSelectionHelper; }
			set
			{
				if (_activeDataSelectionHelper is not null)
					_activeDataSelectionHelper.NotifySelectionClosed -= ActiveDataSelectionHelper_NotifySelectionClosed;
				_activeDataSelectionHelper = value;
				if (value is not null)
					value.NotifySelectionClosed += ActiveDataSelectionHelper_NotifySelectionClosed;
				OnPropertyChanged();
			}
		}

		/// <summary>
		/// Needs _usersCollectionView, which Activate assigns. Refresh re-runs ShowUser so that
		/// only users offering the new service remain listed.
		/// </summary>
		private void UpdateRequestedServiceData()
		{
			_usersCollectionView!.Refresh();
			UpdateRecipientInfos(Recipient);
			CheckForNeededAdditionalData();
		}

		/// <summary>
		/// Set in Activate from the controller's username preselection; UpdateRecipientInfos skips
		/// the hash check for this user.
		/// </summary>
		private TargetUser? _defaultUser;

		/// <summary>
		/// Holds the initialization shared by both constructors; setting DataContext to itself lets
		/// the XAML bind directly to this control's properties.
		/// </summary>
		private FileSelectionControl()
		{
			InitializeComponent();

			if (TryFindResource("DentalShareUserTileColor") is not Brush tileColor)
				tileColor = new SolidColorBrush(Colors.White);

			TileColor = tileColor;

			VisualTreeConfigurator.Walk(this);

			DataContext = this;
		}

		public FileSelectionControl(IUploadInfoController controller, IEnumerable<FilterGroup>? copyRules)
			: this()
		{
			_controller = controller;

			// The additional-data service is looked up only when a locator provider exists;
			// otherwise it stays null.
			if (ServiceLocator.IsLocationProviderSet)
			{
				_additionalDataService = ServiceLocator.Current.GetInstance<IAdditionalDataService>();
			}
		}

		/// <summary>
		/// Resets the cancel flag and shows the progress panel. It awaits the selected files, then
		/// runs a single progress step while the optional report file is created. On any exception
		/// it shows an error and returns; the finally block still hides the panel. A selection is
		/// applied only if no cancel was requested and a TargetUser is selected.
		/// </summary>
		private async void bOk_Click(object sender, RoutedEventArgs e)
		{
			_cancellationRequested = false;
			processingInfoContainer.Visibility = Visibility.Visible;
			IList<string>? files2Transfer = null;
			try
			{
				IsFileProcessingInProgress = true;
				files2Transfer = await FilterGroupInfo!.SelectedFilesAsync!;
				FilterGroupInfo!.Steps = 1;
				FilterGroupInfo!.CurrentStep = 0;
				FilterGroupInfo!.StepId = ConfigBase.Translation["Dentalshare.AdditionalData.GeneratingReport"];
				IsProgressIndeterminate = true;
				files2Transfer = await HandleAdditionalFileCreation(files2Transfer);
				IsProgressIndeterminate = false;
				FilterGroupInfo!.CurrentStep = 1;
			}
			catch (Exception ex) 
			{
				ExoMessageBox.Show(ConfigBase.Translation.StringFormat("Dentalshare.Upload.SelectedFilesRetrievalFailed", ex.Message), ConfigBase.Translation["Error"], MessageBoxButton.OK, MessageBoxImage.Error);
				return;
			}
			finally
			{
				processingInfoContainer.Visibility = Visibility.Hidden;
				IsFileProcessingInProgress = false;
			}

			if (_cancellationRequested)
				return;

			if (lstTargetSelect.SelectedItem is TargetUser selectedUser)
				_controller.ApplyFileSelection(files2Transfer, selectedUser.UserName, RequestedService!);
		}

		/// <summary>
		/// Returns the list unchanged when there is no service. Otherwise it appends the created
		/// file's full path to the list passed in and returns that same list.
		/// </summary>
		private async Task<IList<string>> HandleAdditionalFileCreation(IList<string> files2Transfer)
		{
			if (_additionalDataService == null)
				return files2Transfer;
			var entries = NeededAdditionalDataContainers.Where(nai => !nai.NeedsDataInput)
				.Select(nai => (nai.DataContainer.Id, (string?)nai.DataContainer.AdditionalValue)).ToList();
			var result = await _additionalDataService.CreateFile(entries);
			if (result is not null)
				files2Transfer.Add(result.FullName);
			return files2Transfer;
		}

		/// <summary>
		/// Set by bCancelPostprocessing_Click and reset at the start of each bOk_Click.
		/// </summary>
		private bool _cancellationRequested = false;

		/// <summary>
		/// Stops any filter model still being built, then reports "no selection" to the controller
		/// by passing null for all three arguments.
		/// </summary>
		private void bCancel_Click(object sender, RoutedEventArgs e)
		{
			StopLastFilterInfoGeneration();
			_controller.ApplyFileSelection (null, null, null);
		}

		/// <summary>
		/// An async void method that is also re-run by the reload button. It resets the panels,
		/// awaits the contacts, and on failure shows the error panel with the whole exception chain
		/// as its tooltip. The IsLoaded checks only log. An empty or null contact list shows the
		/// no-user warning instead of the list.
		/// </summary>
		public async void Activate()
		{

			OnPropertyChanged("LoggedInUsername");

			errorContainer.Visibility = Visibility.Hidden;
			tbError.ToolTip = null;
			lbServices.Visibility = Visibility.Hidden;
			loadingContainer.Visibility = Visibility.Visible;
			TargetUser[]? targetUsers = null;
			try
			{
				targetUsers = await DentalShareHelper.Instance.GetContactsAsync().ConfigureAwait(true);
			}
			catch (Exception exception)
			{
				if (!this.IsLoaded)
				{
					_logger.Debug("Activate finished before control was loaded!");
				}

				errorContainer.Visibility = Visibility.Visible;
				lbServices.Visibility = Visibility.Hidden;
				loadingContainer.Visibility = Visibility.Hidden;
				tbError.ToolTip = exception.GetExceptionMessageIncludingInnerExceptions();

				return;
			}
			
			if (!this.IsLoaded)
			{
				_logger.Debug("Activate finished before control was loaded!");
			}
			
			loadingContainer.Visibility = Visibility.Hidden;
			// The service list takes the control's own visibility rather than a fixed Visible
			// value.
			lbServices.Visibility = this.Visibility;
			if (targetUsers == null || targetUsers.Length == 0)
			{
				targetUserContainer.Visibility = Visibility.Hidden;
				noUserWarningContainer.Visibility = Visibility.Visible;
				return;
			}

			targetUserContainer.Visibility = Visibility.Visible;
			noUserWarningContainer.Visibility = Visibility.Hidden;

			var availableServices = DentalShareHelper.Instance.GetAvailableServices(targetUsers);

			_availableServices.Clear();

			foreach (var service in availableServices)
				_availableServices.Add(service);

			this.Users = new List<TargetUser>(targetUsers); // force complete update

			// The view and its filter must be assigned before RequestedService is set below,
			// because the change callback calls Refresh on this view.
			_usersCollectionView = CollectionViewSource.GetDefaultView(Users);
			_usersCollectionView.Filter = ShowUser;

			// A single service is selected automatically; with several, RequestedService stays as
			// it was.
			if (_availableServices.Count == 1)
				RequestedService = _availableServices[0];

			if (targetUsers.Length == 1)
			{
				lstTargetSelect.SelectedIndex = 0;
			}
			else
			{
				// When no contact matches the preselected username, FirstOrDefault returns null
				// and the list selection is cleared.
				if (!string.IsNullOrEmpty(_controller.UsernamePreselection))
				{
					_defaultUser = targetUsers.FirstOrDefault(u => u.UserName == _controller.UsernamePreselection);
					lstTargetSelect.SelectedItem = _defaultUser;
				}
			}
		}

		/// <summary>
		/// Shows the mismatch warning when the recipient's "WorkParamsDB" hash is not in the
		/// case-insensitive list of hashes treated as unset and its Base64 form differs from the
		/// controller's hash. For the default user the warning is left as it was. A null selection
		/// hides it. UpdateFilters runs in every case.
		/// </summary>
		private void UpdateRecipientInfos(TargetUser? newSelection)
		{
			bool displayFieldMismatchWarning = false;

			if (newSelection is not null)
			{
				if (_defaultUser is null || (_defaultUser is not null && _defaultUser != newSelection))
				{
					if (newSelection.PropertyInfo is not null)
					{
						var workParamsPropertyInfo = newSelection.PropertyInfo.FirstOrDefault(p => "WorkParamsDB".Equals(p.PropertyName));
						if (workParamsPropertyInfo is not null)
						{
							if (
								!ApplicationSettings.DentalshareWorkParamsHashesTreatedAsNotSet.Contains(workParamsPropertyInfo.Hash,
									StringComparer.InvariantCultureIgnoreCase)
								&&
								workParamsPropertyInfo.GetBase64Hash() != _controller.WorkparamsHash)
							{
								displayFieldMismatchWarning = true;
							}
						}
					}

					warningContainer.Visibility = displayFieldMismatchWarning ? Visibility.Visible : Visibility.Hidden;
				}
			}

			if (newSelection is null)
			{
				warningContainer.Visibility = Visibility.Hidden;
			}

			UpdateFilters(newSelection);
		}

		/// <summary>
		/// An async void method that returns at once when the service is missing or disabled. It
		/// makes sure the recipient's DentalShareAddress entry exists, then asks the service about
		/// entries that still need input and are not being edited. For each (id, flag) pair it
		/// returns, an existing entry flagged false gets its stored value loaded, and an unknown id
		/// gets a new entry. Finally the derived flags and the preview command are re-evaluated.
		/// </summary>
		private async void CheckForNeededAdditionalData()
		{
			if (_additionalDataService == null || _additionalDataService.IsEnabled == false)
				return;

			// A recipient chosen while the service is asked replaces this call's entries.
			var recipient = Recipient;
			if (Recipient != null)
			{
				bool hasContainerForRecipient = NeededAdditionalDataContainers.Any(nai =>
					nai.DataContainer.Id.Equals(AdditionalDataIdentifier.Create(Recipient.UserName, AdditionalDataType.DentalShareAddress)));
				if (!hasContainerForRecipient)
				{
					AdditionalDataEntryViewModel newContainer = new(_additionalDataService, this, AdditionalDataContainer<string>.Create(AdditionalDataIdentifier.Create(Recipient.UserName, AdditionalDataType.DentalShareAddress)))
					{};
					NeededAdditionalDataContainers.Add(newContainer);
				}
			}

			var needsData = await _additionalDataService.NeedsAdditionalData(NeededAdditionalDataContainers.Where(nai => nai.NeedsDataInput && !nai.IsInEditMode).Select(nai => nai.DataContainer.Id).ToList());
			// Compared with the snapshot, so a recipient change during the await drops this
			// result.
			if (recipient != Recipient)
				return;
			
			if (needsData != null)
			{
				for (int i = 0; i < needsData.Count; i++)
				{
					var needsDataEntry = needsData[i];
					var vmToUpdate = NeededAdditionalDataContainers.FirstOrDefault(nai => nai.DataContainer.Id.Equals(needsDataEntry.Item1));
					if (vmToUpdate != null)
					{
						if (needsDataEntry.Item2 == false)
						{
							AdditionalDataContainer<string>? data = (await _additionalDataService.GetAdditionalData(needsDataEntry.Item1)) as AdditionalDataContainer<string>;
							if (data != null)
							{
								vmToUpdate.UpdateDataContainer(data);
							}
						}
					}
					else
					{
						AdditionalDataEntryViewModel vmNew = new(_additionalDataService, this, AdditionalDataContainer<string>.Create(needsDataEntry.Item1));
						AdditionalDataContainer<string>? data = (await _additionalDataService.GetAdditionalData(needsDataEntry.Item1)) as AdditionalDataContainer<string>;
						if (data != null)
						{
							vmNew.UpdateDataContainer(data);
						}
						// Checked again because GetAdditionalData awaited, and the recipient may
						// have changed in the meantime.
						if (recipient != Recipient)
							return;
						NeededAdditionalDataContainers.Add(vmNew);
					}
				}
			}

			OnPropertyChanged("IsAdditionalDataPresent");
			OnPropertyChanged("IsSenderNamePresent");
			OnPropertyChanged("IsAdditionalDataEditMode");
			((RelayCommand)ShowDigitalOrderSlipPreviewCommand).RaiseCanExecuteChanged();
		}

		/// <summary>
		/// Narrower than RaiseAdditionalDataChanged: only the sender-name flag and the preview
		/// command are re-evaluated.
		/// </summary>
		public void RaiseAdditionalValueChanged()
		{
			OnPropertyChanged("IsSenderNamePresent");
			((RelayCommand)ShowDigitalOrderSlipPreviewCommand).RaiseCanExecuteChanged();
		}

		public void RaiseAdditionalDataChanged()
		{
			OnPropertyChanged("IsAdditionalDataPresent");
			OnPropertyChanged("IsSenderNamePresent");
			OnPropertyChanged("IsAdditionalDataEditMode");
			((RelayCommand)ShowDigitalOrderSlipPreviewCommand).RaiseCanExecuteChanged();
		}

		/// <summary>
		/// With no user it clears the filter state. Otherwise it hides the configuration warning
		/// and, only if a service is requested, starts a configuration fetch. That fetch is stored
		/// as _current, so completions of earlier fetches are ignored.
		/// </summary>
		private void UpdateFilters(TargetUser? user)
		{
			if (user==null)
			{
				// A request still running for the previous recipient is dropped.
				_current = null;
				StopLastFilterInfoGeneration();
				RetrievingData = false;
				FilterGroupInfo = null;
				return;
			}
			
			warningContainerConfigurationIssue.Visibility = Visibility.Hidden;
			if (RequestedService != null)
			{
				RetrievingData = true;
				var current = DentalConfig.Threading.Tasks.NotifyTaskCompletion.Create(
					DentalShareHelper.Instance.GetServiceUploadConfigurationAsync(user.UserName));
				_current = current;
				current.PropertyChanged += notifyTaskCompletion_PropertyChanged;
			}
		}

		/// <summary>
		/// Only the most recent configuration fetch; the completion handler compares its sender
		/// against this.
		/// </summary>
		private INotifyTaskCompletion<ServiceUploadConfiguration>? _current;

		/// <summary>
		/// Cancels the FilterInfoModel.CreateAsync call that is running.
		/// </summary>
		private CancellationTokenSource? _lastFilterInfoGenerationCTS;

		/// <summary>
		/// Cancels and forgets the source only if it is not cancelled yet; a source that is already
		/// cancelled stays referenced.
		/// </summary>
		private void StopLastFilterInfoGeneration()
		{
			if (_lastFilterInfoGenerationCTS is { IsCancellationRequested: false })
			{
				_lastFilterInfoGenerationCTS.Cancel();
				_lastFilterInfoGenerationCTS = null;
			}
		}

		/// <summary>
		/// Reacts only to "IsCompleted" from the current fetch. It clears _current, unsubscribes,
		/// and cancels any earlier model generation before building a FilterInfoModel from the
		/// requested service's filters. A missing filter set shows the configuration warning; a
		/// null configuration or a failed fetch shows a notification.
		/// </summary>
		private async void notifyTaskCompletion_PropertyChanged(object? sender, PropertyChangedEventArgs e)
		{
			if (sender is INotifyTaskCompletion<ServiceUploadConfiguration> notifyTaskCompletion)
			{
				if (notifyTaskCompletion == _current)
				{
					if (e.PropertyName == "IsCompleted")
					{
						_current = null;

						notifyTaskCompletion.PropertyChanged -= notifyTaskCompletion_PropertyChanged;

						StopLastFilterInfoGeneration();

						bool skipUpdateRetrievingDataFlag = false;

						try
						{
							if (notifyTaskCompletion.IsSuccessfullyCompleted)
							{
								var uploadConfiguration = notifyTaskCompletion.Result;
								if (uploadConfiguration is not null)
								{
									var filters = uploadConfiguration.GetFiltersForService(RequestedService!.Keyword);
									if (filters is not null)
									{
										var cts = new CancellationTokenSource();
										_lastFilterInfoGenerationCTS = cts;
										var filterInfoModel = await FilterInfoModel.CreateAsync(
											filters,
											null,
											_controller.BaseDir,
											_controller.ProjectId,
											false,
											CustomFunctionService,
											cts.Token);
										// A cancelled build means StopLastFilterInfoGeneration was
										// called by a later completion, a cleared recipient or the
										// cancel button, so RetrievingData is left untouched here.
										if (filterInfoModel.IsInitializationCanceled)
										{
											skipUpdateRetrievingDataFlag = true;
											return;
										}

										// A control unloaded during the build does not take the
										// result.
										if (!IsLoaded)
										{
											skipUpdateRetrievingDataFlag = true;
											return;
										}

										FilterGroupInfo = filterInfoModel;
									}
									else
									{
										FilterGroupInfo = null;
										warningContainerConfigurationIssue.Visibility = Visibility.Visible;
									}
								}
								else
								{
									ExoNotification.Show("ServiceUploadConfiguration not found");
								}
							}
							else
							{
								ExoNotification.Show(ConfigBase.Translation.StringFormat("Dentalshare.ServiceUploadConfigurationRetrievalFailed", ExceptionHelper.GetExceptionMessageIncludingInnerExceptions(notifyTaskCompletion.Exception!)), true);
							}
						}
						catch (Exception ex)
						{
							_logger.Error("Error generating FilterInfoModel", ex);
							// The previous recipient's filters must not stay offered.
							FilterGroupInfo = null;
							ExoNotification.Show(ConfigBase.Translation.StringFormat("Dentalshare.ServiceUploadConfigurationRetrievalFailed", ex.GetExceptionMessageIncludingInnerExceptions()), true);
						}
						finally
						{
							// Skipped for cancelled or unloaded builds only; every other outcome,
							// including exceptions, clears the flag.
							if (!skipUpdateRetrievingDataFlag)
							{
								RetrievingData = false;
							}
						}
					}
				}
			}
		}

		/// <summary>
		/// The collection-view filter. It hides everyone while no service is requested, and hides
		/// users without a service list. Matching uses ordinal string.Equals: with Keyword "scan",
		/// a user offering "scan" is shown, but one offering only "Scan" is hidden.
		/// </summary>
		private bool ShowUser(object o)
		{
			if (RequestedService == null)
			{
				return false;
			}

			var user = o as TargetUser;
			if (user?.Services == null)
				return false;

			return user.Services.Any(s => s.TechnicalName.Equals(RequestedService.Keyword));
		}

		private ICollectionView? _usersCollectionView;

		#region INotifyPropertyChanged

		public event PropertyChangedEventHandler? PropertyChanged;

		/// <summary>
		/// CallerMemberName fills in the calling property's name when no name is passed.
		/// </summary>
		protected virtual void OnPropertyChanged([CallerMemberName] string? propertyName = null)
		{
			PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
		}

		#endregion

		private void bSignout_Click(object sender, RoutedEventArgs e)
		{
			_controller.Logout();
		}

		private void bOpenDentalShare_Click(object sender, RoutedEventArgs e)
		{
			_controller.OpenDentalShareWithCurrentGroup();
		}

		/// <summary>
		/// Reloads contacts and services by running the whole Activate sequence again.
		/// </summary>
		private void bReloadServices_Click(object sender, RoutedEventArgs e)
		{
			Activate();
		}

		/// <summary>
		/// The flag is set first, so bOk_Click skips ApplyFileSelection once its awaits return.
		/// </summary>
		private void bCancelPostprocessing_Click(object sender, RoutedEventArgs e)
		{
			_cancellationRequested = true;
			FilterGroupInfo?.CancelSelectedFilesRetrieval();
		}

		/// <summary>
		/// Clearing the property through its setter also unsubscribes from the closed helper.
		/// </summary>
		private void ActiveDataSelectionHelper_NotifySelectionClosed(object? sender, EventArgs e)
		{
			ActiveDataSelectionHelper = null;
		}

		/// <summary>
		/// The helper comes from the Tag of the clicked element. It becomes the active helper only
		/// when BlockWindowOnSelection is true, and its SelectFilesCommand runs either way.
		/// </summary>
		private void DataSelectionHelper_Clicked(object sender, RoutedEventArgs e)
		{
			var currentHelper = (e.Source as FrameworkElement)!.Tag as IFilterCustomFunctionDataSelectionHelper;

			if (currentHelper!.BlockWindowOnSelection)
				ActiveDataSelectionHelper = currentHelper;

			currentHelper.SelectFilesCommand.Execute(null);
		}

		/// <summary>
		/// Removing the handler before adding it keeps repeated Loaded events from attaching it
		/// twice.
		/// </summary>
		private void OnFileFilterSelectorControlLoaded(object sender, RoutedEventArgs e)
		{
			if (sender is FileFilterSelectorControl fileFilterSelectorControl)
			{
				if (fileFilterSelectorControl.FindName("treeView") is TreeView treeView)
				{
					treeView.RequestBringIntoView -= OnTvOnRequestBringIntoView;
					treeView.RequestBringIntoView += OnTvOnRequestBringIntoView;
				}
			}
		}

		/// <summary>
		/// Marking bring-into-view requests as handled stops the surrounding scroll viewer from
		/// jumping to tree items.
		/// </summary>
		private void OnTvOnRequestBringIntoView(object o, RequestBringIntoViewEventArgs args)
		{
			args.Handled = true;
		}

		private void OnFileFilterSelectorControlUnloaded(object sender, RoutedEventArgs e)
		{
			if (sender is FileFilterSelectorControl fileFilterSelectorControl)
			{
				if (fileFilterSelectorControl.FindName("treeView") is TreeView treeView)
				{
					treeView.RequestBringIntoView -= OnTvOnRequestBringIntoView;
				}
			}
		}

		/// <summary>
		/// A single shared instance, passed to FilterInfoModel.CreateAsync for every recipient.
		/// </summary>
		public static readonly DentalshareCustomFunctionService CustomFunctionService = new();

		/// <summary>
		/// Maps custom-function ids to display text and to handlers taken from
		/// DentalShareUpload.ImplantPlanningFileHelper; the handler methods return null when that
		/// helper is null.
		/// </summary>
		public class DentalshareCustomFunctionService : IFilterCustomFunctionService
		{
			/// <summary>
			/// Looks up "Dentalshare.FilterGroup.CustomFunction." plus the id; since the value
			/// starts as the id, the id is returned if TryTranslate leaves it unchanged.
			/// </summary>
			public string GetCustomFunctionIdTranslation(string customFunctionId)
			{
				string? translation = customFunctionId;

				ConfigBase.Translation.TryTranslate("Dentalshare.FilterGroup.CustomFunction." + customFunctionId, ref translation);

				return translation;
			}

			public IFilterCustomFunctionHandler? GetFilterCustomFunctionHandler(string customFunctionId, string basedir, string projectId)
			{
				var implantPlanningFileHelper = DentalShareUpload.ImplantPlanningFileHelper;
				return implantPlanningFileHelper?.Create(customFunctionId, basedir, projectId);
			}

			/// <summary>
			/// Same as the overload above, but also forwards an input file path to the helper.
			/// </summary>
			public IFilterCustomFunctionHandler? GetFilterCustomFunctionHandler(string customFunctionId, string basedir, string projectId, string inputFile)
			{
				var implantPlanningFileHelper = DentalShareUpload.ImplantPlanningFileHelper;
				return implantPlanningFileHelper?.Create(customFunctionId, basedir, projectId, inputFile);
			}

			public IFilterCustomFunctionHandlerHelper? GetFilterCustomFunctionHandlerHelper(string customFunctionId)
			{
				var implantPlanningFileHelper = DentalShareUpload.ImplantPlanningFileHelper;
				return implantPlanningFileHelper?.CreateHelper(customFunctionId);
			}
		}
	}
}
