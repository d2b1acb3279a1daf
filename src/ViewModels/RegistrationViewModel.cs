/*
 * Backs the sign-up form of the sharing service. Each input field is bound to a property whose
 * setter notifies the view, and the IDataErrorInfo indexer returns a translated error text for
 * each field name. RegisterCommand is enabled only while every field check passes. Running it
 * normalizes the homepage, calls SignIn and reports the outcome through the two events, with a
 * messenger token announcing success. Cancelling only sends the cancel token over the messenger.
 */
using RenriNex.View;
using DentalConfig;
using DentalShareConnector;
using GalaSoft.MvvmLight;
using GalaSoft.MvvmLight.CommandWpf;
using System;
using System.Text.RegularExpressions;
using System.Windows.Input;

namespace RenriNex.ViewModels
{
    public class RegistrationViewModel : ViewModelBase, System.ComponentModel.IDataErrorInfo
    {
        private string _username;
        private string _password;
        private string _passwordConfirmation;
        private string _email;
        private string _emailConfirmation;
        private string _name;
        private string _description;
        private string _homepage;

        /// <summary>
        /// Built once in the constructor; the email, username and homepage checks rely on them
        /// being set.
        /// </summary>
        private Regex _mailRegex;
        private Regex _usernameRegex;
        private Regex _domainRegex;

        public ICommand CancelCommand { get; private set; }
        public ICommand RegisterCommand { get; private set; }

        /// <summary>
        /// Raised with the message and a title when SignIn fails; the done event gets the
        /// translated success text instead.
        /// </summary>
        public event Action<string, string> ShowErrorMessage;
        public event Action<string> ShowRegistrationDoneMessage;

        #region Public Properties
        public string ConfiguredGroup
        {
            get { return DentalShareHelper.Instance.Domain; }
        }

        public bool ShowDongleSerial
        {
            get { return Config.ApplicationSettings.DentalShareShowDongleSerialOnRegistration; }
        }

        public string DongleSerial
        {
            get { return Config.ApplicationSettings.DongleExtendedSerial; }
        }

        public string Username
        {
            get
            {
                return _username;
            }
            set
            {
                _username = value;
                RaisePropertyChanged("Username");
            }
        }

        public string Password
        {
            get
            {
                return _password;
            }
            set
            {
                _password = value;
                RaisePropertyChanged("Password");
            }
        }

        public string PasswordConfirmation
        {
            get
            {
                return _passwordConfirmation;
            }
            set
            {
                _passwordConfirmation = value;
                RaisePropertyChanged("PasswordConfirmation");
            }
        }

        public string Email
        {
            get
            {
                return _email;
            }
            set
            {
                _email = value;
                RaisePropertyChanged("Email");
            }
        }

        public string EmailConfirmation
        {
            get
            {
                return _emailConfirmation;
            }
            set
            {
                _emailConfirmation = value;
                RaisePropertyChanged("EmailConfirmation");
            }
        }

        public string Name
        {
            get
            {
                return _name;
            }
            set
            {
                _name = value;
                RaisePropertyChanged("Name");
            }
        }

        public string Description
        {
            get
            {
                return _description;
            }
            set
            {
                _description = value;
                RaisePropertyChanged("Description");
            }
        }

        public string Homepage
        {
            get
            {
                return _homepage;
            }
            set
            {
                _homepage = value;
                RaisePropertyChanged("Homepage");
            }
        }
        #endregion

        #region Validation
        // This is the error returned by the IDataErrorInfo interface
        public string Error
        {
            // Always empty; errors are reported for each field through the indexer.
            get { return string.Empty; }
        }

        // Indexer Property
        public string this[string columnName]
        {
            get
            {
                // Field names not listed below yield an empty string, meaning no error. Example: a
                // Username "john doe" fails the pattern because of the space and gets the
                // translated invalid-username text.
                string result = string.Empty;

                switch (columnName)
                {
                    case "Username":
                        if (!this.IsUserNameValid())
                            result = ConfigBase.Translation["DentalShare.Registration.InvalidUsername"];
                        break;

                    case "Name":
                        if (!IsNameValid())
                            result = ConfigBase.Translation["DentalShare.Registration.NameRequired"];
                        break;


                    case "Homepage":
                        if (!IsHomepageValid())
                            result = ConfigBase.Translation["DentalShare.Registration.InvalidHomepage"];
                        break;

                    case "Email":
                        if (!IsEmailValid())
                            result = ConfigBase.Translation["DentalShare.Registration.InvalidEmail"];
                        break;

                    case "EmailConfirmation":
                        if (!IsEmailConfirmationValid())
                            result = ConfigBase.Translation["DentalShare.Registration.MailMismatch"];
                        break;

                    case "Description":
                        if (!IsDescriptionValid())
                            result = ConfigBase.Translation["DentalShare.Registration.EmptyDescription"];
                        break;

                    case "Password":
                        if (!IsPasswordValid())
                            result = ConfigBase.Translation["DentalShare.Registration.InvalidPassword"];
                        break;

                    // An empty confirmation and a mismatch share the invalid-password text.
                    case "PasswordConfirmation":
                        if (!IsPasswordConfirmationValid())
                            result = ConfigBase.Translation["DentalShare.Registration.InvalidPassword"];
                        break;
                }

                return result;
            }
        }

        private bool IsEmailConfirmationValid()
        {
            // The email copies are compared ignoring case, while the password copies must match
            // exactly.
            return !string.IsNullOrEmpty(EmailConfirmation) && EmailConfirmation.Equals(Email, StringComparison.InvariantCultureIgnoreCase);
        }

        private bool IsPasswordConfirmationValid()
        {
            return !string.IsNullOrEmpty(PasswordConfirmation) && PasswordConfirmation.Equals(Password);
        }

        private bool IsPasswordValid()
        {
            return !string.IsNullOrEmpty(Password);
        }

        private bool IsDescriptionValid()
        {
            return IsNotEmptyString(Description);
        }

        private bool IsEmailValid()
        {
            return !string.IsNullOrEmpty(Email) && _mailRegex.IsMatch(Email);
        }

        private bool IsHomepageValid()
        {
            return string.IsNullOrEmpty(Homepage) || _domainRegex.IsMatch(NormalizeURL(Homepage));
        }

        #endregion

        public RegistrationViewModel()
        {
            _mailRegex = new Regex(@"^[_A-Za-z0-9-\+]+(\.[_A-Za-z0-9-]+)*@[A-Za-z0-9-]+(\.[A-Za-z0-9-]+)*(\.[A-Za-z]{2,})$", RegexOptions.IgnoreCase);
            // Usernames may contain only letters, digits, dots and hyphens; IgnoreCase admits
            // capitals.
            _usernameRegex = new Regex(@"^[a-z0-9.\-]+$", RegexOptions.IgnoreCase);
            // Requires an http or https scheme and at least two dot-separated host parts; only the
            // start of the text has to match.
            _domainRegex = new Regex(@"^(https?:\/\/)[\w\-_]+(\.[\w\-_]+)+([\w\-\.,@?^=%&:\/~\+#]*[\w\-\@?^=%&\/~\+#])?", RegexOptions.IgnoreCase);

            this.CancelCommand = new RelayCommand(this.ExecuteCancel);
            // CanExecuteRegister gates the command, so registering is possible only with every
            // field valid.
            this.RegisterCommand = new RelayCommand(this.ExecuteRegister, this.CanExecuteRegister);
        }

        private void ExecuteRegister()
        {
            // A null homepage stays null here and becomes an empty string in the registration
            // data, as does a null name.
            string normalizedWebsite = NormalizeURL(this.Homepage);

            RegistrationInfo info = new RegistrationInfo(this.Username, this.Password, this.Email, this.Name ?? "", this.Description, normalizedWebsite ?? "");
            bool registrationSuccessful = false;
            try
            {
                // Only a DentalShareException is caught; the success message and token follow only
                // when SignIn returns normally.
                DentalShareHelper.Instance.SignIn(info);
                registrationSuccessful = true;
            }
            catch (DentalShareException ex)
            {
                RaiseShowErrorMessage(ex.Message, ConfigBase.Translation["Dentalshare.SigninError"]);
            }

            if (registrationSuccessful)
            {
                RaiseShowRegistrationDoneMessage();
                // Tells listeners on the messenger that registration finished, after the message
                // event has been raised.
                MessengerInstance.Send(RegistrationToken.RegistrationDone);
            }
        }

        private bool CanExecuteRegister()
        {
            // validates input fields
            return IsUserNameValid()
                && IsNameValid()
                && IsHomepageValid()
                && IsEmailValid()
                && IsEmailConfirmationValid()
                && IsDescriptionValid()
                && IsPasswordValid()
                && IsPasswordConfirmationValid();
        }

        protected void RaiseShowRegistrationDoneMessage()
        {
            ShowRegistrationDoneMessage?.Invoke(ConfigBase.Translation["DentalShare.Registration.RegistrationSucceeded"]);
        }

        protected void RaiseShowErrorMessage(string message, string title)
        {
            ShowErrorMessage?.Invoke(message, title);
        }

        private void ExecuteCancel()
        {
            MessengerInstance.Send(RegistrationToken.RegistrationCanceled);
        }

        #region helper methods

        private bool IsUserNameValid()
        {
            return (!string.IsNullOrWhiteSpace(Username) && _usernameRegex.IsMatch(Username));
        }

        private bool IsNameValid()
        {
            return (!string.IsNullOrWhiteSpace(Name));
        }

        private string NormalizeURL(string url)
        {
            if (!string.IsNullOrEmpty(url) && !url.StartsWith("http://", StringComparison.InvariantCultureIgnoreCase) && !url.StartsWith("https://", StringComparison.InvariantCultureIgnoreCase))
            {
                url = "http://" + url;
            }
            return url;
        }

        private bool IsNotEmptyString(string str2Check)
        {
            if (string.IsNullOrEmpty(str2Check))
                return false;

            // Example: "   " is not empty but trims to empty, so it fails; "x " passes.
            return !string.IsNullOrEmpty((str2Check).Trim());
        }
        #endregion
    }
}
