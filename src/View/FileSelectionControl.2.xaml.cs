using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;
using System.Windows.Threading;
using System.Threading;
using Microsoft.Win32;
using System.Windows.Data;
using RenriNex.Model;
using DentalShareConnector;
using DentalGUIHelper;
using DentalConfig;
using DentalConfig.FileFilters;
using DentalShareServiceInterface;
using DentalDB.Config;
using DentalConfig.Utils;
using DentalConfig.Threading.Tasks;
using System.ComponentModel;

namespace RenriNex.View
{
    /// <summary>
    /// Interaction logic for FileSelectionControl.xaml
    /// </summary>
    public partial class FileSelectionControl : UserControl, INotifyPropertyChanged
    {
        private static readonly log4net.ILog _logger = log4net.LogManager.GetLogger(typeof(FileSelectionControl));

        #region Dependency Properties

        /// <summary>
        /// Defines the tile color for the user tiles (default: white)
        /// To be changed in resource dictionary "DentalShareUserTileColor"
        /// </summary>
        public static readonly DependencyProperty TileColorProperty = DependencyProperty.Register("TileColor", typeof(Brush), typeof(FileSelectionControl));
        public Brush TileColor
        {
            get { return (Brush)GetValue(TileColorProperty); }
            set { SetValue(TileColorProperty, value); }
        }



        /// <value>logged in username@logged in domain</value>
        public string LoggedInUsername
        {
            // Computed on each read, so bindings refresh only when
            // OnPropertyChanged("LoggedInUsername") is raised, as Activate does.
            get
            {
                return string.Format("{0}@{1}", DentalShareHelper.Instance.Username, DentalShareHelper.Instance.Domain);
            }
        }

        public static readonly DependencyProperty FilterGroupInfoProperty = DependencyProperty.Register("FilterGroupInfo", typeof(FilterInfoModel), typeof(FileSelectionControl));
        public FilterInfoModel FilterGroupInfo
        {
            get { return (FilterInfoModel)GetValue(FilterGroupInfoProperty); }
            set { SetValue(FilterGroupInfoProperty, value); }
        }
        private void vom_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            if (e.PropertyName.Equals("IsChecked"))
            {
            }
        }

        private IUploadInfoController _controller;

        private IEnumerable<TargetUser> _users;
        public IEnumerable<TargetUser> Users
        {
            get { return _users; }
            set
            {
                _users = value;
                OnPropertyChanged("Users");
            }
        }

        private ObservableCollection<ServiceInfo> _availableServices = new ObservableCollection<ServiceInfo>();
        public ObservableCollection<ServiceInfo> AvailableServices
        {
            get { return _availableServices; }
            private set { _availableServices = value; }
        }


        public static readonly DependencyProperty RequestedServiceProperty = DependencyProperty.Register("RequestedService", typeof(ServiceInfo), typeof(FileSelectionControl), new PropertyMetadata(new PropertyChangedCallback(OnRequestedServiceChanged)));
        public ServiceInfo RequestedService
        {
            get { return (ServiceInfo)GetValue(RequestedServiceProperty); }
            set { SetValue(RequestedServiceProperty, value); }
        }

        private TargetUser _recipient = null;
        /// <summary>
        /// Every assignment, including null, rechecks the warning and starts a new
        /// upload-configuration request.
        /// </summary>
        public TargetUser Recipient
        {
            get { return _recipient; }
            set
            {
                _recipient = value;
                OnPropertyChanged("Recipient");
                UpdateRecipientInfos(value);
            }
        }

        /// <summary>
        /// One shared instance is passed to every FilterInfoModel build.
        /// </summary>
        public static readonly DentalshareCustomFunctionService CustomFunctionService = new DentalshareCustomFunctionService();


        private bool _retrievingData = false;
        public bool RetrievingData
        {
            get { return _retrievingData; } 
            set
            {
                _retrievingData = value;
                OnPropertyChanged("RetrievingData");
            }
        }

        public bool IsFileProcessingInProgress { get; private set; } = false;

        private static void OnRequestedServiceChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            if (d is FileSelectionControl control)
            {
                control.UpdateRequestedServiceData();
            }
        }

        private IFilterCustomFunctionDataSelectionHelper _activeDataSelectionHelper = null;
        public IFilterCustomFunctionDataSelectionHelper ActiveDataSelectionHelper
        {
            get
            {
                return _activeDataSelectionHelper;
            }
            // The old helper is unsubscribed before the swap, so its close event cannot clear a
            // newer helper.
            set
            {
                if (_activeDataSelectionHelper != null)
                {
                    _activeDataSelectionHelper.NotifySelectionClosed -= ActiveDataSelectionHelper_NotifySelectionClosed;
                }
                _activeDataSelectionHelper = value;
                if (value != null)
                {
                    value.NotifySelectionClosed += ActiveDataSelectionHelper_NotifySelectionClosed;
                }
                OnPropertyChanged("ActiveDataSelectionHelper");
            }
        }
        #endregion

        private TargetUser _defaultUser = null;
        private ICollectionView _usersCollectionView = null;

        /// <summary>
        /// Requires Activate to have created _usersCollectionView. The filter refresh comes first
        /// so the list matches the new service, then warnings and filters are recomputed for the
        /// current recipient.
        /// </summary>
        private void UpdateRequestedServiceData()
        {
            _usersCollectionView.Refresh();
            UpdateRecipientInfos(this.Recipient);
        }

        /// <summary>
        /// Filter callback used for filtering users by service
        /// </summary>
        /// <param name="o"></param>
        /// <returns></returns>
        private bool ShowUser(object o)
        {
            if (RequestedService == null)
            {
                return false;
            }
            TargetUser user = o as TargetUser;
            if (user == null || user.Services == null)
            {
                return false;
            }
            return user.Services.Any(s => s.TechnicalName.Equals(RequestedService.Keyword));
        }


        private FileSelectionControl()
        {
            InitializeComponent();
            // Falls back to white when the resource dictionary has no DentalShareUserTileColor
            // brush.
            Brush tileColor = TryFindResource("DentalShareUserTileColor") as Brush;
            if (tileColor == null)
            {
                tileColor = new SolidColorBrush(Colors.White);
            }
            TileColor = tileColor;
            VisualTreeConfigurator.Walk(this);
            // The XAML bindings resolve against this control's own properties.
            DataContext = this;
        }

        public FileSelectionControl(IUploadInfoController controller, IEnumerable<FilterGroup> ffp)
            : this()
        {
            this._controller = controller;
        }

        /// <summary>
        /// The flag is reset before the await so that only a cancel during this run counts. The
        /// finally block hides the overlay whether retrieval succeeds, fails or is cancelled.
        /// </summary>
        private async void bOk_Click(object sender, RoutedEventArgs e)
        {
            _cancellationRequested = false;

            processingInfoContainer.Visibility = Visibility.Visible;

            IEnumerable<string> filesToUpload = null;
            try
            {
                IsFileProcessingInProgress = true;
                filesToUpload = await this.FilterGroupInfo.SelectedFilesAsync;
            }
            catch (Exception ex)
            {
                ExoMessageBox.Show(ConfigBase.Translation.StringFormat("Dentalshare.Upload.SelectedFilesRetrievalFailed", ex.Message), ConfigBase.Translation["Error"], MessageBoxButton.OK, MessageBoxImage.Error);
                return;
            }
            finally
            {
                processingInfoContainer.Visibility = Visibility.Collapsed;
                IsFileProcessingInProgress = false;
            }

            // Cancel was pressed while files were collected: the result is discarded and the
            // controller is not called.
            if (_cancellationRequested)
            {
                return;
            }

            // Reads the list's current selection. With nothing selected, no files are passed on.
            TargetUser recipient = lstTargetSelect.SelectedItem as TargetUser;
            if (recipient != null)
            {
                _controller.ApplyFileSelection(filesToUpload, recipient.UserName, RequestedService);
            }
        }

        /// <summary>
        /// Stops any running filter build, then hands an all-null selection to the controller.
        /// </summary>
        private void bCancel_Click(object sender, RoutedEventArgs e)
        {
            StopLastFilterInfoGeneration();
            _controller.ApplyFileSelection(null, null, null);
        }

        /// <summary>
        /// Async initialization of the control like searching for the dentalshare service and request the services
        /// </summary>
        public async void Activate()
        {
            OnPropertyChanged("LoggedInUsername"); //maybe user did a double-login - update username

            // initialize GUI
            errorContainer.Visibility = Visibility.Collapsed;
            tbError.ToolTip = null;
            lbServices.Visibility = Visibility.Collapsed;
            loadingContainer.Visibility = Visibility.Visible;

            TargetUser[] contacts = null;
            try
            {
                contacts = await DentalShareHelper.Instance.GetContactsAsync().ConfigureAwait(true);
            }
            catch (Exception ex)
            {
                // Only logged; the error UI is still updated.
                if (!this.IsLoaded)
                {
                    _logger.Debug("Activate finished before control was loaded!");
                }

                errorContainer.Visibility = Visibility.Visible;
                lbServices.Visibility = Visibility.Collapsed;
                loadingContainer.Visibility = Visibility.Collapsed;
                tbError.ToolTip = ExceptionHelper.GetExceptionMessageIncludingInnerExceptions(ex);
                return;
            }

            if (!this.IsLoaded)
            {
                _logger.Debug("Activate finished before control was loaded!");
            }

            loadingContainer.Visibility = Visibility.Collapsed;
            // Takes the control's own Visibility rather than forcing Visible.
            lbServices.Visibility = this.Visibility;

            if (contacts == null || contacts.Length == 0)
            {
                this.targetUserContainer.Visibility = Visibility.Collapsed;
                this.noUserWarningContainer.Visibility = Visibility.Visible;
                return;
            }
            else
            {
                this.targetUserContainer.Visibility = Visibility.Visible;
                this.noUserWarningContainer.Visibility = Visibility.Collapsed;
            }

            IEnumerable<ServiceInfo> serviceInfos = DentalShareHelper.Instance.GetAvailableServices(contacts);
            // The same collection is cleared and refilled rather than replaced, because the
            // AvailableServices setter raises no change notification and lbServices stays bound to
            // this instance.
            _availableServices.Clear();
            foreach (ServiceInfo serviceInfo in serviceInfos)
            {
                _availableServices.Add(serviceInfo);
            }


            // Filter user list by service
            this.Users = new List<TargetUser>(contacts);
            // The view must exist before RequestedService is set below, because the
            // RequestedService change callback refreshes _usersCollectionView and would hit null
            // otherwise.
            this._usersCollectionView = CollectionViewSource.GetDefaultView(this.Users);
            this._usersCollectionView.Filter = ShowUser;

            // only 1 service available, preselect it
            if (_availableServices.Count == 1)
            {
                RequestedService = _availableServices[0];
            }

            if (contacts.Length == 1)
            {
                this.lstTargetSelect.SelectedIndex = 0;
            }
            else if (!string.IsNullOrEmpty(_controller.UsernamePreselection))
            {
                // Matched by exact user name. With no match, _defaultUser is null and the
                // selection is cleared. The matched user is skipped by the work-settings warning.
                _defaultUser = contacts.FirstOrDefault(u => u.UserName == _controller.UsernamePreselection);
                this.lstTargetSelect.SelectedItem = _defaultUser;
            }
        }

        /// <summary>
        /// Shows the work-settings warning when the recipient's WorkParamsDB hash differs from the
        /// controller's WorkparamsHash. The preselected default user is never checked, and in that
        /// case, or without PropertyInfo, warningContainer keeps its previous state. Filters are
        /// rebuilt on every call.
        /// </summary>
        private void UpdateRecipientInfos(TargetUser newSelection)
        {
            bool showWarning = false;
            if (newSelection != null)
            { //null exists, when dialog is initalized
                if (_defaultUser == null || (_defaultUser != null && _defaultUser != newSelection))
                { // user changed
                    if (newSelection.PropertyInfo != null)
                    {
                        // The name must match "WorkParamsDB" exactly. A recipient without this
                        // property gets no warning.
                        var workparamsPropertyInfo = newSelection.PropertyInfo.FirstOrDefault(p => "WorkParamsDB".Equals(p.PropertyName));
                        if (workparamsPropertyInfo != null)
                        {
                            // The raw hash is checked case-insensitively against the configured
                            // not-set list, while the comparison with the controller uses the
                            // Base64 form.
                            bool workparamsStatusHashTreatedNotSet = ApplicationSettings.DentalshareWorkParamsHashesTreatedAsNotSet.Contains(workparamsPropertyInfo.Hash, StringComparer.InvariantCultureIgnoreCase);
                            if (!workparamsStatusHashTreatedNotSet)
                            { //when consolestatus unknown or exceptionstate => no decision possible
                                string base64Hash = workparamsPropertyInfo.GetBase64Hash();
                                // Any difference, including a null WorkparamsHash, counts as a
                                // mismatch.
                                bool sameHash = base64Hash == _controller.WorkparamsHash;
                                if (!sameHash)
                                {
                                    showWarning = true;
                                }
                            }
                        }

                        if (showWarning)
                        {
                            this.warningContainer.Visibility = Visibility.Visible;
                        }
                        else
                        {
                            this.warningContainer.Visibility = Visibility.Collapsed;
                        }
                    }
                }
            }
            if (newSelection == null)
            {
                this.warningContainer.Visibility = Visibility.Collapsed;
            }

            UpdateFilters(newSelection);

        }


        #region Filters
        /// <summary>
        /// A null user clears FilterGroupInfo without a request. Without a selected service, no
        /// request is started and FilterGroupInfo keeps its current value.
        /// </summary>
        private void UpdateFilters(TargetUser user)
        {
            if (user == null)
            {
                this.FilterGroupInfo = null;
                return;
            }

            this.warningContainerConfigurationIssue.Visibility = Visibility.Collapsed;

            if (RequestedService != null)
            {
                RetrievingData = true;

                // Replacing _current makes any earlier pending request stale, so its completion is
                // ignored.
                _current = NotifyTaskCompletion.Create(DentalShareHelper.Instance.GetServiceUploadConfigurationAsync(user.UserName));
                _current.PropertyChanged += notifyTaskCompletion_PropertyChanged;
            }
        }
        #endregion

        private INotifyTaskCompletion<ServiceUploadConfiguration> _current = null;
        private CancellationTokenSource _lastFilterInfoGenerationCTS = null;
        /// <summary>
        /// The field is read once into a local. A source already cancelled is left in place and not
        /// cancelled again.
        /// </summary>
        private void StopLastFilterInfoGeneration()
        {
            CancellationTokenSource cancellationTokenSource = _lastFilterInfoGenerationCTS;
            if (cancellationTokenSource != null && !cancellationTokenSource.IsCancellationRequested)
            {
                _lastFilterInfoGenerationCTS.Cancel();
                _lastFilterInfoGenerationCTS = null;
            }
        }

        /// <summary>
        /// Only the most recent upload-configuration request is handled. Results of earlier
        /// requests fail the _current check and are dropped, so a slow reply for a previous
        /// recipient cannot overwrite the filters.
        /// </summary>
        private async void notifyTaskCompletion_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            if (sender is INotifyTaskCompletion<ServiceUploadConfiguration> current && current == _current && e.PropertyName == "IsCompleted")
            {
                // Clearing _current and unsubscribing before the first await makes this run once
                // per request, even if the task raises more property changes.
                _current = null;
                current.PropertyChanged -= notifyTaskCompletion_PropertyChanged;

                // Cancels a FilterInfoModel build still running for an earlier recipient before a
                // new one starts.
                StopLastFilterInfoGeneration();
                bool skipUpdateRetrievingDataFlag = false;
                try
                {
                    if (current.IsSuccessfullyCompleted)
                    {
                        ServiceUploadConfiguration config = current.Result;
                        if (config != null)
                        {
                            //from set of filtergroups find group with keyword if exists
                            IEnumerable<FilterGroup> filterGroupList = config.GetFiltersForService(RequestedService.Keyword);
                            if (filterGroupList != null)
                            {
                                CancellationTokenSource cancellationTokenSource = new CancellationTokenSource();
                                // Stored so that the next completion or the Cancel button can stop
                                // this build.
                                _lastFilterInfoGenerationCTS = cancellationTokenSource;

                                // ConfigureAwait(true) keeps the continuation on the UI thread,
                                // which setting FilterGroupInfo and visibilities requires. The
                                // (string) cast picks the overload whose second parameter is a
                                // string.
                                FilterInfoModel newFilterInfo = await FilterInfoModel.CreateAsync(filterGroupList, (string)null, _controller.BaseDir, _controller.ProjectId, false, CustomFunctionService, cancellationTokenSource.Token).ConfigureAwait(true);
                                // A cancelled build leaves RetrievingData unchanged, so that
                                // whoever cancelled it decides the flag.
                                if (newFilterInfo.IsInitializationCanceled)
                                {
                                    skipUpdateRetrievingDataFlag = true;
                                }
                                else
                                {
                                 //auch hier Logout prüfen wichtig
                                 if (!IsLoaded)
                                 {
                                     skipUpdateRetrievingDataFlag = true;
                                 }
                                 else
                                 {
                                     this.FilterGroupInfo = newFilterInfo;
                                 }
                                }
                            }
                            else
                            {
                                // The service's keyword has no filter groups in the recipient's
                                // configuration. The selection is cleared and the configuration
                                // warning is shown.
                                this.FilterGroupInfo = null;
                                this.warningContainerConfigurationIssue.Visibility = Visibility.Visible;
                            }
                        }
                        else
                        {
                            ExoNotification.Show("ServiceUploadConfiguration not found");
                        }
                    }
                    else
                    {
                        ExoNotification.Show(ConfigBase.Translation.StringFormat("Dentalshare.ServiceUploadConfigurationRetrievalFailed", ExceptionHelper.GetExceptionMessageIncludingInnerExceptions(current.Exception)), true);
                    }
                }
                catch (Exception ex)
                {
                    _logger.Error("Error generating FilterInfoModel", ex);
                }
                finally
                { 
                 if (!skipUpdateRetrievingDataFlag)
                 {
                    this.RetrievingData = false;
                 }
                }
            }
        }

        #region Events


        private void bSignout_Click(object sender, RoutedEventArgs e)
        {
            _controller.Logout();
        }

        private void bOpenDentalShare_Click(object sender, RoutedEventArgs e)
        {
            _controller.OpenDentalShareWithCurrentGroup();
        }


        /// <summary>
        /// Property changed EventHanlder for DP
        /// </summary>
        public event PropertyChangedEventHandler PropertyChanged;

        protected virtual void OnPropertyChanged(string propertyName)
        {
            // The local copy keeps the handler from becoming null between the check and the call.
            PropertyChangedEventHandler handler = PropertyChanged;
            if (handler != null)
            {
                handler(this, new PropertyChangedEventArgs(propertyName));
            }
        }

        private void bReloadServices_Click(object sender, RoutedEventArgs e)
        {
            Activate();
        }

        #region Postprocessing

        private bool _cancellationRequested = false;

        /// <summary>
        /// The flag is set first so that bOk_Click drops the result even when the retrieval
        /// finishes without throwing.
        /// </summary>
        private void bCancelPostprocessing_Click(object sender, RoutedEventArgs e)
        {
            _cancellationRequested = true;

            //try to cancel even if this.FilterGroupInfo is hidden when GetFileInfoModelAsync is running
            this.FilterGroupInfo?.CancelSelectedFilesRetrieval();
        }
        #endregion



        private void ActiveDataSelectionHelper_NotifySelectionClosed(object sender, EventArgs e)
        {
            ActiveDataSelectionHelper = null;
        }

        /// <summary>
        /// Tag carries the helper. Only helpers with BlockWindowOnSelection become
        /// ActiveDataSelectionHelper; others start their selection untracked.
        /// </summary>
        private void DataSelectionHelper_Clicked(object sender, RoutedEventArgs e)
        {
            IFilterCustomFunctionDataSelectionHelper filterCustomFunctionDataSelectionHelper = (e.Source as FrameworkElement).Tag as IFilterCustomFunctionDataSelectionHelper;
            if (filterCustomFunctionDataSelectionHelper.BlockWindowOnSelection)
            {
                ActiveDataSelectionHelper = filterCustomFunctionDataSelectionHelper;
            }

            //Start the selection process
            filterCustomFunctionDataSelectionHelper.SelectFilesCommand.Execute(null);

        }

        #endregion
        /// <summary>
        /// All factory methods go to DentalShareUpload.ImplantPlanningFileHelper, read on each
        /// call, and return null when it is not set.
        /// </summary>
        public class DentalshareCustomFunctionService : IFilterCustomFunctionService
        {
            /// <summary>
            /// Returns the translation for the provided customFunctionId
            /// </summary>
            /// <param name="customFunctionId"></param>
            /// <returns></returns>
            public string GetCustomFunctionIdTranslation(string customFunctionId)
            {
                // Preset to the id, which is returned if TryTranslate leaves it unchanged.
                string tmpStr = customFunctionId;
                ConfigBase.Translation.TryTranslate("Dentalshare.FilterGroup.CustomFunction." + customFunctionId, ref tmpStr);
                return tmpStr;
            }

            /// <summary>
            /// Returns a custom IFilterCustomFunctionHandler for the customFunctionId, the provided Basedir and ProjectId
            /// </summary>
            /// <param name="customFunctionId"></param>
            /// <param name="basedir"></param>
            /// <param name="projectId"></param>
            /// <returns></returns>
            public IFilterCustomFunctionHandler GetFilterCustomFunctionHandler(string customFunctionId, string basedir, string projectId)
            {
                IFilterCustomFunctionHandlerFactory creator = DentalShareUpload.ImplantPlanningFileHelper;
                if (creator != null)
                {
                    return creator.Create(customFunctionId, basedir, projectId);
                }
                return null;
            }

            public IFilterCustomFunctionHandler GetFilterCustomFunctionHandler(string customFunctionId, string basedir, string projectId, string inputFile)
            {
                IFilterCustomFunctionHandlerFactory creator = DentalShareUpload.ImplantPlanningFileHelper;
                if (creator != null)
                {
                    return creator.Create(customFunctionId, basedir, projectId, inputFile);
                }
                return null;
            }

            public IFilterCustomFunctionHandlerHelper GetFilterCustomFunctionHandlerHelper(string customFunctionId)
            {
                IFilterCustomFunctionHandlerFactory creator = DentalShareUpload.ImplantPlanningFileHelper;
                if (creator != null)
                {
                    return creator.CreateHelper(customFunctionId);
                }
                return null;
            }
        }
    }
}
