/*
 * Backs the sign-in form. It mirrors the stored credentials from DentalShareHelper, starts a login
 * with them and turns the finished-login result into a failure text, a ShowMessage event or a
 * cleared error. When stored login data exists, the constructor signs in at once. IsLoggingIn is
 * set before the login call and cleared when LoginFinished fires, and this flag disables sign-in
 * and registration while a login is running. Registration is requested through the messenger
 * instead of a direct reference.
 */
using RenriNex.Model;
using DentalConfig;
using DentalGUIHelper;
using DentalShareServiceInterface;
using GalaSoft.MvvmLight;
using System;
using System.Windows.Input;

namespace RenriNex.ViewModels
{
  public class LoginViewModel : ViewModelBase
  {
    private RelayCommand _forgotPasswordCommand;
    private RelayCommand _findoutMoreCommand;
    private RelayCommand _signinCommand;
    private RelayCommand _registerCommand;
    private bool _hideCreateAccount;
    private string _username;
    private string _password;
    private string _domain;
    private bool _rememberCredentials;
    private bool _isLoggingIn;
    private string _loginFailedReason;
    private string _hint;

    public ICommand ForgotPasswordCommand
    {
      get { return _forgotPasswordCommand; }
    }

    public ICommand FindoutMoreCommand
    {
      get { return _findoutMoreCommand; }
    }

    public ICommand SigninCommand
    {
      get { return _signinCommand; }
    }

    public ICommand RegisterCommand
    {
      get { return _registerCommand; }
    }

    public bool HideCreateAccount
    {
      get { return _hideCreateAccount; }
      // Set raises the change only when the value differs, while the plain setters below raise it
      // on every assignment.
      set { Set(() => HideCreateAccount, ref _hideCreateAccount, value); }
    }

    public string Username
    {
      get { return _username; }
      set
      {
        _username = value;
        RaisePropertyChanged("Username");
      }
    }

    public string Password
    {
      get { return _password; }
      set
      {
        _password = value;
        RaisePropertyChanged("Password");
      }
    }

    public string Domain
    {
      get { return _domain; }
      set
      {
        _domain = value;
        RaisePropertyChanged(() => Domain);
      }
    }

    public bool RememberCredentials
    {
      get { return _rememberCredentials; }
      set
      {
        _rememberCredentials = value;
        RaisePropertyChanged("RememberCredentials");
      }
    }

    public bool IsLoggingIn
    {
      get { return _isLoggingIn; }
      set
      {
        _isLoggingIn = value;
        RaisePropertyChanged("IsLoggingIn");
      }
    }

    public string LoginFailedReason
    {
      get { return _loginFailedReason; }
      set
      {
        _loginFailedReason = value;
        RaisePropertyChanged("LoginFailedReason");
      }
    }

    public string Hint
    {
      get { return _hint; }
      set { Set(() => Hint, ref _hint, value); }
    }

    public LoginViewModel()
    {
      _forgotPasswordCommand = new RelayCommand(ExecuteForgotPassword);
      _findoutMoreCommand = new RelayCommand(ExecuteFindoutMore);
      _signinCommand = new RelayCommand(ExecuteSignin, CanExecuteSignin);
      _registerCommand = new RelayCommand(ExecuteRegister, CanExecuteRegister);

      if (!IsInDesignMode)
      {
        // These are subscriptions to a shared instance and are never removed here.
        DentalShareHelper.Instance.LoginFinished += Instance_LoginFinished;
        DentalShareHelper.Instance.LoggedOut += Instance_LoggedOut;

        UpdateCredentials();
        if (DentalShareHelper.Instance.IsLoginDataPresent)
        {
          // Signs in at once with the stored data, so a view model created while login data exists
          // starts a login.
          ExecuteSignin(null);
        }
      }
    }

    public void OpenDentalshareTroubleshooting()
    {
      DentalShareHelper.Instance.OpenDentalShareTroubleshooting();
    }

    /// <summary>
    /// A null exception means success and clears any earlier failure text. An exception of another
    /// type leaves the text as ExecuteSignin cleared it.
    /// </summary>
    private void Instance_LoginFinished(System.Exception ex)
    {
      IsLoggingIn = false;
      if (ex != null)
      {
        // A security configuration error only raises ShowMessage; the commands are then
        // requeried below as after any other sign-in.
        if (ex is DBDentalShareWindowsSecurityConfigurationException)
        {
          if (ShowMessage != null)
            ShowMessage();
        }
        else if (ex is DBDentalShareAuthentificationException)
        {
          LoginFailedReason = DentalConfig.ConfigBase.Translation["DentalShare.LoginFailed"];
        }
        else if (ex is RenriNexException)
        {
          LoginFailedReason = ex.Message;
        }
      }
      else
      {
        LoginFailedReason = null;
      }

      // IsLoggingIn has changed, so WPF is asked to re-evaluate the CanExecute checks of the
      // sign-in and register buttons.
      CommandManager.InvalidateRequerySuggested();
    }

    private void UpdateCredentials()
    {
      if (IsInDesignMode)
        return;

      Username = DentalShareHelper.Instance.Username;
      Password = DentalShareHelper.Instance.Password;
      Domain = DentalShareHelper.Instance.Domain;
      RememberCredentials = DentalShareHelper.Instance.RememberCredentials;
    }

    private void Instance_LoggedOut()
    {
      UpdateCredentials();
    }

    private void ExecuteForgotPassword(object o)
    {
      DentalShareHelper.Instance.ForgotPassword();
    }

    private bool CanExecuteForgotPassword(object o)
    {
      return IsLoggingIn == false;
    }

    private void ExecuteFindoutMore(object o)
    {
      DentalShareHelper.Instance.FindoutMore();
    }

    public event Action ShowMessage;

    private void ExecuteSignin(object o)
    {
      if (IsInDesignMode)
        return;

      // The failure text is cleared and the flag is set before the call, so the form shows no
      // stale error and the buttons disable while the login is running.
      LoginFailedReason = null;
      IsLoggingIn = true;
      DentalShareHelper.Instance.Login(Username, Password, RememberCredentials);
    }

    private bool CanExecuteSignin(object o)
    {
      // Needs a non-empty user name and password and no login already in progress.
      return string.IsNullOrEmpty(Username) == false && string.IsNullOrEmpty(Password) == false && IsLoggingIn == false;
    }

    private void ExecuteRegister(object o)
    {
      // MainLoginViewModel receives this token and switches to the registration view.
      MessengerInstance.Send<RegistrationToken>(RegistrationToken.RegistrationRequested);
    }

    private bool CanExecuteRegister(object o)
    {
      return IsLoggingIn == false;
    }
  }
}
