/*
 * Switches the login area between the sign-in and registration view models, driven by
 * RegistrationToken messages from the messenger. Both child view models are created with this
 * object, so LoginViewModel may already start a stored-credential login here.
 */
using GalaSoft.MvvmLight;
using System.Windows.Input;

namespace RenriNex.ViewModels
{
  public class MainLoginViewModel : ViewModelBase
  {
    private readonly LoginViewModel _loginViewModel = new LoginViewModel();
    private readonly RegistrationViewModel _registrationViewModel = new RegistrationViewModel();

    public ViewModelBase CurrentViewModel
    {
      get { return _currentViewModel; }
      set { Set(() => CurrentViewModel, ref _currentViewModel, value); }
    }
    private ViewModelBase _currentViewModel;

    public ICommand RegisterViewCommand { get; private set; }

    public MainLoginViewModel()
    {
      CurrentViewModel = _loginViewModel;

      MessengerInstance.Register<RegistrationToken>(this, RegistrationTokenArrived);
    }

    private void RegistrationTokenArrived(RegistrationToken token)
    {
      // Any token other than RegistrationRequested returns to the sign-in view.
      if (token == RegistrationToken.RegistrationRequested)
      {
        CurrentViewModel = _registrationViewModel;
      }
      else
      {
        CurrentViewModel = _loginViewModel;
      }
    }

    private void ExecuteRegisterViewCommand()
    {
      CurrentViewModel = _registrationViewModel;
    }
  }
}
