/*
 * Wraps the DentalShare connector as a lazily created singleton that loads upload settings and the
 * group domain when built, and keeps credentials in a static credential provider shared by all its
 * properties. Login runs on a background worker whose completion sets IsLoggedIn, raises
 * LoginFinished and LoggedIn, closes any login window and replays queued actions on the UI
 * dispatcher. Messaging methods save a transfer metadata file into the project directory and pass
 * it, plus any attached files, to the connector's UploadFile. The job keys returned are written to
 * a sibling ".jobInfo" file. Remote queries run through Task.Run and need login data or IsLoggedIn
 * first, and connector exceptions are mapped to translated application exceptions.
 */
using Alphaleonis.Win32.Filesystem;
using RenriNex.Model;
using RenriNex.Utils;
using RenriNex.View;
using RenriNex.ViewModels;
using DentalConfig;
using DentalConfig.Utils;
using DentalDB;
using DentalDB.DataAccess.Model;
using DentalGUIHelper;
using DentalShareConnector;
using DentalShareServiceInterface;
using GalaSoft.MvvmLight.Messaging;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.ServiceModel;
using System.Threading.Tasks;
using System.Windows;
using File = Alphaleonis.Win32.Filesystem.File;
using Path = Alphaleonis.Win32.Filesystem.Path;

namespace RenriNex
{

    public class DentalShareHelper : IDisposable
    {
        /// <summary>
        /// Guards the lazy creation in the DentalShareConnector property so concurrent first
        /// callers end up sharing one DentalShareConn.
        /// </summary>
        object _connectorLockObject = new object();
        /// <summary>
        /// Serializes VerifyCredentials so concurrent callers send their Login requests to the
        /// connector one at a time instead of in parallel.
        /// </summary>
        readonly object _loginCheckLock = new object();

        /// <summary>
        /// Holds transfer metadata file paths, compared without regard to case; entries are removed
        /// only under _lockPendingInWorkOrProceeded by ReAllowPendingRequestForUpload.
        /// </summary>
        HashSet<string> _pendingInWorkOrProceeded = new HashSet<string>(StringComparer.InvariantCultureIgnoreCase);
        private object _lockPendingInWorkOrProceeded = new object();
        /// <summary>
        /// Callbacks queued by ShowLoginDialog; LoginCompleted posts them to the dispatcher after a
        /// successful login and then clears the list, both under _actionsToExecuteLock.
        /// </summary>
        readonly List<Action> _actionsToExecuteOnLoginSucceeded = new List<Action>();
        private object _actionsToExecuteLock = new object();

        private static readonly log4net.ILog _logger = log4net.LogManager.GetLogger(typeof(DentalShareHelper));


#pragma warning disable CA2211 // Non-constant fields should not be visible
        /// <summary>
        /// Splits a status info string into type, identifier and optional parameter, as in
        /// "T##ID##P".
        /// </summary>
        internal static readonly string StatusInfoSeparator = "##";
        /// <summary>
        /// Property name that GetServiceUploadConfiguration reads from the target user through
        /// GetProperty.
        /// </summary>
        public static readonly string ServiceUploadConfigurationKey = "ServiceUploadConfiguration";

        /// <summary>
        /// Static, so every instance shares it; the constructor replaces it each time an instance
        /// is built, and Username, Password, CanLogin and the login methods all read it.
        /// </summary>
        static WpfFTP.CredentialProvider _credentialProvider = null;
        static object _instanceLock = new object();
#pragma warning restore CA2211

        /// <summary>
        /// Set once by Instance through double-checked locking on _instanceLock; IsInstanceCreated
        /// only tests it for null.
        /// </summary>
        private static DentalShareHelper _instance;

        /// <summary>
        /// Converts german or english specific keywords of <see cref="StatusIndicator"/>s 
        /// to a translated <see cref="StatusIndicator"/> depending on the current language.
        /// </summary>
        /// <param name="statusInfo">Can be null or will be returned unchanged.</param>
        /// <returns></returns>
        public static string GetTranslationFromStatusInfo(string statusInfo)
        {
            // Null and empty strings are returned as they are, so callers can pass stored values
            // without checking them.
            if (String.IsNullOrEmpty(statusInfo))
                return statusInfo;

            // "T##ID" gives two parts and param falls back to "ID"; "T##ID##P" gives param "P"; a
            // string with no separator has one part and comes back unchanged. Parts after the
            // third are ignored.
            var statusInfoParts = statusInfo.Split(new[] { DentalShareHelper.StatusInfoSeparator }, StringSplitOptions.None);
            int count = statusInfoParts.Length;
            if (count < 2)
                return statusInfo;

            var type = statusInfoParts[0];
            var identifier = statusInfoParts[1];
            var param = identifier;
            if (count > 2)
            {
                param = statusInfoParts[2];
            }

            return StatusIndicator.GetDescription(type, identifier, param, true);
        }



        /// <summary>
        /// Stays null when no config file name was given or loading the file threw;
        /// UseFTPCredentials then reads false and the constructor skips loading the domain and
        /// credentials.
        /// </summary>
        DentalshareUploadSettings _settings;
        public DentalshareUploadSettings Settings => _settings;
        // Without a settings file the credentials are not shared with FTP.
        private bool UseFTPCredentials => _settings?.UseFTPCredentialsForDentalShare == true;


        /// <summary>
        /// Assigned only by InitDomain, so it stays null when settings could not be loaded, which
        /// makes IsLoginDataPresent false.
        /// </summary>
        string _domain;
        public string Domain { get { return _domain; } }

        WpfFTP.CredentialProvider CredentialProvider
        {
            get { return _credentialProvider; }
        }

        /// <summary>
        /// Convenience access for accessing Username from <see cref="CredentialProvider"/>.
        /// </summary>
        public string Username { get { return _credentialProvider.Username; } }
        public string UsernameWithDomain
        {
            get
            {
                // Returns null instead of calling BuildUsernameWithDomain, which would throw when
                // username or domain is blank.
                return IsLoginDataPresent ? BuildUsernameWithDomain(Username, Domain) : null;
            }
        }

        /// <summary>
        /// Joins username and domain with the separator from application settings, as in user +
        /// separator + group. A blank argument throws ArgumentException whose message is the
        /// parameter's name.
        /// </summary>
        public static string BuildUsernameWithDomain(string username, string domain)
        {
            if (String.IsNullOrWhiteSpace(username))
            {
                throw new ArgumentException(nameof(username));
            }
            if (String.IsNullOrWhiteSpace(domain))
            {
                throw new ArgumentException(nameof(domain));
            }

            return String.Format("{0}{1}{2}", username, DentalDB.Config.ApplicationSettings.DentalShareUserDomainSeparator, domain);
        }

        /// <summary>
        /// Convenience access for accessing Password from <see cref="CredentialProvider"/>.
        /// </summary>
        public string Password { get { return _credentialProvider.Password; } }

        /// <summary>
        /// Convenience access for accessing RememberCredentials from <see cref="CredentialProvider"/>.
        /// </summary>
        public bool RememberCredentials { get { return _credentialProvider.RememberCredentials; } }

        /// <summary>
        /// Flattens the services of every target user into ServiceInfo objects. A null array gives
        /// an empty list, a user whose Services is null adds nothing, and duplicates are removed by
        /// ServiceInfo's own equality.
        /// </summary>
        public IEnumerable<ServiceInfo> GetAvailableServices(TargetUser[] users)
        {
            if (users == null)
                return new List<ServiceInfo>();

            return users
                .SelectMany(u =>
                {
                    if (u.Services != null)
                    {
                        return u.Services?.Select(s => new ServiceInfo(s.TechnicalName, s.Description));
                    }
                    else
                    {
                        IEnumerable<ServiceInfo> serviceInfos = new List<ServiceInfo>();

                        return serviceInfos;
                    }

                })
                .Distinct();
        }

        /// <summary>
        /// Set by LoginCompleted and cleared by Logout; GetWorkParamsAsync and
        /// GetServiceUploadConfigurationAsync throw an authentication exception while it is false.
        /// </summary>
        public bool IsLoggedIn { get; set; }

        /// <summary>
        /// Returns true if all necessary login data is present.
        /// </summary>
        public bool IsLoginDataPresent
        {
            get
            {
                // Needs all three values; Domain comes from the settings, so a missing settings
                // file always leaves this false even with stored credentials.
                return !String.IsNullOrEmpty(this.Password) &&
                    !String.IsNullOrEmpty(this.Username) &&
                    !String.IsNullOrEmpty(this.Domain);
            }
        }

        /// <summary>
        /// Indicates if the Work Params can authomatically login or a user has to type in the password themselfes.
        /// Retrun true if the user is OK with the password by default and the password and username are both set.
        /// Retrun false if the user typed in the login data on first use or when he logged out explicitly.
        /// </summary>
        public bool CanLogin
        {
            get
            {
                // Unlike IsLoginDataPresent this ignores Domain and also requires that the user
                // chose to remember the credentials.
                return _credentialProvider.RememberCredentials
                        && !string.IsNullOrEmpty(_credentialProvider.Username) && !(string.IsNullOrEmpty(_credentialProvider.Password));
            }
        }

        /// <summary>
        /// Instance of the DentalShareHelper.
        /// </summary>
        public static DentalShareHelper Instance
        {
            get
            {
                // The unlocked null test lets later calls skip the lock; the second test inside
                // the lock stops two threads from both constructing an instance.
                if (_instance == null)
                {
                    lock (_instanceLock)
                    {
                        if (_instance == null)
                        {
                            // The config file and dongle id come from DentalShareUpload's static
                            // members when the singleton is first used.
                            _instance = new DentalShareHelper(DentalShareUpload.ConfigFile, DentalShareUpload.DID);
                        }
                    }
                }

                return _instance;
            }
        }

        public static bool IsInstanceCreated
        {
            get { return _instance != null; }
        }

        public DentalShareConn DentalShareConnector
        {
            get
            {
                // Double-checked creation like Instance, using the per-instance
                // _connectorLockObject.
                if (_dentalShareConnector == null)
                {
                    lock (_connectorLockObject)
                    {
                        if (_dentalShareConnector == null)
                        {
                            _logger.Debug(">>>> creating Connector instance");
                            _dentalShareConnector = new DentalShareConn();

                            // A dongle is selected on the new connector only when a non-empty id
                            // was passed to the constructor.
                            if (!string.IsNullOrEmpty(_did))
                            {
                                _dentalShareConnector.SelectDongle(_did);
                            }
                        }
                    }
                }

                return _dentalShareConnector;
            }
        }

        public event LoginFinishedHandler LoginFinished;

        public event ProjectStatusUpdatedHandler ProjectStatusUpdated;

        private DentalShareHelper(string configFileName, string did)
        {
            // In the WPF designer the constructor leaves all fields unset and never creates a
            // credential provider, so most members would fail there.
            if ((bool)DesignerProperties.IsInDesignModeProperty.GetMetadata(typeof(DependencyObject)).DefaultValue)
            {
                return;
            }

            _configFileName = configFileName;
            _did = did;
            // Must come before InitSettings and RetrieveCredentials, which use this provider; any
            // credentials kept by an earlier instance are dropped.
            _credentialProvider = WpfFTP.CredentialProvider.GetByStorageName(null);

            InitSettings();
            // The domain and stored credentials are loaded only when settings exist; the settings
            // flag decides whether the FTP credentials are reused.
            if (_settings != null)
            {
                InitDomain();

                _credentialProvider.RetrieveCredentials(_settings.UseFTPCredentialsForDentalShare);
            }
        }

        /// <summary>
        /// Builds a response metadata record for the conversation, saves it to the conversation
        /// directory, uploads it and then each attached file, and writes their job keys to a
        /// ".jobInfo" file. It records the outgoing entry and raises ProjectStatusUpdated. Returns
        /// false only when saving the metadata fails; upload results are logged but never checked.
        /// </summary>
        public bool SendMessage(Conversation conversation, string notes, IEnumerable<StatusIndicator> statusIndicators, IEnumerable<string> files2Upload)
        {
            var recipient = conversation.Recipient;
            // The sender comes from the singleton Instance, not from this object.
            var sender = Instance.UsernameWithDomain;

            var metadata = DentalshareTransferMetadata.CreateResponse(conversation.ProjectGuid, conversation.ThreadGuid, sender, recipient);

            _logger.DebugFormat("SendMessage: sender={0}, recipient={1}, projectguid={2}, projectid={3}; projectdir={4}", sender, recipient, conversation.ProjectGuid, conversation.ProjectId, conversation.Dir);
            // Replying to oneself while the conversation's original sender and recipient differ is
            // logged as a warning and breaks into an attached debugger; the send still goes on.
            if (String.Equals(sender, recipient, StringComparison.InvariantCultureIgnoreCase) &&
                !String.Equals(conversation.OriginalSender, conversation.OriginalRecipient, StringComparison.InvariantCultureIgnoreCase))
            {
                _logger.WarnFormat("RecipientSenderIssue: Sender={0}, Recipient={1}, original sender={2}, original recipient={3}", sender, recipient, conversation.OriginalSender, conversation.OriginalRecipient);
                if (System.Diagnostics.Debugger.IsAttached)
                    System.Diagnostics.Debugger.Break();
            }

            metadata.Notes = notes;
            // The List constructor throws on null, so callers must pass a sequence here even when
            // it is empty.
            metadata.StatusUpdate = new List<StatusIndicator>(statusIndicators);

            // files2Upload is enumerated several times below, so it should be a collection and not
            // a one-shot query.
            bool uploadFiles = (files2Upload != null && files2Upload.Any());
            if (uploadFiles)
            {
                foreach (string fileToUpload in files2Upload)
                {
                    // Each file is described in the metadata before anything is uploaded, so the
                    // recipient's file list matches the upload jobs that follow.
                    DSFileInfo dsFileInfo = DSFileInfo.Create(fileToUpload);

                    metadata.FileList.Add(dsFileInfo);
                }
            }

            if (files2Upload != null && files2Upload.Any())
            {
                // The user is told the files were queued before the metadata is saved, so the
                // notice also appears when the save then fails.
                ExoNotification.Show(ConfigBase.Translation.StringFormat("FilesHaveBeenQueuedForDentalshareUpload", files2Upload.Count()),
                                     ConfigBase.Translation["DentalDB.UI.Main.Treatment.DentalShareUpload"], MessageBoxImage.Information, true);
            }
            // Result holds the path of the written metadata file; it is both the first upload and
            // the base name of the job info file.
            var res = metadata.Save(conversation.Dir, conversation.ProjectId);
            if (!res.Success)
            {
                _logger.ErrorFormat("An error occurred why storing transfermetadata to file. Error: {0}", res.GetErrorMessage());
                return false;
            }

            var jobInfos = new Dictionary<string, JobInfo>();
            // The metadata file is uploaded first, then each attachment, each keyed by full path;
            // Dictionary.Add throws on a repeated path, so a file listed twice stops the method
            // after its uploads have started.
            var jobInfo = DentalShareConnector.UploadFile(Instance.Username, Instance.Domain, Instance.Password, recipient, res.Result, conversation.ProjectId);
            _logger.DebugFormat("uploading file {0};reason={1};status={2};jobKey={3}", res.Result, jobInfo.Reason, jobInfo.Status, jobInfo.JobKey);
            jobInfos.Add(res.Result, jobInfo);

            if (uploadFiles)
            {
                foreach (string fileToUpload in files2Upload)
                {
                    jobInfo = DentalShareConnector.UploadFile(Instance.Username, Instance.Domain, Instance.Password, recipient, fileToUpload, conversation.ProjectId);
                    _logger.DebugFormat("uploading file {0};reason={1};status={2};jobKey={3}", fileToUpload, jobInfo.Reason, jobInfo.Status, jobInfo.JobKey);
                    jobInfos.Add(fileToUpload, jobInfo);

                }
            }

            var infoInTransferMetadataDir = new TransferMetadataJobInfo();
            // A null project GUID is stored as Guid.Empty.
            infoInTransferMetadataDir.ProjectId = metadata.ProjectGUID.GetValueOrDefault();
            infoInTransferMetadataDir.ThreadId = metadata.ThreadGUID;

            // DS file is written into project dir. For path elements that start with
            // project dir, we truncate the start of the string (the project dir itself)
            // and check if the element points to the project dir now.
            foreach (var jobInfoEntry in jobInfos)
            {
                string currentJobFileFullPath = jobInfoEntry.Key;
                // current job file full path is like Path.Combine(conversation.Dir, jobInfo.FileName);
                string currentJobFileDirFullPath = Path.GetDirectoryName(currentJobFileFullPath);
                string currentJobFileNameOnly = Path.GetFileName(currentJobFileFullPath);

                // A file in a subfolder such as Dir\scans gets a directory relative to the project
                // directory; the check below turns a result equal to the project directory into
                // null, so files in the project root are stored with no directory.
                currentJobFileDirFullPath = ConfigBase.MakePathRelativeToOrReturnOriginal(currentJobFileDirFullPath, conversation.Dir);
                if (String.Equals(conversation.Dir, currentJobFileDirFullPath, StringComparison.InvariantCultureIgnoreCase))
                {
                    currentJobFileDirFullPath = null;
                }
                infoInTransferMetadataDir.AddFile(currentJobFileNameOnly, currentJobFileDirFullPath, jobInfoEntry.Value.JobKey);
            }


            // For "x.transfermetadata" this writes "x.transfermetadata.jobInfo" next to it.
            var jobInfoFile = res.Result + ".jobInfo";
            infoInTransferMetadataDir.Save(jobInfoFile);

            // The entry is added only after the uploads were handed to the connector and the job
            // info was written.
            conversation.AddConversationEntry(new ConversationEntry(metadata, ConversationEntryDirection.OutcomingMessage));

            if (statusIndicators != null && statusIndicators.Any())
            {
                // Only the last indicator is reported, taken as the project's current status.
                OnProjectStatusUpdated(conversation.ProjectGuid, statusIndicators.Last());
            }

            return true;
        }

        /// <summary>
        /// Sends a message containing a list of all possible workflow/processflow steps for the calling service to the owner of the project.
        /// </summary>
        /// <param name="projectDir"></param>
        /// <param name="projectId"></param>
        /// <param name="threadId"></param>
        /// <param name="projectGuid"></param>
        /// <param name="recipient"></param>
        /// <param name="requestedService"></param>
        /// <returns></returns>
        public bool SendConfirmationReceiptWithProcessSteps(string projectDir, string projectId, Guid threadId, Guid? projectGuid, string recipient, ServiceInfo requestedService)
        {
            if (requestedService == null)
                throw new ArgumentNullException("requestedService");

            List<Model.Status> transferMetaDataStatiForAction = null;
            try
            {
                // Any failure to look up the statuses for the requested keyword is logged and
                // returns false before anything is saved or sent.
                transferMetaDataStatiForAction = Model.StatusConfiguration.Default.GetStatiForAction(requestedService.Keyword);
            }
            catch (Exception exc)
            {
                _logger.ErrorFormat("Could not send confiramtion receipt for project {0}\\{1} with requested action {2}. Error {3}", projectDir, projectId, requestedService.Keyword, ExceptionHelper.GetExceptionMessageIncludingInnerExceptions(exc));
                return false;
            }




            string sender = Instance.UsernameWithDomain;


            var metadata = DentalshareTransferMetadata.CreateResponse(projectGuid, threadId, sender, recipient);
            // This receipt is sent without an email notification; it carries only the process
            // steps for the requested service.
            metadata.SendEmailNotification = false;
            metadata.ProcessSteps = new List<ProcessStep>();
            foreach (var tmstatusForAction in transferMetaDataStatiForAction)
            {
                metadata.ProcessSteps.Add(new ProcessStep(tmstatusForAction.Keyword, tmstatusForAction.Description));
            }

            var res = metadata.Save(projectDir, projectId);

            if (res.Success)
            {
                // The conversation is registered locally before the upload is queued, so it exists
                // even when the upload later fails.
                ConversationManager.Instance.AddOrCreateConversation(metadata, projectDir, projectId, false);

                _logger.DebugFormat("SendConfirmationReceiptWithProcessSteps:{0} - {1}", threadId, res.Result);

                // The returned task is not awaited, so upload errors are not seen here and the
                // result reflects only whether the save succeeded.
                this.EnqueueTransfermetaDataForUploadAsync(recipient, projectId, res.Result); // recipient==sender
            }
            return res.Success;
        }

        /// <summary>
        /// Lists one descriptor per target user returned by the connector, using the provider's
        /// credentials with no login check of its own.
        /// </summary>
        public List<WorkParamsDescriptor> GetWorkParamList()
        {
            var list = new List<WorkParamsDescriptor>();

            var username = _credentialProvider.Username;
            var password = _credentialProvider.Password;

            var users = DentalShareConnector.ListTargetUsers(username, Domain, password);
            var targetUserAsWorkparamsDescriptors = users.Select(u => new WorkParamsDescriptor(u));

            list.AddRange(targetUserAsWorkparamsDescriptors);

            return list;
        }

        public void Login()
        {
            // Logs in again with the provider's stored credentials, which also saves or clears
            // them again according to RememberCredentials.
            Login(CredentialProvider.Username, CredentialProvider.Password, CredentialProvider.RememberCredentials);
        }

        public void Login(string username, string password, bool remember)
        {
            // The values go into the shared provider first because DoLogin reads them from there
            // on the worker thread.
            CredentialProvider.Password = password;
            CredentialProvider.Username = username;
            CredentialProvider.RememberCredentials = remember;

            // Remembered credentials are saved; otherwise they are cleared, and the username is
            // kept only when the application setting asks for it.
            if (remember)
            {
                CredentialProvider.SaveCredentials(UseFTPCredentials);
            }
            else
            {
                bool keepUsername = ConfigBase.ApplicationSettings.DentalShareKeepUsernameOnSignout;
                if (keepUsername)
                    CredentialProvider.SaveUsername(UseFTPCredentials);

                CredentialProvider.ClearCredentials(UseFTPCredentials, keepUsername);
            }

            // While a login is running, the new credentials are stored but no second worker
            // starts; the running worker's result decides the login state.
            if (_worker != null && _worker.IsBusy)
                return;

            // DoLogin runs on a pool thread and any exception it throws becomes e.Error in
            // LoginCompleted.
            _worker = new BackgroundWorker();
            _worker.WorkerSupportsCancellation = true;
            _worker.DoWork += DoLogin;
            _worker.RunWorkerCompleted += LoginCompleted;
            _worker.RunWorkerAsync();
        }

        /// <summary>
        /// Used internally for event management on closing of the login window.
        /// </summary>
        Window _loginWindow;

        private void LoginCompleted(object sender, RunWorkerCompletedEventArgs e)
        {
            _worker = null;

            // Success means only that DoLogin finished without throwing; it throws both for a
            // rejected login and for connector errors.
            var success = e.Error == null;
            IsLoggedIn = success;

            if (LoginFinished != null)
            {
                // LoginFinished is raised on the UI dispatcher, directly when already there,
                // otherwise through a blocking Invoke.
                if (System.Windows.Application.Current.Dispatcher.CheckAccess())
                {

                    LoginFinished(e.Error);
                }
                else
                {
                    System.Windows.Application.Current.Dispatcher.Invoke(LoginFinished, e.Error);
                }
            }

            if (success)
            {
                LoggedIn?.Invoke();

                // Takes the same lock as ShowLoginDialog so a window or action added at the same
                // moment is not lost. After a failed login the queued actions remain and run on
                // the next success.
                lock (_actionsToExecuteLock)
                {
                    if (_loginWindow != null)
                    {
                        // Closing the window also raises Closed, which runs OnLoginWindowClosed.
                        _loginWindow.Close();
                    }

                    _loginWindow = null;



                    foreach (Action action in _actionsToExecuteOnLoginSucceeded)
                    {
                        // BeginInvoke only queues each action, so they run later on the UI thread,
                        // after this method has released the lock.
                        System.Windows.Application.Current.Dispatcher.BeginInvoke(action);
                    }

                    _actionsToExecuteOnLoginSucceeded.Clear();
                }

            }

        }

        public void Logout()
        {
            // Remembered before the flag is cleared so LoggedOut is raised only when a session
            // actually ended.
            bool wasLoggedIn = this.IsLoggedIn;

            this.IsLoggedIn = false;

            bool keepUsername = DentalConfig.ConfigBase.ApplicationSettings.DentalShareKeepUsernameOnSignout;
            _credentialProvider.ClearCredentials(UseFTPCredentials, keepUsername);
            // Reloads the remaining stored values so a username kept on sign-out shows up in the
            // provider again.
            _credentialProvider.RetrieveCredentials(UseFTPCredentials);

            if (wasLoggedIn)
            {
                OnLoggedOut();
            }
        }

        public event Action LoggedIn;
        public event Action LoggedOut;

        protected void OnLoggedOut()
        {
            LoggedOut?.Invoke();
        }

        /// <summary>
        /// Subscribers receive the indicator's id as a string, not the indicator object.
        /// </summary>
        protected void OnProjectStatusUpdated(Guid projectGuid, StatusIndicator sv)
        {
            ProjectStatusUpdated?.Invoke(projectGuid, sv.GetIdAsString());
        }

        public void FindoutMore()
        {
            // Opens a fixed product information page in the default handler.
            OpenURL("http://www.vendor.example/dentalshare");
        }

        public void ForgotPassword()
        {
            // Opens a fixed password reset page.
            OpenURL("https://secure.vendor.example/dentalshare/reset-password");
        }

        public void OpenDentalShareWithCurrentGroup()
        {
            // The current group's page is reached by appending Domain, which may be null when no
            // settings were loaded.
            OpenURL("https://secure.vendor.example/dentalshare/" + this.Domain);
        }

        public void OpenDentalShareTroubleshooting()
        {
            // The help address is built from the configured prefix, a translated page key and the
            // configured postfix.
            OpenURL(Config.ApplicationSettings.OnlineHelpURLPrefix + ConfigBase.Translation["DentalshareTroubleshooting"] + Config.ApplicationSettings.OnlineHelpURLPostfix);
        }

        /// <summary>
        /// Null or empty addresses are ignored. A Win32Exception is shown to the user only for one
        /// specific error code and otherwise ignored without a message; any other exception is
        /// shown.
        /// </summary>
        public static void OpenURL(string url)
        {
            if (!String.IsNullOrEmpty(url))
            {
                try
                {
                    ProcessFactory.Start(url);
                }
                catch (System.ComponentModel.Win32Exception exc)
                {
                    if (exc.ErrorCode == -2147467259)
                    {
                        ExoMessageBox.Show(exc.Message);
                    }
                }
                catch (Exception e)
                {
                    ExoMessageBox.Show(e.Message);
                }
            }
        }

        /// <summary>
        /// Maps signup result codes 1 to 12 to translation keys; GetTextFromError reads it.
        /// </summary>
        static Dictionary<int, string> _signupErrorCodeToMessage = new Dictionary<int, string>() {
            {1, "Dentalshare.ConnectionError"},
            {2, "Dentalshare.UnknownGroup"},
            {3, "Dentalshare.SignupForGroupProhibited"},
            {4, "Dentalshare.LoginInUse"},
            {5, "Dentalshare.Password2Weak"},
            {6, "Dentalshare.IllegalMiscData"},
            {7, "Dentalshare.MiscProblems"},
            {8, "Dentalshare.InvalidDongleId"},
            {9, "Dentalshare.GroupDongleMismatch"},
            {10, "Dentalshare.InvalidDongleMaintenanceContract"},
            {11, "Dentalshare.InvalidUsername"},
            {12, "Dentalshare.InvalidEmail"},
        };

        /// <summary>
        /// Registers a new user in the current domain with the dongle's extended serial, and
        /// returns without doing anything when no serial is configured.
        /// </summary>
        public void SignIn(RegistrationInfo regInfo)
        {
            string dongleSerial = Config.ApplicationSettings.DongleExtendedSerial;

            if (String.IsNullOrEmpty(dongleSerial))
                return;

            SignupInformation signupInfo = new SignupInformation(this.Domain, regInfo.Username, regInfo.Password, regInfo.Name,
                                                                    dongleSerial, regInfo.Homepage, null, regInfo.Email, regInfo.Description);
            int code = -1;
            // Zero means success; any other code is turned into a translated DentalShareException
            // that is formatted with the domain and the code.
            code = DentalShareConnector.SignupNewUser(signupInfo);

            if (code != 0)
            {
                throw new DentalShareException(ConfigBase.Translation.StringFormat(GetTextFromError(code) ?? "Dentalshare.UnknownCode", this.Domain, code));
            }
        }

        /// <summary>
        /// Code 4 gives "Dentalshare.LoginInUse", 13 gives the unknown-code key, and 0 or a
        /// negative code gives null, so SignIn falls back to the unknown-code key for negative
        /// codes.
        /// </summary>
        private string GetTextFromError(int code)
        {
            string msg = null;
            if (code > 0)
            {
                if (_signupErrorCodeToMessage.ContainsKey(code))
                {
                    msg = _signupErrorCodeToMessage[code];
                }
                else
                {
                    msg = "Dentalshare.UnknownCode";
                }
            }

            return msg;
        }

        public bool IsWorkParamChanged(string username, string hash)
        {
            if (username == null)
                throw new ArgumentNullException(nameof(username));
            if (hash == null)
                throw new ArgumentNullException(nameof(hash));

            WorkParamsInfoDentalShare wp = null;
            try
            {
                // Blocks until the task finishes. A not-logged-in exception, thrown before any
                // task exists, and an AggregateException from Result are both wrapped in one
                // Exception.
                wp = (GetWorkParamsAsync(username, null)).Result;
            }
            catch (Exception exc)
            {
                throw new Exception("GetUserProperty", exc);
            }
            // The hash is compared without regard to case, so only a different value counts as a
            // change.
            return !string.Equals(hash, wp.Hash, StringComparison.InvariantCultureIgnoreCase);
        }

        public Task<WorkParamsInfoDentalShare> GetWorkParamsAsync(string username, string displayName)
        {
            if (username == null)
                throw new ArgumentNullException(nameof(username));

            // The checks run on the caller's thread, so these exceptions are thrown directly
            // instead of through the returned task.
            if (!IsLoggedIn)
                throw new DBDentalShareAuthentificationException();

            return Task.Run(() => { return GetWorkParams(username, displayName); });
        }

        public Task<ServiceUploadConfiguration> GetServiceUploadConfigurationAsync(string targetUser)
        {
            if (targetUser == null)
                throw new ArgumentNullException(nameof(targetUser));

            if (!IsLoggedIn)
                throw new DBDentalShareAuthentificationException();

            return Task.Run(() => { return GetServiceUploadConfiguration(targetUser); });
        }

        /// <summary>
        /// Gets all contacts for the user, depending on the user groups.
        /// </summary>
        /// <returns>The list of contacts.</returns>
        /// <exception cref="RenriNexException">of the login data is not present. Or when the logindata is not valid. Or when anything else goes wrong.</exception>
        public Task<TargetUser[]> GetContactsAsync()
        {
            // Unlike the other async getters this does not check IsLoggedIn; GetContacts checks
            // the login data and verifies it against the server on each call.
            return Task.Run(() => { return GetContacts(); });
        }

        /// <summary>
        /// Brings the user groups and their users from the DS.
        /// </summary>
        /// <returns>The list of contacts.</returns>
        /// <exception cref="RenriNexException">of the login data is not present. Or when the logindata is not valid. Or when anything else goes wrong.</exception>
        private TargetUser[] GetContacts()
        {
            if (!IsLoginDataPresent)
            {
                throw new DBDentalShareAuthentificationException();
            }

            // Blocks this pool thread until VerifyCredentials, itself run on another pool thread,
            // completes.
            if (!VerifyCredentials().GetAwaiter().GetResult())
            {
                throw new DBDentalShareAuthentificationException();
            }

            try
            {
                return DentalShareConnector.ListTargetUsers(Username, _domain, Password);
            }
            catch (Exception exc)
            {
                // Connector errors are replaced with translated application exceptions before
                // being thrown again.
                exc = ConvertException(exc);
                throw exc;
            }
        }

        /// <summary>
        /// Resolves to true only when the connector accepts the login; missing login data and any
        /// exception both give false, so a network error looks the same as wrong credentials.
        /// </summary>
        public Task<bool> VerifyCredentials()
        {
            return Task.Run(() =>
                {
                    // store the login data in variables, 
                    // to prevent that they will be changed in another thread while executing
                    string username = this.Username;
                    string password = this.Password;
                    string domain = this._domain;

                    if (!IsLoginDataPresent)
                    {
                        return false;
                    }

                    try
                    {
                        _logger.Debug("VerifyCredentials:beforeLock");
                        lock (_loginCheckLock) // Prevent multiple connector request from blocking the connector
                        {
                            _logger.Debug("VerifyCredentials");
                            var result = DentalShareConnector.Login(username, domain, password);

                            _logger.Debug("VerifyCredentials:" + result.ToString());
                            return result;
                        }
                    }
                    catch
                    {
                        return false;
                    }
                });
        }

        /// <summary>
        /// Reads the "WorkParamsDB" property of the given user. A missing property and invalid
        /// content both become an InvalidDataException with a translated message, while a signature
        /// mismatch is rethrown unchanged.
        /// </summary>
        private WorkParamsInfoDentalShare GetWorkParams(string username, string displayName)
        {
            Property userproperty = null;
            try
            {
                userproperty = GetProperty(username, "WorkParamsDB");
            }
            catch (Exception exc)
            {
                throw new InvalidOperationException("GetUserProperty", exc);
            }
            if (userproperty == null)
            {
                throw new InvalidDataException(ConfigBase.Translation["dentalshare.WorkParamsDataDownloadError"]);
            }
            try
            {
                return new WorkParamsInfoDentalShare(username, displayName, userproperty.GetBase64Hash(), userproperty.Content, userproperty.LastChanged);
            }
            catch (WorkParamsSignatureMismatchException)
            {
                throw;
            }
            catch (InvalidDataException exc)
            {
                throw new InvalidDataException(ConfigBase.Translation["dentalshare.WorkParamsDataDownloadError"], exc);
            }

        }

        public ServiceUploadConfiguration GetServiceUploadConfiguration(string targetUser)
        {
            Property serviceUploadConfiguration = null;
            try
            {
                serviceUploadConfiguration = GetProperty(targetUser, ServiceUploadConfigurationKey);
            }
            catch (Exception exc)
            {
                throw new InvalidOperationException("GetUserProperty", exc);
            }
            // A target user without this property gives null instead of an exception.
            if (serviceUploadConfiguration != null)
            {
                return ServiceUploadConfiguration.Create(serviceUploadConfiguration.Content);
            }
            else
            {
                return null;
            }
        }

        /// <summary>
        /// Authenticates with the current user's credentials and domain and reads the named
        /// property of targetUser, which may be another user.
        /// </summary>
        private Property GetProperty(string targetUser, string propertyName)
        {
            if (targetUser == null)
                throw new ArgumentNullException("targetUser");

            if (propertyName == null)
                throw new ArgumentNullException("propertyName");

            return DentalShareConnector.GetUserProperty(_credentialProvider.Username, this._domain, _credentialProvider.Password, targetUser, propertyName);
        }

        /// <summary>
        /// Stellt sicher, dass ein einzelnes TransferMetadata file nur einmal hochgeladen wird das DSC ist mehr retry freudig als man will.
        /// sobald das transfermetadata zuverlaesig hochgeladen wurde, behutstehthier der Eintrag, bis die app neu gestartet wird.
        /// </summary>
        /// <param name="pendingTransferMetadataFile"></param>
        private void ReAllowPendingRequestForUpload(string pendingTransferMetadataFile)
        {
            // Remove returns false when the path was not in the set; the result is only logged.
            lock (_lockPendingInWorkOrProceeded)
            {
                bool reAllow = _pendingInWorkOrProceeded.Remove(pendingTransferMetadataFile);
                _logger.InfoFormat("removing pending request {0} from proceeded list, {1}", pendingTransferMetadataFile, reAllow);
            }
        }

        /// <summary>
        /// Replaces the literal placeholder "from()" with "from(user&lt;separator&gt;domain)" for
        /// the singleton's user. It throws when username or domain is blank, since
        /// BuildUsernameWithDomain rejects them.
        /// </summary>
        private static string InsertSenderInFilename(string filename)
        {
            return filename.Replace("from()",
                String.Format("from({0})",
                    BuildUsernameWithDomain(DentalShareHelper.Instance.Username, DentalShareHelper.Instance.Domain)));
        }

        private void DoLogin(object sender, DoWorkEventArgs e)
        {
            string username = _credentialProvider.Username;
            // A missing password is sent as an empty string rather than null.
            string password = _credentialProvider.Password ?? "";

            bool res = false;

            try
            {
                res = DentalShareConnector.Login(username, _domain, password);
            }
            catch (System.ApplicationException exc)
            {
                throw new RenriNexException("DentalShare installation error: " + exc.Message + Environment.NewLine + ExceptionHelper.GetExceptionMessageIncludingInnerExceptions(exc));
            }
            catch (Exception exc)
            {
                exc = ConvertException(exc);
                throw exc;
            }

            // A rejected login throws so that LoginCompleted sees an error and leaves IsLoggedIn
            // false; the message names the group.
            if (!res)
            {
                throw new DBDentalShareAuthentificationException(ConfigBase.Translation["DentalshareLoginFailed"] + " " + _domain + "\n\n" + ConfigBase.Translation["DentalshareGroupExplanation"]);
            }
        }

        /// <summary>
        /// The order of the tests decides the type: authentication, service not started, an
        /// EndpointNotFoundException anywhere in the inner chain, unreachable server, then a
        /// generic error. So an unreachable-server exception that wraps an endpoint error is
        /// reported as a security configuration problem.
        /// </summary>
        private Exception ConvertException(Exception exc)
        {
            if (exc == null)
                return null;

            Exception convertedExc = exc;
            if (exc is AuthenticationException)
            {
                convertedExc = new DBDentalShareAuthentificationException(ConfigBase.Translation["DentalshareLoginFailed"] + " " + _domain);
            }
            else if (exc is ServiceNotStartedException)
            {
                convertedExc = new RenriNexException(ConfigBase.Translation["DentalShareServiceNotStarted"], exc);
            }
            else if (MayBeASecurityConfigurationProblem(exc))
            {
                convertedExc = new DBDentalShareWindowsSecurityConfigurationException();
            }
            else if (exc is ServerUnreachableException)
            {
                convertedExc = new RenriNexException(ConfigBase.Translation["DentalShareLoginFailedCheckInternetConnection"], exc);
            }
            else
            {
                convertedExc = new RenriNexException(ConfigBase.Translation["DentalShareLoginGenericError"], exc);
            }

            return convertedExc;
        }

        private void InitDomain()
        {
            string configuredDomain = null;
            // A domain in the settings wins; otherwise the application's default user domain is
            // used.
            if (String.IsNullOrEmpty(_settings.Domain))
            {
                configuredDomain = Config.ApplicationSettings.DefaultUserDomain;
            }
            else
            {
                configuredDomain = _settings.Domain;
            }

            // The domain is stored even when empty, and the user is only warned; login will then
            // be refused by IsLoginDataPresent.
            _domain = configuredDomain;
            if (String.IsNullOrEmpty(configuredDomain))
            {
                MessageBox.Show(ConfigBase.Translation["DentalShareUpload.NoGroupSpecified"]);
            }
        }

        private void InitSettings()
        {
            // Without a config file name _settings stays null.
            if (_configFileName == null)
            {
                return;
            }

            DentalshareUploadSettings settings = null;
            try
            {
                settings = DentalshareUploadSettings.LoadFromFile(_configFileName);
            }
            catch (Exception exc)
            {
                settings = null;

                // Getting the name and folder for the error message is guarded separately, so a
                // malformed path still gives a message showing "unknown".
                string configFileNameOnly = "unknown";
                try
                {
                    configFileNameOnly = System.IO.Path.GetFileName(_configFileName);
                }
                catch { }
                string configFileDir = "unknown";
                try
                {
                    configFileDir = System.IO.Path.GetDirectoryName(_configFileName);
                }
                catch { }

                MessageBox.Show(String.Format(ConfigBase.Translation["DentalShareUpload.ErrorLoadingConfigFile"], configFileNameOnly, configFileDir, exc.Message));
            }

            _settings = settings;
        }

        /// <summary>
        /// Walks the inner exception chain looking for an EndpointNotFoundException; the type must
        /// match exactly, so subclasses do not count.
        /// </summary>
        private static bool MayBeASecurityConfigurationProblem(Exception ex)
        {
            var endpointNotFoundExceptionType = typeof(EndpointNotFoundException);
            while (ex != null)
            {
                if (ex.GetType() == endpointNotFoundExceptionType)
                    return true;

                ex = ex.InnerException;
            }

            return false;
        }


        #region IDisposable Members

        bool disposed = false;
        private readonly string _configFileName;
        private readonly string _did;
        private DentalShareConn _dentalShareConnector;
        private BackgroundWorker _worker;

        /// <summary>
        /// Disposes the connector only if it was ever created; the disposed flag makes repeated
        /// calls do nothing.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            if (!disposed)
            {
                if (disposing)
                {
                    if (_dentalShareConnector != null)
                        _dentalShareConnector.Dispose();

                }
                disposed = true;
            }
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }
        #endregion


        /// <summary>
        /// Deletes with up to five tries and 200 ms between them by default, and returns false
        /// instead of throwing when all tries fail.
        /// </summary>
        private static bool TryDeleteFile(string filename, int maxTries = 5, int sleepMsBeforeRetry = 200)
        {
            return ExecuteActionUntilCompleteOrTriesExceeded(
                () => File.Delete(filename),
                String.Format("DeleteFileRepeatedly:src='{0}'", filename),
                maxTries,
                sleepMsBeforeRetry);
        }

        /// <summary>
        /// Copies over an existing target, retrying like TryDeleteFile.
        /// </summary>
        private static bool TryCopyFile(string srcFilename, string destFilename, int maxTries = 5, int sleepMsBeforeRetry = 200)
        {
            return ExecuteActionUntilCompleteOrTriesExceeded(
               () => File.Copy(srcFilename, destFilename, true),
               String.Format("CopyFileRepeatedly:src='{0}';target='{1}'", srcFilename, destFilename),
               maxTries,
               sleepMsBeforeRetry);
        }

        private static bool TryMoveFile(string srcFilename, string destFilename, int maxTries = 5, int sleepMsBeforeRetry = 200)
        {
            // Replaces an existing target and allows a copy-and-delete move, which lets the move
            // cross volumes.
            return ExecuteActionUntilCompleteOrTriesExceeded(
               () => File.Move(srcFilename, destFilename, MoveOptions.ReplaceExisting | MoveOptions.CopyAllowed),
               String.Format("MoveFileRepeatedly:src='{0}';target='{1}'", srcFilename, destFilename),
               maxTries,
               sleepMsBeforeRetry);
        }

        /// <summary>
        /// Failures are logged with the helper's error message and reported only through the return
        /// value.
        /// </summary>
        private static bool ExecuteActionUntilCompleteOrTriesExceeded(Action action, string id, int maxTries = 5, int sleepMsBeforeRetry = 200)
        {
            var result = DelegateHelper.ExecuteActionUntilCompleteOrTriesExceeded(
                action,
                id,
                maxTries,
                sleepMsBeforeRetry);

            if (!result.Success)
            {
                _logger.Error(result.GetErrorMessage());
            }

            return result.Success;
        }

        /// <summary>
        /// Opens the whole login process as a dialog for the whole application.
        /// </summary>
        public void ShowLoginDialog()
        {
            // Opens a blocking login dialog with no action to run after a successful login.
            ShowLoginDialog(null);
        }

        /// <summary>
        /// toExecuteOnLoginSucceeded param can be used to execute an action when the
        /// login process was completed successfully.
        /// if toExecuteOnLoginSucceeded is not null, and the login process did not
        /// succeed yet, treanfoermetadata file processing does NOT get continued! 
        /// So be sure that toExecuteOnLoginSucceeded execution signals further handling of
        /// the necessary files.
        /// </summary>
        /// <param name="toExecuteOnLoginSucceeded"></param>
        public void ShowLoginDialog(Action toExecuteOnLoginSucceeded, string hint = null, bool useNonblockingMode = false)
        {
            // Stays null unless this call creates the window, so only the caller that creates it
            // shows it.
            Window wnd = null;

            lock (_actionsToExecuteLock)
            {
                // store parameter in queue
                if (toExecuteOnLoginSucceeded != null)
                {
                    // The action is queued even when a login window is already open, and
                    // LoginCompleted runs it after the next successful login.
                    _actionsToExecuteOnLoginSucceeded.Add(toExecuteOnLoginSucceeded);
                }

                // Only one login window exists at a time; later callers just add their action and
                // return at once.
                if (_loginWindow == null)
                {
                    wnd = new Window();
                    _loginWindow = wnd;
                    var credentialsControl = new CredentialsControl();
                    var vm = new LoginViewModel();
                    vm.Hint = hint;
                    vm.HideCreateAccount = true;
                    credentialsControl.DataContext = vm;
                    wnd.Content = credentialsControl;

                    // This is a tooolwindow
                    ToolWindowBehavior.SetIsAttached(wnd, true);

                    credentialsControl.Width = 320;
                    credentialsControl.MinHeight = 300;
                    credentialsControl.Margin = new Thickness(5, 5, 5, 0);

                    wnd.SizeToContent = SizeToContent.WidthAndHeight;
                    wnd.Owner = Application.Current.MainWindow;
                    wnd.WindowStartupLocation = WindowStartupLocation.CenterOwner;
                    wnd.Title = ConfigBase.Translation["Dentalshare.PleaseLoginToContinue.Title"];

                    // Clearing _loginWindow on close lets a later call open a new login window.
                    wnd.Closed += OnLoginWindowClosed;

                    if (DentalDB.Config.ApplicationSettings.AutoStyleTextBlock)
                    {
                        wnd.SetResourceReference(System.Windows.Controls.Control.ForegroundProperty, "BlackBrush");
                    }

                }
            }

            // The window is shown outside the lock, so the lock is not held while ShowDialog
            // blocks and LoginCompleted can still take it to close the window.
            if (wnd != null)
            {
                // In non-blocking mode the window stays on top and Show returns at once; otherwise
                // ShowDialog blocks until the window closes.
                if (useNonblockingMode)
                {
                    wnd.Topmost = true;
                    wnd.Show();
                }
                else
                {
                    wnd.ShowDialog();
                }
            }
        }

        /// <summary>
        /// Runs both when the user closes the window and when LoginCompleted closes it after a
        /// successful login.
        /// </summary>
        private void OnLoginWindowClosed(object sender, EventArgs e)
        {
            _loginWindow = null;
        }

        /// <summary>
        /// Arguments are checked on the caller's thread. The extension test is case-sensitive, so
        /// "a.transfermetadata" passes but "a.TransferMetadata" throws.
        /// </summary>
        public Task EnqueueTransfermetaDataForUploadAsync(string recipient, string projectId, string transfermetadataFileName)
        {
            if (transfermetadataFileName == null)
                throw new ArgumentNullException("transfermetadataFileName");
            if (!".transfermetadata".Equals(Path.GetExtension(transfermetadataFileName)))
                throw new ArgumentException("transfermetadataFileName:" + transfermetadataFileName);

            return Task.Run(() => EnqueueTransfermetaDataForUpload(recipient, projectId, transfermetadataFileName));
        }
        private void EnqueueTransfermetaDataForUpload(string recipient, string projectId, string transfermetadataFileName)
        {
            // A metadata file that no longer exists is skipped without logging.
            if (!(File.Exists(transfermetadataFileName)))
            {
                return;
            }
            _logger.DebugFormat("EnqueueTransfermetaDataForUpload:{0}", transfermetadataFileName);

            // Uses the singleton's credentials; the job result is only logged and not returned.
            var jobInfo = DentalShareConnector.UploadFile(Instance.Username, Instance.Domain, Instance.Password, recipient, transfermetadataFileName, projectId);
            _logger.DebugFormat("uploading file {0};reason={1};status={2};jobKey={3}", transfermetadataFileName, jobInfo.Reason, jobInfo.Status, jobInfo.JobKey);
        }
    }
}
